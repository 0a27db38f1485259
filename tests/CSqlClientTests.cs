/*
 * Runs CSqlClient against TdsServer, which starts on a free port when connStr is first set and
 * keeps one in-memory database for every connection, so each test creates its own table. Connected
 * gives a client whose setup statement has already run. FetchInt reads one int back through
 * Prepare, Execute, Define and Fetch. Buffers come from HostMemory because the client takes
 * addresses as int, and strings are read as zero-ended ANSI.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SqlAssist;
using Stubs;
using Xunit;

public class CSqlClientTests
{
	static readonly string connStr = "Data Source=127.0.0.1," + TdsServer.Start(0) + ";User ID=sa;Password=pw;Initial Catalog=test";
	
	static int Int(int buf)
	{
		return Marshal.ReadInt32(new IntPtr(buf));
	}
	
	static string Str(int buf)
	{
		return Marshal.PtrToStringAnsi(new IntPtr(buf));
	}
	
	static CSqlClient Connected(string setup)
	{
		CSqlClient cli = new CSqlClient();
		Assert.Equal(1, cli.Connect(connStr));
		cli.Prepare(setup);
		Assert.Equal(1, cli.Execute());
		return cli;
	}
	
	/// <summary>
	/// Runs a statement and returns the int in the first column of its first row.
	/// </summary>
	static int FetchInt(CSqlClient cli, string stmText)
	{
		int buf = HostMemory.Alloc(4);
		cli.Prepare(stmText);
		Assert.Equal(1, cli.Execute());
		// Width 0 defines an int column, and a stride of 4 fits exactly one.
		cli.Define(0, buf, 4);
		Assert.Equal(1, cli.Fetch(1));
		return Int(buf);
	}
	
	[Fact]
	public void GetVTblReturnsLow32BitsOfTypeHandle()
	{
		Assert.Equal((int)(typeof(SqlConnection).TypeHandle.Value.ToInt64() & 0xFFFFFFFF), new CSqlClient().GetVTbl());
	}
	
	[Fact]
	public void ConnectOpensConnection()
	{
		Assert.Equal(1, new CSqlClient().Connect(connStr));
	}
	
	[Fact]
	public void FetchWritesRowsAtFixedWidth()
	{
		CSqlClient cli = Connected("create table f(id INT, n INT, s varchar(20)); insert into f values (1, 10, 'one'), (2, null, 'a long one'), (3, 30, null), (4, 40, 'four')");
		int buf = HostMemory.Alloc(80);
		// 0xEE everywhere marks the bytes the fetch leaves alone.
		Marshal.Copy(Enumerable.Repeat((byte)0xEE, 80).ToArray(), 0, new IntPtr(buf), 80);
		cli.Prepare("select id, n, s from f where id >= @b0 and id <= @b1 order by id");
		// Bound values fill @b0 and @b1 in call order, so ids 1 to 3 come back.
		cli.Bind(1);
		cli.Bind(3);
		Assert.Equal(1, cli.Execute());
		cli.Define(0, buf, 16);
		cli.Define(0, buf, 16);
		// The stride is 16 = 4 + 4 + 8. An 8-wide text column keeps 7 characters plus the zero,
		// hence "a long ".
		cli.Define(8, buf, 16);
		
		// [int][int][string of 8] per row; the reader runs out after three rows.
		Assert.Equal(3, cli.Fetch(5));
		Assert.Equal(new object[] { 1, 10, "one", 2, "a long ", 3, 30 }, new object[] { Int(buf), Int(buf + 4), Str(buf + 8), Int(buf + 16), Str(buf + 24), Int(buf + 32), Int(buf + 36) });
		// NULLs leave the host's bytes as they were.
		Assert.Equal(unchecked((int)0xEEEEEEEE), Int(buf + 20));
		// buf + 40 is row 3's text, which is NULL.
		Assert.Equal(0xEE, Marshal.ReadByte(new IntPtr(buf + 40)));
	}
	
	[Fact]
	public void DescribeGivesNamesAndTypesAndSwitchesFmtonlyOff()
	{
		CSqlClient cli = Connected("create table d(id INT, name varchar(20)); insert into d values (5, 'x')");
		int buf = HostMemory.Alloc(64);
		// The expression id * 2 has no alias. varchar comes back as nvarchar because the server
		// sends every non-int column that way.
		Assert.Equal(3, cli.DescPrepare("select id, name, id * 2 from d"));
		string[] desc = new string[6];
		for (int i = 0; i < 3; i++)
		{
			Assert.Equal(1, cli.DescFetch(i, buf, 32));
			desc[2 * i] = Str(buf);
			desc[2 * i + 1] = Str(buf + 32);
		}
		Assert.Equal(new[] { "id", "int", "name", "nvarchar", "(non-alias)", "nvarchar" }, desc);
		// A normal fetch that still returns rows shows the describe left fmtonly off, and this
		// holds again after a failing describe returns 0.
		Assert.Equal(5, FetchInt(cli, "select id from d"));
		
		Assert.Equal(0, cli.DescPrepare("select nme from d"));
		Assert.Equal(5, FetchInt(cli, "select id from d"));
	}
	
	[Fact]
	public void SynCheckReportsErrorLines()
	{
		CSqlClient cli = Connected("create table c(id INT); insert into c values (7)");
		int buf = HostMemory.Alloc(256);
		Assert.Equal(1, cli.SynCheck("select id\nfrom c where nme = 1", buf, 256));
		Assert.Equal(new object[] { 2, "no such column: nme", 0 }, new object[] { Int(buf), Str(buf + 4), Int(buf + 24) });
		Assert.Equal(7, FetchInt(cli, "select id from c"));
		
		// A cut message leaves room for the ending zero.
		Assert.Equal(1, cli.SynCheck("select nme from c", buf, 16));
		// The 16 bytes are 4 for the line, then 7 characters and a zero, then the closing 0 at buf
		// + 12.
		Assert.Equal(new object[] { "no such", 0 }, new object[] { Str(buf + 4), Int(buf + 12) });
		
		// Without a connection, the client's own error stands on line 1.
		Assert.Equal(1, new CSqlClient().SynCheck("select 1", buf, 16));
		Assert.Equal(new object[] { 1, 0 }, new object[] { Int(buf), Int(buf + 12) });
	}
	
	[Fact]
	public void SetConnBorrowsEditorConnection()
	{
		SqlConnection conn = new SqlConnection(connStr);
		conn.Open();
		Form form = new Form();
		SqlScriptEditorControl editor = new SqlScriptEditorControl(conn);
		Control child = new TextBox(), outside = new TextBox();
		editor.Controls.Add(child);
		form.Controls.Add(editor);
		form.Controls.Add(outside);
		CSqlClient cli = new CSqlClient();
		
		Assert.Equal(1, cli.SetConn(child.Handle.ToInt32()));
		Assert.Equal(8, FetchInt(cli, "select 8"));
		// A control outside the editor yields 0.
		Assert.Equal(0, cli.SetConn(outside.Handle.ToInt32()));
	}
}
