using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Galtarix.Licensing.Activation;
using LicenseTypes = Galtarix.Licensing.Activation.LicenseTypes;
using Galtarix.Licensing.SharedData;
using Galtarix.SAL.Common;

namespace Galtarix.Licensing
{
    /// <summary>
    /// Holds one activation's cached usage lines; every swap of the collection and its timestamp
    /// happens under the write lock, and readers only ever get a clone.
    /// </summary>
    internal class LicenseUsageCache
    {
        private readonly string connectionString;
        private readonly ActivationContext activation;
        private DateTime m_cacheTimestamp;

        internal DateTime CacheTimestamp
        {
            get { return m_cacheTimestamp; }
            private set { m_cacheTimestamp = value; }
        }

        private readonly ReaderWriterLockSlim cacheLock = new ReaderWriterLockSlim();

        private LicenseUsageDetailCollection m_licUsageCache = new LicenseUsageDetailCollection();

        public LicenseUsageCache(string connectionString, ActivationContext activation)
        {
            this.connectionString = connectionString;
            this.activation = activation;
        }

        public void RefreshActivation()
        {
            if (string.IsNullOrEmpty(activation.AssemblyPath))
                return;

            CacheEntry.InvalidateAll(connectionString, activation, false);
        }

        /// <summary>
        /// Returns false and leaves the cache alone while it is younger than the interval; a zero
        /// interval always forces a reload.
        /// </summary>
        public bool TryRefresh(TimeSpan cacheResetInterval)
        {
            // If we aren't doing cache reset at all or if the cache is not yet "old" then return without reset
            if (m_licUsageCache != null
                    && (DateUtility.UtcNow() - this.m_cacheTimestamp) < cacheResetInterval
                    && TimeSpan.Zero != cacheResetInterval)
            {
                return false;
            }

            // The interval is handed to the activation before the entries are flushed, so the
            // flush runs with the new setting.
            activation.SetInterval(cacheResetInterval);

            if (!string.IsNullOrEmpty(activation.AssemblyPath))
            {
                CacheEntry.InvalidateAll(connectionString, activation, false);
            }

            // MNT-16312
            // this approach is not thread safe and can cause that some TA instance does not increment proper license
            // to avoid that value from cache is updated out of the critical section
            var newCache = LicenseContext.GetCurrent(connectionString).ReadLicenseUsage(activation);

            // Only the reference swap and timestamp sit inside the write lock, so readers never
            // see a new collection paired with an old timestamp.
            using (new SimpleWriteLockScope(this.cacheLock))
            {
                this.m_licUsageCache = newCache;
                this.CacheTimestamp = DateUtility.UtcNow();
            }
            return true;
        }

        /// <summary>
        /// Hands out a clone taken under the read lock, so callers can enumerate or change it
        /// without holding the lock or affecting the shared collection.
        /// </summary>
        public LicenseUsageDetailCollection Cache
        {
            get
            {
                using (new ReadLockScope(this.cacheLock))
                {
                    return this.m_licUsageCache.Clone();
                }
            }
        }

        public long MaxNumberOfUsagesOnCachedLine
        {
            get
            {
                // Adds id, count and version hash for every line, so the result is a combined
                // figure over all lines rather than the count on any single line.
                return Cache.Sum(d => ((long)d.LicenseId + d.UsageCount + Convert.ToInt64(d.Version.GetHashCode())));
            }
        }

        /// <summary>
        /// The stationLicense and overflow arguments are not passed on; the shared call returns the
        /// lines that replace the whole cache.
        /// </summary>
        public LicenseUsageDetailCollection UseStationOnPremise(int instanceId, long million, LicenseTypes.StationLicense stationLicense, long overflow, ref List<LicenseCounterState> sharedLicLines, out long inInstance, ref Guid threadId)
        {
            var licenseData = LicenseContext.GetCurrent(connectionString).UseSharedStationOnPremise(activation, instanceId, million, activation.AssemblyName, ref sharedLicLines, out inInstance, ref threadId);

            using (new SimpleWriteLockScope(this.cacheLock))
            {
                this.m_licUsageCache = licenseData;
                CacheTimestamp = DateUtility.UtcNow();
            }

            return licenseData;
        }

