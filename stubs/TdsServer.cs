// Stand-in for Microsoft SQL Server, which can't be had here: a small TDS listener on 127.0.0.1
// that answers what this library's SqlClient sends and hands the SQL to one in-memory SQLite
// database, shared by all its connections. Start it with its port: mono Stubs.exe PORT
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace Stubs
{
	public static class TdsServer
	{
		static SqliteConnection db;
		static readonly byte[] collation = { 9, 4, 0xD0, 0, 0x34 };
		
		static void Main(string[] args)
		{
			Start(int.Parse(args[0]));
			Thread.Sleep(Timeout.Infinite);
		}
		
		/// <summary>
		/// Listens on 127.0.0.1 in the background and returns the port; port 0 takes a free one.
		/// </summary>
		public static int Start(int port)
		{
			db = new SqliteConnection("Data Source=:memory:");
			db.Open();
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(() =>
			{
				for (;;)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => Serve(client.GetStream())) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}
		
		static void Read(Stream s, byte[] buf)
		{
			for (int i = 0, n; i < buf.Length; i += n)
			{
				n = s.Read(buf, i, buf.Length - i);
				if (n <= 0) throw new IOException("closed");
			}
		}
		
		static void Serve(NetworkStream s)
		{
			bool fmtonly = false;
			byte[] head = new byte[8];
			try
			{
				for (;;)
				{
					MemoryStream msg = new MemoryStream();
					do
					{
						Read(s, head);
						// A pooled connection that is reused drops the session's settings.
						if ((head[1] & 8) != 0) fmtonly = false;
						byte[] body = new byte[(head[2] << 8 | head[3]) - 8];
						Read(s, body);
						msg.Write(body, 0, body.Length);
					} while ((head[1] & 1) == 0);
					
					byte[] m = msg.ToArray();
					MemoryStream o = new MemoryStream();
					BinaryWriter w = new BinaryWriter(o, Encoding.Unicode);
					SqliteCommand cmd = db.CreateCommand();
					if (head[0] == 0x12)
					{
						// PRELOGIN: VERSION, and ENCRYPTION 2 (not supported).
						w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
					}
					else if (head[0] == 0x10)
					{
						// LOGIN7: any login; the database's offset and length stand at 68.
						EnvDatabase(w, Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2));
						w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
						w.Write(collation);
						w.Write(new byte[] { 0, 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 16, 0, 0, 0 });
						Done(w, 0, 0);
					}
					else if (head[0] == 1)
					{
						int hdr = BitConverter.ToInt32(m, 0);
						cmd.CommandText = Encoding.Unicode.GetString(m, hdr, m.Length - hdr);
						fmtonly = Run(w, cmd, fmtonly);
					}
					else if (head[0] == 3)
					{
						// sp_executesql: skip ALL_HEADERS, proc id and flags; the statement comes
						// first, then the declaration, then the named parameters.
						for (int p = BitConverter.ToInt32(m, 0) + 6; p < m.Length; )
						{
							string name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
							p += m[p] * 2 + 2;
							object val;
							if (m[p] == 0xE7)
							{
								int len = BitConverter.ToUInt16(m, p + 8);
								val = Encoding.Unicode.GetString(m, p + 10, len);
								p += 10 + len;
							}
							else
							{
								val = (m[p + 2] == 0)? (object)DBNull.Value : BitConverter.ToInt32(m, p + 3);
								p += 3 + m[p + 2];
							}
							if (string.IsNullOrEmpty(cmd.CommandText)) cmd.CommandText = (string)val;
							else if (name.Length > 0) cmd.Parameters.AddWithValue(name, val);
						}
						fmtonly = Run(w, cmd, fmtonly);
					}
					
					byte[] data = o.ToArray();
					for (int p = 0, n; p < data.Length; p += n)
					{
						n = Math.Min(4000, data.Length - p);
						s.Write(new byte[] { 4, (byte)((p + n == data.Length)? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 }, 0, 8);
						s.Write(data, p, n);
					}
				}
			}
			catch
			{
				s.Close();
			}
		}
		
		static void BVarChar(BinaryWriter w, string str)
		{
			w.Write((byte)str.Length);
			w.Write(str.ToCharArray());
		}
		
		static void EnvDatabase(BinaryWriter w, string name)
		{
			w.Write((byte)0xE3);
			w.Write((ushort)(3 + name.Length * 2));
			w.Write((byte)1);
			BVarChar(w, name);
			w.Write((byte)0);
		}
		
		static void Done(BinaryWriter w, int status, long rows)
		{
			w.Write((byte)0xFD);
			w.Write((ushort)status);
			w.Write((ushort)0);
			w.Write(rows);
		}
		
		/// <summary>
		/// Runs a statement and writes its results; returns the session's fmtonly setting.
		/// </summary>
		static bool Run(BinaryWriter w, SqliteCommand cmd, bool fmtonly)
		{
			string sql = cmd.CommandText;
			Match use = Regex.Match(sql, @"^use \[(.*)\]$", RegexOptions.IgnoreCase);
			Match fmt = Regex.Match(sql, "^set fmtonly (on|off)$", RegexOptions.IgnoreCase);
			if (use.Success)
				EnvDatabase(w, use.Groups[1].Value);
			else if (fmt.Success)
				fmtonly = fmt.Groups[1].Value.ToLower() == "on";
			else
				lock (db)
					try
					{
						// With fmtonly on, the statement runs in a transaction that is rolled back.
						using (SqliteTransaction tx = fmtonly? db.BeginTransaction() : null)
						using (SqliteDataReader r = cmd.ExecuteReader(fmtonly? CommandBehavior.SchemaOnly : CommandBehavior.Default))
							do
								if (r.FieldCount > 0) Result(w, r, fmtonly);
							while (r.NextResult());
					}
					catch (Exception e)
					{
						// The error's line is that of the token the message names, else line 1.
						string text = e.Message.Substring(e.Message.IndexOf('\n') + 1);
						Match tok = Regex.Match(text, "\"(.+?)\"|: (\\S+)$");
						int at = sql.IndexOf(tok.Groups[1].Value + tok.Groups[2].Value);
						w.Write((byte)0xAA);
						w.Write((ushort)(14 + text.Length * 2));
						w.Write(102);
						w.Write((byte)1);
						w.Write((byte)15);
						w.Write((ushort)text.Length);
						w.Write(text.ToCharArray());
						w.Write((short)0);
						w.Write(sql.Substring(0, Math.Max(at, 0)).Split('\n').Length);
						Done(w, 2, 0);
						return fmtonly;
					}
			Done(w, 0, 0);
			return fmtonly;
		}
		
		/// <summary>
		/// Writes one result: int columns as int, others as nvarchar; rows only with fmtonly off.
		/// </summary>
		static void Result(BinaryWriter w, SqliteDataReader r, bool fmtonly)
		{
			// An expression's type is that of its first row.
			bool more = !fmtonly && r.Read();
			bool[] isInt = new bool[r.FieldCount];
			w.Write((byte)0x81);
			w.Write((ushort)r.FieldCount);
			for (int i = 0; i < r.FieldCount; i++)
			{
				Type t = r.GetFieldType(i);
				isInt[i] = t == typeof(int) || t == typeof(long);
				w.Write(0);
				w.Write((ushort)1);
				if (isInt[i])
					w.Write(new byte[] { 0x26, 4 });
				else
				{
					w.Write((byte)0xE7);
					w.Write((ushort)8000);
					w.Write(collation);
				}
				// SQLite names an unaliased expression by its text; SQL Server leaves it unnamed.
				string name = r.GetName(i);
				BVarChar(w, Regex.IsMatch(name, @"^[A-Za-z_]\w*$")? name : "");
			}
			long rows = 0;
			for (; more; more = r.Read(), rows++)
			{
				w.Write((byte)0xD1);
				for (int i = 0; i < r.FieldCount; i++)
				{
					object val = r.GetValue(i);
					if (isInt[i])
					{
						w.Write((byte)((val is DBNull)? 0 : 4));
						if (!(val is DBNull)) w.Write(Convert.ToInt32(val));
					}
					else if (val is DBNull)
						w.Write((ushort)0xFFFF);
					else
					{
						string str = Convert.ToString(val);
						w.Write((ushort)(str.Length * 2));
						w.Write(str.ToCharArray());
					}
				}
			}
			Done(w, 0x11, rows);
		}
	}
}
