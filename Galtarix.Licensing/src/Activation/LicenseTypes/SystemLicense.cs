/*
 * Represents a system license whose ID is remapped on construction: IDs from 570 to 599 get 500
 * added. The caller's original ID is kept separately, so GetLineLegacy can emit the line under the
 * unmapped ID.
 */
using System;
using System.Linq;
using Galtarix.Licensing.Activation.LicenseCommon;
using Galtarix.SAL.Common;

namespace Galtarix.Licensing.Activation.LicenseTypes
{
    /// <summary>
    /// This class is used to keep track of a system license.
    /// </summary>
    public class SystemLicense : LicenseWithTerms
    {
        public SystemLicense( int licenseId ) : base( AdjustId( licenseId ) ) 
        {
            LicenseIdRaw = licenseId;
        }

        internal int LicenseIdRaw { get; private set; }

        /// <summary>
        /// Adjusts the license ID for licenses with is between 570 and 599.
        /// </summary>
        internal static int AdjustId( int licenseId )
        {
            // The bounds are inclusive: 575 becomes 1075, while 569 and 600 pass through
            // unchanged.
            if( licenseId >= 570 && licenseId <= 599 )
            {
                licenseId += 500;
            }

            return licenseId;
        }

        internal override string GetLineLegacy()
        {
            string strLine;

            if( LicenseIdRaw != LicenseID )
            {
                int orgId = LicenseID;
                try
                {
                    // GetLine reads LicenseID, so the raw ID is swapped in while it runs. The
                    // finally block restores the mapped ID even if GetLine throws.
                    LicenseID = LicenseIdRaw;
                    strLine = GetLine();
                }
                finally
                {
                    LicenseID = orgId;
                }
            }
            else
            {
                return GetLine();
            }

            return strLine;
        }

        public override string GetLine()
        {
            // Each non-empty term line is prefixed with a newline, so terms whose lines are empty
            // add nothing.
            string mergedTermLicneses = _termLicenses.Values.Aggregate( string.Empty, ( i, t ) => i + ( string.IsNullOrEmpty( t.GetLine() ) ? string.Empty : Environment.NewLine + t.GetLine() ) );
            string result = ( TermOnly ? "" : base.GetLine().TrimEnd( Environment.NewLine.ToCharArray() ) )
                + mergedTermLicneses;

            // This strips the leading newline left when TermOnly drops the base line, then appends
            // one trailing newline. An all-empty result stays empty.
            result = result.TrimStart( Environment.NewLine.ToCharArray() );
            if( !string.IsNullOrEmpty( result ) )
            {
                result = result + Environment.NewLine;
            }

            return result;
        }
    }
}
