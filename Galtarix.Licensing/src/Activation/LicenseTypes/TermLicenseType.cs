/*
 * Represents a term license: a unit count valid from a start date through an end date, with
 * optional rollover and reservation settings and further term lines that can be attached to it.
 * The token constructor reads fields by position. When the rollover ID is neither -1 nor the
 * license's own ID, it registers that ID in the shared LicStaticInfo state, which IsRollover later
 * reads. GetLine writes the fields back in the same order and appends each attached line on its
 * own line. MaxUnits reports the total across this license and its attached lines.
 */
using Galtarix.Licensing.Activation.LicenseCommon;
using System;
using Galtarix.SAL.Common;
using System.Collections.Generic;
using System.Linq;

namespace Galtarix.Licensing.Activation.LicenseTypes
{
    public sealed class TermLicenseType : ExpirationLicense, ITermType
    {
        public DateTime StartDate { get; }

        private long _maxUnits;

        public DateTime EndDate
        {
            get { return Date; }
        }

        internal long RawMaxUnits
        {
            get { return _maxUnits; }
        }

        /// <summary>
        /// Gets the maximum license count.
        /// </summary>
        public long MaxUnits
        {
            // Negative counts are treated as zero before summing. For example, a raw -1 with
            // attached lines of 5 and -1 gives 0 + 5 + 0 = 5. The setter stores the raw value,
            // which RawMaxUnits returns.
            get { return Math.Max( 0, _maxUnits ) + _additionalTermLines.Sum( i => Math.Max( 0, i.MaxUnits ) ); }
            set { _maxUnits = value; }
        }

        public TermTypeKey Key
        {
            get { return TermTypeKey.BuildKey( StartDate, EndDate ); }
        }

        public int RolloverId { get; } = -1;

        public long RolloverUnits { get; } = -1;

        internal bool HasRolloverId()
        {
            // A value of -1 means no rollover, and a rollover ID equal to this license's own ID
            // also counts as none.
            return RolloverId != -1 && RolloverId != LicenseID;
        }

        internal string GetRolloverActivationString()
        {
            if( HasRolloverId() )
            {
                // Uses the same field order as GetLine, but puts the rollover ID and rollover
                // units in the ID and count slots.
                return string.Format( "{0}{1}{2}{1}{3}{1}{4}{1}{5}{1}{6}{1}{7}", RolloverId, Token, RolloverUnits, StartDateString, DateString,
                    WarningDays, ReserveOccurrencesPerTerm, ReserveDays );
            }
            else
            {
                return string.Empty;
            }
        }

        internal string StartDateString
        {
            get { return DateUtility.ConvertDateToString( StartDate ); }
        }
        internal string EndDateString {get {return DateString;}}
        
        public int ReserveDays { get; private set; } = -1;
        public int ReserveOccurrencesPerTerm { get; private set; } = -1;

        private readonly List<ITermType> _additionalTermLines = new List<ITermType>();

        /// <summary>
        /// Token positions: 1 is the ID, 2 the units, 3 the start date, 4 the end date, 5 the
        /// warning days, 6 the rollover ID, 7 the rollover units, 8 the reserve occurrences and 9
        /// the reserve days.
        /// </summary>
        internal TermLicenseType( string[] tokens, DateTime dbServerDateTime )
            : base( GetIntToken( tokens, 1 ), Expiration.ConvertStringToDate( GetToken( tokens, 4 ) ), GetIntToken( tokens, 5, 7 ) )
        {
            GetToken( tokens, 0 );
            MaxUnits = GetLongToken( tokens, 2 );
            StartDate = Expiration.ConvertStringToDate( GetToken( tokens, 3 ) );
            m_nWarningDays = GetIntToken( tokens, 5 );
            RolloverId = GetIntToken( tokens, 6 );
            RolloverUnits = GetLongToken( tokens, 7 );
            ReserveOccurrencesPerTerm = GetIntToken( tokens, 8 );
            ReserveDays = GetIntToken( tokens, 9 );

            if( RolloverId != -1 && RolloverId != LicenseID )
            {
                LicStaticInfo.SetRolloverLicenseId( LicenseID, RolloverId );
            }
        }

        /// <summary>
        /// Basic Constructor for Term Licenses
        /// </summary>
        public TermLicenseType( int id, DateTime start, DateTime end, long maxUnits ) : base( id, end, 7 )
        {
            MaxUnits = maxUnits;
            StartDate = start;
        }

        internal TermLicenseType( int id, DateTime start, DateTime end, long maxUnits, int warningDays, int rolloverId, long rolloverUnits,
                                  int reserveOccurrences, int reserveDays )
            : base( id, end, 7 )
        {
            MaxUnits = maxUnits;
            StartDate = start;
            m_nWarningDays = warningDays;
            RolloverId = rolloverId;
            RolloverUnits = rolloverUnits;
            ReserveOccurrencesPerTerm = reserveOccurrences;
            ReserveDays = reserveDays;
        }

        /// <summary>
        /// Calculates if the license is active on a given DateTime.
        /// </summary>
        /// <param name="dtNow"></param>
        public bool IsActive( DateTime dtNow )
        {
            // The start is compared by calendar date, so any time on the start day counts as
            // started. Expiry is decided by DateUtility.IsExpired.
            return ( dtNow.Date >= StartDate.Date ) && !IsExpired( dtNow );
        }

        /// <summary>
        /// Calculates if the license is expired on a given DateTime.
        /// </summary>
        /// <param name="dtNow"></param>
        public bool IsExpired( DateTime dtNow )
        {
            return DateUtility.IsExpired( EndDate, dtNow );
        }

        /// <summary>
        /// Returns a string representation of the license.
        /// </summary>
        public override string GetLine()
        {
            if( _hasActivationLine )
            {
                // This writes the raw _maxUnits rather than MaxUnits, because attached lines emit
                // their own counts and would otherwise be counted twice.
                return TrimPlaceholders( string.Format( "{0}{1}{2}{1}{3}{1}{4}{1}{5}", LicenseID, Token, _maxUnits, StartDateString, DateString, m_nWarningDays ) +
                           string.Format( "{1}{0}{1}{2}{1}{3}{1}{4}", RolloverId, Token, RolloverUnits, ReserveOccurrencesPerTerm, ReserveDays ) ) +
                       GetAdditionalTermLines();
            }
            else
            {
                return GetAdditionalTermLines();
            }
        }

        public override bool IsRollover
        {
            // License 100 is never a rollover. For any other license, the answer depends on
            // mappings in the shared LicStaticInfo state, so it can change as other licenses
            // register rollover IDs.
            get { return ( LicenseID != 100 && LicenseID != LicStaticInfo.GetRollOverParentLicenseId( LicenseID ) ); }
        }

        private bool _hasActivationLine = true;
        internal bool HasActivationLine
        {
            set { _hasActivationLine = value; }
        }

        internal void AddAdditionalTermLine( ITermType t )
        {
            _additionalTermLines.Add( t );
        }

        private string GetAdditionalTermLines()
        {
            if( _additionalTermLines.Any() )
            {
                // Every attached line, including the first, is preceded by a newline, so GetLine
                // starts with a newline when HasActivationLine is false. For example, lines X and
                // Y give NewLine+X+NewLine+Y.
                return _additionalTermLines.Aggregate( "", ( i, t ) => i + Environment.NewLine + t.GetLine() );
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
