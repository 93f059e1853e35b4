// Stand-in for the SQL Server Management Objects server types that src/Program.cs calls.
// SQL Server can't be had here: each list is read from a local MariaDB server through
// ServerConnection, once on first use, and kept.
using System.Collections.Generic;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        private ServerConnection connection;
        private List<Database> databases;

        public Server(ServerConnection serverConnection)
        {
            connection = serverConnection;
        }

        public List<Database> Databases
        {
            get
            {
                if (databases == null)
                {
                    databases = new List<Database>();
                    foreach (string name in connection.ReadColumn("SHOW DATABASES", null))
                    {
                        databases.Add(new Database(connection, name));
                    }
                }
                return databases;
            }
        }
    }

    public class Database
    {
        private ServerConnection connection;
        private List<Table> tables;

        internal Database(ServerConnection serverConnection, string name)
        {
            connection = serverConnection;
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// The database's base tables.
        /// </summary>
        public List<Table> Tables
        {
            get
            {
                if (tables == null)
                {
                    tables = new List<Table>();
                    foreach (string name in connection.ReadColumn("SELECT TABLE_NAME FROM information_schema.TABLES"
                        + " WHERE TABLE_SCHEMA = @name AND TABLE_TYPE = 'BASE TABLE'", Name))
                    {
                        tables.Add(new Table(name));
                    }
                }
                return tables;
            }
        }
    }

    public class Table
    {
        internal Table(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
