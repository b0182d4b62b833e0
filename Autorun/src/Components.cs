using System;
using System.Collections.Generic;
using Autorun.Tool;
using Microsoft.Win32;

namespace Autorun
{
    /// <summary>
    /// The components of the configuration in the order they run, and the rules that decide
    /// whether one runs on this system.
    /// </summary>
    internal class Components
    {
        public List<Component> Items { get; } = new List<Component>();

        public void AddRange(IEnumerable<Component> components)
        {
            Items.AddRange(components);
        }

        /// <summary>
        /// True when the OS version is at least MinSystemSupport and the OS architecture is
        /// SystemArchitecture; an empty MinSystemSupport or an UNDEFINED architecture allows any.
        /// </summary>
        public static bool IsSystemSupported(Component component)
        {
            if (!string.IsNullOrEmpty(component.MinSystemSupport) &&
                !CompareEx.Compare(Environment.OSVersion.Version.ToString(), ">=", component.MinSystemSupport))
            {
                return false;
            }
            switch (component.SystemArchitecture)
            {
                case Component.Architecture.X86: return new SystemEx().GetOSArch() == SystemEx.OSArchs.X86;
                case Component.Architecture.X64: return new SystemEx().GetOSArch() == SystemEx.OSArchs.X64;
                case Component.Architecture.ARM64: return new SystemEx().GetOSArch() == SystemEx.OSArchs.ARM64;
                default: return true;
            }
        }

        /// <summary>
        /// A component this system supports is to be installed unless it is found installed.
        /// </summary>
        public static bool IsInstallRequired(Component component)
        {
            return IsSystemSupported(component) && !IsInstalled(component);
        }

        /// <summary>
        /// A repair runs only the components this system supports that are found installed.
        /// </summary>
        public static bool IsRepairRequired(Component component)
        {
            return IsSystemSupported(component) && IsInstalled(component);
        }

        /// <summary>
        /// Reads the ExistsReg value of the OS's architecture and compares it with the expected
        /// value; no key, or no value found, means not installed.
        /// </summary>
        private static bool IsInstalled(Component component)
        {
            bool x86 = new SystemEx().GetOSArch() == SystemEx.OSArchs.X86;
            string key = x86 ? component.ExistsRegKeyx86 : component.ExistsRegKeyx64;
            RegistryHive hive = RegistryHive.LocalMachine;
            string path = "";
            if (string.IsNullOrEmpty(key) || !RegistryEx.SplitHiveType(key, ref hive, ref path))
            {
                return false;
            }
            object value = RegistryEx.GetValue(hive, path, x86 ? component.ExistsRegNamex86 : component.ExistsRegNamex64);
            // GetValue answers false (or null) when it finds nothing.
            if (value == null || false.Equals(value))
            {
                return false;
            }
            return CompareEx.Compare(Convert.ToString(value),
                x86 ? component.ExistsRegCompareLogicx86 : component.ExistsRegCompareLogicx64,
                x86 ? component.ExistsRegValuex86 : component.ExistsRegValuex64);
        }
    }
}
