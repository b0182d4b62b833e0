using System;
using Galtarix.Licensing.Activation.Constants;

namespace Galtarix.Licensing.Activation.LicenseTypes
{
    /// <summary>
    /// A code or license that fails a rule; ErrorCode says which. The message is the code's
    /// description and number, e.g. "BadSignature (8053)", with the offending lines or license.
    /// </summary>
    public class LicenseException : Exception
    {
        internal LicenseException( LicenseSet licenseSet, SALicErrorCodes errorCode )
            : this( errorCode, null )
        {
        }

        internal LicenseException( LicenseSet licenseSet, SALicErrorCodes errorCode, string detail )
            : this( errorCode, detail )
        {
        }

        internal LicenseException( LicenseType license, SALicErrorCodes errorCode )
            : this( errorCode, license.GetLine().Trim() )
        {
        }

        private LicenseException( SALicErrorCodes errorCode, string detail )
            : base( GetDescription( errorCode ) + " (" + ( int )errorCode + ")" + ( string.IsNullOrEmpty( detail ) ? string.Empty : ": " + detail ) )
        {
            ErrorCode = errorCode;
        }

        public SALicErrorCodes ErrorCode { get; }

        /// <summary>
        /// The code's name; the product's message texts are not in this repository.
        /// </summary>
        public static string GetDescription( SALicErrorCodes errorCode )
        {
            return errorCode.ToString();
        }
    }
}
