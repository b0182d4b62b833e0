using System;
using System.Globalization;
using Galtarix.Licensing.Activation.Constants;
using Galtarix.SAL.Common;

namespace Galtarix.Licensing.Activation.LicenseTypes
{
    /// <summary>
    /// A system license that ends on a date, "id|date|warningDays", e.g. the evaluation license
    /// 18; it warns WarningDays before.
    /// </summary>
    public class ExpirationLicense : SystemLicense
    {
        protected int m_nWarningDays;

        public ExpirationLicense( int licenseId, DateTime date, int warningDays ) : base( licenseId )
        {
            Date = date;
            m_nWarningDays = warningDays;
        }

        /// <summary>
        /// The last day the license applies.
        /// </summary>
        public DateTime Date { get; }

        public override int WarningDays
        {
            get { return m_nWarningDays; }
        }

        internal string DateString
        {
            get { return DateUtility.ConvertDateToString( Date ); }
        }

        /// <summary>
        /// Not expired and at most WarningDays before the date, e.g. with 7 days from the 24th on
        /// for the 31st.
        /// </summary>
        public bool ExpiresSoon( DateTime currentTime )
        {
            return !DateUtility.IsExpired( Date, currentTime ) && currentTime.Date.AddDays( m_nWarningDays ) >= Date.Date;
        }

        public override void Validate( DateTime currentDate )
        {
            if( DateUtility.IsExpired( Date, currentDate ) )
            {
                throw new LicenseException( this, SALicErrorCodes.Expired );
            }
        }

        public override string GetLine()
        {
            return string.Format( CultureInfo.InvariantCulture, "{0}{1}{2}{1}{3}", LicenseID, Token, DateString, m_nWarningDays ) + Environment.NewLine;
        }
    }
}
