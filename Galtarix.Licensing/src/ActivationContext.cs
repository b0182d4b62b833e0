using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Galtarix.Licensing.Activation.LicenseTypes;
using Galtarix.Licensing.SharedData;
using Galtarix.SAL.Common;
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;

namespace Galtarix.Licensing
{
	/// <summary>
	/// One tenant's activation as the licensing database holds it: the activation row, the licenses of its
	/// activation code and the database server's clock. The activation is read on first use and again after
	/// each refresh (SetInterval); the clock offset is measured again then, and once per refresh interval.
	/// </summary>
	internal class ActivationContext
	{
		private readonly string connectionString;
		private readonly string tenantCode;
		private readonly string deploymentType;
		private TimeSpan serviceTimeout;
		private TimeSpan refreshInterval;
		private LicenseActivationData activation;
		private LicenseSet licenseSet;
		private TimeSpan? clockOffset;
		private DateTime clockMeasured;

		internal ActivationContext(string connectionString, string tenantCode, string deploymentType)
		{
			this.connectionString = connectionString;
			this.tenantCode = tenantCode;
			this.deploymentType = deploymentType;
		}

		/// <summary>
		/// This machine's ID as a number (its hex digits read as one value).
		/// </summary>
		internal long Base62MachineId
		{
			get { return Convert.ToInt64(LicStaticInfo.GaltarixMachineId, 16) & long.MaxValue; }
		}

		internal string AssemblyPath
		{
			get { return typeof(ActivationContext).Assembly.Location; }
		}

		internal string AssemblyName
		{
			get { return deploymentType; }
		}

		internal void SetServiceTimeout(TimeSpan timeout)
		{
			serviceTimeout = timeout;
		}

		/// <summary>
		/// Called when the cached usage is refreshed: the activation is read again on next use.
		/// </summary>
		internal void SetInterval(TimeSpan interval)
		{
			refreshInterval = interval;
			activation = null;
			licenseSet = null;
			clockOffset = null;
		}

		internal LicenseActivationData GetActivation()
		{
			return activation ?? (activation = new LicenseActivationRepository(connectionString).ReadLicenseActivation(tenantCode, deploymentType));
		}

		internal Guid SystemActivationId()
		{
			return GetActivation().SystemActivationId;
		}

		/// <summary>
		/// The tenant's system activation code; none before the tenant is activated.
		/// </summary>
		internal string CommunicationKey()
		{
			return GetActivation().SystemActivationCode;
		}

		internal IEnumerable<LicenseType> Licenses()
		{
			return (licenseSet ?? (licenseSet = new LicenseSet(CommunicationKey(), null, DatabaseServerDateTime()))).Licenses;
		}

		internal LicenseType GetLicenseById(int licenseId)
		{
			return Licenses().FirstOrDefault(l => !(l is LicenseName) && l.LicenseID == licenseId);
		}

		/// <summary>
		/// Drops the named licenses from this context's licenses until the activation is read again.
		/// </summary>
		internal void UnRegisterLicense(string licenseName)
		{
			Licenses();
			foreach (var license in licenseSet.LicenseList.Where(l => l.Name == licenseName).ToList())
			{
				licenseSet.LicenseList.Remove(license);
			}
		}

		internal void PublishAllTransientUsages()
		{
			CacheEntry.InvalidateAll(connectionString, this, true);
		}

		internal LicenseAudit LicenseAudit()
		{
			return new LicenseAudit(tenantCode, deploymentType);
		}

		/// <summary>
		/// The database server's UTC clock, read through the local clock and the measured offset.
		/// </summary>
		internal DateTime DatabaseServerDateTime()
		{
			if (!clockOffset.HasValue || (refreshInterval > TimeSpan.Zero && DateUtility.UtcNow() - clockMeasured >= refreshInterval))
			{
				using (var connection = new ReliableSqlConnection(connectionString, ConnectionSettings.GetRetryPolicy(), ConnectionSettings.GetRetryPolicy()))
				{
					connection.Open();
					using (var command = connection.CreateCommand())
					{
						command.CommandText = "SELECT SYSUTCDATETIME()";
						command.CommandTimeout = Math.Max(1, (int)serviceTimeout.TotalSeconds);
						using (var reader = connection.ExecuteCommand<IDataReader>(command))
						{
							reader.Read();
							clockMeasured = DateUtility.UtcNow();
							clockOffset = DateTime.SpecifyKind(reader.GetDateTime(0), DateTimeKind.Utc) - clockMeasured;
						}
					}
				}
			}

			return DateUtility.UtcNow() + clockOffset.Value;
		}

		internal DateTime ServerDateTime()
		{
			return DatabaseServerDateTime();
		}

		internal DateTime CurrentDate()
		{
			return DatabaseServerDateTime();
		}
	}

	/// <summary>
	/// Marks that a tenant's licenses were checked, in the log.
	/// </summary>
	internal class LicenseAudit
	{
		private readonly string tenantCode;
		private readonly string deploymentType;

		internal LicenseAudit(string tenantCode, string deploymentType)
		{
			this.tenantCode = tenantCode;
			this.deploymentType = deploymentType;
		}

		internal void Audit(DateTime auditTime)
		{
			Logger.Log(Logger.LogType.Info, "Licenses of " + tenantCode + " (" + deploymentType + ") audited at " + auditTime.ToString("u"));
		}
	}
}
