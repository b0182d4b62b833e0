using System;
using System.Globalization;
using System.Linq;
using Galtarix.SAL.Common;

namespace Galtarix.Licensing.Activation.LicenseTypes
{
    /// <summary>
    /// One line of an activation code: fields joined by Token, the first being an ID. A license
    /// ID names a system, volume or station license (or a term of one); the SALicenseIds line IDs
    /// name the header, checksum, machine ID, code expiration, date unlock and name lines.
    /// </summary>
    public abstract class LicenseType
    {
        internal const string Token = "|";

        /// <summary>
        /// Stands before a rollover parent ID at the end of a line: the -1 that closes a volume
        /// line's expirable volumes, then the ID.
        /// </summary>
        internal const string Prefix = Token + "-1" + Token;

        private const string Placeholder = Token + "-1";

        protected LicenseType( int licenseId )
        {
            LicenseID = licenseId;
            Name = GetLicenseName( licenseId );
        }

        public int LicenseID { get; protected set; }

        public string Name { get; set; }

        /// <summary>
        /// A license is a rollover when another license rolls over to it (LicStaticInfo).
        /// </summary>
        public virtual bool IsRollover
        {
            get { return LicenseID != LicStaticInfo.GetRollOverParentLicenseId( LicenseID ); }
        }

        /// <summary>
        /// The license this one rolls over to, or -1.
        /// </summary>
        public int ReserveLicenseId
        {
            get
            {
                int rolloverId = LicStaticInfo.GetRollOverLicenseId( LicenseID );
                return rolloverId == LicenseID ? -1 : rolloverId;
            }
        }

        /// <summary>
        /// Days of warning before the license expires; 7 unless the line sets them.
        /// </summary>
        public virtual int WarningDays
        {
            get { return 7; }
        }

        /// <summary>
        /// The line as it stands in an activation code, ending with a newline; the ID alone here.
        /// </summary>
        public virtual string GetLine()
        {
            return LicenseID.ToString( CultureInfo.InvariantCulture ) + Environment.NewLine;
        }

        internal virtual string GetLineLegacy()
        {
            return GetLine();
        }

        public virtual void Validate( DateTime currentDate )
        {
        }

        public virtual bool AlreadyExists( LicenseType oLicense )
        {
            return oLicense.GetType() == GetType() && oLicense.LicenseID == LicenseID;
        }

        #region Tokens

        internal static string GetToken( string[] tokens, int index )
        {
            return index >= 0 && index < tokens.Length ? tokens[index].Trim() : string.Empty;
        }

        /// <summary>
        /// A missing or non-numeric token gives the default, -1 ("not set") unless named.
        /// </summary>
        internal static int GetIntToken( string[] tokens, int index, int defaultValue = -1 )
        {
            int value;
            return int.TryParse( GetToken( tokens, index ), NumberStyles.Integer, CultureInfo.InvariantCulture, out value ) ? value : defaultValue;
        }

        internal static long GetLongToken( string[] tokens, int index, long defaultValue = -1L )
        {
            long value;
            return long.TryParse( GetToken( tokens, index ), NumberStyles.Integer, CultureInfo.InvariantCulture, out value ) ? value : defaultValue;
        }

        /// <summary>
        /// Drops trailing -1 fields, which the parser reads back as -1 anyway:
        /// "5|3|2021-01-01|2021-12-31|7|-1|-1|-1|-1" becomes "5|3|2021-01-01|2021-12-31|7".
        /// </summary>
        internal static string TrimPlaceholders( string line )
        {
            while( line.EndsWith( Placeholder, StringComparison.Ordinal ) )
            {
                line = line.Substring( 0, line.Length - Placeholder.Length );
            }

            return line;
        }

        #endregion

        #region License IDs

