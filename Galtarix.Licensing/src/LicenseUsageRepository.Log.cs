using System;

namespace Galtarix.Licensing
{
	internal partial class LicenseUsageRepository
	{
		/// <summary>
		/// Logs a failed usage change with the license and the system activation it was meant for.
		/// </summary>
		protected void LogRetryExceptionInformation(Exception exception, int licenseId, ActivationContext activation)
		{
			Logger.Log(Logger.LogType.Warning, exception, "Usage change of license " + licenseId + " for system activation " + activation.SystemActivationId() + " failed: ");
		}
	}
}
