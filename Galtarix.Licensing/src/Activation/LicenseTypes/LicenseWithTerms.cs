using System;
using System.Collections.Generic;
using System.Linq;
using Galtarix.Licensing.Activation.Constants;

namespace Galtarix.Licensing.Activation.LicenseTypes
{
    /// <summary>
    /// A license that carries dated terms, keyed by their start and end dates. A term-only license
    /// exists only for its terms and has no line of its own.
    /// </summary>
    public abstract class LicenseWithTerms : LicenseType
    {
        protected readonly Dictionary<TermTypeKey, ITermType> _termLicenses = new Dictionary<TermTypeKey, ITermType>();

        protected LicenseWithTerms( int licenseId ) : base( licenseId )
        {
        }

        public bool TermOnly { get; private set; }

        internal static T CreateTermOnlyLicense<T>( int licenseId, Func<int, T> create ) where T : LicenseWithTerms
        {
            T license = create( licenseId );
            license.TermOnly = true;
            return license;
        }

        /// <summary>
        /// A term with the same dates as a term already held joins it as an additional line, its
        /// units adding to the first; a second expirable volume on the same date is a duplicate
        /// line.
        /// </summary>
        internal void AddTermLicense( ITermType term )
        {
            ITermType existing;
            if( !_termLicenses.TryGetValue( term.Key, out existing ) )
            {
                _termLicenses.Add( term.Key, term );
            }
            else if( existing is TermLicenseType )
            {
                ( ( TermLicenseType )existing ).AddAdditionalTermLine( term );
            }
            else
            {
                throw new LicenseException( this, SALicErrorCodes.DupLicLine );
            }
        }

        public List<ITermType> GetActiveTermLicenses( DateTime date )
        {
            return _termLicenses.Values.Where( t => t.IsActive( date ) ).ToList();
        }

        public IEnumerable<ITermType> GetAllTermLicenses()
        {
            return _termLicenses.Values.ToList();
        }

        /// <summary>
        /// The units of the terms active on the date.
        /// </summary>
        public long TermsUnitsCount( DateTime date )
        {
            return GetActiveTermLicenses( date ).Sum( t => t.MaxUnits );
        }
    }
}
