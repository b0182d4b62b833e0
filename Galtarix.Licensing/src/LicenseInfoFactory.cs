/*
 * Converts a stored license description into the objects returned to callers. Both builders follow
 * the same path. They keep only the term licenses active at one UTC instant, turn those terms into
 * expirable volumes for volume licenses, and add term units and usage to the feature counts for
 * station licenses. They then append reserve usage slots derived from the terms. The result is
 * null for a system license that is term-only, is neither evaluation nor temp, and has no active
 * term. BuildLicenseInfoForVersion also picks the output shape by caller version and narrows the
 * counts to int.
 */
using ACLicInf;
using Galtarix.Licensing.Activation.LicenseTypes;
using Galtarix.Licensing.SharedData;
using Galtarix.SAL;
using Galtarix.SAL.Common;
using Galtarix.SAL.Inf;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galtarix.Licensing
{
	internal class LicenseInfoFactory
	{
		internal static ILicenseInfo2 BuildLicenseInfo(ILicenseInfo3 i)
		{
			// The time is captured once, so every term is tested against the same instant.
			DateTime dtNow = DateTime.UtcNow;
			List<ITermLicense> list = (from term in i.TermLicenses
									   where term.IsActive(dtNow)
									   select term).ToList<ITermLicense>();
			ExpirableVolume[] array = BuildExpirableVolumes<ExpirableVolume>(((ILicenseInfo2)i).ID, list);
			long num = ((ILicenseInfo2)i).FeatureCountMax;
			long num2 = ((ILicenseInfo2)i).FeatureCountCurrent;
			AddStationTermCounts(((ILicenseInfo2)i).ID, list, dtNow, ref num, ref num2);
			List<IReserveFeature> list2 = ((ILicenseInfo2)i).ReserveFeatures.ToList<IReserveFeature>();
			// The existing reserve count is passed as the minimum number of slots that
			// BuildReserveUsages returns.
			list2.AddRange(BuildReserveUsages(((ILicenseInfo2)i).ID, list, list2.Count));
			// This is false only when every part fails: a term-only system license that is not
			// evaluation or temp and whose terms have all lapsed. In that case the caller gets
			// null instead of a license.
			if (!((ILicenseInfo2)i).IsSystemLicense() || LicenseType.IsEvaluationLicense(((ILicenseInfo2)i).ID) || LicenseType.IsTempLicense(((ILicenseInfo2)i).ID) || !i.TermOnly || list.Any<ITermLicense>())
			{
				return new LicenseInfo(((ILicenseInfo2)i).ID, ((ILicenseInfo2)i).Name, num, (VolumeLicense.PeriodEnum)((ILicenseInfo2)i).PeriodicVolumeTime, ((ILicenseInfo2)i).PeriodicVolumeMax, ((ILicenseInfo2)i).Expires, num2, ((ILicenseInfo2)i).PeriodicVolumeCurrent, ((ILicenseInfo2)i).PeriodStart, ((ILicenseInfo2)i).IsVolumeLicense(), ((ILicenseInfo2)i).IsFeatureLicense(), ((ILicenseInfo2)i).IsSystemLicense(), ((ILicenseInfo2)i).NonExpirableAbsoluteVolumeMax, ((ILicenseInfo2)i).NonExpirableAbsoluteVolumeCurrent, array.ToArray<ITermLicense>(), list2.ToArray(), ((ILicenseInfo2)i).ReserveId, i.ExpireWarningDays, i.TermOnly);
			}
			return null;
		}
		internal static ILicenseInfo BuildLicenseInfoForVersion(ILicenseInfoExtV3 i, int version)
		{
			DateTime dtNow = DateTime.UtcNow;
			List<ITermLicense> list = (from term in i.TermLicenses
									   where term.IsActive(dtNow)
									   select term).ToList<ITermLicense>();
			SALicExpirableVolume[] array = BuildExpirableVolumes<SALicExpirableVolume>(((ILicenseInfo)i).ID, list);
			long num = ((ILicenseInfo)i).FeatureCountMax;
			long num2 = ((ILicenseInfo)i).FeatureCountCurrent;
			AddStationTermCounts(((ILicenseInfo)i).ID, list, dtNow, ref num, ref num2);
			List<IReserveFeature> list2 = ((ILicenseInfoExtV2)i).ReserveFeatures.ToList<IReserveFeature>();
			list2.AddRange(BuildReserveUsages(((ILicenseInfo)i).ID, list, list2.Count));
			if (!((ILicenseInfo)i).IsSystemLicense() || LicenseType.IsEvaluationLicense(((ILicenseInfo)i).ID) || LicenseType.IsTempLicense(((ILicenseInfo)i).ID) || !i.TermOnly || list.Any<ITermLicense>())
			{
				// Callers from version 3 on get the V2 shape, which also carries reserve usages and
				// the reserve ID.
				if (version >= 3)
				{
					// num and num2 were summed as long but are cast to int here. Values outside
					// the int range wrap.
					return new SALicenseInfoExtV2(((ILicenseInfo)i).ID, ((ILicenseInfo)i).Name, (int)num, ((ILicenseInfo)i).PeriodicVolumeTime, ((ILicenseInfo)i).PeriodicVolumeMax, ((ILicenseInfo)i).AbsoluteVolumeMax, ((ILicenseInfo)i).Expires, (int)num2, ((ILicenseInfo)i).PeriodicVolumeCurrent, ((ILicenseInfo)i).PeriodStart, ((ILicenseInfo)i).AbsoluteVolumeCurrent, ((ILicenseInfo)i).IsSystemLicense(), ((ILicenseInfoExt)i).NonExpirableAbsoluteVolumeMax, ((ILicenseInfoExt)i).NonExpirableAbsoluteVolumeCurrent, array.ToArray<IExpirableVolume>(), list2.ToArray(), ((ILicenseInfoExtV2)i).ReserveId);
				}
				// Before version 3, the reserve usages computed above are built but not returned.
				return new SALicenseInfoExt(((ILicenseInfo)i).ID, ((ILicenseInfo)i).Name, (int)num, ((ILicenseInfo)i).PeriodicVolumeTime, ((ILicenseInfo)i).PeriodicVolumeMax, ((ILicenseInfo)i).AbsoluteVolumeMax, ((ILicenseInfo)i).Expires, (int)num2, ((ILicenseInfo)i).PeriodicVolumeCurrent, ((ILicenseInfo)i).PeriodStart, ((ILicenseInfo)i).AbsoluteVolumeCurrent, ((ILicenseInfo)i).IsSystemLicense(), ((ILicenseInfoExt)i).NonExpirableAbsoluteVolumeMax, ((ILicenseInfoExt)i).NonExpirableAbsoluteVolumeCurrent, array.ToArray<IExpirableVolume>());
			}
			return null;
		}
		/// <summary>
		/// Returns nothing for non-station licenses or when no term is active. Otherwise the slot
		/// count is the largest of reserveCount and each term's reserve features per year, rounded
		/// up. For example, 3 features over a 730-day term gives 3 / 2 = 1.5, so 2 slots.
		/// </summary>
		private static List<IReserveFeature> BuildReserveUsages(int licenseId, IList<ITermLicense> termLicenses, int reserveCount)
		{
			int occurrences = reserveCount;
			List<IReserveFeature> reserveUsages = new List<IReserveFeature>();
			if (!LicenseType.IsStationLicense(licenseId))
			{
				return reserveUsages;
			}
			if (!termLicenses.Any<ITermLicense>())
			{
				return reserveUsages;
			}
			termLicenses.ToList<ITermLicense>().ForEach(term =>
			{
				// Years in fractions, so a term shorter than a year or not a whole number of years
				// long is counted as it runs.
				float years = (term.EndDate - term.StartDate).Days / 365f;
				int perYear = (int)Math.Ceiling((double)(term.ReserveFeatures.Length / years));
				occurrences = Math.Max(occurrences, perYear);
				foreach (IReserveFeature feature in term.ReserveFeatures)
				{
					// Features without a set expiry date are not collected as usages. Their slots
					// may still be filled by the blank padding below.
					if (feature.Expires != DateUtility.UninitializedDate)
					{
						reserveUsages.Add(new SALicReserveFeature(feature.Expires, (int)feature.FeatureCountCurrent));
					}
				}
			});
			// The sort is ascending by current count, so the lowest-usage features fill the slots.
			// Usages beyond the slot count are dropped.
			reserveUsages.Sort((IReserveFeature first, IReserveFeature second) => first.FeatureCountCurrent.CompareTo(second.FeatureCountCurrent));
			List<IReserveFeature> list = new List<IReserveFeature>();
			for (int k = 0; k < occurrences; k++)
			{
				// Missing usages are padded with blank entries. For example, 3 slots and 1 dated
				// usage give [usage, blank, blank].
				list.Add((k < reserveUsages.Count) ? reserveUsages[k] : new SALicReserveFeature(DateUtility.UninitializedDate, 0));
			}
			return list;
		}
		/// <summary>
		/// Produces one entry per active term, holding its units, current usage and end date, but
		/// only for volume licenses. Otherwise it returns an empty array.
		/// </summary>
		private static T[] BuildExpirableVolumes<T>(int licenseId, List<ITermLicense> termLicenses)
		{
			if (!LicenseType.IsVolumeLicense(licenseId))
			{
				return Array.Empty<T>();
			}
			if (typeof(T) == typeof(SALicExpirableVolume))
			{
				// The array goes through object because a generic T[] cannot be converted directly
				// from a concrete array type.
				return (object)(from term in termLicenses
								select new SALicExpirableVolume((int)term.Units, term.EndDate, (int)term.CurrentUsage)).ToArray() as T[];
			}
			return (object)(from term in termLicenses
							select new ExpirableVolume((int)term.Units, (int)term.CurrentUsage, term.EndDate)).ToArray() as T[];
		}
		/// <summary>
		/// For station licenses, a negative base count and negative term values count as zero
		/// before summing. For example, maxCount -1 with term units 5 and 3 becomes 8. The return
		/// value tells whether the counts changed, and both callers ignore it.
		/// </summary>
		private static bool AddStationTermCounts(int licenseId, List<ITermLicense> termLicenses, DateTime now, ref long maxCount, ref long currentCount)
		{
			if (LicenseType.IsStationLicense(licenseId))
			{
				maxCount = (long)((int)(Math.Max(0L, maxCount) + (from term in termLicenses
																   select Math.Max(0L, term.Units)).Sum()));
				currentCount = (long)((int)(Math.Max(0L, currentCount) + (from term in termLicenses
																		   select Math.Max(0L, term.CurrentUsage)).Sum()));
				return true;
			}
			return false;
		}
	}
}
