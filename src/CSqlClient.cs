/*
 * Exposes a COM-callable SQL Server client that a native caller drives by passing raw memory
 * addresses as integers. The caller either borrows the connection of a script editor window found
 * from its handle or opens its own connection. It then calls Prepare, Bind and Define before
 * Execute and repeated Fetch, which copy rows into the caller's buffer. DescPrepare and DescFetch
 * report column names and types with fmtonly switched on around them. SynCheck runs a statement on
 * a fresh connection and writes any errors into a buffer. The command, connection and reader are
 * shared fields, so the calls must follow this order.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SqlAssist
{
	/// <summary>
	/// A dual interface lets COM clients call either through IDispatch or through the vtable, which
	/// follows the order the members are declared in here.
	/// </summary>
	[Guid("9A73326A-661A-4803-B4D9-D05CB5170D75")]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface ISqlClient
	{
		int  GetVTbl();
		byte SetConn    (int wnd);
		byte Connect    (string connStr);
		void Disconnect ();
		void FreeReader ();
		void Prepare    (string stmText);
		void Bind       (int bindVal);
		void Define     (int colSize, int buf, int rowSize);
		byte Execute    ();
		int  Fetch      (int cnt);
		int  DescPrepare(string stmText);
		byte DescFetch  (int colId, int buf, int bufLen);
		int  SynCheck   (string stmText, int buf, int bufLen);
	}
	
	[Guid("754CF073-05B2-4e97-880D-1D88D8D514BE")]
	[ClassInterface(ClassInterfaceType.None)] // needed for COM interop
	public class CSqlClient : ISqlClient
	{
		SqlConnection conn;
		SqlCommand comm;
		SqlDataReader dr;
		int bindCnt;
		int defCnt;
		int defBuf;
		int defRowSize;
		int [] defArr = new int[4];
		
		FieldInfo fi;
		int curWnd;
		Control curEdit;
		
		public CSqlClient()
		{
			comm = new SqlCommand();
			comm.CommandType = CommandType.Text;
		}
		
		~CSqlClient()
		{
			// Any error while disposing the command is ignored, since the finalizer runs on the
			// garbage collector's thread.
			try
			{
				comm.Dispose();
			}
			catch
			{
			}
		}
		
		public int GetVTbl()
		{
			return typeof(SqlConnection).TypeHandle.Value.ToInt32();
		}
		
		private object GetFieldValue(object obj, string fldName, ref FieldInfo fld)
		{
			// The field is looked up only while the cache is null, so later calls reuse the field
			// found for the first object's type. A missing field returns null and leaves the cache
			// null, so the next call looks again.
			if (fld == null) 
			{
				fld = obj.GetType().GetField(fldName, BindingFlags.FlattenHierarchy | BindingFlags.IgnoreCase | BindingFlags.Public  | BindingFlags.NonPublic | BindingFlags.Instance  | BindingFlags.Static);
				if (fld == null)
				{
					return null;
				}
			}
			return fld.GetValue(obj);
		}
		
		private bool IsEdit(int wnd)
		{
			Control c;
			
			try
			{
				// Fast path: this is the same handle as the last match and the cached control
				// still has that handle. If curEdit is null, the exception is swallowed and the
				// full search below runs.
				if (curWnd == wnd)
				{
					if (curEdit.Handle.ToInt32() == wnd) 
						return true;
				}
			}
			catch
			{
			}
				
			try
			{
				// Walks from the control that owns the handle up through its parents and keeps the
				// first one whose type text ends with the editor name. That control and the handle
				// are cached.
				for (c = Control.FromChildHandle(new IntPtr(wnd)); c != null; c = c.Parent)
				{
					if (c.ToString().EndsWith(".SqlScriptEditorControl"))
					{
						curEdit = c;
						curWnd = wnd;
						return true;
					}
				}
			}
			catch
			{
			}
			
			return false;
		}
		
		public byte SetConn(int wnd)
		{
			try
			{
				if (!IsEdit(wnd))
				{
					return 0;
				}
				
				// Reads a field of the editor control by reflection, which replaces conn even when
				// the result is null.
				conn = (SqlConnection)GetFieldValue(curEdit, "m_connection", ref fi);
				if (conn == null)
				{
					return 0;
				}
				
				return (conn.State == ConnectionState.Open)? (byte)1 : (byte)0;
			}
			catch
			{
				return 0;
			}
		}
		
		public void LogError(Exception e, string ctx, string msg)
		{
			MessageBox.Show("Message: " + e.Message + "\nContext: " + ctx + "\n" + msg, "SQL Assistant - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
		
		private static string HidePassword(string connStr)
		{
			try
			{
				SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder(connStr);
				// The password is masked before the string is shown in an error message. A string
				// that cannot be parsed yields an empty string.
				if (csb.Password.Length > 0) csb.Password = "*****";
				return csb.ConnectionString;
			}
			catch
			{
				return string.Empty;
			}
		}
		
		public byte Connect(string connStr)
		{
			try
			{
				conn = new SqlConnection(connStr);
				conn.Open();
				
				return (conn.State == ConnectionState.Open)? (byte)1 : (byte)0;
			}
			catch (Exception e)
			{
				LogError(e, "Connect", HidePassword(connStr));
				return 0;
			}
		}
		
		public void Disconnect()
		{
			try
			{
				conn.Close();
				conn.Dispose();
			}
			catch
			{
			}
		}
		
		public void FreeReader()
		{
			try
			{
				if (dr == null) return;
				
				dr.Close();
				dr.Dispose();
				dr = null;
			}
			catch
			{
			}
		}
		
		public void Prepare(string stmText)
		{
			try
			{
				FreeReader();
				comm.Connection = conn;
				comm.CommandText = stmText;
				comm.Parameters.Clear();
				bindCnt = 0;
				defCnt = 0;
			}
			catch
			{
			}
		}
		
		public void Bind(int bindVal)
		{
			try
			{
				// Parameters are named @b0, @b1 and so on in call order. bindCnt still increases
				// when adding fails, so later numbers stay aligned.
				comm.Parameters.AddWithValue("@b" + bindCnt, bindVal);
			}
			catch (Exception e)
			{
				LogError(e, "Bind", comm.CommandText);
			}
			bindCnt++;
		}
		
		public void Define(int colSize, int buf, int rowSize)
		{
			// The first Define after Prepare or Fetch fixes the buffer and row stride. Only four
			// column widths are stored, and any further Define calls are ignored.
			if (defCnt == 0)
			{
				defBuf = buf;
				defRowSize = rowSize;
			}
			if (defCnt >= defArr.Length) return;
			defArr[defCnt] = colSize;
			defCnt++;
		}
		
		public byte Execute()
		{
			try
			{
				dr = comm.ExecuteReader();
				return (dr == null)? (byte)0 : (byte)1;
			}
			catch (Exception e)
			{
				LogError(e, "Execute", comm.CommandText);
				return 0;
			}
		}
		
		private	void ExecNonQuery(string stmText)
		{
			try
			{
				Prepare(stmText);
				comm.ExecuteNonQuery();
			}
			catch
			{
			}
		}
		
		/// <summary>
		/// Copies the ANSI bytes, truncated to bufLen - 1 and always followed by a zero byte. With
		/// bufLen 10 and a 15-byte string, 9 bytes and a terminator are written, so bufLen must be
		/// at least 1. Returns the bytes copied, not counting the terminator.
		/// </summary>
		private int StrToBuf(SqlString str, int buf, int bufLen)
		{
			byte[] data = str.GetNonUnicodeBytes();
			int len = Math.Min(data.Length, bufLen - 1);
			Marshal.Copy(data, 0, new IntPtr(buf), len);
			Marshal.WriteByte(new IntPtr(buf + len), 0);
			return len;
		}

		public int Fetch(int cnt)
		{
			int i = 0;
			int j;
			int fetBuf;
			
			try
			{
				for (i = 0; i < cnt; i++)
				{
					if (!dr.Read())
						break;
					
					// Row i starts at defBuf + i * defRowSize. For example, with widths [0, 20],
					// row 2 of a 40-byte stride gets its int at offset 80 and its string at 84. A
					// NULL leaves those bytes untouched but still advances the offset.
					fetBuf = defBuf + i * defRowSize;
					for (j = 0; j < defCnt; j++)
					{
						// A width of 0 marks an integer column, which takes the 4 bytes of an int;
						// string columns take their declared width.
						if (defArr[j] == 0)
						{
							if (!dr.IsDBNull(j))
								Marshal.WriteInt32(new IntPtr(fetBuf), dr.GetInt32(j));
							fetBuf += 4;
						}
						else
						{
							if (!dr.IsDBNull(j))
								StrToBuf(dr.GetSqlString(j), fetBuf, defArr[j]);
							fetBuf += defArr[j];
						}
					}
				}
			}
			catch (Exception e)
			{
				LogError(e, "Fetch", comm.CommandText);
			}
			// Clearing the definitions means Define must be called again before another Fetch
			// writes any column. The return value counts the rows read before the end of data or
			// an error.
			defCnt = 0;
			return i;
		}
		
		public int DescPrepare(string stmText)
		{
			int colCnt = 0;
			try
			{
				// With fmtonly on, the server returns only metadata. It is turned off here when no
				// columns come back; otherwise DescFetch turns it off after the last column.
				ExecNonQuery("set fmtonly on");
				
				Prepare(stmText);
				dr = comm.ExecuteReader();
				dr.Read();
				colCnt = dr.FieldCount;
			}
			catch
			{
				colCnt = 0;
			}
			if (colCnt == 0)
			{
				ExecNonQuery("set fmtonly off");
			}
			return colCnt;
		}
		
		public byte DescFetch(int colId, int buf, int bufLen)
		{
			try
			{
				string name = dr.GetName(colId);
				if (name.Length == 0) name = "(non-alias)";
				StrToBuf(name, buf, bufLen);
				// The name and the type name each take bufLen bytes, with the type written
				// directly after the name.
				buf += bufLen;
				StrToBuf(dr.GetDataTypeName(colId), buf, bufLen);
				
				if (dr.FieldCount <= colId + 1)
				{
					ExecNonQuery("set fmtonly off");
				}
				return 1;
			}
			catch
			{
				return 0;
			}
		}

		public int SynCheck(string stmText, int buf, int bufLen)
		{
			int errCnt = 0;
			int len;
			SqlError err;
			
			// Connect replaces conn with a new connection on the same settings and database.
			// Disconnect later closes that connection, and the saved one is restored.
			SqlConnection conn0 = conn;
			
			try
			{
				Connect(conn.ConnectionString);
				conn.ChangeDatabase(conn0.Database);

				ExecNonQuery("set fmtonly on");
				
				Prepare(stmText);
				dr = comm.ExecuteReader();
			}
			catch (SqlException e)
			{
				errCnt = e.Errors.Count;
				// Each entry is a 4-byte line number followed by a zero-terminated message; a zero
				// line number ends the list, and its 4 bytes are kept free.
				bufLen -= 4;
				for (int i = 0; i < errCnt; i++)
				{
					err = e.Errors[i];
					Marshal.WriteInt32(new IntPtr(buf), err.LineNumber);
					buf += 4;
					bufLen -= 4;
					// len includes the zero terminator. For example, with bufLen 100, reserving 4
					// leaves 96, the line number leaves 92, and a 30-byte message leaves 61. The
					// loop stops once fewer than 5 bytes remain.
					len = StrToBuf(err.Message, buf, bufLen) + 1;
					buf += len;
					bufLen -= len;
					
					if (bufLen < 5) break;
				}
				Marshal.WriteInt32(new IntPtr(buf), 0);
			}
			catch (Exception e)
			{
				errCnt = 1;
				// Any error other than a SQL error is written as a single entry with line number
				// 1. Eight bytes are reserved for this entry's line number and the closing zero.
				Marshal.WriteInt32(new IntPtr(buf), 1);
				buf += 4;
				bufLen -= 8;
				buf += StrToBuf(e.Message, buf, bufLen) + 1;
				Marshal.WriteInt32(new IntPtr(buf), 0);
			}

			Disconnect();
			conn = conn0;
			
			return errCnt;
		}
	}
}
