namespace Galtarix.Licensing
{
	using Galtarix.SAL.Common;
	using System;
	using System.Data.SqlClient;

	internal partial class LicenseUsageStore
	{
		/// <summary>
		/// A null or empty tenant code falls back to the ambient tenant context when first read.
		/// </summary>
		public LicenseUsageStore(SALicSession session, string connectionString, string clientVersion, string applicationName, string tenantCode)
		{
			this.session = session;
			this.ConnectionString = connectionString;
			this.ClientVersion = clientVersion;
			this.ApplicationName = applicationName;
			this.TenantCode = tenantCode;
		}

		/// <summary>
		/// Logs a failed session procedure with the connection id it was sent; the caller rethrows.
		/// </summary>
		private void HandleCommandError(Exception error, SqlParameter connectionParameter)
		{
			Logger.Log(Logger.LogType.Error, error, "Session procedure of " + this.session.MachineName + " failed for connection " + connectionParameter.Value + ": ");
		}
	}
}
