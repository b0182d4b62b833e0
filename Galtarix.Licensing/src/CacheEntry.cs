/*
 * Keeps a process-wide, two-level registry of CacheEntry objects, keyed first by activation id and
 * then by license id, so callers such as LicenseUsageCache share one entry per pair. GetOrCreate
 * and GetEntriesFor build the two levels lazily on ConcurrentDictionary, and RemoveEntry drops an
 * activation once its inner map is empty. AllEntries, InvalidateAll and HasPendingUsage walk the
 * registry and call BackupCacheToTablesOnTerminate on the entries. Each entry adds usage to Offset
 * atomically and stamps the time, while one static exception slot is shared by every entry and
 * read by LicenseUsageCache.ThrowPendingError.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Galtarix.Licensing.SharedData;
using Galtarix.SAL.Common;

namespace Galtarix.Licensing
{
    /// <summary>
    /// Cache can be taken for each Instance
    /// </summary>
    internal partial class CacheEntry
    {
        /// <summary>
        /// This is a single static slot shared by all entries. SetPendingException overwrites it,
        /// so only the most recently set exception is kept.
        /// </summary>
        private static Exception cacheException = null;
        /// <summary>
        /// Cache entries per activation id and license id
        /// </summary>
        readonly protected static ConcurrentDictionary<Guid, ConcurrentDictionary<int, CacheEntry>> entriesByActivation =
                    new ConcurrentDictionary<Guid, ConcurrentDictionary<int, CacheEntry>>();

        readonly object dataLock;

        private long offset;
        private readonly ActivationContext activation;
        internal readonly int licenseId;

        #region variables need for cache for each instance
        /// <summary>
        /// It is captured once in the constructor. GetOrCreate compares it with the id the
        /// activation reports now before reusing an entry.
        /// </summary>
        private Guid activationId;
        private string connectionString;
        private DateTime cacheTimestamp;
        private LicenseUsageDetailCollection cache;
        private DateTime cacheBackupDateTime;
        #endregion


        #region Properties
        public static Exception CacheException
        {
            get { return cacheException; }
        }

        protected static void SetPendingException(Exception value)
        {
            cacheException = value;
        }

        protected CacheEntry(string connectionString, ActivationContext activation, int licenseId)
        {
            this.dataLock = new object();

            // MinValue means no backup has happened yet, so any real timestamp compares as newer.
            // For example, LicenseUsageCache then prefers its own shared cache over this entry's
            // copy.
            this.CacheBackupDateTime = DateTime.MinValue;

            this.ConnectionString = connectionString;

            this.activation = activation;
            this.licenseId = licenseId;
            activationId = activation.GetActivation().ActivationId;
        }


        public string ConnectionString
        {
            get { return connectionString; }
            private set { connectionString = value; }

        }

        public string AssemblyPath
        {
            get { return activation.AssemblyPath; }
        }

        public string ActivationName
        {
            get { return activation.AssemblyName; }
        }
        private DateTime CacheTimestamp
        {
            get { return cacheTimestamp; }
            set { cacheTimestamp = value; }
        }


        /// <summary>
        /// Keep the in memory cache data saved in a seperate variable
        /// So that the changes done in cache will not remain if cache is modified before ever backup
        /// </summary>
        public LicenseUsageDetailCollection Cache
        {
            get
            {
                if (cache == null)
                    return null;

                // The getter returns a clone so callers can change the collection without altering
                // the stored data. It returns null until a collection has been assigned.
                return cache.Clone();
            }

            private set { cache = value; }
        }

        public DateTime CacheBackupDateTime
        {
            get { return cacheBackupDateTime; }
            private set { cacheBackupDateTime = value; }
        }

        public long Offset
        {
            get { return offset; }
        }
        #endregion

        public void AddUsage(long million)
        {
            // Interlocked.Add keeps concurrent additions from being lost: two threads adding 3 and
            // 5 to 10 leave 18. The timestamp write after it is not part of that atomic step.
            Interlocked.Add(ref offset, million);

            CacheTimestamp = DateUtility.UtcNow();
        }

        #region Static methods
        public static CacheEntry GetOrCreate(string connectionString, ActivationContext activation, int licenseId)
        {
            var existingEntry = FindEntry(activation, licenseId);
            // An entry is reused only when it was built for the activation id the context reports
            // now; otherwise a fresh entry is created.
            if (existingEntry != null && existingEntry.activationId == activation.GetActivation().ActivationId)
            {
                return existingEntry;
            }

            var newCacheItem = new CacheEntry(connectionString, activation, licenseId);
            // AddOrUpdate stores the new entry even if another thread inserted one for this
            // license id in the meantime. The last caller wins, and the object returned is the one
            // stored.
            return GetEntriesFor(activation).AddOrUpdate(licenseId, newCacheItem, (key, value) => newCacheItem);
        }

        protected static ConcurrentDictionary<int, CacheEntry> GetEntriesFor(ActivationContext activation)
        {
            if (entriesByActivation.TryGetValue(activation.GetActivation().ActivationId, out var oCacheCollection))
            {
                return oCacheCollection;
            }

            // This is reached only on a lookup miss. The update delegate returns the existing
            // value, so a map added by another thread between the two calls is kept rather than
            // replaced.
            return entriesByActivation.AddOrUpdate(activation.GetActivation().ActivationId, new ConcurrentDictionary<int, CacheEntry>(), (key, value) => value);
        }

        protected static CacheEntry FindEntry(ActivationContext activation, int licenseId)
        {
            if (entriesByActivation.TryGetValue(activation.GetActivation().ActivationId, out var oCacheCollection)
                && oCacheCollection.TryGetValue(licenseId, out var oCache))
            {
                return oCache;
            }

            return null;
        }

        /// <summary>
        /// Remove instance from cache
        /// </summary>
        /// <param name="cacheManagerInstance"></param>
        protected static void RemoveEntry(CacheEntry cacheManagerInstance)
        {
            // It uses the id the activation reports now, not the id captured at construction.
            RemoveEntry(cacheManagerInstance.activation.GetActivation().ActivationId, cacheManagerInstance.licenseId);
        }

        protected static void RemoveEntry(Guid activationid, int licenseId)
        {
            //if activationid is present in cache then only perform the actions
            if (entriesByActivation.TryGetValue(activationid, out ConcurrentDictionary<int, CacheEntry> cacheList))
            {
                //if instance is present in cache then remove the instance from cache
                cacheList.TryRemove(licenseId, out CacheEntry cacheManagerInstanceToRemove);

                // When the last license id goes, the whole activation map is dropped. Another
                // thread may add to that map between the count check and the removal, so a removed
                // map that is not empty is put back with TryAdd.
                if (cacheList.Count == 0)
                {
                    //removing the activation id from cache since none of its license ids is in use
                    entriesByActivation.TryRemove(activationid, out var instanceCollection);

                    //check if entries were added to the removed collection in the meantime
                    if (instanceCollection != null && instanceCollection.Count > 0)
                    {
                        // the collection is added back into the cache.
                        entriesByActivation.TryAdd(activationid, instanceCollection);
                    }
                }
            }
        }

        /// <summary>
        /// It returns a materialized list, so callers iterate a snapshot that later additions or
        /// removals do not change.
        /// </summary>
        public static IEnumerable<CacheEntry> AllEntries()
        {
            // run through each activation id's cachelist and return all available instances
            return entriesByActivation.SelectMany(cachelist => cachelist.Value).Select(item => item.Value).ToList();
        }


        /// <summary>
        /// Only entries under this activation's id are visited, and forceBackup is passed through
        /// to each one. GetEntriesFor creates an empty map if none exists yet.
        /// </summary>
        public static void InvalidateAll(string connectionString, ActivationContext activation, bool forceBackup = false)
        {
            foreach (var cacheItem in GetEntriesFor(activation).Values)
            {
                cacheItem.BackupCacheToTablesOnTerminate(forceBackup);
            }
        }

        public static bool HasPendingUsage()
        {
            // The non-short-circuit | makes BackupCacheToTablesOnTerminate run on every entry,
            // even after one has returned true. The result is true if any entry returned true, and
            // false for an empty registry.
            return AllEntries().Aggregate(false, (pending, cacheItem) => pending | cacheItem.BackupCacheToTablesOnTerminate(false));
        }
        #endregion
    }
}