        /// <summary>
        /// System licenses: 0 to 99, 500 to 599, and 1070 to 1099 (where SystemLicense moves 570 to 599).
        /// </summary>
        public static bool IsSystemLicense( int id )
        {
            return ( id >= 0 && id <= 99 ) || ( id >= 500 && id <= 599 ) || ( id >= 1070 && id <= 1099 );
        }

        public static bool IsVolumeLicense( int id )
        {
            return id >= 100 && id <= 199;
        }

        public static bool IsStationLicense( int id )
        {
            return id >= 200 && id <= 499;
        }

        public static bool IsEvaluationLicense( int id )
        {
            return id == SALicenseIds.Evaluation;
        }

        public static bool IsTempLicense( int id )
        {
            return id == SALicenseIds.Temporary;
        }

        public static string GetLicenseName( int id )
        {
            return "License " + id.ToString( CultureInfo.InvariantCulture );
        }

        #endregion

        /// <summary>
        /// Turns one line into its license type, or null for a line that is blank, does not start
        /// with an ID, or names no kind. A line whose third and fourth fields are dates is a term,
        /// whatever its ID; otherwise the ID decides. A system line with a date second is an
        /// ExpirationLicense, "id|date|warningDays"; 560 to 599 are silent system licenses.
        /// </summary>
        public static LicenseType GetLicenseType( string line, DateTime dbServerDateTime )
        {
            string[] fields = line.Trim().Split( Token[0] );
            int id;
            if( !int.TryParse( fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id ) )
            {
                return null;
            }

            // The constructors read the fields at fixed places behind leading tokens the line
            // does not carry, handed blank: one for a term or station line (the ID at 1), two for
            // a volume line (its period at 3).
            if( IsDate( GetToken( fields, 2 ) ) && IsDate( GetToken( fields, 3 ) ) )
            {
                return new TermLicenseType( Lead( fields, 1 ), dbServerDateTime );
            }

            switch( id )
            {
                case SALicenseIds.Header:
                    return new LicenseHeader( Rest( fields, 1 ) );
                case SALicenseIds.Checksum:
                    return new LicenseChecksum( GetToken( fields, 1 ), GetToken( fields, 2 ) );
                case SALicenseIds.MachineId:
                    return new MachineIdLicense( GetToken( fields, 1 ) );
                case SALicenseIds.MachineId2:
                    return new MachineIdLicense2( GetToken( fields, 1 ) );
                case SALicenseIds.Expiration:
                    return new Expiration( Expiration.ConvertStringToDate( GetToken( fields, 1 ) ) );
                case SALicenseIds.DateUnlock:
                    return new DateUnlock( GetIntToken( fields, 1, 0 ), Rest( fields, 2 ) );
                case SALicenseIds.LicenseName:
                    return new LicenseName( GetIntToken( fields, 1 ), GetToken( fields, 2 ) == "1", Rest( fields, 3 ) );
            }

            if( IsVolumeLicense( id ) )
            {
                return new VolumeLicense( id, Lead( fields, 2 ), dbServerDateTime );
            }

            if( IsStationLicense( id ) )
            {
                return new StationLicense( id, Lead( fields, 1 ) );
            }

            if( IsSystemLicense( id ) )
            {
                if( IsDate( GetToken( fields, 1 ) ) )
                {
                    return new ExpirationLicense( id, Expiration.ConvertStringToDate( GetToken( fields, 1 ) ), GetIntToken( fields, 2, 7 ) );
                }

                return id >= 560 && id <= 599 ? new SilentSystemLicense( id ) : new SystemLicense( id );
            }

            return null;
        }

        private static bool IsDate( string token )
        {
            return Expiration.ConvertStringToDate( token ) != DateUtility.UninitializedDate;
        }

        private static string[] Lead( string[] fields, int count )
        {
            return Enumerable.Repeat( string.Empty, count ).Concat( fields ).ToArray();
        }

        private static string Rest( string[] fields, int from )
        {
            return string.Join( Token, fields.Skip( from ) );
        }
    }
}
