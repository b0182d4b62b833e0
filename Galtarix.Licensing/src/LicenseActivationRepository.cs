/*
 * Reads and writes license activation records through SQL Server stored procedures. Most calls
 * open an Enterprise Library ReliableSqlConnection, so opening the connection and running commands
 * are retried on transient faults. The read procedures, and WriteLicenseNames, return two result
 * sets: first one row of database-wide values, then one row per activation. The shared values are
 * copied into every record built from the second set. Most methods set the per-thread IsBusy flag
 * to false on entry and to true once their command has produced a reader or finished.
 * WriteLicenseActivation and GetActivationRecord rerun their whole inner operation under a retry
 * policy.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using Galtarix.Licensing;
using Galtarix.Licensing.Activation.LicenseTypes;
using Galtarix.Licensing.SharedData;

using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;

namespace Galtarix.Licensing
{
  internal partial class LicenseActivationRepository
  {
    /// <summary>
    /// Kept per thread, so a call on another thread does not overwrite this call's progress.
    /// </summary>
    [ThreadStatic]
    private static bool s_isBusy;

    /// <summary>
    /// Passed unchanged to every connection this class opens, both the retrying ones and the plain
    /// SqlConnection used for the transactional write.
    /// </summary>
    protected readonly string ConnectionString;

    public LicenseActivationRepository(string connectionString)
    {
      ConnectionString = connectionString;
    }

    /// <summary>
    /// Each thread sees only its own value, shared by all instances on that thread, and it starts
    /// false on a new thread. It remains false on a thread whose last operation threw before
    /// reaching its result.
    /// </summary>
    public static bool IsBusy
    {
      get { return s_isBusy; }
      protected set { s_isBusy = value; }
    }

    /// <summary>
    /// The passed deployment type is stamped on each returned record rather than read from the
    /// rows.
    /// </summary>
    public virtual IList<LicenseActivationData> ReadAllLicenseActivations(string deploymentType)
    {
      IsBusy = false;
      // The first retry policy governs opening the connection and the second governs executing
      // commands.
      using (var connection = new ReliableSqlConnection(ConnectionString, ConnectionSettings.GetRetryPolicy(), ConnectionSettings.GetRetryPolicy()))
      {
        connection.Open();
        using (var command = connection.CreateCommand())
        {
          command.CommandText = "ReadAllLicenseActivations";
          command.CommandType = CommandType.StoredProcedure;
          command.Parameters.Add(new SqlParameter("DeploymentType", deploymentType));
          using (var reader = new DataReaderWrapper(connection.ExecuteCommand<IDataReader>(command)))
          {
            // Set before the result sets are read, so the flag is already true if reading the rows
            // then throws.
            IsBusy = true;
            return ReadLicenseActivations(reader, deploymentType);
          }
        }
      }
    }

    /// <summary>
    /// Passing null as deployment type makes each record take DeploymentType from its own row.
    /// </summary>
    public virtual IList<LicenseActivationData> ReadLicenseActivationsPendingTransform()
    {
      IsBusy = false;
      using (var connection = new ReliableSqlConnection(ConnectionString, ConnectionSettings.GetRetryPolicy(), ConnectionSettings.GetRetryPolicy()))
      {
        connection.Open();
        using (var command = connection.CreateCommand())
        {
          command.CommandText = "ReadLicenseActivationsPendingTransform";
          command.CommandType = CommandType.StoredProcedure;
          using (var reader = new DataReaderWrapper(connection.ExecuteCommand<IDataReader>(command)))
          {
            IsBusy = true;
            return ReadLicenseActivations(reader, null);
          }
        }
      }
    }

    /// <summary>
    /// Returns the first matching activation, or a placeholder carrying only the database-wide
    /// values when no row matches.
    /// </summary>
    public virtual LicenseActivationData ReadLicenseActivation(string tenantCode, string deploymentType)
    {
      IsBusy = false;
      using (var connection = new ReliableSqlConnection(ConnectionString, ConnectionSettings.GetRetryPolicy(), ConnectionSettings.GetRetryPolicy()))
      {
        connection.Open();
        using (var command = connection.CreateCommand())
        {
          command.CommandText = "ReadLicenseActivation";
          command.CommandType = CommandType.StoredProcedure;
          command.Parameters.Add(new SqlParameter("TenantCode", tenantCode));
          command.Parameters.Add(new SqlParameter("DeploymentType", deploymentType));
          using (var reader = new DataReaderWrapper(connection.ExecuteCommand<IDataReader>(command)))
          {
            IsBusy = true;
            return FindActivationMatch(reader, tenantCode, deploymentType);
          }
        }
      }
    }

    /// <summary>
    /// Reads the shared row, builds every activation row, then picks the first whose tenant code
    /// matches ignoring case under invariant culture and whose deployment type matches ignoring
    /// case ordinally.
    /// </summary>
    protected LicenseActivationData FindActivationMatch(DataReaderWrapper reader, string tenantCode, string deploymentType)
    {
      {
        LicenseActivationData.DbEngineEditionEnum dbEngineEditionEnum;
        string dbSystemName;
        LicenseActivationData.DbProductVersionEnum dbProductVersionEnum;
        DateTime dbLatestSystemActivationDays;
        string dbLatestSystemActivationCode;
        ReadLicenseActivationValues(reader, out dbEngineEditionEnum, out dbSystemName, out dbProductVersionEnum, out dbLatestSystemActivationDays, out dbLatestSystemActivationCode);
        var latestActivation = ReadLicenseActivations(reader, deploymentType, dbLatestSystemActivationCode, dbSystemName, dbLatestSystemActivationDays, dbEngineEditionEnum, dbProductVersionEnum).FirstOrDefault(a => string.Equals(a.TenantCode, tenantCode, StringComparison.InvariantCultureIgnoreCase) && string.Equals(a.DeploymentType, deploymentType, StringComparison.OrdinalIgnoreCase));
        if (latestActivation == null)
        {
          // The placeholder has empty Guids, a null system id, null codes and names, a MinValue
          // activation time and activation id 0. Its date is the raw latest activation time, with
          // no InactivePeriodDays added.
          latestActivation = new LicenseActivationData(Guid.Empty, tenantCode, deploymentType, dbLatestSystemActivationCode, dbSystemName, dbLatestSystemActivationDays, dbEngineEditionEnum, dbProductVersionEnum, null, DateTime.MinValue, 0, null, Guid.Empty, null);
        }

        return latestActivation;
      }
    }

    /// <summary>
    /// Consumes both result sets in order; the shared values must be taken from the first set
    /// before NextResult moves past it.
    /// </summary>
    private IList<LicenseActivationData> ReadLicenseActivations(DataReaderWrapper reader, string deploymentType)
    {
      {
        string dbLatestSystemActivationCode, dbSystemName;
        DateTime dbLatestSystemActivationDays;
        LicenseActivationData.DbEngineEditionEnum dbEngineEditionEnum;
        LicenseActivationData.DbProductVersionEnum dbProductVersionEnum;
        ReadLicenseActivationValues(reader, out dbEngineEditionEnum, out dbSystemName, out dbProductVersionEnum, out dbLatestSystemActivationDays, out dbLatestSystemActivationCode);
        return ReadLicenseActivations(reader, deploymentType, dbLatestSystemActivationCode, dbSystemName, dbLatestSystemActivationDays, dbEngineEditionEnum, dbProductVersionEnum);
      }
    }

    /// <summary>
    /// Moves to the first row of the first result set and reads the database-wide values. The
    /// result of Read is not checked.
    /// </summary>
    private void ReadLicenseActivationValues(DataReaderWrapper reader, out LicenseActivationData.DbEngineEditionEnum dbEngineEditionEnum, out string dbSystemName, out LicenseActivationData.DbProductVersionEnum dbProductVersionEnum, out DateTime dbLatestSystemActivationDays, out string dbLatestSystemActivationCode)
    {
      reader.Read();
      dbEngineEditionEnum = reader.GetDbEngineEditionByName("DatabaseEngineEdition");
      dbSystemName = reader.GetStringByName("DatabaseSystemName");
      dbProductVersionEnum = reader.GetDbProductVersionByName("DatabaseProductVersion");
      dbLatestSystemActivationDays = reader.GetUtcDateTimeByName("LatestSystemActivationDateTime");
      dbLatestSystemActivationCode = reader.GetStringByName("LatestSystemActivationCode");
    }

    /// <summary>
    /// Builds one record per row of the second result set, combining per-row columns with the
    /// shared values read earlier.
    /// </summary>
    private IList<LicenseActivationData> ReadLicenseActivations(DataReaderWrapper reader, string deploymentType, string dbLatestSystemActivationCode, string dbSystemName, DateTime dbLatestSystemActivationDays, LicenseActivationData.DbEngineEditionEnum dbEngineEditionEnum, LicenseActivationData.DbProductVersionEnum dbProductVersionEnum)
    {
      // NextResult must run before Read here, or the loop would read from the first result set.
      reader.NextResult();
      var resultList = new List<LicenseActivationData>();
      while (reader.Read())
      {
        // The record's date is the shared latest activation time plus this row's
        // InactivePeriodDays: a latest time T and 30 days give T plus 30 days.
        var activationData = new LicenseActivationData(reader.GetGuidByName("ActivationId"), reader.GetStringByName("TenantCode"), deploymentType ?? reader.GetStringByName("DeploymentType"), dbLatestSystemActivationCode, dbSystemName,
                                                       dbLatestSystemActivationDays + TimeSpan.FromDays(reader.GetInt32ByName("InactivePeriodDays")), dbEngineEditionEnum, dbProductVersionEnum, reader.GetStringByName("DatabaseSystemId"), reader.GetUtcDateTimeByName("SystemActivationDateTime"), reader.GetInt32ByName("SystemActivationId"), reader.GetStringByName("SystemActivationCode"), reader.GetGuidByName("SystemActivationSequenceId"),
                                                       reader.GetStringByName("NamesCode"));

        resultList.Add(activationData);
      }

      return resultList;
    }

    /// <summary>
    /// Writes the names and activation code, then reads back the same two result sets as
    /// ReadLicenseActivation and returns the match for this tenant and deployment type.
    /// </summary>
    public virtual LicenseActivationData WriteLicenseNames(string serialNumber, string tenantCode, string deploymentType, string activationCode, Guid activationId, string namesCode)
    {
      IsBusy = false;
      using (var connection = new ReliableSqlConnection(ConnectionString, ConnectionSettings.GetRetryPolicy(), ConnectionSettings.GetRetryPolicy()))
      {
        connection.Open();
        using (var command = connection.CreateCommand())
        {
          command.CommandType = CommandType.StoredProcedure;
          command.CommandText = "WriteLicenseNames";
          command.Parameters.Add(new SqlParameter("TenantCode", tenantCode));
          command.Parameters.Add(new SqlParameter("DeploymentType", deploymentType));
          command.Parameters.Add(new SqlParameter("SerialNumber", serialNumber));
          command.Parameters.Add(new SqlParameter("SystemActivationCode", activationCode));
          command.Parameters.Add(new SqlParameter("SystemActivationId", activationId));
          // A SqlParameter whose Value is null is not sent to the server, so a null names code is
          // passed as DBNull.Value to store SQL NULL.
          command.Parameters.Add(namesCode == null ? new SqlParameter("NamesCode", DBNull.Value) : new SqlParameter("NamesCode", namesCode));
          using (var reader = new DataReaderWrapper(connection.ExecuteCommand<IDataReader>(command)))
          {
            IsBusy = true;
            return FindActivationMatch(reader, tenantCode, deploymentType);
          }
        }
      }
    }

    /// <summary>
    /// Sends the possible usage lines as one table-valued parameter built by
    /// LicenseUsageRepository.ToDataTable; nothing is read back.
    /// </summary>
    internal virtual void WriteLicPossibleUsageTerms(Guid systemActivationId, LicenseUsageDetailCollection possibleLines)
    {
      IsBusy = false;
      using (var connection = new ReliableSqlConnection(ConnectionString, ConnectionSettings.GetRetryPolicy(), ConnectionSettings.GetRetryPolicy()))
      {
        connection.Open();
        using (var command = connection.CreateCommand())
        {
          command.CommandType = CommandType.StoredProcedure;
          command.CommandText = "WriteLicPossibleUsageTerms";
          command.Parameters.Add(new SqlParameter("SystemActivationId", systemActivationId));
          command.Parameters.Add(new SqlParameter("LicPossibleUsageTerms", LicenseUsageRepository.ToDataTable(possibleLines)));
          connection.ExecuteCommand(command);
          IsBusy = true;
        }
      }
    }

    /// <summary>
    /// Sends the date-to-code map as one table-valued parameter. Dictionary keys are unique, so
    /// each transformation date yields exactly one row.
    /// </summary>
    internal virtual void WriteTransformedCodes(Guid systemActivationId, Dictionary<DateTime, string> codes)
    {
      IsBusy = false;
      using (var connection = new ReliableSqlConnection(ConnectionString, ConnectionSettings.GetRetryPolicy(), ConnectionSettings.GetRetryPolicy()))
      {
        connection.Open();
        using (var command = connection.CreateCommand())
        {
          command.CommandType = CommandType.StoredProcedure;
          command.CommandText = "WriteTransformedCodes";
          command.Parameters.Add(new SqlParameter("SystemActivationId", systemActivationId));
          command.Parameters.Add(new SqlParameter("TransformedCodes", ConvertTransformedCodesToDataTable(codes)));
          connection.ExecuteCommand(command);
          IsBusy = true;
        }
      }
    }

    /// <summary>
    /// A null map gives an empty table that still has both columns, so the parameter carries an
    /// empty set of the expected shape. Rows follow the dictionary's enumeration order.
    /// </summary>
    private static DataTable ConvertTransformedCodesToDataTable(Dictionary<DateTime, string> codes)
    {
      var result = new DataTable();
      // Column order matters, because a DataTable passed as a table-valued parameter is matched to
      // the table type by position.
      result.Columns.Add("TransformationDate", typeof(DateTime));
      result.Columns.Add("TransformedLicenseCode", typeof(string));
      if (codes != null)
      {
        foreach (var code in codes)
        {
          var row = result.NewRow();
          row["TransformationDate"] = code.Key;
          row["TransformedLicenseCode"] = code.Value;
          result.Rows.Add(row);
        }
      }

      return result;
    }

    /// <summary>
    /// The retry policy wraps the whole core write, so a transient fault reruns both the names
    /// write and the usage write from the start.
    /// </summary>
    public virtual LicenseActivationData WriteLicenseActivation(string serialNumber, DateTime dbServerDateTime, string tenantCode, string deploymentType, string activationCode, Guid activationId,
                                                                string namesCode,
                                                                IEnumerable<VolumeLicense> types)
    {
      return ConnectionSettings.GetRetryPolicy().ExecuteAction(() => WriteLicenseActivationCore(serialNumber, dbServerDateTime, tenantCode, deploymentType, activationCode, activationId, namesCode, types));
    }

    /// <summary>
    /// Runs ReadTenantLicenseHistory under a retry policy and returns its result.
    /// </summary>
    internal TenantLicenseHistoryData GetActivationRecord(string tenantCode, string deploymentType)
    {
      return ConnectionSettings.GetRetryPolicy().ExecuteAction(() => ReadTenantLicenseHistory(tenantCode, deploymentType));
    }

    /// <summary>
    /// Opens its own SqlConnection and transaction, writes the names, then hands the returned
    /// SystemActivationId to the license context's usage write on a command enlisted in the
    /// transaction.
    /// </summary>
    private LicenseActivationData WriteLicenseActivationCore(string serialNumber, DateTime dbServerDateTime, string tenantCode, string deploymentType, string activationCode, Guid activationId,
                                                             string namesCode, IEnumerable<VolumeLicense> types)
    {
      IsBusy = false;
      using (var conn = new SqlConnection(ConnectionString))
      {
        conn.Open();

        // If anything throws before Commit, disposing the connection rolls back the uncommitted
        // transaction.
        var transaction = conn.BeginTransaction();
        // The usage write needs SystemActivationId from this result, so this call must come first.
        var result = WriteLicenseNames(serialNumber, tenantCode, deploymentType, activationCode, activationId, namesCode);
        using (var command = conn.CreateCommand())
        {
          // SqlClient rejects commands on a connection with a pending local transaction unless
          // they carry that transaction.
          command.Transaction = transaction;
          LicenseContext.GetCurrent(ConnectionString).WriteLicenseUsage(command, result.SystemActivationId, types, dbServerDateTime);
        }

        // IsBusy is set true only after the commit succeeds, so it stays false if the commit
        // throws.
        transaction.Commit();
        IsBusy = true;
        return result;
      }
    }
  }
}
