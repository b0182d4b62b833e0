/*
 * Represents a reserve usage line for a station license. GetPossibleReserveDetailLines turns one
 * license into such lines, one undated line unless the license is term-only and one per term
 * active at the database server time. Each line carries the reserve occurrences and days, which
 * ToString prints after the usage and maximum, while Key adds the expiration date to the base key.
 */
namespace Galtarix.Licensing.SharedData
{
	using Galtarix.Licensing.Activation.LicenseTypes;
	using System;
	using System.Collections.Generic;
	using System.Runtime.Serialization;

	[DataContract]
	internal class LicenseReserveUsageDetailData : LicenseUsageDetailData
	{
		internal LicenseReserveUsageDetailData(
			System.Guid systemActivationId,
			int licenseId,
			DateTime? startDate,
			DateTime? endDate,
			Int64 maxUsage,
			int reserveOccurrencesPerTerm,
			int reserveDays)
				: base(systemActivationId, licenseId, VolumeType.StationReserve, endDate, maxUsage, VolumeLicense.PeriodEnum.None, null, startDate, endDate)
		{
			ReserveOccurrencesPerTerm = reserveOccurrencesPerTerm;
			ReserveDays = reserveDays;
		}

		internal static List<LicenseReserveUsageDetailData> GetPossibleReserveDetailLines(System.Guid systemActivationId, DateTime dbServerDateTime, StationLicense reserveLicense)
		{
			List<LicenseReserveUsageDetailData> returnValue = new List<LicenseReserveUsageDetailData>();

			if (reserveLicense != null)
			{
				if (!reserveLicense.TermOnly)
				{
					// A negative unit count is clamped to a maximum usage of 0, and the yearly
					// occurrence count is stored as the per-term count.
					returnValue.Add(new LicenseReserveUsageDetailData(systemActivationId, reserveLicense.LicenseID, null, null, Math.Max(0, reserveLicense.Unit), reserveLicense.ReserveOccurrencesPerYear, reserveLicense.ReserveDays));
				}

				foreach (ITermType term in reserveLicense.GetActiveTermLicenses(dbServerDateTime))
				{
					returnValue.Add(new LicenseReserveUsageDetailData(systemActivationId, reserveLicense.LicenseID, term.StartDate, term.EndDate, term.MaxUnits, term.ReserveOccurrencesPerTerm, term.ReserveDays));
				}
			}

			return returnValue;
		}

		public override sealed string ToString()
		{
			return
				string.Format(StringLookup.ᐁ("ᓤᒙᓦᒉᓤᒚᒣᓢᓢᓢᓢᒶᒶᓍᓍᓦᓤᒛᓦᒉ"),
					Key,
					this.PeriodStart,
					!PeriodStart.HasValue ? StringLookup.ᐁ("ᒖᒖᓗᓞᓕᓕᒖᒖ") : StringLookup.ᐁ(""))
				+ string.Format(StringLookup.ᐁ("ᓤᒙᒕᒚᒙᓦᒉᓤᒚᒕᒚᒙᓦᒉᓤᒛᒕᒚᒙᓦᒉᓤᒜᒕᒚᒙᓦ"),
					this.UsageCount, this.MaxUsage, ReserveOccurrencesPerTerm, ReserveDays);
		}

		public override string Key
		{
			get
			{
				// Appending the expiration date separates lines of the same license that end on
				// different dates, and an undated line gets different second-argument text than a
				// dated one.
				return base.Key + string.Format(StringLookup.ᐁ("ᓤᒙᒣᓢᓢᓢᓢᒶᒶᓍᓍᓦᓤᒚᓦᒗ"),
					ExpirationDate,
					!ExpirationDate.HasValue ? StringLookup.ᐁ("ᒖᒖᓗᓞᓕᓕᒖᒖ") : StringLookup.ᐁ(""));
			}
		}

		[DataMember]
		public int ReserveOccurrencesPerTerm { get; private set; }

		[DataMember]
		public int ReserveDays { get; private set; }
	}
}
