using System;
using System.Configuration;

namespace Galtarix.Licensing
{
	/// <summary>
	/// Process-wide licensing settings, read from the app settings: LicensingCacheSeconds (how long cached usage
	/// stays current, default 60), LicensingSharedLicense (usage booked through the shared in-memory entries,
	/// default false).
	/// </summary>
	internal static class ContextProvider
	{
		internal static TimeSpan DefaultTimeout()
		{
			int seconds;
			return TimeSpan.FromSeconds(int.TryParse(ConfigurationManager.AppSettings["LicensingCacheSeconds"], out seconds) ? seconds : 60);
		}

		internal static bool UseSharedLicense()
		{
			bool shared;
			return bool.TryParse(ConfigurationManager.AppSettings["LicensingSharedLicense"], out shared) && shared;
		}
	}

	/// <summary>
	/// The tenant this process serves when a caller names none: the app setting LicensingTenantCode.
	/// </summary>
	internal class TenantContext
	{
		internal string TenantCode { get; private set; }

		internal static TenantContext Current()
		{
			return new TenantContext { TenantCode = ConfigurationManager.AppSettings["LicensingTenantCode"] };
		}
	}
}
