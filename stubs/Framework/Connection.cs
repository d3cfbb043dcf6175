// Stand-in for the ADO Connection COM object (ProgId "ADODB.Connection"), which there is no COM to
// give here: only the members that DBEnginSys's ExcuteCom and the sample component use. Open drops
// the OLE DB Provider part and opens a real System.Data.SqlClient connection with the rest.
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ADODB
{
	[ProgId("ADODB.Connection")]
	public class Connection
	{
		private SqlConnection connection;
		private int connectionTimeout = 15;
		private int commandTimeout = 30;

		public int ConnectionTimeout
		{
			get { return connectionTimeout; }
			set { connectionTimeout = value; }
		}

		public int CommandTimeout
		{
			get { return commandTimeout; }
			set { commandTimeout = value; }
		}

		/// <summary>1 (adStateOpen) while open, else 0 (adStateClosed).</summary>
		public int State
		{
			get { return connection != null && connection.State == ConnectionState.Open ? 1 : 0; }
		}

		public void Open(string ConnectionString, object UserID, object Password, int Options)
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(
				Regex.Replace(ConnectionString, @"(^|;)\s*Provider\s*=[^;]*", "", RegexOptions.IgnoreCase).Trim(';'));
			builder.ConnectTimeout = connectionTimeout;
			connection = new SqlConnection(builder.ConnectionString);
			connection.Open();
		}

		public void Close()
		{
			connection.Close();
		}
	}
}
