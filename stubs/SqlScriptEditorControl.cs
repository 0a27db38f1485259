// Stand-in for the query editor control of SQL Server's management tool, which can't be had
// here: SetConn finds it by its type name and borrows the connection in its m_connection field.
using System.Data.SqlClient;
using System.Windows.Forms;

namespace Stubs
{
	public class SqlScriptEditorControl : UserControl
	{
		SqlConnection m_connection;
		
		public SqlScriptEditorControl(SqlConnection connection)
		{
			m_connection = connection;
		}
	}
}
