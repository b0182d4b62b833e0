/*
 * Holds license usage detail lines in a list that is re-sorted after every Add and AddRange, using
 * LicenseUsageDetailData.CompareTo, so enumeration, ToString and comparison all see the lines in
 * that order. Two collections compare first by line count and then pairwise by position in that
 * sorted order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace Galtarix.Licensing.SharedData
{
    [DataContract]
    class LicenseUsageDetailCollection : IEnumerable<LicenseUsageDetailData>, IComparable<LicenseUsageDetailCollection>
    {
        /// <summary>
        /// Serialized as the collection's only data member; its order comes from the sort done in
        /// Add and AddRange.
        /// </summary>
        [DataMember]
        private readonly List<LicenseUsageDetailData> _licenses = new List<LicenseUsageDetailData>(11);

        public IEnumerator<LicenseUsageDetailData> GetEnumerator()
        {
            return _licenses.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(LicenseUsageDetailData data)
        {
            _licenses.Add(data);
            // Re-sorting on every insert keeps positions stable for CompareTo, which pairs lines
            // by index.
            _licenses.Sort();
        }

        public void AddRange(IEnumerable<LicenseUsageDetailData> collection)
        {
            _licenses.AddRange(collection);
            _licenses.Sort();
        }

        public int Count
        {
            get
            {
                return _licenses.Count;
            }
        }


        public LicenseUsageDetailCollection Clone()
        {
            LicenseUsageDetailCollection clone = new LicenseUsageDetailCollection();
            // Goes through AddRange so the clone's list is sorted too; it holds the same line
            // objects, not copies.
            clone.AddRange(_licenses);
            return clone;
        }
        public int CompareTo(LicenseUsageDetailCollection other)
        {
            if (other == null)
            {
                return 1;
            }
            // Count decides first: a collection of 2 lines against one of 3 returns a negative
            // value without looking at any line.
            int retVal = Count.CompareTo(other.Count);

            if (retVal != 0)
            {
                return retVal;
            }

            // Both arrays have the same length here because the counts matched above.
            LicenseUsageDetailData[] mine = _licenses.ToArray();
            LicenseUsageDetailData[] theirs = other._licenses.ToArray();

            for (int i = 0; i < mine.Length; i++)
            {
                LicenseUsageDetailData myLicense = mine[i];
                LicenseUsageDetailData otherLicense = theirs[i];
                retVal = myLicense.CompareTo(otherLicense);
                if (retVal != 0)
                {
                    return retVal;
                }
            }
            return 0;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (LicenseUsageDetailData data in this)
            {
                // One text line per detail, in sorted order, using the detail's own ToString.
                sb.AppendLine(data.ToString());
            }
            return sb.ToString();
        }
    }
}
