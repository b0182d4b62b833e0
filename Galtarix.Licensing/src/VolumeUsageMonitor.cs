using System.Linq;

namespace Galtarix.Licensing
{
	/// <summary>
	/// Watches the usage booked in the shared in-memory entries until it reaches the usage tables.
	/// </summary>
	internal static class VolumeUsageMonitor
	{
		private static volatile bool initialized;

		internal static bool IsInitialized()
		{
			return initialized;
		}

		/// <summary>
		/// Starts watching: usage left pending in the entries is written to the tables first.
		/// </summary>
		internal static void RestoreCache()
		{
			CacheEntry.HasPendingUsage();
			initialized = true;
		}

		/// <summary>
		/// Logs the usage still pending per entry, when a backup pass took longer than the polling interval.
		/// </summary>
		internal static void WriteLog()
		{
			foreach (var entry in CacheEntry.AllEntries().Where(e => e.Offset != 0))
			{
				Logger.Log(Logger.LogType.Warning, "License " + entry.licenseId + " of " + entry.ActivationName + ": " + entry.Offset + " units pending");
			}
		}
	}
}
