/*
 * Parses an activation code into license entries and answers questions about them: validation,
 * naming, expiry warnings and license text for each date. The constructor splits the code, keeps
 * plain entries in LicenseList and groups term entries by license ID. It then attaches each group,
 * plus any rollover terms, to an owner found or created by CreateLicense. Signature checks read
 * the raw code kept in _activation. BuildExpirationMap rebuilds the set through LicenseConverter
 * at each term boundary date and records legacy text ordered by PriorityForLicense.
 */
namespace Galtarix.Licensing
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Galtarix.Licensing.Activation;
	using Galtarix.Licensing.Activation.Constants;
	using Galtarix.Licensing.Activation.LicenseTypes;
	using Galtarix.SAL.Common;
    
	internal class LicenseSet
	{
		
		/// <summary>
		/// Raw activation code; VerifySignature checks a prefix of it and LicenseTextOn re-parses
		/// it.
		/// </summary>
		private readonly string _activation;

		
		/// <summary>
		/// Term entries wait until every line is read, so an owner that appears later in the code
		/// is already in LicenseList when CreateLicense looks for it. Null parse results are
		/// dropped. A group or rollover ID without an owning LicenseWithTerms raises BadTermLine. A
		/// rollover string that parses to a term entry goes to the rollover owner with
		/// HasActivationLine cleared.
		/// </summary>
		public LicenseSet(string activationCode, IDictionary<int, string> overrideNames, DateTime dbServerDateTime)
		{
			this.LicenseList = new List<LicenseType>();

			var mapped = new Dictionary<int, IList<TermLicenseType>>();
			this._activation = activationCode;

			if (activationCode != null)
			{
				foreach (var licenseStr in activationCode.Split(
					StringDecoder.Decode("ᒤᑶᑳ").ToCharArray(), 
					StringSplitOptions.RemoveEmptyEntries))
				{
					var type = LicenseType.GetLicenseType(licenseStr, dbServerDateTime);
					if (type != null)
					{
						var termType = type as TermLicenseType;
						if (termType != null)
						{
							if (!mapped.ContainsKey(termType.LicenseID))
							{
								mapped.Add(termType.LicenseID, new List<TermLicenseType>());
							}

							mapped[termType.LicenseID].Add(termType);
						}
						else
						{
							this.LicenseList.Add(type);
						}
					}
				}
			}

			foreach (var kvp in mapped)
			{
				var id = kvp.Key;
				
				if (!(this.CreateLicense(id) is LicenseWithTerms owner))
				{
					throw new LicenseException(this, SALicErrorCodes.BadTermLine, kvp.Value.Aggregate(string.Empty, (s, ltt) => s + ltt.GetLine()));
				}

				foreach (var tl in kvp.Value)
				{
					owner.AddTermLicense(tl);

					if (tl.HasRolloverId())
					{
						LicenseWithTerms rolloverOwner;
						if (this.CreateLicense(tl.RolloverId) is LicenseWithTerms to)
						{
							rolloverOwner = to;
						}
						else
						{
							throw new LicenseException(this, SALicErrorCodes.BadTermLine, tl.GetLine());
						}

						if (LicenseType.GetLicenseType(tl.GetRolloverActivationString(), dbServerDateTime) is TermLicenseType rolloverTl)
						{
							rolloverTl.HasActivationLine = false;
							rolloverOwner.AddTermLicense(rolloverTl);
						}
					}
				}
			}

			if (overrideNames != null)
			{
				foreach (var license in this.LicenseList.Where(t => overrideNames.ContainsKey(t.LicenseID)))
				{
					license.Name = overrideNames[license.LicenseID];
				}
			}
		}

		/// <summary>
		/// The initializer leaves an empty list when the copy constructor returns early on a null
		/// source; the parsing constructor assigns its own list.
		/// </summary>
		internal readonly IList<LicenseType> LicenseList = new List<LicenseType>();

		/// <summary>
		/// A null source gives a set with no code and no licenses. Otherwise the list is separate,
		/// so adding entries here, as SetLicenseName can, leaves the source's list unchanged.
		/// </summary>
		internal LicenseSet(LicenseSet existing)
		{
			if (existing == null)
			{
				return;
			}

			this._activation = existing._activation;
			var licenses = new LicenseType[existing.LicenseList.Count];
			existing.LicenseList.CopyTo(licenses, 0);
			this.LicenseList = licenses.ToList();
		}

		public string ActivationCode
		{
			get
			{
				return this._activation;
			}
		}

		public IEnumerable<LicenseType> Licenses
		{
			get
			{
				return this.LicenseList;
			}
		}

		public int UnlockNumber
		{
			get
			{
				// Gives 0 with no DateUnlock, and throws InvalidOperationException when there are
				// two or more.
				var obj = this.LicenseList.OfType<DateUnlock>().SingleOrDefault();
				if (obj != null)
				{
					return obj.UnlockNumber;
				}

				return 0;
			}
		}

		public string LicenseText()
		{
			return this.Licenses.Aggregate(string.Empty, (s, l) => s + l.GetLine());
		}

		internal string LegacyLicenseText()
		{
			// Sorting a copy leaves LicenseList in parse order. List.Sort is not stable, so
			// entries of equal priority can come out in any order.
			var sortedLicenses = this.Licenses.ToList();
			sortedLicenses.Sort(this.ActivationComparer);
			
			return sortedLicenses.Aggregate(string.Empty, (s, l) => s + l.GetLineLegacy());
		}

		/// <summary>
		/// The first matching check wins, and anything unmatched gets 1. Legacy text therefore puts
		/// the header first, then ordinary licenses, then DateUnlock, machine ID, expiration and
		/// checksum entries in that order.
		/// </summary>
		private int PriorityForLicense(LicenseType license)
		{
			if (license is LicenseHeader)
			{
				return 0;
			}

			if (license is DateUnlock)
			{
				return 6;
			}

			if (license is MachineIdLicense)
			{
				return 7;
			}

			if (license is Expiration)
			{
				return 8;
			}

			if (license is LicenseChecksum)
			{
				return 9;
			}

			return 1;
		}

		public void ValidateActivation(string machineId, DateTime currentTime)
		{
			this.VerifySignature();

			if (!this.Licenses.OfType<LicenseHeader>().Any())
			{
				throw new LicenseException(this, SALicErrorCodes.NoHeader);
			}

			// An exception from any license stops validation before the machine ID and count
			// checks.
			foreach (var lic in this.Licenses)
			{
				lic.Validate(currentTime);
			}

			this.CheckMachineId(machineId);

			// ensure there are not more then one header lines
			if (this.LicenseList.OfType<LicenseHeader>().Count() > 1)
			{
				throw new LicenseException(this, SALicErrorCodes.AdditiveActivationNotSupported);
			}

			// ensure there is at most, only one eval template file
			if (this.Licenses.Count(
				l =>
				!(l is LicenseName) &&
				(l.LicenseID == 18 ||
				l.LicenseID == 0)) > 1)
			{
				throw new LicenseException(this, SALicErrorCodes.NoEvalTemp);
			}

			// NoFeatures is raised unless some entry other than a LicenseName carries ID 515.
			if (!this.Licenses.Any(
				l =>
				!(l is LicenseName) &&
				l.LicenseID == 515))
			{
				throw new LicenseException(
					this,
					SALicErrorCodes.NoFeatures,
					LicenseType.GetLicenseName(SALicenseIds.SoftwareBasedLicensing));
			}
		}

		/// <summary>
		/// Renames every non-name entry with the ID, then records the name in the first matching
		/// LicenseName entry, or in a new one when there is none.
		/// </summary>
		public void SetLicenseName(int id, string name)
		{
			foreach (var license in this.Licenses.Where(l => !(l is LicenseName) && l.LicenseID == id))
			{
				license.Name = name;
			}

			var licenseName = this.Licenses.OfType<LicenseName>().FirstOrDefault(l => l.LicenseID == id);
			if (licenseName != null)
			{
				licenseName.Update(name, true);
			}
			else
			{
				this.LicenseList.Add(new LicenseName(id, true, name));
			}
		}

		public void CheckMachineId(string machineId)
		{
			// Only the first MachineIdLicense is checked. With none, the check passes; a null
			// machineId fails against an existing one.
			var machineIdLicence = this.Licenses.OfType<MachineIdLicense>().FirstOrDefault();

			if (machineIdLicence != null &&
				!machineIdLicence.MachineID.Equals(machineId, StringComparison.OrdinalIgnoreCase))
			{
				throw new LicenseException(this, SALicErrorCodes.AlreadyActivated);
			}
		}

		public void ValidateExpirations(DateTime currentTime)
		{
			foreach (var expire in this.Licenses.OfType<ExpirationLicense>())
			{
				expire.Validate(currentTime);
			}
		}

		public string GetExpirationWarning(DateTime currentTime)
		{
			this.ValidateExpirations(currentTime);

			// The earliest Date wins. With equal dates the first entry found is kept, because the
			// test is strictly greater.
			ExpirationLicense expireSoon = null;
			foreach (var expire in this.Licenses.OfType<ExpirationLicense>())
			{
				if (expireSoon == null || expireSoon.Date > expire.Date)
				{
					expireSoon = expire;
				}
			}

			var warn = string.Empty;
			if (expireSoon != null && expireSoon.ExpiresSoon(currentTime))
			{
				warn = string.Format(
					StringDecoder.Decode("ᓤᒙᓦᓤᒚᓦ"),
					LicenseException.GetDescription(SALicErrorCodes.ExpireSoon),
					expireSoon.Date.ToShortDateString());
			}

			return warn;
		}

		internal static Dictionary<DateTime, string> GetExpirationDates(string activationCode)
		{
			return new LicenseSet(activationCode, null, DateTime.UtcNow).BuildExpirationMap();
		}

		internal Dictionary<DateTime, string> BuildExpirationMap()
		{
			var today = DateUtility.UtcToday();
			var dictionary = new Dictionary<DateTime, string>();

			var datesToConsider = this.Licenses.OfType<LicenseWithTerms>()
				.Select(t => t.GetActiveTermLicenses(today)).SelectMany(t => t).ToList();

			// A term's start date and the day after its end date are both boundaries: a term
			// ending on day D adds key D plus 24 hours, the first day it no longer applies. Union
			// removes duplicates across the two lists.
			var dates = datesToConsider.Select(t => t.StartDate).Distinct().ToList().Union(
				datesToConsider.Select(t => t.EndDate.AddHours(24)).Distinct()).ToList();

			dates.Sort();

			if (!dates.Any())
			{
				dates.Add(today);
			}
			
			dates.ForEach(i => dictionary[i] = this.LicenseTextOn(i));
			return dictionary;
		}

		internal string LicenseTextOn(DateTime date)
		{
			// Re-parses the stored code through Create with versions 13.0 and 7.0 on the given
			// date, so edits to this instance's list do not show here.
			return Create(this.ActivationCode, new Version(13, 0), new Version(7, 0), date).LegacyLicenseText();
		}

		internal static LicenseSet Create(string license, Version rtmVersion, Version fixedVersion, DateTime dateTime)
		{
			return LicenseConverter.UpgradeLicenses(license, rtmVersion, fixedVersion, dateTime);
		}

		public static LicenseSet CreateForToday(string license, Version rtmVersion, Version fixedVersion)
		{
			return Create(license, rtmVersion, fixedVersion, DateUtility.UtcToday());
		}

		private void VerifySignature()
		{
			var licenseChecksum = this.Licenses.Where(l => l is LicenseChecksum).FirstOrDefault() as LicenseChecksum;

			if (licenseChecksum == null)
			{
				throw new LicenseException(this, SALicErrorCodes.BadSignature);
			}

			var nonChecksumLineStr = string.Format(StringDecoder.Decode("ᓁᒉᓤᒙᓦᒉ"), licenseChecksum.RandomNumber);
			// The checked text runs from the start of the code through the end of the first
			// ordinal match of the formatted checksum text.
			var index = this._activation.IndexOf(nonChecksumLineStr, StringComparison.Ordinal);
			if (!LicCryptUtl.VerifySignature(this._activation.Substring(0, index + nonChecksumLineStr.Length), licenseChecksum.Signature, licenseChecksum.RandomNumber))
			{
				throw new LicenseException(this, SALicErrorCodes.BadSignature);
			}
		}

		/// <summary>
		/// Returns the first entry with the ID whatever its type, so the caller's LicenseWithTerms
		/// test can still fail. If there is none, a term-only system, volume or station license is
		/// appended by ID category. When no category applies, nothing is added and null is
		/// returned.
		/// </summary>
		private LicenseType CreateLicense(int id)
		{
			var lic = this.LicenseList.FirstOrDefault(l => l.LicenseID == id);
			if (lic != null)
			{
				return lic;
			}

			if (LicenseType.IsSystemLicense(id))
			{
				this.LicenseList.Add(
					LicenseWithTerms.CreateTermOnlyLicense<SystemLicense>(id, i => new SystemLicense(i)));
			}
			else if (LicenseType.IsVolumeLicense(id))
			{
			    this.LicenseList.Add(
			        LicenseWithTerms.CreateTermOnlyLicense<VolumeLicense>(
			            id,
			            i => new VolumeLicense(i, VolumeLicense.PeriodEnum.None, -1, -1, true)));
			}
			else if (LicenseType.IsStationLicense(id))
			{
				this.LicenseList.Add(
					LicenseWithTerms.CreateTermOnlyLicense<StationLicense>(id, i => new StationLicense(id, -1L, true)));
			}

			return this.LicenseList.FirstOrDefault(l => l.LicenseID == id);
		}

	    private int ActivationComparer(LicenseType x, LicenseType y)
	    {
	        // Equal priorities return 0, which leaves their relative order to List.Sort.
	        var xPriority = this.PriorityForLicense(x);
	        var yPriority = this.PriorityForLicense(y);
	        
	        if (xPriority < yPriority)
	        {
	            return -1;
	        }

	        if (xPriority > yPriority)
	        {
	            return 1;
	        }

	        return 0;
	    }
	}
}
