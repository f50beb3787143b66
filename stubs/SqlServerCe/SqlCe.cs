// Stand-in for SQL Server Compact's ADO.NET provider (System.Data.SqlServerCe), which has no build for this
// platform: only the members that src/DB.cs calls, handing on to Mono.Data.Sqlite. As with SQL Server Compact,
// opening a database file that does not exist fails.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Unlike SQL Server Compact's SqlCeConnection, this class derives from no DbConnection and
    /// cannot be disposed.
    /// </summary>
    public class SqlCeConnection
    {
        internal readonly SqliteConnection connection;

        public SqlCeConnection(string connectionString)
        {
            connection = new SqliteConnection(connectionString + ";FailIfMissing=True");
        }

        public ConnectionState State
        {
            get { return connection.State; }
        }

        public void Open()
        {
            connection.Open();
        }

        public void Close()
        {
            connection.Close();
        }
    }

    public class SqlCeParameterCollection
    {
        private readonly SqliteParameterCollection parameters;

        internal SqlCeParameterCollection(SqliteParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        /// <summary>
        /// Returns nothing here, unlike SQL Server Compact, where AddWithValue returns the
        /// SqlCeParameter it adds.
        /// </summary>
        public void AddWithValue(string parameterName, object value)
        {
            parameters.AddWithValue(parameterName, value);
        }

        public void Clear()
        {
            parameters.Clear();
        }
    }

    public class SqlCeCommand : IDisposable
    {
        internal readonly SqliteCommand command;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            command = new SqliteCommand(commandText, connection.connection);
            Parameters = new SqlCeParameterCollection(command.Parameters);
        }

        public SqlCeParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            return command.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            return command.ExecuteScalar();
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }

    public class SqlCeDataAdapter : DbDataAdapter
    {
        public SqlCeDataAdapter(SqlCeCommand command)
        {
            SelectCommand = command.command;
        }
    }
}
