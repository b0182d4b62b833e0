namespace Galtarix.Licensing
{
    using System;
    using System.Linq;
    using Activation.LicenseTypes;

    internal partial class LicenseCache
    {
        /// <summary>
        /// Units still free on a license: for a station its units of today less their usage, for a volume
        /// what CalculateResponseFromUsage allows; -1 for other licenses. The rollover license's free units come
        /// back in modResponse (returnModified 1), else modResponse is -1. The answer is sealed with the caller's
        /// challenge; a pending backup error is thrown first.
        /// </summary>
        public long GetAvailableUnits(int licenseId, long challenge, out int returnModified, out long modResponse, ref int challengeResponse)
        {
            ThrowPendingError();
            Exception exception;
            ValidateDeviceId(licenseId, out exception);
            if (exception != null)
            {
                throw exception;
            }

            var usages = m_license.Cache;
            long units = -1;
            returnModified = 0;
            modResponse = -1;
            var license = DataProvider.GetLicenseById(licenseId);
            if (license is StationLicense)
            {
                units = Math.Max(0, ComputeExpirationExtraExtendedUnits((StationLicense)license) - usages.Where(i => i.LicenseId == licenseId).Sum(i => i.UsageCount));
                var rollover = GetRollOverLinkedStation(licenseId);
                if (rollover != null)
                {
                    modResponse = Math.Max(0, ComputeExpirationExtraExtendedUnits(rollover) - usages.Where(i => i.LicenseId == rollover.LicenseID).Sum(i => i.UsageCount));
                    returnModified = 1;
                }
            }
            else if (license is VolumeLicense)
            {
                units = CalculateResponseFromUsage(usages, licenseId);
                var rollover = GetRollOverLinkedVolume(licenseId);
                if (rollover != null)
                {
                    modResponse = CalculateResponseFromUsage(usages, rollover.LicenseID);
                    returnModified = 1;
                }
            }

            var cr = new ChallengeResponse(challengeResponse);
            cr.UseLicense(licenseId, (int)challenge, returnModified);
            challengeResponse = cr.ServerResponse;
            return units;
        }
    }
}
