// Stand-in for the SMO members that DBUpdater.cs calls: the scripts run on the PostgreSQL server
// named as the Server, through Npgsql. LoginSecure is ignored: Login and Password are always used.
using System.Text.RegularExpressions;
using Npgsql;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        public bool LoginSecure;
        public string Login;
        public string Password;

        private readonly string host;
        private NpgsqlConnection connection;
        private NpgsqlTransaction transaction;

        public ServerConnection(string aHost)
        {
            host = aHost;
        }

        // A PostgreSQL connection holds one base: another base reconnects, and an open transaction
        // goes on there. Null keeps the current base, or takes "postgres".
        private void Connect(string aBase)
        {
            if (connection == null || (aBase != null && aBase != connection.Database))
            {
                bool inTransaction = transaction != null;
                Close();
                connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder { Host = host, Database = aBase ?? "postgres", Username = Login, Password = Password }.ConnectionString);
                connection.Open();
                if (inTransaction)
                    transaction = connection.BeginTransaction();
            }
        }

        internal NpgsqlCommand GetCommand(string aBase, string aSql)
        {
            Connect(aBase);
            return new NpgsqlCommand(aSql, connection, transaction);
        }

        public void BeginTransaction()
        {
            Connect(null);
            transaction = connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            transaction.Commit();
            Close();
        }

        public void RollBackTransaction()
        {
            transaction?.Rollback();
            Close();
        }

        private void Close()
        {
            connection?.Dispose();
            transaction = null;
            connection = null;
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    using Microsoft.SqlServer.Management.Common;

    public class Server
    {
        public ServerConnection ConnectionContext;
        public DatabaseCollection Databases;

        public Server(string aName)
        {
            ConnectionContext = new ServerConnection(aName);
            Databases = new DatabaseCollection(ConnectionContext);
        }
    }

    public class DatabaseCollection
    {
        private readonly ServerConnection connectionContext;

        internal DatabaseCollection(ServerConnection aConnectionContext)
        {
            connectionContext = aConnectionContext;
        }

        // Null where the server has no such base.
        public Database this[string aName]
        {
            get
            {
                using (NpgsqlCommand command = connectionContext.GetCommand(null, "SELECT count(*) FROM pg_database WHERE datname = @name"))
                {
                    command.Parameters.AddWithValue("name", aName);
                    return (long)command.ExecuteScalar() > 0 ? new Database(connectionContext, aName) : null;
                }
            }
        }
    }

    public class Database
    {
        private readonly ServerConnection connectionContext;
        private readonly string name;

        internal Database(ServerConnection aConnectionContext, string aName)
        {
            connectionContext = aConnectionContext;
            name = aName;
        }

        // Runs the script on this base in batches split on lines that hold only GO.
        public void ExecuteNonQuery(string aSqlCommand)
        {
            foreach (string batch in Regex.Split(aSqlCommand, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length > 0)
                {
                    using (NpgsqlCommand command = connectionContext.GetCommand(name, batch))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
