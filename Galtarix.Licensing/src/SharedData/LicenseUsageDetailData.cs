/*
 * Describes one license usage line: an activation, a license id, a volume type, usage and limit
 * counts, and period or term dates, serialized as a data contract with private setters. The two
 * GetPossibleDetailLines overloads build the candidate lines for a license at a given server time,
 * one from a volume license and one from station licenses with their equivalency groups. Key
 * identifies a line for hashing, Equals compares the fuller ToString text, and TypeSortValue
 * supplies the order that LicenseUsageDetailCollection sorts by.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;


using Galtarix.Licensing.Activation.LicenseTypes;
using Galtarix.SAL.Common;


namespace Galtarix.Licensing.SharedData
{
    /// <summary>
    /// This class contains data about license usage
    /// </summary>
    [DataContract]
    class LicenseUsageDetailData : IComparable<LicenseUsageDetailData>
    {
        [DataMember]
        public Guid UniqueId
        {
            get;
            private set;
        }
        [DataMember]
        public Guid SystemActivationId
        {
            get;
            private set;
        }
        [DataMember]
        public int LicenseId
        {
            get;
            private set;
        }
        [DataMember]
        public VolumeType VolumeType
        {
            get;
            private set;
        }
        [DataMember]
        public DateTime? ExpirationDate
        {
            get;
            private set;
        }
        [DataMember]
        public long UsageCount
        {
            get;
            private set;
        }
        [DataMember]
        public DateTime? PeriodStart
        {
            get;
            private set;
        }
        [DataMember]
        public DateTime Updated
        {
            get;
            private set;
        }
        [DataMember]
        public Guid Version
        {
            get;
            private set;
        }
        [DataMember]
        public long MaxUsage
        {
            get;
            private set;
        }
        [DataMember]
        public VolumeLicense.PeriodEnum PeriodTime
        {
            get;
            private set;
        }
        [DataMember]
        public DateTime? StartDate
        {
            get;
            private set;
        }

        [DataMember]
        public DateTime? EndDate
        {
            get;
            private set;
        }

        /// <summary>
        /// Full constructor that every other constructor chains into.
        /// </summary>
        internal LicenseUsageDetailData(Guid uniqueId, Guid systemActivationId, int licenseId, VolumeType volumeType,
                                        DateTime? expirationDate, long usageCount, DateTime? periodStart, DateTime updated, Guid version,
                                        long maxUsage, VolumeLicense.PeriodEnum periodTime, DateTime? startDate, DateTime? endDate)
        {
            UniqueId = uniqueId;
            SystemActivationId = systemActivationId;
            LicenseId = licenseId;
            VolumeType = volumeType;
            ExpirationDate = expirationDate;
            UsageCount = usageCount;
            PeriodStart = periodStart;
            Updated = updated;
            Version = version;
            MaxUsage = maxUsage;
            PeriodTime = periodTime;
            // A start or end date equal to DateUtility.UninitializedDate is stored as null, so Key
            // renders it as empty text.
            StartDate = startDate.HasValue && startDate.Value == DateUtility.UninitializedDate ? (DateTime?)null : startDate;
            EndDate = endDate.HasValue && endDate.Value == DateUtility.UninitializedDate ? (DateTime?)null : endDate;
        }


        /// <summary>
        /// Used for absolute, periodic and station lines: no term start, and the end date is the
        /// same as the expiration date.
        /// </summary>
        private LicenseUsageDetailData(Guid systemActivationId, int licenseId, VolumeType volumeType, DateTime? expirationDate, long maxUsage, VolumeLicense.PeriodEnum periodTime, DateTime? periodStart)
            : this(systemActivationId, licenseId, volumeType, expirationDate, maxUsage, periodTime, periodStart, null, expirationDate)
        {
        }


        /// <summary>
        /// For lines not yet stored: empty unique id and version, usage count 0 and Updated set to
        /// DateTime.MinValue.
        /// </summary>
        protected LicenseUsageDetailData(Guid systemActivationId, int licenseId, VolumeType volumeType, DateTime? expirationDate, long maxUsage, VolumeLicense.PeriodEnum periodTime, DateTime? periodStart, DateTime? startDate, DateTime? endDate)
            : this(Guid.Empty, systemActivationId, licenseId, volumeType, expirationDate, 0, periodStart, DateTime.MinValue, Guid.Empty, maxUsage, periodTime, startDate, endDate)
        {
        }
        /// <summary>
        /// Variant without term dates: the start is null and the end is the expiration date.
        /// </summary>
        internal LicenseUsageDetailData(Guid uniqueId, Guid systemActivationId, int licenseId, VolumeType volumeType,
                                        DateTime? expirationDate, long usageCount, DateTime? periodStart, DateTime updated, Guid version,
                                        long maxUsage, VolumeLicense.PeriodEnum periodTime)
            : this(uniqueId, systemActivationId, licenseId, volumeType, expirationDate, usageCount, periodStart, updated, version, maxUsage, periodTime, null, expirationDate)
        { }

        /// <summary>
        /// Builds the candidate lines for a volume license, using dbServerDateTime for the period
        /// and term calculations. Example: AbsoluteVolumeMax 500, PeriodicVolumeTime Monthly and
        /// two active term licenses give four lines, one Absolute, one Periodic and two Expiring.
        /// </summary>
        internal static LicenseUsageDetailCollection GetPossibleDetailLines(Guid systemActivationId, DateTime dbServerDateTime, VolumeLicense licenseType)
        {
            LicenseUsageDetailCollection lines = new LicenseUsageDetailCollection();

            // A zero or negative absolute maximum adds no Absolute line.
            if (licenseType.AbsoluteVolumeMax > 0)
            {
                lines.Add(new LicenseUsageDetailData(systemActivationId, licenseType.LicenseID, VolumeType.Absolute, null, licenseType.AbsoluteVolumeMax, VolumeLicense.PeriodEnum.Invalid, null));
            }

            //now add periodic
            if (licenseType.PeriodicVolumeTime == VolumeLicense.PeriodEnum.Monthly || licenseType.PeriodicVolumeTime == VolumeLicense.PeriodEnum.Yearly)
            {
                // Only Monthly or Yearly periods get a Periodic line; its expiration and start
                // come from the license's period calculations at the server time.
                lines.Add(new LicenseUsageDetailData(systemActivationId, licenseType.LicenseID, VolumeType.Periodic, licenseType.PeriodExpiration(dbServerDateTime), 
                    licenseType.PeriodicVolumeMax, licenseType.PeriodicVolumeTime, licenseType.PeriodStart(dbServerDateTime)));
            }

            //Now add term licenses
            lines.AddRange(licenseType.GetActiveTermLicenses(dbServerDateTime).Select(
                termType =>
                    new LicenseUsageDetailData(systemActivationId, licenseType.LicenseID, VolumeType.Expiring, termType.EndDate, termType.MaxUnits,
                                               VolumeLicense.PeriodEnum.Invalid, null, termType.StartDate, termType.EndDate)));



            return lines;
        }

        /// <summary>
        /// Activation id, license id and volume type, followed by the start and end dates as text.
        /// Two term lines for the same license therefore differ only by their dates.
        /// </summary>
        public virtual string Key
        {
            get
            {
                string dates = string.Format("{0}{1}", StartDate, StartDate.HasValue ? string.Empty : string.Empty) +
                               string.Format("{0}{1}", EndDate, EndDate.HasValue ? string.Empty : string.Empty);

                return string.Format("{0}{1}{2}", SystemActivationId, LicenseId, VolumeType) + dates;
            }
        }

        public override int GetHashCode()
        {
            // Hash follows Key, so lines that differ only in usage, maximum or period start hash
            // alike.
            return Key.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Requires the exact same runtime type, not a subclass.
            if ((null == obj) || (GetType() != obj.GetType()))
            {
                return false;
            }
            LicenseUsageDetailData licObj = obj as LicenseUsageDetailData;

            if (licObj == null)
            {
                return false;
            }

            // Compares the ToString text, which adds period start, usage count and maximum to Key,
            // so lines with the same Key but different usage counts are not equal.
            return ToString().Equals(licObj.ToString());
        }


        /// <summary>
        /// A null other sorts before this line; unequal lines are ordered by an ordinal comparison
        /// of their TypeSortValue strings.
        /// </summary>
        public int CompareTo(LicenseUsageDetailData other)
        {
            if (other == null)
            {
                return 1;
            }
            if (Equals(other))
            {
                return 0;
            }
            return string.Compare(TypeSortValue, other.TypeSortValue, StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds the sort string: a group digit, the rollover license id followed by 1 or 2, a
        /// digit that is 2 for Absolute and 1 otherwise, the expiration text, and a digit that is 2
        /// for Periodic and 1 otherwise. Example: an Absolute line for license 7 whose rollover id
        /// is also 7, with no expiration, gives "1" + "72" + "2" + the uninitialized date text +
        /// "1".
        /// </summary>
        private string TypeSortValue
        {
            get
            {
                // Station and StationReserve lines sort before Absolute, Periodic and Expiring
                // lines, and any other type sorts last.
                const int STATIONBASED = 0;
                const int TERM_ABSOLUTE = 1;
                const int UNKNOWN = 2;

                int typeOrder;

                switch (VolumeType)
                {
                    case VolumeType.Station:
                    case VolumeType.StationReserve:
                        typeOrder = STATIONBASED;
                        break;
                    case VolumeType.Absolute:
                    case VolumeType.Periodic:
                    case VolumeType.Expiring:
                        typeOrder = TERM_ABSOLUTE;
                        break;

                    default:
                        typeOrder = UNKNOWN;
                        break;
                }



                int rollOverLicenseId = LicStaticInfo.GetRollOverLicenseId(LicenseId);
                // Flag is 1 when the rollover id differs from the license id and 2 when they
                // match.
                bool primary = rollOverLicenseId != LicenseId;

                string equivalencyTypes = string.Format("{0}{1}", rollOverLicenseId, primary ? 1 : 2);

                int temporary = VolumeType == VolumeType.Absolute ? 2: 1;


                // A missing expiration is formatted as DateUtility.UninitializedDate.
                string volumeTypes = string.Format("{0}{1}", DateUtility.ConvertDateToString(ExpirationDate ?? DateUtility.UninitializedDate), VolumeType == VolumeType.Periodic ? 2: 1);

                return string.Format("{0}{1}{2}{3}", typeOrder, equivalencyTypes, temporary, volumeTypes);
            }
        }



        public override string ToString()
        {

            // Key, then the period start formatted as a space and yyyy-MM-dd (empty when there is
            // none), then the usage count and the maximum, separated by tabs.
            return string.Format("{0}{1: yyyy-MM-dd}{2}\t{3}\t{4}", Key, PeriodStart, !PeriodStart.HasValue ? string.Empty : string.Empty, UsageCount, MaxUsage);
         
        }
        internal static LicenseUsageDetailCollection GetPossibleDetailLines(Guid systemActivationId, int licenseId, DateTime dbServerDateTime, IList<StationLicense> stationLicensesFromActivationCode)
        {
            LicenseUsageDetailCollection lines = new LicenseUsageDetailCollection();

            int equivalencyId = LicStaticInfo.GetLicenseEquivalencyId(licenseId);

            if (equivalencyId == -1)
            {
                StationLicense foundStationLicense = stationLicensesFromActivationCode.FirstOrDefault(license => license.LicenseID == licenseId);
                if (foundStationLicense != null && foundStationLicense.TotalMaxUnit(dbServerDateTime) > 0)
                {
                    lines.Add(new LicenseUsageDetailData(systemActivationId, licenseId, VolumeType.Station, null, foundStationLicense.TotalMaxUnit(dbServerDateTime), VolumeLicense.PeriodEnum.Invalid, null));
                }
            }
            else
            {
                int[] equivalentIds = LicStaticInfo.GetLicenseEquivalencyLicenseIds(equivalencyId);

                foreach (int id in equivalentIds)
                {
                    StationLicense foundStationLicense = stationLicensesFromActivationCode.FirstOrDefault(license => license.LicenseID == id);
                    // Unlike the single-license branch, group members with no matching station
                    // license are still added, with a maximum of 0.
                    lines.Add(new LicenseUsageDetailData(systemActivationId, id, VolumeType.Station, null, foundStationLicense != null ? foundStationLicense.TotalMaxUnit(dbServerDateTime) : 0, VolumeLicense.PeriodEnum.Invalid, null));

                }

            }
            return lines;
        }
    }
}
