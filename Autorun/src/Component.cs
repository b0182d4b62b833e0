using Autorun.Tool;
using Autorun.Tool.Logging;
using System;
using System.Linq;

namespace Autorun
{
    /// <summary>
    /// A component can be a prereq, established with the "Offline Readers" as independant MSI
    /// or is a application is needing to be run, from a MSI, exe or .cmd files, as found in the "Offline Readers.
    /// </summary>
    internal class Component
    {
        public enum Types { Prereq, Main, Hotfix };
        public enum WaitForExitModes { No, YesCheckExitCode, YesIgnoreExitCode };
        public enum Architecture { UNDEFINED, X86, X64, ARM64 };

        public Types Type { get; set; }

        public string Source { get; set; }

        public WaitForExitModes WaitForExit { get; set; }
        public bool ForceRunAsAdmin { get; set; }
        public bool ShowProgressWindow { get; set; }

        public string DisplayName { get; set; }
        public string Description { get; set; }

        public string CommandLine { get; set; } // Command line to execute the application in a Normal environment
        public string CommandLineSilent { get; set; } // Command line to execute the application silently

        public string MinSystemSupport { get; set; } // New since Version 5.0.0
        public Architecture SystemArchitecture { get; set; } // New since Version 5.0.0

        public string ExistsRegKeyx86 { get; set; }
        public string ExistsRegNamex86 { get; set; }
        public string ExistsRegValuex86 { get; set; }
        public string ExistsRegCompareLogicx86 { get; set; }

        public string ExistsRegKeyx64 { get; set; }
        public string ExistsRegNamex64 { get; set; }
        public string ExistsRegValuex64 { get; set; }
        public string ExistsRegCompareLogicx64 { get; set; }

        public string LaunchAtTheEndRegPath { get; set; }
        public string LaunchAtTheEndRegValue { get; set; }
        public string LaunchAtTheEndRegApp { get; set; }

        public bool CustomKitExtension { get; set; }

        public string ToLog()
        {
            return $"{DisplayName} ({Source})";
        }

        public string ToLogFull()
        {
            // Writes every field in a fixed comma-separated order, and empty values still keep
            // their place, so log lines can be compared column by column.
            return $"{DisplayName}, {Source}, {Type}, {WaitForExit}, {ForceRunAsAdmin}, {ShowProgressWindow}, {Description}, {CommandLine}, " +
                $"{CommandLineSilent}, {MinSystemSupport}, {SystemArchitecture}, {ExistsRegKeyx86}, {ExistsRegNamex86}, " +
                $"{ExistsRegValuex86}, {ExistsRegCompareLogicx86}, {ExistsRegKeyx64}, {ExistsRegNamex64}, {ExistsRegValuex64}, " +
                $"{ExistsRegCompareLogicx64}, {LaunchAtTheEndRegPath}, {LaunchAtTheEndRegValue}, {LaunchAtTheEndRegApp}";
        }

        // Returns the FullName needeed for launching at the end
        // Since 5.0.0
        public string GetLaunchableAppPath()
        {
            Log.WriteInfo("Component.GetLaunchableAppPath start.");
            // A null path or value passes this test because it only compares against the empty
            // string, and the result then depends on how RegistryEx handles null.
            if (LaunchAtTheEndRegPath != "" && LaunchAtTheEndRegValue != "")
            {
                Microsoft.Win32.RegistryHive hive = Microsoft.Win32.RegistryHive.LocalMachine;
                string key = "";
                // Splits the stored path into a hive and a subkey; if that fails, the method falls
                // through to the empty result.
                if (RegistryEx.SplitHiveType(LaunchAtTheEndRegPath, ref hive, ref key))
                {
                    // The cast throws when the registry value exists but is not a string.
                    string path = (string)RegistryEx.GetValue(hive, key, LaunchAtTheEndRegValue);
                    // For folder values, we need to append the filename to run at the end
                    if (LaunchAtTheEndRegApp != "")
                    {
                        // Path.Combine throws when the registry lookup yields null, and a rooted
                        // app name replaces the folder entirely.
                        path = System.IO.Path.Combine(path, LaunchAtTheEndRegApp);
                    }
                    Log.WriteInfo("Component.GetLaunchableAppPath end. Path='{0}'", path);
                    return path;
                }
            }
            Log.WriteInfo("Component.GetLaunchableAppPath end. Empty.");
            return "";
        }
    }
}
