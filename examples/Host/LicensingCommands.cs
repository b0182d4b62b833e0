using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Galtarix.Licensing;
using Galtarix.Licensing.Activation.LicenseTypes;
using Galtarix.SAL.Common;

namespace Host
{
    /// <summary>
    /// licensing commands: the licensing model's jobs on an activation code read from a file, as
    /// licensing &lt;command&gt; &lt;file&gt; [arguments]. The code is taken as it stands: its lines are
    /// separated by the characters LicenseSet splits on. The runtime's jobs take a tenant's licensing
    /// database instead: licensing &lt;summary|use|units&gt; &lt;connectionString&gt; &lt;tenant&gt; &lt;deploymentType&gt; [licenseId].
    /// </summary>
    internal static class LicensingCommands
    {
        public static int Run(string command, string[] a)
        {
            if (command == "summary" || command == "use" || command == "units")
                return RunOnDatabase(command, a);
            string code = File.ReadAllText(a[0]);
            DateTime now = DateTime.UtcNow;
            switch (command)
            {
                case "licenses":
                    // One entry a line: ID, kind, name and its line; the terms it holds below it.
                    foreach (LicenseType license in new LicenseSet(code, null, now).Licenses)
                    {
                        string[] lines = Lines(license.GetLine());
                        Console.WriteLine(string.Join("\t", license.LicenseID, license.GetType().Name, license.Name, lines.FirstOrDefault() ?? "(no line)"));
                        foreach (string term in lines.Skip(1))
                            Console.WriteLine("\t\t\t" + term);
                    }
                    return 0;
                case "names":
                    // Each <id>=<name> names a license as SetLicenseName does; then every entry's name.
                    var named = new LicenseSet(code, null, now);
                    foreach (string[] pair in a.Skip(1).Select(x => x.Split(new[] { '=' }, 2)))
                        named.SetLicenseName(int.Parse(pair[0], CultureInfo.InvariantCulture), pair[1]);
                    foreach (LicenseType license in named.Licenses)
                        Console.WriteLine(license.LicenseID + "\t" + license.Name + (license is LicenseName ? "\t(name line)" : ""));
                    return 0;
                case "expirations":
                    // The dates the licenses in force change, each with the legacy code from then on.
                    foreach (var entry in LicenseSet.GetExpirationDates(code).OrderBy(e => e.Key))
                    {
                        Console.WriteLine(DateUtility.ConvertDateToString(entry.Key));
                        foreach (string line in Lines(entry.Value))
                            Console.WriteLine("\t" + line);
                    }
                    return 0;
                case "warning":
                    string warning = new LicenseSet(code, null, now).GetExpirationWarning(a.Length > 1 ? Day(a[1]) : now);
                    Console.WriteLine(warning.Length > 0 ? warning : "(no warning)");
                    return 0;
                case "validate":
                    try
                    {
                        new LicenseSet(code, null, now).ValidateActivation(a.Length > 1 ? a[1] : LicStaticInfo.GaltarixMachineId, now);
                        Console.WriteLine("valid");
                        return 0;
                    }
                    catch (LicenseException e)
                    {
                        Console.WriteLine("refused: " + e.ErrorCode + " (" + (int)e.ErrorCode + ")");
                        return 1;
                    }
                case "convert":
                    // Active terms folded into a legacy code, as for a version 13 key on version 7.
                    LicenseSet converted = LicenseSet.CreateForToday(code, new Version(13, 0), new Version(7, 0));
                    foreach (string line in Lines(converted.LegacyLicenseText()))
                        Console.WriteLine(line);
                    return 0;
            }
            Console.Error.WriteLine("unknown licensing command: " + command);
            return 2;
        }

        private static int RunOnDatabase(string command, string[] a)
        {
            LicenseCache cache = LicenseCache.GetOrCreate(a[0], a[1], a[2]);
            int response = 0;
            switch (command)
            {
                case "summary":
                    // One license a line: ID, name, units and their usage, periodic volume and its usage, expiry.
                    foreach (var info in cache.GetLicenseInfos())
                        Console.WriteLine(string.Join("\t", info.ID, info.Name, info.FeatureCountMax, info.FeatureCountCurrent, info.PeriodicVolumeMax, info.PeriodicVolumeCurrent, DateUtility.ConvertDateToString(info.Expires)));
                    return 0;
                case "use":
                    Exception error;
                    if (cache.TryUseLicense(int.Parse(a[3], CultureInfo.InvariantCulture), ref response, out error))
                    {
                        Console.WriteLine("used, response " + response);
                        return 0;
                    }
                    Console.WriteLine("refused: " + error.Message);
                    return 1;
                default:
                    Console.WriteLine(cache.GetAvailableUnits(int.Parse(a[3], CultureInfo.InvariantCulture), 0, ref response));
                    return 0;
            }
        }

        private static string[] Lines(string text)
        {
            return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static DateTime Day(string text)
        {
            return DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
