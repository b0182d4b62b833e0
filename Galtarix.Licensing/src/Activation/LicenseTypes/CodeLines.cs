using System;
using System.Globalization;
using Galtarix.Licensing.Activation.Constants;
using Galtarix.SAL.Common;

namespace Galtarix.Licensing.Activation.LicenseTypes
{
    /// <summary>
    /// The header line, "9000|fields": one per code; its fields are kept as they stand.
    /// </summary>
    public class LicenseHeader : LicenseType
    {
        private readonly string _fields;

        internal LicenseHeader( string fields ) : base( SALicenseIds.Header )
        {
            _fields = fields;
        }

        public override string GetLine()
        {
            return LicenseID.ToString( CultureInfo.InvariantCulture ) + ( string.IsNullOrEmpty( _fields ) ? string.Empty : Token + _fields ) + Environment.NewLine;
        }
    }

    /// <summary>
    /// The checksum line, "9009|randomNumber|signature": the signature covers the code up to this
    /// line.
    /// </summary>
    public class LicenseChecksum : LicenseType
    {
        internal LicenseChecksum( string randomNumber, string signature ) : base( SALicenseIds.Checksum )
        {
            RandomNumber = randomNumber;
            Signature = signature;
        }

        public string RandomNumber { get; }

        public string Signature { get; }

        public override string GetLine()
        {
            return string.Format( CultureInfo.InvariantCulture, "{0}{1}{2}{1}{3}", LicenseID, Token, RandomNumber, Signature ) + Environment.NewLine;
        }
    }

    /// <summary>
    /// The machine the code was activated for, "9001|machineId".
    /// </summary>
    public class MachineIdLicense : LicenseType
    {
        internal MachineIdLicense( string machineId ) : this( SALicenseIds.MachineId, machineId )
        {
        }

        protected MachineIdLicense( int lineId, string machineId ) : base( lineId )
        {
            MachineID = machineId;
        }

        public string MachineID { get; }

        public override string GetLine()
        {
            return LicenseID.ToString( CultureInfo.InvariantCulture ) + Token + MachineID + Environment.NewLine;
        }
    }

    /// <summary>
    /// The machine ID line of the newer layout, "9002|machineId"; checked like the first.
    /// </summary>
    public class MachineIdLicense2 : MachineIdLicense
    {
        internal MachineIdLicense2( string machineId ) : base( SALicenseIds.MachineId2, machineId )
        {
        }
    }

    /// <summary>
    /// The date the code itself expires, "9003|date"; an expired code fails validation.
    /// </summary>
    public class Expiration : LicenseType
    {
        internal Expiration( DateTime date ) : base( SALicenseIds.Expiration )
        {
            Date = date;
        }

        public DateTime Date { get; }

        /// <summary>
        /// A date as DateUtility.ConvertDateToString writes it (yyyy-MM-dd); anything else gives
        /// DateUtility.UninitializedDate.
        /// </summary>
        public static DateTime ConvertStringToDate( string date )
        {
            DateTime value;
            return DateTime.TryParseExact( date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out value ) ? value : DateUtility.UninitializedDate;
        }

        public override void Validate( DateTime currentDate )
        {
            if( DateUtility.IsExpired( Date, currentDate ) )
            {
                throw new LicenseException( this, SALicErrorCodes.ExpiredCode );
            }
        }

        public override string GetLine()
        {
            return LicenseID.ToString( CultureInfo.InvariantCulture ) + Token + DateUtility.ConvertDateToString( Date ) + Environment.NewLine;
        }
    }

    /// <summary>
    /// An unlock of the code's dates, "9004|unlockNumber|text".
    /// </summary>
    public class DateUnlock : LicenseType
    {
        private readonly string _text;

        public DateUnlock( int unlockNumber, string text ) : base( SALicenseIds.DateUnlock )
        {
            UnlockNumber = unlockNumber;
            _text = text;
        }

        public int UnlockNumber { get; }

        public override string GetLine()
        {
            return string.Format( CultureInfo.InvariantCulture, "{0}{1}{2}{1}{3}", LicenseID, Token, UnlockNumber, _text ) + Environment.NewLine;
        }
    }

    /// <summary>
    /// A name for a license, "9005|licenseId|override|name", override being 1 for a name that
    /// replaces the license's own; its LicenseID is the named license's.
    /// </summary>
    public class LicenseName : LicenseType
    {
        private bool _override;

        public LicenseName( int licenseId, bool isOverride, string name ) : base( licenseId )
        {
            Update( name, isOverride );
        }

        public void Update( string name, bool isOverride )
        {
            Name = name;
            _override = isOverride;
        }

        public override string GetLine()
        {
            return string.Format( CultureInfo.InvariantCulture, "{0}{1}{2}{1}{3}{1}{4}", SALicenseIds.LicenseName, Token, LicenseID, _override ? 1 : 0, Name ) + Environment.NewLine;
        }
    }
}
