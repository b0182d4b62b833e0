using System;
using System.Threading;
using Galtarix.Licensing.Activation.LicenseTypes;
using Galtarix.SAL.Common;

namespace Galtarix.Licensing
{
    internal partial class CacheEntry
    {
        /// <summary>
        /// Books the usage added since the last backup (Offset) on the entry's volume license and its rollover,
        /// and keeps the lines the database returns. Without pending usage only a forced backup runs, and it only
        /// re-reads the lines. A failure is kept as the pending exception and the usage stays pending.
        /// Returns whether there was usage to write.
        /// </summary>
        internal bool BackupCacheToTablesOnTerminate(bool force)
        {
            lock (dataLock)
            {
                var pending = Interlocked.Read(ref offset);
                if (pending <= 0 && !force)
                {
                    return false;
                }

                try
                {
                    var rolloverId = LicStaticInfo.GetRollOverLicenseId(licenseId);
                    var license = activation.GetLicenseById(licenseId) as VolumeLicense;
                    var rollover = rolloverId != licenseId ? activation.GetLicenseById(rolloverId) as VolumeLicense : null;
                    Cache = LicenseContext.GetCurrent(ConnectionString).UseVolume(activation, Cache, license, rollover, pending);
                    Interlocked.Add(ref offset, -Math.Max(0, pending));
                    CacheBackupDateTime = DateUtility.UtcNow();
                    SetPendingException(null);
                }
                catch (Exception ex)
                {
                    SetPendingException(ex);
                    Logger.Log(ex);
                }

                return pending > 0;
            }
        }
    }
}