        public LicenseUsageDetailCollection UseSharedStation(int instanceId, long million, LicenseTypes.StationLicense stationLicense, long overflow)
        {
            var licenseData = LicenseContext.GetCurrent(connectionString).UseSharedStation(activation, instanceId, million, stationLicense, overflow);

            using (new SimpleWriteLockScope(this.cacheLock))
            {
                this.m_licUsageCache = licenseData;
                CacheTimestamp = DateUtility.UtcNow();
            }

            return licenseData;
        }
        /// <summary>
        /// Shared licensing books usage against per-instance entries in memory; otherwise the
        /// booking goes straight through the license context.
        /// </summary>
        public LicenseUsageDetailCollection UseVolumeLicense(int instanceId, LicenseTypes.VolumeLicense volumeLicense, LicenseTypes.VolumeLicense overflowLicense, long million)
        {
            if (ContextProvider.UseSharedLicense())
            {
                // The monitor cache is restored only when usage is actually being added, so
                // read-only calls leave it uninitialised.
                if (!VolumeUsageMonitor.IsInitialized() && million > 0)
                {
                    VolumeUsageMonitor.RestoreCache();
                }

                return UseSharedVolumeLicenses(instanceId, volumeLicense, overflowLicense, million);
            }

            return UseVolumeLicenses(volumeLicense, overflowLicense, million);
        }
        private LicenseUsageDetailCollection UseSharedVolumeLicenses(int instanceId, LicenseTypes.VolumeLicense volumeLicense, LicenseTypes.VolumeLicense overflowLicense, long million)
        {
            var newLines = new LicenseUsageDetailCollection();

            // A default timestamp means this cache was never loaded, so it is force-loaded before
            // it is compared with the instance entry.
            if (CacheTimestamp == default(DateTime))
                TryRefresh(TimeSpan.FromTicks(0));

            var cacheMgr = CacheEntry.GetOrCreate(connectionString, activation, instanceId);

            //Check the timestamp to see if the data is current. If not, use the data of the instance entry
            var licUsageCache = CacheTimestamp >= cacheMgr.CacheBackupDateTime ? Cache : cacheMgr.Cache;

            // If we don't actually need to commit new data,
            // just return the cached data              
            if (million <= 0)
                return licUsageCache;

            // The offset is raised by the full amount even if the license limits below cannot
            // absorb all of it.
            cacheMgr.AddUsage(million);

            // Compose list of prospective lines in cache
            // Current values should be incremented

            // Compose a list of new lines
            // to be added to our current prospective cache lines..

            // Some of these license usage "lines" may not have been added to the cache.
            // We might have reached license limits...
            // We loop through the lines. Updating prospective lines in our cache. 

            // Find the volume licenses that are possible NOW
            if (million > 0 && volumeLicense != null)
            {
                // Main license lines are filled first; million comes back reduced by what they
                // took, and only the remainder reaches the overflow license.
                newLines.AddRange(BatchUsageDetailsForSingleLicense(licUsageCache, volumeLicense, ref million));
            }

            // Are there any overflow licenses?
            if (million > 0 && overflowLicense != null)
            {
                newLines.AddRange(BatchUsageDetailsForSingleLicense(licUsageCache, overflowLicense, ref million));
            }

            // write our lines to cache
            // now add our list of new license usage lines to our cached subset...
            var missingNewLines = (from cachedLine in licUsageCache
                                   let existingLine = (from newLine
                                                       in newLines
                                                       where newLine.Key == cachedLine.Key
                                                       select newLine).FirstOrDefault()
                                   where existingLine == null
                                   select cachedLine);

            newLines.AddRange(missingNewLines);

            // and update the cache with the new lines
            using (new SimpleWriteLockScope(this.cacheLock))
            {
                this.m_licUsageCache = newLines;
                CacheTimestamp = DateUtility.UtcNow();
            }

            return newLines;
        }

        /// <summary>
        /// Fills each possible line up to its MaxUsage and subtracts what was placed from million;
        /// expired lines, and lines met after million reaches zero, are only copied through if
        /// already cached.
        /// </summary>
        private LicenseUsageDetailCollection BatchUsageDetailsForSingleLicense(LicenseUsageDetailCollection licUsageCache, LicenseTypes.VolumeLicense oLicense, ref long million)
        {
            var updatedLines = new LicenseUsageDetailCollection();
            foreach (var activationDetail in LicenseUsageDetailData.GetPossibleDetailLines(activation.SystemActivationId(), activation.CurrentDate(), oLicense))
            {

                // A cached line matches only if license, period, expiry, volume type and system
                // activation id are all equal.
                var existingDetailLine = (from d in licUsageCache
                                          where
                                          d.LicenseId == activationDetail.LicenseId &&
                                          d.StartDate == activationDetail.StartDate &&
                                          d.EndDate == activationDetail.EndDate &&
                                          d.ExpirationDate == activationDetail.ExpirationDate &&
                                          d.VolumeType == activationDetail.VolumeType &&
                                            d.SystemActivationId == activationDetail.SystemActivationId
                                          select d).FirstOrDefault();

                // Expired licenses must not inflate volumes
                if (activationDetail.ExpirationDate.HasValue && activationDetail.ExpirationDate.Value.Date < activation.CurrentDate().Date
                    || million <= 0)
                {
                    if (existingDetailLine != null)
                    {
                        updatedLines.Add(existingDetailLine);
                    }
                    continue;
                }

                long currentValue = existingDetailLine?.UsageCount ?? 0;

                // the most we can have is what is: max - already used, the most that we can put in is the difference
                long newValue = currentValue + million < activationDetail.MaxUsage ? currentValue + million : activationDetail.MaxUsage;
                long difference = newValue - currentValue;
                million = million - difference;

                // Every updated line gets fresh Guids, so it replaces the cached line rather than
                // editing it.
                updatedLines.Add(new LicenseUsageDetailData(
                    Guid.NewGuid(),
                    activation.SystemActivationId(),
                    activationDetail.LicenseId,
                    activationDetail.VolumeType,
                    activationDetail.ExpirationDate,
                    newValue,
                    activationDetail.PeriodStart,
                    activationDetail.Updated,
                    Guid.NewGuid(),
                    activationDetail.MaxUsage,
                    activationDetail.PeriodTime,
                    activationDetail.StartDate,
                    activationDetail.EndDate
                    ));
            }

            return updatedLines;
        }

        private LicenseUsageDetailCollection UseVolumeLicenses(LicenseTypes.VolumeLicense oLicense, LicenseTypes.VolumeLicense oOverflowLicense, long million)
        {
            var licenseData = LicenseContext.GetCurrent(connectionString).UseVolume(activation, Cache, oLicense, oOverflowLicense, million);

            using (new SimpleWriteLockScope(this.cacheLock))
            {
                this.m_licUsageCache = licenseData;
                CacheTimestamp = DateUtility.UtcNow();
            }

            return licenseData;
        }

        /// <summary>
        /// The pending exception is static and shared by all entries, so an error raised for one
        /// activation is rethrown here for any of them.
        /// </summary>
        public void ThrowPendingError()
        {
            if (CacheEntry.CacheException != null)
            {
                throw CacheEntry.CacheException;
            }
        }
    }
}
