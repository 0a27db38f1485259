// Does the host's part: calls each job of CSqlClient once, as the native SQL editing tool does.
// Usage: mono Example.exe CONNSTR STATEMENT LAYOUT [VALUE...]
// LAYOUT is the column widths as Define takes them (0 for an int), e.g. 0,20; VALUEs are bound.
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SqlAssist;
using Stubs;

static class Example
{
	static string Str(int buf)
	{
		return Marshal.PtrToStringAnsi(new IntPtr(buf));
	}
	
	static void Main(string[] args)
	{
		CSqlClient cli = new CSqlClient();
		int[] widths = args[2].Split(',').Select(int.Parse).ToArray();
		// Int columns take 4 bytes and text columns their width, so LAYOUT 0,20 gives 24-byte
		// rows.
		int rowSize = widths.Sum(w => (w == 0)? 4 : w);
		const int cnt = 10;
		// The extra 1024 bytes hold the 128 bytes DescFetch writes and SynCheck's 1024-byte error
		// list, even when rows are narrow.
		int buf = HostMemory.Alloc(cnt * rowSize + 1024);
		
		Console.WriteLine("GetVTbl: 0x{0:X8}", cli.GetVTbl());
		Console.WriteLine("Connect: " + cli.Connect(args[0]));
		
		int cols = cli.DescPrepare(args[1]);
		Console.WriteLine("DescPrepare: {0} columns", cols);
		// DescFetch puts the name at buf and the type 64 bytes on.
		for (int i = 0; i < cols; i++)
			if (cli.DescFetch(i, buf, 64) == 1)
				Console.WriteLine("  {0} {1}", Str(buf), Str(buf + 64));
		
		cli.Prepare(args[1]);
		foreach (string val in args.Skip(3))
			cli.Bind(int.Parse(val));
		Console.WriteLine("Execute: " + cli.Execute());
		int got;
		do
		{
			foreach (int w in widths)
				cli.Define(w, buf, rowSize);
			// NULLs leave the host's bytes unchanged, so zeroing keeps a previous batch's value
			// from showing through.
			Marshal.Copy(new byte[cnt * rowSize], 0, new IntPtr(buf), cnt * rowSize);
			// A batch shorter than cnt ends the loop.
			got = cli.Fetch(cnt);
			for (int r = 0; r < got; r++)
			{
				string row = "  row";
				int at = buf + r * rowSize;
				foreach (int w in widths)
				{
					row += " | " + ((w == 0)? Marshal.ReadInt32(new IntPtr(at)).ToString() : Str(at));
					at += (w == 0)? 4 : w;
				}
				Console.WriteLine(row);
			}
		} while (got == cnt);
		
		int errCnt = cli.SynCheck(args[1], buf, 1024);
		Console.WriteLine("SynCheck: {0} errors", errCnt);
		// Each entry is a 4-byte line and then a zero-ended message, so the next entry starts 5 +
		// length bytes on, and a line of 0 ends the list. For example, a 19-character message at
		// buf puts the next entry at buf + 24.
		for (int at = buf; errCnt > 0 && Marshal.ReadInt32(new IntPtr(at)) != 0; at += 5 + Str(at + 4).Length)
			Console.WriteLine("  line {0}: {1}", Marshal.ReadInt32(new IntPtr(at)), Str(at + 4));
		
		cli.Disconnect();
		Console.WriteLine("Disconnect: done");
		
		SqlConnection conn = new SqlConnection(args[0]);
		conn.Open();
		Form form = new Form();
		SqlScriptEditorControl editor = new SqlScriptEditorControl(conn);
		TextBox child = new TextBox();
		editor.Controls.Add(child);
		form.Controls.Add(editor);
		// The handle belongs to a control inside the editor, and SetConn borrows the editor's open
		// connection.
		Console.WriteLine("SetConn: " + cli.SetConn(child.Handle.ToInt32()));
	}
}
