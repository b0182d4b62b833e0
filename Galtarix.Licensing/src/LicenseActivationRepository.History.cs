/*
 * Reads a tenant's activation and usage history with one stored-procedure call over a retrying SQL
 * connection. Both parts come from the same data reader, so the activation match must be read
 * before the usage rows.
 */
using System.Data;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;

namespace Galtarix.Licensing
{
  internal partial class LicenseActivationRepository
  {
    /// <summary>
    /// The procedure returns the two activation result sets of ReadLicenseActivation, then the usage
    /// history as license id and count rows.
    /// </summary>
    internal virtual TenantLicenseHistoryData ReadTenantLicenseHistory(string tenantCode, string deploymentType)
    {
      IsBusy = false;
      // Connection opening and command execution each get their own policy, built from the retry
      // app settings.
      using (var connection = new ReliableSqlConnection(ConnectionString, ConnectionSettings.GetRetryPolicy(), ConnectionSettings.GetRetryPolicy()))
      {
        connection.Open();
        using (var command = connection.CreateCommand())
        {
          command.CommandText = "ReadTenantLicenseHistory";
          command.CommandType = CommandType.StoredProcedure;
          command.Parameters.Add(new SqlParameter("TenantCode", tenantCode));
          command.Parameters.Add(new SqlParameter("DeploymentType", deploymentType));
          using (var reader = new DataReaderWrapper(connection.ExecuteCommand<IDataReader>(command)))
          {
            // Reached only once the procedure returned a reader; if execution throws, IsBusy stays
            // false.
            IsBusy = true;
            var history = new TenantLicenseHistoryData { ActivationData = FindActivationMatch(reader, tenantCode, deploymentType) };
            // Must follow FindActivationMatch, since the reader only moves forward.
            history.UsageHistory = LicenseUsageStore.ReadUsageRows(reader);
            return history;
          }
        }
      }
    }
  }
}
