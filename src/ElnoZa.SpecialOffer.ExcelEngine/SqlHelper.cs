using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Npgsql;

namespace Common
{
	/// <summary>
	/// Runs SQL on the server that a SQL Server connection string names. PostgreSQL stands in for
	/// SQL Server here, reached through Npgsql; each SqlParameter is handed on by name and value.
	/// </summary>
	public sealed class SqlHelper
	{
		private SqlHelper()
		{
		}

		public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			using(NpgsqlConnection connection = Open(connectionString))
			using(NpgsqlCommand command = CreateCommand(connection, commandType, commandText, commandParameters))
			{
				DataSet ds = new DataSet();
				new NpgsqlDataAdapter(command).Fill(ds);
				return ds;
			}
		}

		/// <summary>
		/// The first column of the first row, or null when there is no row.
		/// </summary>
		public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			using(NpgsqlConnection connection = Open(connectionString))
			using(NpgsqlCommand command = CreateCommand(connection, commandType, commandText, commandParameters))
			{
				return command.ExecuteScalar();
			}
		}

		/// <summary>
		/// The count of rows affected.
		/// </summary>
		public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			using(NpgsqlConnection connection = Open(connectionString))
			using(NpgsqlCommand command = CreateCommand(connection, commandType, commandText, commandParameters))
			{
				return command.ExecuteNonQuery();
			}
		}

		private static NpgsqlConnection Open(string connectionString)
		{
			DbConnectionStringBuilder given = new DbConnectionStringBuilder();
			given.ConnectionString = connectionString;
			NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder();
			string server = given["Data Source"].ToString();
			// (local) is this machine's server, on its local socket.
			builder.Host = server == "(local)" ? "/var/run/postgresql" : server;
			builder.Database = given["Initial Catalog"].ToString();
			// Integrated Security=SSPI: the OS user logs in, with no password.
			builder.Username = Environment.UserName;
			NpgsqlConnection connection = new NpgsqlConnection(builder.ConnectionString);
			connection.Open();
			return connection;
		}

		private static NpgsqlCommand CreateCommand(NpgsqlConnection connection, CommandType commandType, string commandText, SqlParameter[] commandParameters)
		{
			NpgsqlCommand command = new NpgsqlCommand(commandText, connection);
			command.CommandType = commandType;
			foreach(SqlParameter p in commandParameters)
			{
				command.Parameters.AddWithValue(p.ParameterName, p.Value);
			}
			return command;
		}
	}
}
