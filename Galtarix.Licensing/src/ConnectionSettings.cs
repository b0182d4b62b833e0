using System;
using System.Configuration;
using System.Linq;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling.Data;

namespace Galtarix.Licensing
{
	/// <summary>
	/// Retry policies of the licensing database calls: transient SQL errors are retried
	/// LicensingRetryCount times (app setting, default 2), LicensingRetryIntervalMs apart (default 500).
	/// </summary>
	internal static class ConnectionSettings
	{
		internal static RetryPolicy CreateRetryPolicy()
		{
			return new RetryPolicy(new SqlErrorDetectionStrategy(), new RetryStrategy(Setting("LicensingRetryCount", 2), TimeSpan.FromMilliseconds(Setting("LicensingRetryIntervalMs", 500))));
		}

		internal static RetryPolicy GetRetryPolicy()
		{
			return CreateRetryPolicy();
		}

		internal static RetryPolicy ᐁ()
		{
			return CreateRetryPolicy();
		}

		private static int Setting(string name, int defaultValue)
		{
			int value;
			return int.TryParse(ConfigurationManager.AppSettings[name], out value) ? value : defaultValue;
		}
	}

	internal class SqlErrorDetectionStrategy : ITransientErrorDetectionStrategy
	{
		private static readonly SqlDatabaseTransientErrorDetectionStrategy SqlTransientErrors = new SqlDatabaseTransientErrorDetectionStrategy();

		public bool IsTransient(Exception ex)
		{
			return IsTransientError(ex);
		}

		internal static bool IsTransientError(Exception ex)
		{
			return SqlTransientErrors.IsTransient(ex);
		}
	}

	/// <summary>
	/// Retries through the inner strategy, the extra check or the scope's concurrency error, but never once the
	/// scope's change is committed; remembers whether a transient error was met.
	/// </summary>
	internal class ConditionalErrorDetectionStrategy : ITransientErrorDetectionStrategy
	{
		private readonly ITransientErrorDetectionStrategy inner;
		private readonly RetryScope retryScope;
		private readonly Func<Exception, bool> isTransient;
		private bool hadTransientError;

		internal ConditionalErrorDetectionStrategy(ITransientErrorDetectionStrategy inner, RetryScope retryScope, Func<Exception, bool> isTransient = null)
		{
			this.inner = inner;
			this.retryScope = retryScope;
			this.isTransient = isTransient;
		}

		public bool IsTransient(Exception ex)
		{
			var sqlException = ex as SqlException;
			bool transient = !retryScope.Committed
				&& (inner.IsTransient(ex) || (isTransient != null && isTransient(ex))
					|| (sqlException != null && sqlException.Errors.Cast<SqlError>().Any(e => e.Number == retryScope.ConcurrencyExceptionNumber)));
			hadTransientError |= transient;
			return transient;
		}

		internal bool HadTransientError()
		{
			return hadTransientError;
		}
	}

	internal static class RetryScopeFactory
	{
		internal static RetryScope Create()
		{
			return new RetryScope();
		}
	}

	/// <summary>
	/// One usage change and its retries: the procedure raises ConcurrencyExceptionNumber when another writer
	/// came first, and SystemActivationID names the change so a retry after a commit is not booked twice.
	/// </summary>
	internal class RetryScope : IDisposable
	{
		internal int ConcurrencyExceptionNumber { get; } = 50001;

		internal Guid SystemActivationID { get; } = Guid.NewGuid();

		internal bool Committed { get; private set; }

		internal void ValidateCommitted(bool committed)
		{
			Committed = committed;
		}

		public void Dispose()
		{
		}
	}
}
