// Stand-in for the SQL Server Management Objects connection types that src/Program.cs calls.
// SQL Server can't be had here: it hands every query on to a local MariaDB server through
// MySqlConnector.
using System;
using System.Collections.Generic;
using System.Data;
using MySqlConnector;

namespace Microsoft.SqlServer.Management.Common
{
    public enum AutoDisconnectMode
    {
        DisconnectIfPooled,
        NoAutoDisconnect
    }

    public class ServerConnection
    {
        private MySqlConnection connection;

        public string ApplicationName { get; set; } = string.Empty;
        public AutoDisconnectMode AutoDisconnectMode { get; set; }
        public int MinPoolSize { get; set; }
        public int MaxPoolSize { get; set; } = 100;
        public bool NonPooledConnection { get; set; }

        /// <summary>
        /// Seconds a pooled connection may live before the pool drops it; 0 for no limit.
        /// </summary>
        public int PooledConnectionLifetime { get; set; }

        public string DatabaseName { get; } = string.Empty;
        public string ServerInstance { get; } = "/run/mysqld/mysqld.sock";

        /// <summary>
        /// The server's id of this connection.
        /// </summary>
        public int ProcessID
        {
            get
            {
                return int.Parse(ReadColumn("SELECT CONNECTION_ID()", null)[0]);
            }
        }

        public void Disconnect()
        {
            if (connection != null)
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Runs a query and returns its first column as text, opening the connection from the
        /// current settings where it is closed. The value, if any, is passed as @name.
        /// </summary>
        internal List<string> ReadColumn(string sql, string name)
        {
            if (connection == null || connection.State != ConnectionState.Open)
            {
                MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
                builder.Server = ServerInstance;
                builder.UserID = Environment.UserName;
                builder.Database = DatabaseName;
                builder.ApplicationName = ApplicationName;
                builder.Pooling = !NonPooledConnection;
                builder.MinimumPoolSize = (uint)MinPoolSize;
                builder.MaximumPoolSize = (uint)MaxPoolSize;
                builder.ConnectionLifeTime = (uint)PooledConnectionLifetime;
                connection = new MySqlConnection(builder.ConnectionString);
                connection.Open();
            }
            List<string> values = new List<string>();
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@name", name);
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        values.Add(Convert.ToString(reader.GetValue(0)));
                    }
                }
            }
            if (AutoDisconnectMode == AutoDisconnectMode.DisconnectIfPooled && !NonPooledConnection)
            {
                connection.Close();
            }
            return values;
        }
    }
}
