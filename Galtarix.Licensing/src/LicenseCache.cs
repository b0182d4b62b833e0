/*
 * Keeps one LicenseCache per deployment type and tenant in the process-wide MemoryCache.Default,
 * and each instance pairs an ActivationContext with a LicenseUsageCache built from the same
 * connection string. GetOrCreate pushes the caller's timeout into both objects on every call, hit
 * or miss, which also asks the usage cache to refresh. GetLicenseInfos joins the activated
 * licenses with the cached usage rows by license id and builds LicenseInfo records with station,
 * volume, absolute, term and reserve figures, all judged against the server's clock. Smaller
 * helpers check device ids against equivalency tables, compute remaining units, and forward
 * publish and audit calls to the activation context.
 */
namespace Galtarix.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.Caching;
    using ACLicInf;
    using Activation;
    using Activation.LicenseTypes;
    using SharedData;
    using SharedData.Properties;
    using SAL.Common;

    internal partial class LicenseCache
    {
        /// <summary>
        /// Created in the constructor and also exposed through DataProvider, so both names refer to
        /// the same object.
        /// </summary>
        private readonly ActivationContext m_dataProvider;
        /// <summary>
        /// Built with DataProvider, so it must be created after m_dataProvider, which the
        /// constructor's order ensures.
        /// </summary>
        private readonly LicenseUsageCache m_license;

        // use a cache for instances, per tenant and deployment type
        internal static LicenseCache GetOrCreate(string connectionString, string tenantCode, string deploymentType, TimeSpan timeout)
        {
            // Both parts are lower-cased, so lookups ignore case. The connection string is not
            // part of the key, so a later call for the same tenant and type gets the instance
            // built with the first connection string.
            var cacheKey = MakeCacheKey(deploymentType, tenantCode);
            var cacheItem = MemoryCache.Default.GetCacheItem(cacheKey);

            // A missing entry, or one holding a value that is not a LicenseCache, leads to a new
            // instance.
            LicenseCache instance = null;
            if (cacheItem != null)
            {
                instance = cacheItem.Value as LicenseCache;
            }
            if (instance == null)
            {
                instance = new LicenseCache(connectionString, tenantCode, deploymentType);
                // AddOrGetExisting keeps any entry already stored under the key, and its return
                // value is not used, so the instance returned is the one built on this call. The
                // default policy sets no expiration, so the entry stays until Evict, ClearAll or
                // the cache's own memory trimming removes it.
                MemoryCache.Default.AddOrGetExisting(cacheKey, instance, new CacheItemPolicy());
            }

            // Runs for cached and new instances alike, so every lookup resets the timeout and
            // calls TryRefresh with it.
            instance.SetServiceTimeout(timeout);
            return instance;
        }

        private static string MakeCacheKey(string serverType, string tenantCode)
        {
            // For example, "Web" and "ACME" give
            // "galtarix-base-web:acme:aggregatelicensingservice". ToLower uses the current
            // culture, and a null argument throws NullReferenceException.
            return string.Format(CultureInfo.InvariantCulture, "galtarix-base-{0}:{1}:aggregatelicensingservice", serverType.ToLower(), tenantCode.ToLower());
        }

        internal static LicenseCache GetOrCreate(string connectionString, string tenantCode, string deploymentType)
        {
            // Same as the four-argument overload, with ContextProvider.DefaultTimeout() as the
            // timeout.
            return GetOrCreate(connectionString, tenantCode, deploymentType, ContextProvider.DefaultTimeout());
        }

        internal static LicenseCache Evict(string serverType, string tenantCode)
        {
            var cacheKey = MakeCacheKey(serverType, tenantCode);
            // The key is built exactly as in GetOrCreate, with serverType in the deploymentType
            // position. Returns the removed instance, or null when nothing was stored or the
            // stored value was not a LicenseCache.
            return MemoryCache.Default.Remove(cacheKey) as LicenseCache;
        }

        internal static void ClearAll()
        {
            // Removes every entry in MemoryCache.Default, not only the keys made by MakeCacheKey.
            foreach (var pair in MemoryCache.Default)
            {
                MemoryCache.Default.Remove(pair.Key);
            }
        }

        internal static string GaltarixMachineId => LicStaticInfo.GaltarixMachineId;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionString"> Connection string. </param>
        /// <param name="tenantCode"> Name of the tenant. </param>
        /// <param name="deploymentType"> Deployment type. </param>
        private LicenseCache(string connectionString, string tenantCode, string deploymentType)
        {
            m_dataProvider = new ActivationContext(connectionString, tenantCode, deploymentType);
            m_license = new LicenseUsageCache(connectionString, DataProvider);
        }

        public void Update(string licenseName)
        {
            // First refreshes the activation, then unregisters the named license, then refreshes
            // usage with TimeSpan.Zero rather than the configured timeout that SetServiceTimeout
            // passes.
            m_license.RefreshActivation();

            DataProvider.UnRegisterLicense(licenseName);

            m_license.TryRefresh(TimeSpan.Zero);

        }

        public ActivationContext DataProvider
        {
            get { return m_dataProvider; }
        }

        public int Checksum
        {
            // The sum is reduced modulo Int32.MaxValue before the cast. For a non-negative sum the
            // result fits in an int, e.g. 2147483650 becomes 3.
            get { return (int) ((m_dataProvider.Base62MachineId + m_license.MaxNumberOfUsagesOnCachedLine) % Int32.MaxValue); }
        }

        private void SetServiceTimeout(TimeSpan ts)
        {
            // The context gets the timeout before the usage cache refreshes with the same value.
            m_dataProvider.SetServiceTimeout(ts);
            m_license.TryRefresh(ts);
        }

        public int CountLicenses()
        {
            // Leaves out the six metadata kinds (name, header, checksum, machine id, expiration,
            // date unlock). GetLicenseInfos uses the same filter and adds one record per remaining
            // license, so the two counts agree.
            return DataProvider.Licenses().Count(i => !(i is LicenseName || i is LicenseHeader || i is LicenseChecksum || i is MachineIdLicense || i is Expiration || i is DateUnlock));
        }

        public IEnumerable<ILicenseInfo3> GetLicenseInfos()
        {
            var returned = new List<LicenseInfo>();
            var lics = DataProvider.Licenses().Where(i => !(i is LicenseName || i is LicenseHeader || i is LicenseChecksum || i is MachineIdLicense || i is Expiration || i is DateUnlock));



            foreach (var lic in lics)
            {
                var licenseId = lic.LicenseID;

                // Deferred query over the usage cache rows for this license, enumerated once by
                // the loop below.
                var licDetails = m_license.Cache.Where(i => i.LicenseId == licenseId);

                var expDate = DateUtility.UninitializedDate;

                // Initialize station usage count to 0 for station licenses, -1 for all others.
                long stationUsageCount = (lic is StationLicense) ? 0 : -1;

                // Initialize volume usage count to 0 for volume licenses, -1 for all others.
                long volumeUsageCount = (lic is VolumeLicense) ? 0 : -1;

                // Initialize Period Start date (for volume licenses).
                var periodStartDate = DateUtility.UninitializedDate;

                // Initialize Abolute Volume usage count (for volume licenses).
                var absoluteVolumeUsageCount = (long)-1;

                // Usage per term, filled from Expiring rows. Dictionary.Add throws
                // ArgumentException if two rows share a term key.
                var termUsageCountTypeList = new Dictionary<TermTypeKey, long>();

                // StationReserve rows that have a start date are grouped by term key and then
                // keyed by local expiration time. Rows without a start date go into the flat
                // dictionary below. A repeated expiration time under the same group throws.
                var termAdditionTypeList = new Dictionary<TermTypeKey, Dictionary<DateTime, LicenseUsageDetailData>>();
                var termAdditionExpirationTypeList = new Dictionary<DateTime, LicenseUsageDetailData>();

                foreach (var detail in licDetails)
                {
                    // For Station, Periodic and Absolute rows the last matching row wins. Volume
                    // types not listed here are ignored.
                    switch (detail.VolumeType)
                    {
                        case VolumeType.Station:
                            stationUsageCount = detail.UsageCount;
                            break;
                        case VolumeType.StationReserve:
                            // A reserve row without a start date that expires after the current
                            // server time overrides the station usage count.
                            if (!detail.StartDate.HasValue && detail.ExpirationDate > DataProvider.ServerDateTime())
                            {
                                stationUsageCount = detail.UsageCount;
                            }
                            if (!detail.StartDate.HasValue)
                            {
                                termAdditionExpirationTypeList.Add(detail.ExpirationDate.Value.ToLocalTime(), detail);
                            }
                            else
                            {
                                var key = TermTypeKey.BuildKey(detail.StartDate, detail.EndDate.Value);
                                if (!termAdditionTypeList.ContainsKey(key))
                                {
                                    termAdditionTypeList[key] = new Dictionary<DateTime, LicenseUsageDetailData>();
                                }
                                termAdditionTypeList[key].Add(detail.ExpirationDate.Value.ToLocalTime(), detail);
                            }
                            break;
                        case VolumeType.Periodic:
                            volumeUsageCount = detail.UsageCount;
                            // The period start is only taken when the row carries one; otherwise
                            // it may be computed from the license further down.
                            if (detail.PeriodStart.HasValue)
                            {
                                periodStartDate = detail.PeriodStart.Value;
                            }
                            break;
                        case VolumeType.Absolute:
                            absoluteVolumeUsageCount = detail.UsageCount;
                            break;
                        case VolumeType.Expiring:
                            // EndDate is dereferenced with .Value, so Expiring rows need an end
                            // date.
                            termUsageCountTypeList.Add(TermTypeKey.BuildKey(detail.StartDate, detail.EndDate.Value), detail.UsageCount);
                            break;
                    }
                }

                // -1 sentinels for fields that do not apply to this license kind; they stay -1
                // unless a matching branch below sets them.
                long unit = -1;
                var periodicVolumeType = (VolumeLicense.PeriodEnum)(-1);
                long periodicVolumeMax = -1;
                long absoluteVolumeMax = -1;
                var reserveUnits = new List<IReserveFeature>();
                var expDateLic = lic as ExpirationLicense;
                if (expDateLic != null)
                {
                    expDate = expDateLic.Date;
                }

                var stationLicense = lic as StationLicense;
                if (stationLicense != null)
                {
                    unit = stationLicense.Unit;
                    // For each of ReserveOccurrencesPerYear slots, the i-th earliest reserve row
                    // is used. A future date gives that row's usage count, a past or current date
                    // gives the station unit, and a missing row gives (0, UninitializedDate). For
                    // example, with 3 slots and rows dated in the past and in the future, the
                    // slots are (unit, past), (row usage, future), (0, uninitialized).
                    if(!stationLicense.TermOnly) { 
                        var startDates = termAdditionExpirationTypeList.Keys.ToList();
                        startDates.Sort();
                        for (var i = 0; i < stationLicense.ReserveOccurrencesPerYear; i++)
                        {
                            ReserveFeature reserveUnit;
                            if (startDates.Count > i)
                            {
                                var startDate = startDates[i];
                                    reserveUnit = startDate > DataProvider.ServerDateTime() ?
                                    new ReserveFeature(termAdditionExpirationTypeList[startDate].UsageCount, startDate) :
                                    new ReserveFeature(unit, startDate);
                                }
                            else
                            {
                                reserveUnit = new ReserveFeature(0, DateUtility.UninitializedDate);
                            }
                            reserveUnits.Add(reserveUnit);
                        }//for
                    }//!TermOnly
                }
                else
                {
                    var volumeLicense = lic as VolumeLicense;
                    if (volumeLicense != null)
                    {
                        periodicVolumeType = volumeLicense.PeriodicVolumeTime;
                        periodicVolumeMax = volumeLicense.PeriodicVolumeMax;
                        // The license computes the period start only when no usage row supplied
                        // one and the period type is neither -1 nor None. A null result leaves the
                        // date uninitialized.
                        if (periodStartDate == DateUtility.UninitializedDate
                            && (int)volumeLicense.PeriodicVolumeTime != -1
                            && volumeLicense.PeriodicVolumeTime != VolumeLicense.PeriodEnum.None)
                        {
                            var dateNullable = volumeLicense.PeriodStart(m_dataProvider.ServerDateTime());
                            if (dateNullable != null)
                            {
                                periodStartDate = dateNullable.Value;
                            }
                        }
                        absoluteVolumeMax = volumeLicense.AbsoluteVolumeMax;
                        // A license that has an absolute maximum but no Absolute usage row reports
                        // 0 used instead of -1.
                        if (absoluteVolumeMax >= 0 && absoluteVolumeUsageCount < 0)
                        {
                            absoluteVolumeUsageCount = 0;
                        }
                    }
                }

                var terms = new List<ITermLicense>();
                var termLicense = lic as LicenseWithTerms;
                if (termLicense != null)
                {

                    foreach (var termType in termLicense.GetAllTermLicenses())
                    {
                        var reserveUnitsPerTerm = new List<IReserveFeature>();
                        // Rollover station licenses get reserve slots per term, built from that
                        // term's reserve rows in the same earliest-first way. A slot whose date is
                        // not in the future gets the term's MaxUnits while the term is unexpired,
                        // otherwise 0.
                        if (lic.IsRollover && lic is StationLicense)
                        {
                            var startDates = termAdditionTypeList.ContainsKey(termType.Key) ? termAdditionTypeList[termType.Key].Keys.ToList() : new List<DateTime>();
                            startDates.Sort();
                            for (var i = 0; i < termType.ReserveOccurrencesPerTerm; i++)
                            {
                                ReserveFeature reserveUnit;
                                if (startDates.Count > i)
                                {
                                    var startDate = startDates[i];
                                    reserveUnit = startDate > DataProvider.ServerDateTime() ?
                                        new ReserveFeature(
                                                termAdditionTypeList[termType.Key][startDate].UsageCount,
                                                startDate)
                                        : new ReserveFeature(
                                                !termType.IsExpired(DataProvider.ServerDateTime()) ? termType.MaxUnits
                                                : 0,
                                                startDate);
                                }
                                else
                                {
                                    reserveUnit = new ReserveFeature(0, DateUtility.UninitializedDate);
                                }

                                reserveUnitsPerTerm.Add(reserveUnit);
                            }
                        }



                        // Usage defaults to 0 when no Expiring row matched this term's key.
                        var usage = termUsageCountTypeList.ContainsKey(termType.Key)
                            ? termUsageCountTypeList[termType.Key]
                            : 0;
                        // An expired volume term is reported with 0 maximum units but keeps its
                        // recorded usage.
                        if (termType is ExpirableVolumeType)
                        {
                            terms.Add(
                                new ExpirableVolume(
                                !termType.IsExpired(DataProvider.ServerDateTime()) ? termType.MaxUnits
                                : 0,
                                usage,
                                termType.EndDate));
                        }
                        else
                        {
                            var type = termType as TermLicenseType;
                            // Only TermLicenseType terms become TermLicense records. For station
                            // and volume licenses, terms with negative MaxUnits are dropped; for
                            // other license kinds they are kept.
                            if (type != null &&
                                ((lic is StationLicense || lic is VolumeLicense) ? termType.MaxUnits >= 0 : true ))
                            {
                                terms.Add(
                                    new TermLicense(
                                        termType.StartDate,
                                        termType.EndDate,
                                        termType.MaxUnits,
                                        usage,
                                        termType.WarningDays,
                                        termType.RolloverId,
                                        termType.RolloverUnits,
                                        reserveUnitsPerTerm.ToArray()));
                            }
                        }
                    }


                    // For non-rollover station licenses, station usage above the station unit is
                    // moved onto the active terms.
                    if (LicenseType.IsStationLicense(lic.LicenseID) && !lic.IsRollover)
                    {
                        DecrementStationUnitsFromTermUsage(unit, ref stationUsageCount, terms);
                    }
                }

                // Fields still at -1 or UninitializedDate here mean the value does not apply to
                // this license.
                returned.Add(new LicenseInfo(
                    licenseId,
                    lic.Name,
                    unit,
                    periodicVolumeType,
                    periodicVolumeMax,
                    expDate,
                    stationUsageCount,
                    volumeUsageCount,
                    periodStartDate,
                    lic is VolumeLicense,
                    lic is StationLicense,
                    lic is SystemLicense,
                    absoluteVolumeMax,
                    absoluteVolumeUsageCount,
                    terms.ToArray(),
                    reserveUnits.ToArray(),
                    lic.ReserveLicenseId,
                    lic.WarningDays,
                    lic is LicenseWithTerms && ((LicenseWithTerms)lic).TermOnly)
                );
            }
            // Orders the records using LicenseInfo's own comparison.
            returned.Sort();

            return returned;
        }

        /// <summary>
        /// station count > usage count -> station count = usage count, reduce usageCount from unit max of all term licenses
        /// </summary>
        private void DecrementStationUnitsFromTermUsage(long inUsageCount, ref long termsUnitsCount, List<ITermLicense> terms)
        {
            // The first argument is the station unit and the ref argument is the station usage
            // count. A negative unit (none) is treated as 0, so all usage counts as overflow.
            var usageCount = Math.Max(0, inUsageCount);

            // Example: unit 10 and usage 14 give an overflow of 4. Usage of 0 or less gives no
            // overflow, and nothing changes.
            var leftOverCount = termsUnitsCount > 0 ? (termsUnitsCount - usageCount) : 0;

            if (leftOverCount > 0)
            {
                // The station usage is capped at the unit, and the overflow is then spread over
                // the terms active now, in list order.
                termsUnitsCount = usageCount;

                foreach (var ilt in terms.Where(i => DateUtility.IsActive(i.StartDate, i.EndDate)).ToList())
                {
                    if (leftOverCount <= 0)
                    {
                        return;
                    }

                    var term = ilt as TermLicense;
                    if (term != null)
                    {
                        // Whatever ConsumeUnits returns becomes the amount still to place. The
                        // loop stops as soon as it reaches zero or less.
                        leftOverCount = term.ConsumeUnits(leftOverCount);
                    }
                }
            }
        }

        public bool TryUseLicense(int id, ref int challengeResponse, out Exception exception)
        {
            // Only the equivalency check can fail here; nothing is looked up in the activation
            // data or the usage cache.
            ValidateDeviceId(id, out exception);
            if (exception != null)
            {
                return false;
            }

            // Builds the challenge-response object from the caller's value and writes the server
            // response back through the ref parameter.
            var cr = new ChallengeResponse(challengeResponse);
            cr.UseLicense(id, 0, 0);
            challengeResponse = cr.ServerResponse;

            return true;
        }

        private LicenseType GetEquivalentTypeWithChallengeResponse(int id)
        {
            var equivalencyId = LicStaticInfo.GetLicenseEquivalencyId(id);
            // A negative equivalency id means no group, so no station license can match.
            if (equivalencyId < 0)
            {
                return null;
            }

            var equivalentIds = LicStaticInfo.GetLicenseEquivalencyLicenseIds(equivalencyId);


            var stations = DataProvider.Licenses().OfType<StationLicense>().ToList();


            // Returns the first station license, in Licenses() order, whose id is in the
            // equivalency group; returns null if none is.
            var correctStation = stations.Where(i => equivalentIds.Contains(i.LicenseID));

            if (correctStation.Any())
            {
                return correctStation.First();
            }


            return null;
        }

        private static void ValidateDeviceId(int id, out Exception exception)
        {
            exception = null;

            var equiv = LicStaticInfo.GetLicenseEquivalencyId(id);

            // Only an equivalency id of exactly 0 produces an exception; any other value,
            // including a negative one, passes.
            if (equiv == 0)
            {
                exception = new NotSupportedException(Resources.NoEquivalency); 
            }
        }

        public long GetAvailableUnits(int licenseId, long challenge, ref int challengeResponse)
        {
            int returnModified;
            long modResponse;
            // Forwards to the overload with out parameters and discards returnModified and
            // modResponse.
            return GetAvailableUnits(licenseId, challenge, out returnModified, out modResponse, ref challengeResponse);
        }

        private VolumeLicense GetRollOverLinkedVolume(int id)
        {
            var rollOverId = LicStaticInfo.GetRollOverLicenseId(id);
            // Returns null when the license is its own rollover id. Otherwise the cast throws
            // InvalidCastException if the linked license is not a VolumeLicense.
            return id != rollOverId ? (VolumeLicense)DataProvider.GetLicenseById(rollOverId) : null;
        }

        private StationLicense GetRollOverLinkedStation(int id)
        {
            var rollOverId = LicStaticInfo.GetRollOverLicenseId(id);
            // Same as GetRollOverLinkedVolume, but casts to StationLicense.
            return id != rollOverId ? (StationLicense)DataProvider.GetLicenseById(rollOverId) : null;
        }

        private long CalculateResponseFromUsage(IEnumerable<LicenseUsageDetailData> usages, int licenseId)
        {
            if (licenseId < 0)
            {
                // -1 marks "no such license", distinct from 0, which means no units are left.
                return -1;
            }

            var license = (VolumeLicense)DataProvider.GetLicenseById(licenseId);
            if (license == null)
            {
                return -1;
            }

            var totalUsageCount = usages.Where(i => i.LicenseId == licenseId)
                .Sum(i => i.UsageCount);

            // Negative maxima count as 0. Example: periodic max 100, absolute max -1 and 50 term
            // units give 150 allowed; usages of 40 and 30 leave 80, and usage of 200 gives 0
            // because the result is clamped.
            var totalAlowedCount = Math.Max(0, license.PeriodicVolumeMax) +
                                   Math.Max(0, license.AbsoluteVolumeMax) +
                                   license.TermsUnitsCount(m_dataProvider.ServerDateTime());

            return Math.Max(0, totalAlowedCount - totalUsageCount);
        }

        private void ThrowPendingError()
        {
            // Forwards to the usage cache, which decides whether anything is raised.
            m_license.ThrowPendingError();
        }

        private void PublishTemporaryUsage()
        {
            // Delegates to the activation context, which holds the transient usages.
            DataProvider.PublishAllTransientUsages();
        }

        private void CreateLicenseAudit()
        {
        }

        private void MarkLicenseAudit()
        {
            // Records the audit at the server's current time, not the local clock.
            DataProvider.LicenseAudit().Audit(m_dataProvider.ServerDateTime());

        }

        private long ComputeExpirationExtraExtendedUnits(StationLicense stationLicense)
        {
            // The station's total maximum units, evaluated at the server's current time.
            return stationLicense.TotalMaxUnit(m_dataProvider.ServerDateTime());
        }

    }
}
