using Galtarix.Licensing.Activation.Constants;
using Galtarix.Licensing.Activation.LicenseTypes;

namespace Galtarix.Licensing
{
	/// <summary>
	/// Answers a caller's licence challenge. The answer is computed with the maker's secret, which this
	/// repository does not hold, so every use is refused.
	/// </summary>
	internal class ChallengeResponse
	{
		private readonly int challenge;

		internal ChallengeResponse(int challenge)
		{
			this.challenge = challenge;
		}

		internal int ServerResponse { get; private set; }

		internal void UseLicense(int licenseId, int value, int modified)
		{
			throw new LicenseException((LicenseSet)null, SALicErrorCodes.ClientChallenge, "no response to challenge " + challenge + " for license " + licenseId);
		}
	}
}
