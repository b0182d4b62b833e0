/*
 * Rewrites a parsed activation key so that licenses carrying dated terms become plain licenses
 * sized by the terms still in force. UpgradeLicenses parses the key and returns it untouched when
 * no license holds a dated term. Otherwise it passes every license through ConvertLicenses into a
 * fresh set, which routes term-bearing licenses through ReserveLicense and the per-type
 * converters. When any usable term remains, it adds an expiration license and a date unlock, then
 * re-parses the set's legacy text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galtarix.Licensing.Activation.LicenseTypes;

namespace Galtarix.Licensing
{
    internal static class LicenseConverter
    {
        #region Parse Activation Key
        /// <summary>
        /// Dispatches on runtime type; a license that is none of the three kinds is returned as is.
        /// A null result means the license is to be dropped.
        /// </summary>
        private static LicenseType ReserveLicense(LicenseWithTerms license, DateTime utcNow)
        {
            var asSystem = license as SystemLicense;
            if (asSystem != null)
            {
                return ConvertSystem(asSystem, utcNow);
            }
            var asStation = license as StationLicense;
            if (asStation != null)
            {
                return ConvertStation(asStation, utcNow);
            }
            var asVolume = license as VolumeLicense;
            return asVolume != null ? ConvertVolume(asVolume, utcNow) : license;
        }

        private static LicenseType ConvertSystem(SystemLicense license, DateTime utcNow)
        {
            if (license.TermOnly && !license.GetActiveTermLicenses(utcNow).Any())
            {
                return null;
            }
            // The expiration check sits inside the system branch so an expiration license keeps
            // its date and warning days.
            var asExpiration = license as ExpirationLicense;
            return asExpiration != null ? new ExpirationLicense(asExpiration.LicenseIdRaw, asExpiration.Date, asExpiration.WarningDays) : new SystemLicense(license.LicenseIdRaw);
        }

        private static LicenseType ConvertStation(StationLicense license, DateTime utcNow)
        {
            var terms = license.GetActiveTermLicenses(utcNow);
            if (!terms.Any())
            {
                // With no active term, a term-only license is dropped and any other falls back to
                // its base unit count.
                return (license.TermOnly ? null : new StationLicense(license.LicenseID, license.Unit, license.IncludeRolloverParentId));
            }

            if (!license.IsRollover)
            {
                // Term-only licenses whose combined units come to zero or less are dropped.
                return (license.TermOnly && license.TotalMaxUnit(utcNow) <= 0) ? null : new StationLicense(license.LicenseID, license.TotalMaxUnit(utcNow), license.ReserveLicenseId);
            }

            return ConvertStationWithRollover(license, utcNow, terms);
        }
        private static LicenseType ConvertStationWithRollover(StationLicense license, DateTime utcNow, List<ITermType> terms)
        {
            // Starts from the license's own reserve limits, floored at zero, and raises them to
            // the largest limit any term implies.
            long maxRolloverCount = Math.Max(0, license.ReserveOccurrencesPerYear);
            long maxDaysFirstUse = Math.Max(0, license.ReserveDays);
            foreach (var term in terms)
            {
                // Occurrences per term are scaled to a yearly rate and rounded up: a 730-day term
                // gives 2.0 years, so 3 occurrences become ceil(1.5) = 2.
                var yearCount = (term.EndDate - term.StartDate).Days / 365.0f;
                var rolloverCount = (int)Math.Ceiling(term.ReserveOccurrencesPerTerm / yearCount);
                maxRolloverCount = Math.Max(maxRolloverCount, (long)rolloverCount);
                maxDaysFirstUse = Math.Max(maxDaysFirstUse, (long)term.ReserveDays);
            }
            // The decoded format text takes ID, units, first-use days, rollover count and rollover
            // code as arguments five to zero; splitting on the decoded separator and dropping
            // empty pieces yields the parameter array the station constructor reads.
            var parameters = string.Format(StringDecoder.Decode("ᒵᒉᓤᒙᓦᒉᓤᒚᓦᒉᒖᒚᒉᒖᒚᒉᒖᒚᒉᒖᒚᒉᒖᒚᒉᒖᒚᒉᓤᒛᓦᒉᒖᒚᒉᓤᒜᓦᓤᒝᓦ"), license.LicenseID, license.TotalMaxUnit(utcNow), maxDaysFirstUse, maxRolloverCount, license.GetRolloverIdCode());
            var paramValues = parameters.Split(StringDecoder.Decode("ᒉ").ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            return new StationLicense(license.LicenseID, paramValues);
        }

        private static LicenseType ConvertVolume(VolumeLicense license, DateTime utcNow)
        {
            // Keeps every term not yet expired, a different filter from the active-terms call used
            // for station licenses.
            var terms = license.GetAllTermLicenses().Where(y => !(y.IsExpired(utcNow))).ToList();
            if (license.TermOnly && !terms.Any())
            {
                return null;
            }
            var volume = new VolumeLicense(license.LicenseID, license.PeriodicVolumeTime, (int)license.PeriodicVolumeMax, (int)license.AbsoluteVolumeMax, license.IncludeRolloverParentId);
            // Each kept term is added as expirable volume with its own unit count and end date.
            terms.ForEach(y => volume.AddExpirableVolume(y.MaxUnits, y.EndDate, utcNow));
            return volume;
        }
        #endregion
        #region Remap Activation Key
        internal static LicenseSet UpgradeLicenses(string key, Version from, Version to, DateTime utcNow)
        {
            var originalInformation = new LicenseSet(key, (IDictionary<int, string>)null, utcNow);
            // Only TermLicenseType terms count as dated.
            var hasDatedLicenseFile = originalInformation.Licenses.OfType<LicenseWithTerms>().Any(i => i.GetAllTermLicenses().OfType<TermLicenseType>().Any());
            if (!hasDatedLicenseFile)
                return originalInformation; // No action needs to be taken. The information is free of dated licenses

            var convertedInformation = new LicenseSet((string)null, (IDictionary<int, string>)null, utcNow);
            // Volume licenses contribute all unexpired terms, others only their active ones; the
            // flattened list decides whether conversion happens and supplies the end date below.
            var allTerms = originalInformation.Licenses.OfType<LicenseWithTerms>().Select(i => (i is VolumeLicense) ? i.GetAllTermLicenses().Where(x => !(x.IsExpired(utcNow))).ToList() : i.GetActiveTermLicenses(utcNow)).SelectMany(i => i).OfType<TermLicenseType>().ToList();
            var convert = allTerms.Any();
            // With convert false, term-bearing licenses still pass through ReserveLicense and may
            // be dropped or reduced to their base form.
            originalInformation.Licenses.ToList().ForEach(i => ConvertLicenses(i, convert, convertedInformation, utcNow, from, to));
            if (convert)
            {
                if (!convertedInformation.Licenses.Any(y => LicenseType.IsEvaluationLicense(y.LicenseID) || LicenseType.IsTempLicense(y.LicenseID)))
                {
                    // The list is non-empty here because convert is true, so Last yields the
                    // latest end date.
                    var endDate = allTerms.OrderBy(x => x.EndDate).Last().EndDate;
                    convertedInformation.LicenseList.Add(new ExpirationLicense(18, endDate, 7));
                }
                if (!convertedInformation.Licenses.OfType<DateUnlock>().Any())
                {
                    convertedInformation.LicenseList.Add(new DateUnlock(0, string.Format(StringDecoder.Decode("ᓤᒙᓦᓄᓤᒚᓦᒖᓤᒛᓦᓆ"), StringDecoder.Decode("ᒽᓎᓛᓖᓜᒽᓛᓊᓗᓜᓏᓘᓛᓖᓎᓍᒿᒚᒜ"), from, to)));
                }
            }
            // Re-parsing the legacy text gives the caller a set built the same way as one read
            // from a key.
            return new LicenseSet(convertedInformation.LegacyLicenseText(), (IDictionary<int, string>)null, utcNow);
        }

        private static void ConvertLicenses(LicenseType license, bool convert, LicenseSet converted, DateTime utcNow, Version from, Version to)
        {
            var asDateUnlock = license as DateUnlock;
            if (asDateUnlock != null)
            {
                // When converting, the unlock keeps its number but gets new text built from the
                // two versions.
                converted.LicenseList.Add(convert ? new DateUnlock(asDateUnlock.UnlockNumber, string.Format(StringDecoder.Decode("ᓤᒙᓦᓄᓤᒚᓦᒖᓤᒛᓦᓆ"), StringDecoder.Decode("ᒽᓎᓛᓖᓜᒽᓛᓊᓗᓜᓏᓘᓛᓖᓎᓍᒿᒚᒜ"), from, to)) : asDateUnlock);
                return;
            }
            var asLicenseWithTerms = license as LicenseWithTerms;
            if (asLicenseWithTerms != null)
            {
                var reserved = ReserveLicense(asLicenseWithTerms, utcNow);
                // Null means the term-only license had nothing left, so it is left out.
                if (reserved != null) converted.LicenseList.Add(reserved);
                return;
            }
            converted.LicenseList.Add(license);
        }

        #endregion
    }
}
