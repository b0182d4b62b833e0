/*
 * Tests parse license codes into a LicenseSet and write them back, and check names, expiration
 * dates and warnings, activation checks, conversion to a legacy code and single license lines read
 * through LicenseType.GetLicenseType. The helpers build each code by joining lines, build the
 * expected text, and split output into lines so that both CR and LF line endings compare the same.
 * Dates are either fixed or relative to one UTC day taken once per process. Refusals are compared
 * by the ErrorCode of the LicenseException they throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galtarix.Licensing;
using Galtarix.Licensing.Activation.Constants;
using Galtarix.Licensing.Activation.LicenseTypes;
using Galtarix.SAL.Common;
using Xunit;

namespace Security.Tests.Licensing
{
    /// <summary>
    /// The licensing model through LicenseSet and LicenseConverter, on codes written as the parser
    /// reads them: lines apart by 'ᒤ' (one of the characters LicenseSet splits on, as the code
    /// stands), fields by '|'. Each test uses its own license IDs: rollover links are process-wide.
    /// </summary>
    public class LicensingTests
    {
        /// <summary>
        /// Fixed once for the whole test run, so every relative date here counts from the same UTC
        /// midnight.
        /// </summary>
        private static readonly DateTime Today = DateTime.UtcNow.Date;

        private static string Code(params string[] lines) => string.Join("ᒤ", lines);

        /// <summary>
        /// Every line, the last included, ends in a newline, which is how LicenseText and GetLine
        /// write them.
        /// </summary>
        private static string Text(params string[] lines) => string.Concat(lines.Select(l => l + Environment.NewLine));

        /// <summary>
        /// Splitting on both characters with empties removed turns "a\r\nb" into two lines, not
        /// three.
        /// </summary>
        private static string[] Lines(string text) => text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        private static string Day(DateTime date) => DateUtility.ConvertDateToString(date);

        /// <summary>
        /// Null means no caller name overrides.
        /// </summary>
        private static LicenseSet Parse(string code) => new LicenseSet(code, null, Today);

        /// <summary>
        /// Assert.Throws needs exactly LicenseException, not a derived type.
        /// </summary>
        private static SALicErrorCodes Refusal(Action action) => Assert.Throws<LicenseException>(action).ErrorCode;

        [Fact]
        public void ParseTurnsEachLineIntoItsKindAndTheTextWritesThemBack()
        {
            // One line for each kind, told apart by the leading ID: header 9000, system 515,
            // expiration 20, volume 110, station 210, then the 9005, 9001, 9003 and 9009 lines.
            string[] lines = { "9000|SN-1|13", "515", "20|2030-06-30|7", "110|3|100|-1|R|0", "210|5", "9005|515|1|Base", "9001|ABC", "9003|2031-01-01", "9009|7|c2ln" };
            // The empty line and the non-numeric line add no entry, so nine types come out and the
            // text holds only the nine lines.
            LicenseSet set = Parse(Code(lines) + "ᒤᒤnot a line");
            Assert.Equal(new[] { typeof(LicenseHeader), typeof(SystemLicense), typeof(ExpirationLicense), typeof(VolumeLicense), typeof(StationLicense),
                                 typeof(LicenseName), typeof(MachineIdLicense), typeof(Expiration), typeof(LicenseChecksum) },
                         set.Licenses.Select(l => l.GetType()));
            Assert.Equal(Text(lines), set.LicenseText());
        }

        [Fact]
        public void NamesComeFromTheCallersOverridesAndSetLicenseName()
        {
            var set = new LicenseSet(Code("516", "211|2"), new Dictionary<int, string> { { 516, "Base" } }, Today);
            set.SetLicenseName(211, "Stations");
            // The third entry is the LicenseName line that SetLicenseName added.
            Assert.Equal(new[] { "Base", "Stations", "Stations" }, set.Licenses.Select(l => l.Name));
            // The 516 override is not written back; only the name set through SetLicenseName gets
            // a 9005 line.
            Assert.Equal(Text("516", "211|2", "9005|211|1|Stations"), set.LicenseText());
        }

        [Fact]
        public void ExpirationDatesAreTermStartsAndTheDaysAfterTermEnds()
        {
            DateTime start = Today.AddDays(-10), end = Today.AddDays(30);
            // A plain 212 line with 2 units and a 212 term adding 3 from start to end.
            Dictionary<DateTime, string> dates = LicenseSet.GetExpirationDates(Code("9000|SN", "212|2", $"212|3|{Day(start)}|{Day(end)}|7"));
            Assert.Equal(new[] { start, end.AddDays(1) }, dates.Keys.OrderBy(d => d));
            // From the term's start the code counts 2 + 3 = 5 stations; from the day after its end
            // it is back to 2.
            Assert.Contains("212|5", Lines(dates[start]));
            Assert.Contains("212|2", Lines(dates[end.AddDays(1)]));
        }

        [Fact]
        public void TheEarliestExpirationWarnsWithinItsWarningDaysAndFailsOnceExpired()
        {
            // Two expirations: 2030-06-30 with 7 warning days and 2030-09-30 with 30; only the
            // earlier one is reached here.
            LicenseSet set = Parse(Code("21|2030-06-30|7", "22|2030-09-30|30"));
            // 2030-06-22 is 8 days before 06-30, outside the 7-day window; 06-23 is 7 days before
            // and warns.
            Assert.Equal("", set.GetExpirationWarning(new DateTime(2030, 6, 22)));
            // The warning's format, as it stands in the code.
            Assert.Equal("ᓤᒙᓦᓤᒚᓦ", set.GetExpirationWarning(new DateTime(2030, 6, 23)));
            // The expiry day warns through its last hour; the next day throws Expired.
            Assert.Equal("ᓤᒙᓦᓤᒚᓦ", set.GetExpirationWarning(new DateTime(2030, 6, 30, 23, 0, 0)));
            Assert.Equal(SALicErrorCodes.Expired, Refusal(() => set.GetExpirationWarning(new DateTime(2030, 7, 1))));
        }

        [Fact]
        public void ValidationRefusesEveryCodeForItsSignatureAndTheRulesBehindStillHold()
        {
            string signed = Code("9000|SN", "515", "9002|AbC123", "9003|2030-12-31", "9009|1|c2ln");
            Assert.Equal(SALicErrorCodes.BadSignature, Refusal(() => Parse(signed).ValidateActivation("ABC123", Today)));
            Assert.Equal(SALicErrorCodes.BadSignature, Refusal(() => Parse(Code("9000|SN", "515")).ValidateActivation("ABC123", Today)));

            // The checks behind the signature still run one by one: the machine ID compares
            // without case, and a different ID is AlreadyActivated.
            LicenseSet set = Parse(signed);
            set.CheckMachineId("abc123");
            Assert.Equal(SALicErrorCodes.AlreadyActivated, Refusal(() => set.CheckMachineId("XYZ")));
            // The 9003 code holds through 2030-12-31 and is ExpiredCode from 2031-01-01.
            set.Licenses.OfType<Expiration>().Single().Validate(new DateTime(2030, 12, 31));
            Assert.Equal(SALicErrorCodes.ExpiredCode, Refusal(() => set.Licenses.OfType<Expiration>().Single().Validate(new DateTime(2031, 1, 1))));
        }

        [Fact]
        public void ConvertFoldsActiveTermsIntoALegacyCodeAndLeavesUndatedCodesAlone()
        {
            DateTime end = Today.AddDays(100), later = Today.AddDays(110);
            // Station 213 has 2 units, a term of 3 that started yesterday and a term of 9 starting
            // in 5 days; volume 120 has 500 and a term of 4 starting in 5 days.
            string dated = Code("9000|SN", "577", "213|2", $"213|3|{Day(Today.AddDays(-1))}|{Day(end)}|7", $"213|9|{Day(Today.AddDays(5))}|{Day(end)}|7",
                                "120|-1|-1|500|R|0", $"120|4|{Day(Today.AddDays(5))}|{Day(later)}|7");
            // The meaning of the two versions is not shown; both tests pass the same pair.
            LicenseSet converted = LicenseSet.CreateForToday(dated, new Version(13, 0), new Version(7, 0));
            // Station terms count while active, volume terms until they expire; the DateUnlock text
            // is its format as it stands.
            Assert.Equal(new[] { "9000|SN", "577", "213|5", $"120|-1|-1|500|R|0|4|{Day(later)}", $"18|{Day(later)}|7", "9004|0|ᓤᒙᓦᓄᓤᒚᓦᒖᓤᒛᓦᓆ" },
                         Lines(converted.LegacyLicenseText()));

            string undated = Code("9000|SN", "515", "214|2");
            // A code with no term lines comes back as the same text.
            Assert.Equal(undated, LicenseSet.CreateForToday(undated, new Version(13, 0), new Version(7, 0)).ActivationCode);
        }

        [Fact]
        public void VolumePeriodsRunFromTheFirstToTheLastDayOfTheirMonthOrYear()
        {
            // 2028 is a leap year, so February ends on the 29th; the 13:00 time of day does not
            // carry into the period bounds.
            var day = new DateTime(2028, 2, 15, 13, 0, 0);
            var monthly = (VolumeLicense)LicenseType.GetLicenseType("130|2|100|-1", Today);
            var yearly = (VolumeLicense)LicenseType.GetLicenseType("131|3|100|-1", Today);
            var none = (VolumeLicense)LicenseType.GetLicenseType("132|-1|-1|50", Today);
            Assert.Equal(new DateTime?[] { new DateTime(2028, 2, 1), new DateTime(2028, 2, 29), new DateTime(2028, 1, 1), new DateTime(2028, 12, 31), null, null },
                         new[] { monthly.PeriodStart(day), monthly.PeriodExpiration(day), yearly.PeriodStart(day), yearly.PeriodExpiration(day), none.PeriodStart(day), none.PeriodExpiration(day) });
            monthly.Validate(day);
            none.Validate(day);
            // A period with -1 in the next field, and -1 for the period with a value there, are
            // both refused.
            Assert.Equal(SALicErrorCodes.InvalidVolumeLic, Refusal(() => LicenseType.GetLicenseType("133|2|-1|-1", Today).Validate(day)));
            Assert.Equal(SALicErrorCodes.InvalidVolumeLic, Refusal(() => LicenseType.GetLicenseType("134|-1|5|-1", Today).Validate(day)));
        }

        [Fact]
        public void ExpirableVolumesCountThroughTheirDayAndNothingAfter()
        {
            // Two expirable batches, 50 through 2030-03-31 and 20 through 2030-06-30, then -1 and
            // rollover parent 141.
            const string line = "140|-1|-1|-1|R|0|50|2030-03-31|20|2030-06-30|-1|141";
            var volume = (VolumeLicense)LicenseType.GetLicenseType(line, Today);
            DateTime march = new DateTime(2030, 3, 31), june = new DateTime(2030, 6, 30);
            // The March batch counts 50 on its own day and 0 from April 1; the June batch still
            // counts 20 then.
            Assert.Equal(new long[] { 50, 0, 20 }, new[] { volume.GetExpirableAmount(null, march, march), volume.GetExpirableAmount(null, march, march.AddDays(1)), volume.GetExpirableAmount(null, june, march.AddDays(1)) });
            // On April 1 the expired March batch stays visible with 0.
            Assert.Equal(new Dictionary<DateTime, long> { { march, 0 }, { june, 20 } }, volume.GetVisibleExpirableVolumes(new DateTime(2030, 4, 1)));
            Assert.Equal(20, volume.TermsUnitsCount(new DateTime(2030, 4, 1)));
            // The rollover parent after the -1 comes back out.
            Assert.Equal(Text(line), volume.GetLine());
            // X in the field where the other lines have R is refused as the line is parsed.
            Assert.Equal(SALicErrorCodes.NoLicExpire, Refusal(() => LicenseType.GetLicenseType("142|-1|-1|-1|X|0", Today)));
        }

        [Fact]
        public void SystemIdsFrom570To599MoveUpBy500WhileLegacyLinesKeepTheRawId()
        {
            // 600 adds no entry to Licenses, and the dated 576 line attaches to that license
            // instead of adding one.
            LicenseSet set = Parse(Code("569", "570", "576", "576|2|2030-01-01|2030-12-31|7", "560", "600"));
            Assert.Equal(new[] { 569, 1070, 1076, 560 }, set.Licenses.Select(l => l.LicenseID));
            Assert.Single(((SystemLicense)set.Licenses.ElementAt(2)).GetAllTermLicenses());
            // 560 writes no line, hence the fallback to an empty string.
            Assert.Equal(new[] { "569", "1070", "1076", "" }, set.Licenses.Select(l => Lines(l.GetLine()).FirstOrDefault() ?? ""));
            Assert.Equal(new[] { "569", "570", "576", "" }, set.Licenses.Select(l => Lines(l.GetLineLegacy()).FirstOrDefault() ?? ""));
        }

        [Fact]
        public void TermLinesReadTheirFieldsInOrderAndAreActiveFromStartThroughEnd()
        {
            // Fields in order: ID, max units, start, end, warning days, rollover ID, rollover
            // units, reserve occurrences per term, reserve days.
            const string line = "220|4|2030-01-01|2030-12-31|10|221|2|3|14";
            var full = (TermLicenseType)LicenseType.GetLicenseType(line, Today);
            Assert.Equal((220, 4L, new DateTime(2030, 1, 1), new DateTime(2030, 12, 31), 10, 221, 2L, 3, 14),
                         (full.LicenseID, full.MaxUnits, full.StartDate, full.EndDate, full.WarningDays, full.RolloverId, full.RolloverUnits, full.ReserveOccurrencesPerTerm, full.ReserveDays));
            Assert.Equal(line, full.GetLine());
            var plain = (TermLicenseType)LicenseType.GetLicenseType("222|4|2030-01-01|2030-12-31", Today);
            // Missing fields read as -1 and are left out again.
            Assert.Equal((-1, -1, -1L), (plain.WarningDays, plain.RolloverId, plain.RolloverUnits));
            Assert.Equal("222|4|2030-01-01|2030-12-31", plain.GetLine());
            // Active from 00:00 on the start day through the whole end day; the first day after is
            // inactive and expired.
            Assert.Equal(new[] { false, true, true, false },
                         new[] { new DateTime(2029, 12, 31, 23, 0, 0), new DateTime(2030, 1, 1), new DateTime(2030, 12, 31, 23, 0, 0), new DateTime(2031, 1, 1) }.Select(plain.IsActive));
            Assert.True(plain.IsExpired(new DateTime(2031, 1, 1)));
        }

        [Fact]
        public void TermLinesNeedALicenseThatHoldsTerms()
        {
            // A term needs a license that can hold it: not ID 700, not the 9000 header, and a 9001
            // machine-ID line is no valid rollover target.
            foreach (string code in new[] { Code("9000|SN", "700|1|2030-01-01|2030-12-31|7"), Code("9000|SN", "9000|1|2030-01-01|2030-12-31|7"),
                                            Code("230", "9001|ABC", "230|1|2030-01-01|2030-12-31|7|9001|1") })
                Assert.Equal(SALicErrorCodes.BadTermLine, Refusal(() => Parse(code)));

            // A term alone makes a term-only license, and its rollover copy goes to the rollover license.
            LicenseSet set = Parse(Code("231|1|2030-01-01|2030-12-31|7|232|2"));
            // The rollover target 232 is created too, and both are term-only.
            Assert.Equal(new[] { (231, true), (232, true) }, set.Licenses.Cast<StationLicense>().Select(l => (l.LicenseID, l.TermOnly)));
            // In mid-term the rollover license has its 2 rollover units.
            Assert.Equal(2, ((StationLicense)set.Licenses.Last()).TotalMaxUnit(new DateTime(2030, 6, 1)));
            // Only the term line is written; the rollover copy adds no line.
            Assert.Equal(Text("231|1|2030-01-01|2030-12-31|7|232|2"), set.LicenseText());
        }
    }
}
