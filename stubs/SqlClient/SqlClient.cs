// Stand-in for System.Data.SqlClient. SQL Server cannot run here, so each command is handed on to
// MariaDB through MySqlConnector. Only the members that HermesCore's TempSql and HermesServer use are here.
using System.Collections;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace System.Data.SqlClient
{
	public class SqlConnection : IDisposable
	{
		internal MySqlConnection connection;

		public SqlConnection(string connectionstring)
		{
			connection = new MySqlConnection(connectionstring);
		}
		public void Open()
		{
			connection.Open();
		}
		public void Dispose()
		{
			connection.Dispose();
		}
	}

	public class SqlCommand
	{
		private MySqlCommand command;
		private SqlConnection connection;
		public SqlParameterCollection Parameters;

		public SqlCommand(string text, SqlConnection connection)
		{
			//MariaDB has no with(nolock) table hints
			text = Regex.Replace(text, @"with\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
			this.connection = connection;
			command = new MySqlCommand(text, connection.connection);
			Parameters = new SqlParameterCollection(command.Parameters);
		}
		public CommandType CommandType
		{
			get
			{
				return command.CommandType;
			}
			set
			{
				command.CommandType = value;
			}
		}
		public int ExecuteNonQuery()
		{
			return command.ExecuteNonQuery();
		}
		/// <summary>
		/// reads the first result set that has columns; its rows are held at once, so the
		/// connection is closed here when the behavior asks for it.
		/// </summary>
		public SqlDataReader ExecuteReader(CommandBehavior behavior)
		{
			SqlDataReader result = new SqlDataReader();
			using(MySqlDataReader reader = command.ExecuteReader())
			{
				while(reader.FieldCount == 0 && reader.NextResult())
				{
				}
				for(int i = 0; i < reader.FieldCount; i++)
				{
					result.columns[reader.GetName(i)] = i;
				}
				while(reader.Read())
				{
					object[] row = new object[reader.FieldCount];
					reader.GetValues(row);
					result.rows.Add(row);
				}
			}
			if((behavior & CommandBehavior.CloseConnection) != 0)
			{
				connection.Dispose();
			}
			return result;
		}
	}

	public class SqlParameterCollection
	{
		private MySqlParameterCollection parameters;

		internal SqlParameterCollection(MySqlParameterCollection parameters)
		{
			this.parameters = parameters;
		}
		public void AddWithValue(string name, object value)
		{
			//MariaDB's DATETIME holds microseconds and a file's time 100 ns ticks: such a time goes as text to the tick
			if(value is DateTime)
			{
				value = ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fffffff", Globalization.CultureInfo.InvariantCulture);
			}
			parameters.AddWithValue(name, value);
		}
	}

	public class SqlDataReader
	{
		internal ArrayList rows = new ArrayList();
		internal Hashtable columns = new Hashtable(StringComparer.OrdinalIgnoreCase);
		private int current = -1;

		public bool HasRows
		{
			get
			{
				return rows.Count > 0;
			}
		}
		public bool Read()
		{
			return ++current < rows.Count;
		}
		/// <summary>
		/// the rows were read and the connection closed by ExecuteReader; this drops the rows.
		/// </summary>
		public void Close()
		{
			rows.Clear();
		}
		public object this[int i]
		{
			get
			{
				return ((object[])rows[current])[i];
			}
		}
		public object this[string name]
		{
			get
			{
				return this[(int)columns[name]];
			}
		}
	}
}
