using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace Calranex.Automation.Test.Solution.HermesCore
{
	/// <summary>
	/// a short-lived object for operations on the database named by App.config's "connectionstring".
	/// The keys of each Hashtable are parameter or column names without '@'.
	/// </summary>
	public class TempSql
	{
		private string connectionstring = ConfigurationSettings.AppSettings["connectionstring"];

		public SqlDataReader ExecuteReader(string procedure, Hashtable parameters)
		{
			return Read(procedure, CommandType.StoredProcedure, parameters);
		}
		public SqlDataReader ExecuteSqlReader(string sql, Hashtable parameters)
		{
			return Read(sql, CommandType.Text, parameters);
		}
		public int ExecuteNonQuery(string procedure, Hashtable parameters)
		{
			return Execute(procedure, CommandType.StoredProcedure, parameters);
		}
		public int ExecuteSqlNonQuery(string sql, Hashtable parameters)
		{
			return Execute(sql, CommandType.Text, parameters);
		}
		/// <summary>
		/// inserts each Hashtable of rows as one row of table, its keys being the column names.
		/// </summary>
		public void Insert(string table, ArrayList rows)
		{
			foreach(Hashtable row in rows)
			{
				string[] columns = new string[row.Count];
				row.Keys.CopyTo(columns, 0);
				ExecuteSqlNonQuery(String.Format("insert into {0}({1}) values(@{2})", table, String.Join(",", columns), String.Join(",@", columns)), row);
			}
		}
		/// <summary>
		/// deletes the rows of table that meet every condition, each compared by its sign in signals.
		/// </summary>
		public void DeleteRecord(string table, Hashtable conditions, ArrayList signals)
		{
			ArrayList where = new ArrayList();
			foreach(string column in conditions.Keys)
			{
				where.Add(String.Format("{0} {1} @{0}", column, signals[where.Count]));
			}
			ExecuteSqlNonQuery(String.Format("delete from {0} where {1}", table, String.Join(" and ", where.ToArray())), conditions);
		}
		private SqlDataReader Read(string text, CommandType type, Hashtable parameters)
		{
			SqlConnection connection = new SqlConnection(connectionstring);
			return CreateCommand(connection, text, type, parameters).ExecuteReader(CommandBehavior.CloseConnection);
		}
		private int Execute(string text, CommandType type, Hashtable parameters)
		{
			using(SqlConnection connection = new SqlConnection(connectionstring))
			{
				return CreateCommand(connection, text, type, parameters).ExecuteNonQuery();
			}
		}
		private SqlCommand CreateCommand(SqlConnection connection, string text, CommandType type, Hashtable parameters)
		{
			connection.Open();
			SqlCommand command = new SqlCommand(text, connection);
			command.CommandType = type;
			foreach(DictionaryEntry parameter in parameters)
			{
				command.Parameters.AddWithValue("@" + parameter.Key, parameter.Value);
			}
			return command;
		}
	}
}
