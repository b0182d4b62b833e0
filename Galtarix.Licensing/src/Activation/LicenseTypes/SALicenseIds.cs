namespace Galtarix.Licensing.Activation.LicenseTypes
{
    /// <summary>
    /// IDs that mean one thing: the temporary and evaluation licenses, software-based licensing
    /// (required in every code), and the line IDs of the lines that are not licenses (above all
    /// license IDs).
    /// </summary>
    public static class SALicenseIds
    {
        public const int Temporary = 0;
        public const int Evaluation = 18;
        public const int SoftwareBasedLicensing = 515;

        public const int Header = 9000;
        public const int MachineId = 9001;
        public const int MachineId2 = 9002;
        public const int Expiration = 9003;
        public const int DateUnlock = 9004;
        public const int LicenseName = 9005;
        public const int Checksum = 9009;
    }
}
