using Microsoft.Win32;

namespace DmsNetCommon
{
    /// <summary>
    /// A connector's settings in the current user's registry, under the connector's ProgId.
    /// </summary>
    public class RegistrySettings
    {
        private readonly string progId;

        public RegistrySettings(string progId)
        {
            this.progId = progId;
        }

        /// <summary>
        /// HKEY_CURRENT_USER\Software\QualaTia\Connectors\&lt;ProgId&gt;, created when missing.
        /// </summary>
        public RegistryKey RegistryHome()
        {
            return Registry.CurrentUser.CreateSubKey(@"Software\QualaTia\Connectors\" + progId);
        }
    }
}
