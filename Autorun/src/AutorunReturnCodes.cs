/*
 * Exit codes of launched setups (MsiReturnCodes) and the launcher's own results
 * (AutorunReturnCodes), which InstallLauncher maps one onto the other.
 */
namespace Autorun
{
    public struct AutorunReturnCodes
    {
        public static readonly int Error            = 0;
        public static readonly int OK               = 1;
        public static readonly int User_Canceled    = 2;
        public static readonly int Reboot_Required  = 100;
    }
    
    public struct MsiReturnCodes
    {
        public static readonly int User_Canceled1   = -1;
        public static readonly int User_Canceled2   = 1602;
        public static readonly int OK               = 0;
        public static readonly int OkReboot         = 3010;
        /// <summary>
        /// Too large for int, so it is held as a long; InstallLauncher compares it with an exit
        /// code through an unchecked int cast.
        /// </summary>
        public static readonly long UnknownWin7Error    = 3221225478;
    }
}
