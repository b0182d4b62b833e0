/*
 * Each fact drives the launcher's classes directly, and two of them share one piece of state: the
 * sample Autorun.xml in the test's base directory, which the config test moves aside and puts back
 * and the signature test copies to the temp folder. The command line is read in a separate helper
 * process, since its properties take no input but that process's own arguments. The registry and
 * architecture cases are built from what the running machine reports, so the same asserts hold on
 * 32-bit and 64-bit systems.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Autorun;
using Autorun.Configuration;
using Autorun.Tool;
using Microsoft.CSharp;
using Xunit;

namespace Security.Tests.Autorun
{
    /// <summary>
    /// The launcher's classes that run without WPF: the sample Autorun.xml beside Autorun.exe read into
    /// Components, the rules that pick what runs, the command line, CompareEx, Language and SecureXml.
    /// </summary>
    public class AutorunTests
    {
        /// <summary>
        /// Resolved against the test's base directory rather than the working directory, so the
        /// sample is found wherever the runner starts.
        /// </summary>
        private static string AutorunXml => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Autorun.xml");

        [Fact]
        public void SampleConfigIsReadPrerequisitesFirstThenMainThenHotfixesAndAMissingFileStopsTheRun()
        {
            var items = new XmlConfigReader().FillComponents().Items;
            Assert.Equal(new[] { Component.Types.Prereq, Component.Types.Main, Component.Types.Hotfix }, items.Select(c => c.Type).ToArray());
            Component prereq = items[0], main = items[1];
            Assert.Equal(Component.Architecture.X64, prereq.SystemArchitecture);
            Assert.Equal(Component.WaitForExitModes.YesIgnoreExitCode, prereq.WaitForExit);
            // The four 64-bit registry fields of the main component are checked as one array: key,
            // value name, comparison operator and expected value.
            Assert.Equal(new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\Sample\Reader", "Version", ">=", "1.0" },
                         new[] { main.ExistsRegKeyx64, main.ExistsRegNamex64, main.ExistsRegCompareLogicx64, main.ExistsRegValuex64 });
            Assert.True(main.ForceRunAsAdmin && main.ShowProgressWindow);
            Assert.Equal("6.1", main.MinSystemSupport);
            Assert.Equal("Reader.exe", main.LaunchAtTheEndRegApp);

            // The sample is moved rather than deleted so it can be restored; the finally block
            // must delete the file written below before moving the sample back, because File.Move
            // fails when the destination exists.
            string moved = AutorunXml + ".moved";
            File.Move(AutorunXml, moved);
            try
            {
                // With no Autorun.xml in place, the constructor itself throws, before any query is
                // made.
                Assert.Throws<FileNotFoundException>(() => new XmlConfigReader());

                // A comment or a child without the attributes, before or after a match, is passed over.
                File.WriteAllText(AutorunXml, "<Configuration><Languages><Language DisplayText=\"English\" Tag=\"en-US\" Supported=\"true\" /><!-- more -->" +
                    "<Language Tag=\"fr-FR\" /><Language DisplayText=\"Deutsch\" Tag=\"de-DE\" LearnMore=\"Readme.de.txt\" /></Languages></Configuration>");
                var reader = new XmlConfigReader();
                // Each result row holds the requested attributes in the order asked, so l[0] is
                // DisplayText.
                Assert.Equal(new[] { "English", "Deutsch" }, reader.GetSubNodesData("/Configuration/Languages", "DisplayText", "Tag").Select(l => l[0]).ToArray());
                // Finds the entry whose DisplayText is English and checks that its Supported
                // attribute reads true.
                Assert.True(reader.CheckSubNotesData("/Configuration/Languages", "DisplayText", "English", "Supported", "true"));
                // Returns LearnMore from the Language whose Tag is de-DE; the earlier entries
                // carry no LearnMore.
                Assert.Equal("Readme.de.txt", reader.GetTextDataCondition("/Configuration/Languages", "LearnMore", "Tag", "de-DE"));
            }
            finally
            {
                File.Delete(AutorunXml);
                File.Move(moved, AutorunXml);
            }
        }

        [Fact]
        public void ComponentsRunWhereSupportedAndInstallOrRepairByTheRegistryCheck()
        {
            // The architecture cases are built from the machine's own answer, so the first matches
            // the running system and the second does not.
            SystemEx.OSArchs arch = new SystemEx().GetOSArch();
            // 1.0 and 999.0 are picked to fall below and above any version the running system can
            // report.
            Assert.True(Components.IsSystemSupported(new Component { MinSystemSupport = "1.0" }));
            Assert.False(Components.IsSystemSupported(new Component { MinSystemSupport = "999.0" }));
            Assert.True(Components.IsSystemSupported(new Component { SystemArchitecture = arch == SystemEx.OSArchs.X86 ? Component.Architecture.X86 : Component.Architecture.X64 }));
            Assert.False(Components.IsSystemSupported(new Component { SystemArchitecture = arch == SystemEx.OSArchs.X86 ? Component.Architecture.X64 : Component.Architecture.X86 }));

            // Nothing found (no key, a hive it doesn't read, or no value: GetValue answers false) means not installed.
            Assert.Equal(false, RegistryEx.GetValue(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Sample\Missing", "Version"));
            // The x86 and x64 fields are filled alike, so the outcome doesn't depend on which pair
            // the running system reads.
            foreach (string key in new[] { null, @"HKEY_USERS\Sample", @"HKEY_LOCAL_MACHINE\SOFTWARE\Sample\Missing" })
            {
                var component = new Component { ExistsRegKeyx86 = key, ExistsRegKeyx64 = key, ExistsRegNamex86 = "Version", ExistsRegNamex64 = "Version",
                                                ExistsRegCompareLogicx86 = ">=", ExistsRegCompareLogicx64 = ">=", ExistsRegValuex86 = "1.0", ExistsRegValuex64 = "1.0" };
                Assert.True(Components.IsInstallRequired(component));
                Assert.False(Components.IsRepairRequired(component));
            }

            // A component made for another architecture is not run, nor missing (InstallLauncher.IsAllComponentsInstalled,
            // WPF-bound, counts one missing by IsInstallRequired).
            var unsupported = new Component { Type = Component.Types.Prereq, SystemArchitecture = arch == SystemEx.OSArchs.X86 ? Component.Architecture.X64 : Component.Architecture.X86 };
            // This component has no registry fields, which for a supported one means install
            // required (see the null key above); the false here therefore comes from the
            // architecture alone.
            Assert.False(Components.IsInstallRequired(unsupported));
        }

        /// <summary>
        /// Compiles a small console program that loads Autorun.exe by reflection from the path in
        /// AUTORUN_EXE. The program prints IsSilentRun, IsHideEula, IsBasicLanguageSupport and
        /// GetLanguage() one per line. It runs under mono with the given arguments as its own
        /// command line, and the first four output lines are returned.
        /// </summary>
        private static string[] RunCommandLine(string arguments)
        {
            // Every call reuses the same temp path, so each build overwrites the previous helper.
            string exe = Path.Combine(Path.GetTempPath(), "autorun-commandline.exe");
            var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe };
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(options,
                "class P { static void Main() { var t = System.Reflection.Assembly.LoadFrom(System.Environment.GetEnvironmentVariable(\"AUTORUN_EXE\")).GetType(\"Autorun.Tool.CommandLine\");" +
                " foreach (var n in new[] { \"IsSilentRun\", \"IsHideEula\", \"IsBasicLanguageSupport\" }) System.Console.WriteLine(t.GetProperty(n).GetValue(null, null));" +
                " System.Console.WriteLine(t.GetMethod(\"GetLanguage\").Invoke(null, null)); } }");
            Assert.False(built.Errors.HasErrors);
            // The arguments follow the quoted helper path unquoted, so each space-separated word
            // reaches the helper as one argument.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["AUTORUN_EXE"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Autorun.exe");
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Dropping carriage returns lets the split work with either line ending, and
                // Take(4) keeps the four printed values while dropping the empty piece after the
                // last newline.
                return output.Replace("\r", "").Split('\n').Take(4).ToArray();
            }
        }

        [Fact]
        public void CommandLineSwitchesAreExactAndTheLastSupportedLanguageCodeWins()
        {
            // In this run, lowercase silent and hideeula are recognised and -L: is accepted
            // alongside /l:. Of 1031 and 1049, the later code is the one reported.
            Assert.Equal(new[] { "True", "True", "False", "1049" }, RunCommandLine("silent /l:1031 -L:1049 hideeula"));
            // In this run, Silent with a capital is not the silent switch and langbase turns basic
            // language support on. A last /l: naming the unsupported 9999 leaves the language
            // empty rather than falling back to the earlier 1031.
            Assert.Equal(new[] { "False", "False", "True", "" }, RunCommandLine("Silent /l:1031 /l:9999 langbase"));
        }

        [Fact]
        public void CompareExTriesVersionsThenNumbersThenText()
        {
            // 10.0 against 6.1 holds only as versions, since as text 1 sorts before 6, and 10
            // against 9 holds as numbers. 10a and 9a are neither, so they compare as text, where
            // '1' sorts before '9'.
            Assert.True(CompareEx.Compare("10.0", ">=", "6.1"));
            Assert.True(CompareEx.Compare("10", ">", "9"));
            Assert.True(CompareEx.Compare("10a", "<", "9a"));
            Assert.True(CompareEx.Compare("1.0", "==", "1.0") && CompareEx.Compare("2", "<>", "3") && CompareEx.Compare("a", "!=", "b"));
            Assert.True(CompareEx.Compare("5", "<=", "5"));
            // An operator it doesn't know yields false rather than an exception.
            Assert.False(CompareEx.Compare("5", "greater", "1"));
        }

        [Fact]
        public void LanguagesConvertBetweenMsiCodesCulturesLettersAndNames()
        {
            // GER maps to MSI code 1031 and back; an unknown code such as 9999 falls back to ENG,
            // and IsSupportedMsiLangCode rejects it.
            Assert.Equal("1031", Language.Convert.ToMsiLanguageCodeString(Language.SupportedLanguages.GER));
            Assert.Equal(Language.SupportedLanguages.GER, Language.Convert.FromMsiLanguageCode("1031"));
            Assert.Equal(Language.SupportedLanguages.ENG, Language.Convert.FromMsiLanguageCode("9999"));
            Assert.True(Language.IsSupportedMsiLangCode("1049"));
            Assert.False(Language.IsSupportedMsiLangCode("9999"));
            // pt-PT maps to BRA, and arn, which has no entry, falls back to ENG.
            Assert.Equal(Language.SupportedLanguages.BRA, Language.Convert.FromSystemCultureString("pt-PT"));
            Assert.Equal(Language.SupportedLanguages.ENG, Language.Convert.FromSystemCultureString("arn"));
            // Culture strings come back in lower case.
            Assert.Equal("de-de", Language.Convert.ToSystemCultureString(Language.SupportedLanguages.GER));
            Assert.Equal("U", Language.Convert.ToLanguageLetterString(Language.SupportedLanguages.ARA));
            // ToString and FromString round-trip a value.
            Assert.Equal(Language.SupportedLanguages.GER, Language.Convert.FromString(Language.Convert.ToString(Language.SupportedLanguages.GER)));
        }

        [Fact]
        public void OnlyTheMakersSignatureVerifiesAndNoneCanBeMadeHere()
        {
            string unsigned = Path.Combine(Path.GetTempPath(), "autorun-unsigned.xml");
            File.Copy(AutorunXml, unsigned, true);
            // A plain copy of the sample fails Verify.
            Assert.False(new SecureXml().Verify(unsigned));

            // Signed with another key, then altered: refused either way.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(unsigned);
            // A freshly generated 1024-bit RSA key cannot be the maker's key.
            var signed = new SignedXml(doc) { SigningKey = new RSACryptoServiceProvider(1024) };
            // An empty Uri with the enveloped transform signs the whole document except the
            // Signature element itself.
            var reference = new Reference { Uri = "" };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signed.AddReference(reference);
            signed.ComputeSignature();
            doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
            string other = Path.Combine(Path.GetTempPath(), "autorun-other-key.xml");
            doc.Save(other);
            Assert.False(new SecureXml().Verify(other));
            // Editing the text after signing must fail too, whatever key signed it.
            File.WriteAllText(other, File.ReadAllText(other).Replace("Sample Reader", "Altered"));
            Assert.False(new SecureXml().Verify(other));

            // Sign is expected to throw here, so the tests cannot produce a signature the launcher
            // accepts.
            Assert.ThrowsAny<Exception>(() => new SecureXml().Sign(unsigned));
        }
    }
}
