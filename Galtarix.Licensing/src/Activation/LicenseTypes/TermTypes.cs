using System;
using System.Globalization;
using Galtarix.SAL.Common;

namespace Galtarix.Licensing.Activation.LicenseTypes
{
    /// <summary>
    /// A dated grant held by a LicenseWithTerms: a term line (TermLicenseType) or an expirable
    /// volume of a volume line (ExpirableVolumeType).
    /// </summary>
    public interface ITermType
    {
        DateTime StartDate { get; }

        DateTime EndDate { get; }

        long MaxUnits { get; }

        int WarningDays { get; }

        int RolloverId { get; }

        long RolloverUnits { get; }

        int ReserveOccurrencesPerTerm { get; }

        int ReserveDays { get; }

        TermTypeKey Key { get; }

        bool IsActive( DateTime dtNow );

        bool IsExpired( DateTime dtNow );

        string GetLine();
    }

    /// <summary>
    /// A term's start and end dates, equal when both are; a null start (no start date) equals
    /// only a null start.
    /// </summary>
    public sealed class TermTypeKey : IEquatable<TermTypeKey>
    {
        private readonly DateTime? _start;
        private readonly DateTime _end;

        private TermTypeKey( DateTime? start, DateTime end )
        {
            _start = start;
            _end = end;
        }

        public static TermTypeKey BuildKey( DateTime? start, DateTime end )
        {
            return new TermTypeKey( start, end );
        }

        public bool Equals( TermTypeKey other )
        {
            return other != null && _start == other._start && _end == other._end;
        }

        public override bool Equals( object obj )
        {
            return Equals( obj as TermTypeKey );
        }

        public override int GetHashCode()
        {
            return _start.GetHashCode() * 397 ^ _end.GetHashCode();
        }
    }

    /// <summary>
    /// A volume that lapses after its expiration date, written onto its volume line as
    /// "|volume|date". It has no start date and is active until it expires.
    /// </summary>
    public sealed class ExpirableVolumeType : ITermType
    {
        internal ExpirableVolumeType( int licenseId, DateTime expiration, long volume )
        {
            LicenseID = licenseId;
            EndDate = expiration;
            MaxUnits = volume;
        }

        public int LicenseID { get; }

        public DateTime StartDate
        {
            get { return DateUtility.UninitializedDate; }
        }

        public DateTime EndDate { get; }

        public long MaxUnits { get; }

        public int WarningDays
        {
            get { return 7; }
        }

        public int RolloverId
        {
            get { return -1; }
        }

        public long RolloverUnits
        {
            get { return -1; }
        }

        public int ReserveOccurrencesPerTerm
        {
            get { return -1; }
        }

        public int ReserveDays
        {
            get { return -1; }
        }

        public TermTypeKey Key
        {
            get { return TermTypeKey.BuildKey( null, EndDate ); }
        }

        public bool IsActive( DateTime dtNow )
        {
            return !IsExpired( dtNow );
        }

        public bool IsExpired( DateTime dtNow )
        {
            return DateUtility.IsExpired( EndDate, dtNow );
        }

        public string GetLine()
        {
            return LicenseType.Token + MaxUnits.ToString( CultureInfo.InvariantCulture ) + LicenseType.Token + DateUtility.ConvertDateToString( EndDate );
        }
    }
}
