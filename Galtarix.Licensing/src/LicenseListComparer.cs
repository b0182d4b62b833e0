/*
 * Orders two license lists by looking only at licenses whose exact runtime type is in the
 * configured list. Each such license must have a partner of the same type and ID on the other
 * side, or the lists compare as -1; matched partners are ordered by an ordinal comparison of their
 * line text. Compare checks both directions, so a tracked license missing from either list makes
 * them unequal.
 */
using System.Collections.Generic;
using System.Linq;
using Galtarix.Licensing.Activation.LicenseTypes;

namespace Galtarix.Licensing
{
    internal class LicenseListComparer : IComparer<IEnumerable<LicenseType>>
    {
        private readonly IList<System.Type> _types;

        internal LicenseListComparer(IList<System.Type> types)
        {
            _types = types;
        }

        public int Compare(IEnumerable<LicenseType> x, IEnumerable<LicenseType> y)
        {
            var left = x.ToList();
            var right = y.ToList();
            var leftComparison = CompareOneWay(left, right);
            if (leftComparison != 0)
                return leftComparison;

            var rightComparison = CompareOneWay(right, left);
            return rightComparison != 0 ? rightComparison : 0;
        }

        private int CompareOneWay(IEnumerable<LicenseType> left, IEnumerable<LicenseType> right)
        {
            if (left == null)
                return right == null ? 0 : -1;
            foreach (var licenseLeft in left)
            {
                // Contains uses type equality, so subclasses of a listed type are not tracked.
                if (_types.Contains(licenseLeft.GetType()))
                {
                    var licenseRight = FindMatchingLicense(licenseLeft, right);
                    if (licenseRight == null)
                        return -1; // there is no match

                    // if we get here, both have the same type and license ID
                    var comparedOrder = string.CompareOrdinal(licenseLeft.GetLine(), licenseRight.GetLine());
                    // The first differing pair decides the result; later licenses are not checked.
                    if (comparedOrder != 0)
                        return comparedOrder;
                }
            }
            // ignore any remaining items on the right
            return 0;
        }

        /// <summary>
        /// If several licenses share type and ID, the first in list order is used.
        /// </summary>
        private LicenseType FindMatchingLicense(LicenseType lineToFind, IEnumerable<LicenseType> licenses)
        {
            // find first item of the same type with the same license ID
            return
                licenses.Where(item => lineToFind.GetType() == item.GetType()).FirstOrDefault(
                    item => lineToFind.LicenseID == item.LicenseID);
        }
    }
}
