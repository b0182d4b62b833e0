using System;
using System.Globalization;
using System.Linq;
using Galtarix.SAL.Common;

namespace Galtarix.Licensing.Activation.LicenseTypes
{
    /// <summary>
    /// A count of stations, "id|unit|reserveDays|reserveOccurrencesPerYear", then the rollover
    /// parent as on a volume line ("|-1|parentId"); trailing -1 fields are left out. A rollover
    /// station is its parent's reserve: it may be held ReserveDays at a time, that many times a
    /// year.
    /// </summary>
    public class StationLicense : LicenseWithTerms
    {
        internal readonly bool IncludeRolloverParentId;

        internal StationLicense( int licenseId, long unit, bool includeRolloverParentId ) : base( licenseId )
        {
            Unit = unit;
            IncludeRolloverParentId = includeRolloverParentId;
        }

        /// <summary>
        /// Links the license to its reserve license, unless that is -1 or itself.
        /// </summary>
        internal StationLicense( int licenseId, long unit, int reserveLicenseId ) : base( licenseId )
        {
            Unit = unit;
            if( reserveLicenseId != -1 && reserveLicenseId != licenseId )
            {
                LicStaticInfo.SetRolloverLicenseId( licenseId, reserveLicenseId );
            }
        }

        /// <summary>
        /// From tokens behind one leading token: 1 ID, 2 unit, 3 reserve days, 4 reserve
        /// occurrences, then -1 and the rollover parent.
        /// </summary>
        internal StationLicense( int licenseId, string[] paramValues ) : base( licenseId )
        {
            Unit = GetLongToken( paramValues, 2 );
            ReserveDays = GetIntToken( paramValues, 3 );
            ReserveOccurrencesPerYear = GetIntToken( paramValues, 4 );

            int parentId = GetIntToken( paramValues, 6 );
            if( GetIntToken( paramValues, 5 ) == -1 && parentId != -1 && parentId != licenseId )
            {
                IncludeRolloverParentId = true;
                LicStaticInfo.SetRolloverLicenseId( parentId, licenseId );
            }
        }

        public long Unit { get; private set; }

        public int ReserveDays { get; private set; } = -1;

        public int ReserveOccurrencesPerYear { get; private set; } = -1;

        /// <summary>
        /// The unit (none when negative) and the units of the terms active on the date.
        /// </summary>
        public long TotalMaxUnit( DateTime date )
        {
            return Math.Max( 0, Unit ) + TermsUnitsCount( date );
        }

        internal string GetRolloverIdCode()
        {
            if( IsRollover && IncludeRolloverParentId )
            {
                return Prefix + LicStaticInfo.GetRollOverParentLicenseId( LicenseID ).ToString( CultureInfo.InvariantCulture );
            }

            return string.Empty;
        }

        public override string GetLine()
        {
            string terms = _termLicenses.Values.Aggregate( string.Empty, ( i, t ) => i + ( string.IsNullOrEmpty( t.GetLine() ) ? string.Empty : Environment.NewLine + t.GetLine() ) );
            string line = TermOnly ? string.Empty : TrimPlaceholders( string.Format( CultureInfo.InvariantCulture, "{0}{1}{2}{1}{3}{1}{4}", LicenseID, Token, Unit, ReserveDays, ReserveOccurrencesPerYear ) + GetRolloverIdCode() );
            string result = ( line + terms ).TrimStart( Environment.NewLine.ToCharArray() );

            return string.IsNullOrEmpty( result ) ? result : result + Environment.NewLine;
        }
    }
}
