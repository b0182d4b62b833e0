// Stand-in for the Enterprise Library Transient Fault Handling block (its Data part): which SQL Server errors are
// transient. A timeout, or a server that can't be reached, busy or failing over, is worth another try; any other
// error (a bad statement, a missing object, a constraint) is not.

using System;
using System.Data.SqlClient;
using System.Linq;

namespace Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling.Data
{
    public class SqlDatabaseTransientErrorDetectionStrategy : ITransientErrorDetectionStrategy
    {
        // -2 timeout; 20, 64, 233 connection lost; 53, 10053, 10054, 10060, 10061 network errors; 1205 deadlock victim;
        // 40143, 40197, 40501, 40540, 40613, 10928, 10929 server busy or failing over.
        private static readonly int[] TransientNumbers = { -2, 20, 53, 64, 233, 1205, 10053, 10054, 10060, 10061, 10928, 10929, 40143, 40197, 40501, 40540, 40613 };

        public bool IsTransient(Exception ex)
        {
            var sqlException = ex as SqlException;
            if (sqlException != null)
            {
                // A connection that failed before the server answered carries no number (0) at class 20 or above.
                return sqlException.Errors.Cast<SqlError>().Any(error => TransientNumbers.Contains(error.Number) || (error.Number == 0 && error.Class >= 20));
            }

            return ex is TimeoutException;
        }
    }
}
