using Galtarix.Licensing.Activation.LicenseTypes;

namespace Galtarix.Licensing.Activation.LicenseCommon
{
    /// <summary>
    /// The markers of a volume line after "id|period|periodicMax|absoluteMax": a rollover marker,
    /// then one slot the parser skips, then the expirable volumes.
    /// </summary>
    public static class DefaultTermType
    {
        public const string RolloverToken = "R";

        public const string ExpirableRolloverToken = "E";

        /// <summary>
        /// What GetLine writes: the rollover marker and a 0 in the skipped slot, so the line parses
        /// back.
        /// </summary>
        public const string BasicToken = RolloverToken + LicenseType.Token + "0";
    }
}
