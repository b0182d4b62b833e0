/*
 * Orders LicenseSet objects by the licenses they hold. Each comparer fixes a list of license types
 * and hands it to LicenseListComparer. LicenseComparer runs a directional check both ways and
 * returns the first nonzero result, while the subclasses only supply their type lists.
 * LegacyOrderComparer works on license lists directly rather than on sets.
 */
namespace Galtarix.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    
    using Galtarix.Licensing.Activation.LicenseTypes;
    
    internal class LicenseOrderComparer : LicenseComparer
    {
        
        internal LicenseOrderComparer()
            : base(ToStringTypes())
        {
        }
        
        /// <summary>
        /// Eight types are passed to the base. The legacy list below has the same types in the same
        /// relative order, minus StationLicense and VolumeLicense.
        /// </summary>
        private static IList<Type> ToStringTypes()
        {
            return new List<Type>
            {
                typeof(DateUnlock),
                typeof(MachineIdLicense2),
                typeof(ExpirationLicense),
                typeof(LicenseHeader),
                typeof(StationLicense),
                typeof(SystemLicense),
                typeof(SilentSystemLicense),
                typeof(VolumeLicense)
            };
        }
    }

    internal class NameOrderComparer : LicenseComparer
    {
        
        internal NameOrderComparer()
            : base(LicenseNameComparerTypes())
        {
        }
        
        private static IList<Type> LicenseNameComparerTypes()
        {
            return new List<Type>
            {
                typeof(LicenseName)
            };
        }
    }

    /// <summary>
    /// Compares sets by the licenses of their activation codes through LicenseListComparer with the given types.
    /// </summary>
    internal class LicenseComparer : IComparer<LicenseSet>
    {
        private readonly IList<Type> _types;

        internal LicenseComparer(IList<Type> types)
        {
            this._types = types;
        }

        /// <summary>
        /// Two null sets compare as 0, and a null x against a non-null y gives -1 from the first
        /// check. Otherwise a nonzero Contains(x, y) wins, and Contains(y, x) is consulted only
        /// when the first check returns 0.
        /// </summary>
        public int Compare(LicenseSet x, LicenseSet y)
        {
            var xContainsY = this.Contains(x, y);
            if (xContainsY != 0)
            {
                return xContainsY;
            }

            var yContainsX = this.Contains(y, x);
            if (yContainsX != 0)
            {
                return yContainsX;
            }

            return 0;
        }

        /// <summary>
        /// A set with no activation code is compared by ordinal comparison of the two codes, so an
        /// empty or null code sorts before a non-empty one. Otherwise a new LicenseListComparer
        /// built from the stored types compares the two license sequences.
        /// </summary>
        private int Contains(LicenseSet a, LicenseSet b)
        {
            if (a == null)
            {
                return b == null ? 0 : -1;
            }

            if (string.IsNullOrEmpty(a.ActivationCode))
            {
                return string.CompareOrdinal(a.ActivationCode, b.ActivationCode);
            }

            var comparer = new LicenseListComparer(this._types);
            return comparer.Compare(a.Licenses, b.Licenses);
        }
    }

    internal class LegacyOrderComparer : LicenseListComparer
    {
        
        internal LegacyOrderComparer()
            : base(ToStringTypes())
        {
        }
        
        private static IList<Type> ToStringTypes()
        {
            return new List<Type>
            {
                typeof(DateUnlock),
                typeof(MachineIdLicense2),
                typeof(ExpirationLicense),
                typeof(LicenseHeader),
                typeof(SystemLicense),
                typeof(SilentSystemLicense)
            };
        }
    }
}
