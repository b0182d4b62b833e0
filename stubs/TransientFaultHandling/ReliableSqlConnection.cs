// Stand-in for the Enterprise Library Transient Fault Handling block: a SQL Server connection (System.Data.SqlClient)
// whose opening is retried under one policy and whose commands are retried under another.

using System;
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling
{
    public class ReliableSqlConnection : IDisposable
    {
        private readonly SqlConnection connection;
        private readonly RetryPolicy connectionRetryPolicy;
        private readonly RetryPolicy commandRetryPolicy;

        public ReliableSqlConnection(string connectionString, RetryPolicy connectionRetryPolicy, RetryPolicy commandRetryPolicy)
        {
            this.connection = new SqlConnection(connectionString);
            this.connectionRetryPolicy = connectionRetryPolicy;
            this.commandRetryPolicy = commandRetryPolicy;
        }

        public void Open()
        {
            connectionRetryPolicy.ExecuteAction(() =>
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                return true;
            });
        }

        public SqlCommand CreateCommand()
        {
            return connection.CreateCommand();
        }

        /// <summary>Runs a command that returns no rows; answers the number of rows it touched.</summary>
        public int ExecuteCommand(IDbCommand command)
        {
            return commandRetryPolicy.ExecuteAction(() => Prepare(command).ExecuteNonQuery());
        }

        /// <summary>Runs a command for its reader (T is IDataReader).</summary>
        public T ExecuteCommand<T>(IDbCommand command)
        {
            return commandRetryPolicy.ExecuteAction(() => (T)Prepare(command).ExecuteReader());
        }

        private IDbCommand Prepare(IDbCommand command)
        {
            command.Connection = connection;
            Open();
            return command;
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
