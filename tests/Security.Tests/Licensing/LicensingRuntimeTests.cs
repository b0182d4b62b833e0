/*
 * Covers the licensing runtime in layers: LicenseInfo and TermLicense arithmetic,
 * LicenseInfoFactory shaping summaries per wire version, ServerData error carrying,
 * DataReaderWrapper typed reads, and usage lines built or read from in-memory DataTables. The last
 * tests call the activation repository and the license cache against an address where connecting
 * fails, to check retry timing, busy state and eviction. The helpers Term, Info and Rows build
 * fixtures relative to today's UTC date, so terms meant to be active or expired stay that way
 * whatever day the tests run.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using ACLicInf;
using Galtarix.Licensing;
using Galtarix.Licensing.Activation.Constants;
using Galtarix.Licensing.Activation.LicenseTypes;
using Galtarix.Licensing.SharedData;
using Galtarix.SAL.Inf;
using Xunit;

namespace Security.Tests.Licensing
{
    /// <summary>
    /// The licensing runtime: license figures, wire conversions, readers and usage lines without a database, and
    /// the database jobs against 127.0.0.1 where no SQL Server listens. Column names are the code's hidden names
    /// as they stand. Each test uses its own license IDs: rollover links are process-wide.
    /// </summary>
    public class LicensingRuntimeTests
    {
        /// <summary>
        /// Port 1 on loopback with a two-second connect timeout makes every open fail quickly.
        /// </summary>
        private const string NoServer = "Data Source=127.0.0.1,1;Initial Catalog=Licensing;User ID=lic;Password=lic;Connect Timeout=2";
        private static readonly DateTime Today = DateTime.UtcNow.Date;

        /// <summary>
        /// Builds a term from day offsets around today plus units and usage; the remaining
        /// arguments are the same for every term.
        /// </summary>
        private static TermLicense Term(int fromDays, int toDays, long units, long usage, params IReserveFeature[] reserves) =>
            new TermLicense(Today.AddDays(fromDays), Today.AddDays(toDays), units, usage, 7, -1, -1, reserves);

        /// <summary>
        /// Volume, station and system flags come from LicenseType applied to the ID, so the ID
        /// chosen decides the kind, as 120 and 220 do in the first test.
        /// </summary>
        private static LicenseInfo Info(int id, long units, long unitsUsed, long periodicMax, long periodicUsed, long absoluteMax, long absoluteUsed, bool termOnly, params ITermLicense[] terms) =>
            new LicenseInfo(id, "L" + id, units, VolumeLicense.PeriodEnum.Yearly, periodicMax, Today.AddYears(1), unitsUsed, periodicUsed, Today,
                            LicenseType.IsVolumeLicense(id), LicenseType.IsStationLicense(id), LicenseType.IsSystemLicense(id), absoluteMax, absoluteUsed,
                            terms, new IReserveFeature[0], -1, 7, termOnly);

        /// <summary>
        /// Wraps rows in a DataTable reader so the readers under test run without a database;
        /// columns and types are paired by index, and each row must match them.
        /// </summary>
        private static DataTableReader Rows(string[] columns, Type[] types, params object[][] rows)
        {
            var table = new DataTable();
            for (int i = 0; i < columns.Length; i++)
                table.Columns.Add(columns[i], types[i]);
            foreach (object[] row in rows)
                table.Rows.Add(row);
            return table.CreateDataReader();
        }

        [Fact]
        public void LicenseInfoFoldsActiveTermsIntoTheAbsoluteVolume()
        {
            // Absolute 50 max and 20 used plus the active term's 100 and 30 give 150 and 50; the
            // term that ended 30 days ago adds nothing.
            var volume = Info(120, -1, -1, 100, 30, 50, 20, false, Term(-10, 30, 100, 30), Term(-60, -30, 500, 0));
            Assert.Equal(150, volume.AbsoluteVolumeMax);
            Assert.Equal(50, volume.AbsoluteVolumeCurrent);
            Assert.Equal(new[] { 50L, 20L }, new[] { volume.NonExpirableAbsoluteVolumeMax, volume.NonExpirableAbsoluteVolumeCurrent });
            // Available volume is the periodic remainder 100 - 30 = 70 plus the absolute remainder
            // 150 - 50 = 100.
            Assert.Equal(70 + 100, volume.GetAvailableVolume());

            // A station license has -1 for every volume figure, and -1 comes back for both the
            // maximum and the available volume.
            var station = Info(220, 5, 2, -1, -1, -1, -1, false);
            Assert.Equal(-1, station.AbsoluteVolumeMax);
            Assert.Equal(-1, station.GetAvailableVolume());
        }

        [Fact]
        public void TermConsumesWhatFitsCountingReservationsOnce()
        {
            // Usage 80 plus the active reservation of 5 gives 85; ConsumeUnits returns what did
            // not fit, so asking 25 with 15 free returns 10, and with the term full all 3 come
            // back.
            var term = Term(-1, 30, 100, 80, new ReserveFeature(5, Today.AddDays(10)));
            Assert.Equal(85, term.CurrentUsage);
            Assert.Equal(10, term.ConsumeUnits(25));
            Assert.Equal(100, term.CurrentUsage);
            Assert.Equal(3, term.ConsumeUnits(3));
        }

        /// <summary>A licence summary as a caller hands it in over the wire (ILicenseInfoExtV3).</summary>
        private class WireInfo : ILicenseInfoExtV3
        {
            public int ID { get; set; }
            public string Name => "Wire";
            public int FeatureCountMax { get; set; }
            public long PeriodicVolumeTime => -1;
            public long PeriodicVolumeMax => -1;
            public long AbsoluteVolumeMax => -1;
            public DateTime Expires => Today.AddYears(1);
            public int FeatureCountCurrent { get; set; }
            public long PeriodicVolumeCurrent => -1;
            public DateTime PeriodStart => Today;
            public long AbsoluteVolumeCurrent => -1;
            public bool IsSystemLicense() => LicenseType.IsSystemLicense(ID);
            public long NonExpirableAbsoluteVolumeMax => -1;
            public long NonExpirableAbsoluteVolumeCurrent => -1;
            public IReserveFeature[] ReserveFeatures => new IReserveFeature[0];
            public int ReserveId => -1;
            public ITermLicense[] TermLicenses { get; set; }
            public bool TermOnly { get; set; }
        }

        [Fact]
        public void FactoryShapesSummariesByVersionAndAddsActiveStationTerms()
        {
            // Active term adds 3 to max 5 and 1 to current 2, giving 8 and 3; the expired term's 9
            // and 9 are ignored.
            var wire = new WireInfo { ID = 230, FeatureCountMax = 5, FeatureCountCurrent = 2, TermLicenses = new ITermLicense[] { Term(-10, 800, 3, 1), Term(-60, -30, 9, 9) } };
            var old = Assert.IsType<SALicenseInfoExt>(LicenseInfoFactory.BuildLicenseInfoForVersion(wire, 2));
            Assert.Equal(new[] { 8, 3 }, new[] { old.FeatureCountMax, old.FeatureCountCurrent });
            Assert.IsType<SALicenseInfoExtV2>(LicenseInfoFactory.BuildLicenseInfoForVersion(wire, 3));

            // A term shorter than a year still gives its reserve a slot (one reserve over 300 days: two a year).
            ILicenseInfo2 reserved = LicenseInfoFactory.BuildLicenseInfo(Info(232, 5, 2, -1, -1, -1, -1, false, Term(-10, 290, 3, 1, new ReserveFeature(1, Today.AddDays(5)))));
            // The reserved unit sits in the first slot and the second slot is still empty.
            Assert.Equal(new[] { 1L, 0L }, reserved.ReserveFeatures.Select(r => r.FeatureCountCurrent));

            // A term-only license whose only term has ended gives no summary for version 3.
            Assert.Null(LicenseInfoFactory.BuildLicenseInfoForVersion(new WireInfo { ID = 530, TermOnly = true, TermLicenses = new ITermLicense[] { Term(-60, -30, 1, 0) } }, 3));
            ILicenseInfo2 summary = LicenseInfoFactory.BuildLicenseInfo(Info(231, 5, 2, -1, -1, -1, -1, false, Term(-10, 800, 3, 1)));
            Assert.Equal(new[] { 8L, 3L }, new[] { summary.FeatureCountMax, summary.FeatureCountCurrent });
        }

        [Fact]
        public void ServerResultsErrorIsCarriedIntoItsTypedCopy()
        {
            // Both constructors carry the exception over, and reading Data rethrows it; without an
            // exception Data passes through unchanged.
            var failed = new ServerData("partial") { Exception = new InvalidOperationException("refused") };
            foreach (var copy in new[] { new ServerData<string>(failed), new ServerData<string>((object)failed) })
                Assert.Equal("refused", Assert.Throws<InvalidOperationException>(() => copy.Data).Message);
            Assert.Equal("ok", new ServerData<string>(new ServerData("ok")).Data);
        }

        [Fact]
        public void WrapperReadsTypedColumnsByName()
        {
            // Kind Unspecified checks that GetUtcDateTimeByName only relabels the value as UTC and
            // keeps its ticks, without shifting them.
            var when = new DateTime(2026, 3, 1, 8, 30, 0, DateTimeKind.Unspecified);
            using (var reader = new DataReaderWrapper(Rows(new[] { "Name", "Count", "When", "Kind", "Version" }, new[] { typeof(string), typeof(int), typeof(DateTime), typeof(int), typeof(string) },
                                                           new object[] { DBNull.Value, 7, when, (int)VolumeType.Expiring, "11.0.2100.60" })))
            {
                Assert.True(reader.Read());
                // A DBNull value reads as null instead of throwing.
                Assert.Null(reader.GetStringByName("Name"));
                Assert.Equal(7, reader.GetInt32ByName("Count"));
                Assert.Equal(DateTimeKind.Utc, reader.GetUtcDateTimeByName("When").Kind);
                Assert.Equal(when.Ticks, reader.GetUtcDateTimeByName("When").Ticks);
                Assert.Equal(VolumeType.Expiring, reader.GetVolumeTypeByName("Kind"));
                // A version string with major version 11 maps to the SqlServer2012 member.
                Assert.Equal(LicenseActivationData.DbProductVersionEnum.SqlServer2012, reader.GetDbProductVersionByName("Version"));
                // Column lookup ignores case.
                Assert.True(reader.HasColumn("COUNT"));
                Assert.False(reader.HasColumn("Missing"));
            }
        }

        [Fact]
        public void PossibleLinesOfAVolumeComeSortedPeriodicBeforeAbsolute()
        {
            Guid system = Guid.NewGuid();
            // Yearly periodic 100 and absolute 50 give two lines, periodic first, with the period
            // starting on the first day of the given date's year.
            var lines = LicenseUsageDetailData.GetPossibleDetailLines(system, new DateTime(2026, 7, 20, 0, 0, 0, DateTimeKind.Utc), new VolumeLicense(140, VolumeLicense.PeriodEnum.Yearly, 100, 50));
            Assert.Equal(new[] { VolumeType.Periodic, VolumeType.Absolute }, lines.Select(l => l.VolumeType).ToArray());
            Assert.Equal(new[] { 100L, 50L }, lines.Select(l => l.MaxUsage));
            Assert.Equal(new DateTime(2026, 1, 1), lines.First().PeriodStart);

            // With no period and an absolute maximum of 0 there is nothing to track, so no lines
            // come back.
            Assert.Empty(LicenseUsageDetailData.GetPossibleDetailLines(system, Today, new VolumeLicense(141, VolumeLicense.PeriodEnum.None, 100, 0)));

            // The clone is filled instead of lines; license 139 sorts ahead of 140, and lines
            // keeping its two entries shows Clone made a separate list.
            var merged = lines.Clone();
            merged.AddRange(LicenseUsageDetailData.GetPossibleDetailLines(system, Today, new VolumeLicense(139, VolumeLicense.PeriodEnum.None, -1, 10)));
            Assert.Equal(new[] { 139, 140, 140 }, merged.Select(l => l.LicenseId).ToArray());
            Assert.Equal(2, lines.Count);
            Assert.True(lines.CompareTo(merged) < 0);
        }

        /// <summary>
        /// Column names and types pair by index with the values UsageRow fills in.
        /// </summary>
        private static readonly string[] UsageColumns = { "ᒲᒭ", "ᒼᓢᓜᓝᓎᓖᒪᓌᓝᓒᓟᓊᓝᓒᓘᓗᒲᓍ", "ᒵᓒᓌᓎᓗᓜᓎᒲᓍ", "ᓟᓘᓕᓞᓖᓎᒽᓢᓙᓎ", "ᒮᓡᓙᓒᓛᓊᓝᓒᓘᓗᒭᓊᓝᓎ", "ᒼᓝᓊᓛᓝᒭᓊᓝᓎ", "ᒮᓗᓍᒭᓊᓝᓎ", "ᒾᓜᓊᓐᓎᒬᓘᓞᓗᓝ", "ᒹᓎᓛᓒᓘᓍᒼᓝᓊᓛᓝ", "ᒾᓙᓍᓊᓝᓎᓍ", "ᒿᓎᓛᓜᓒᓘᓗ" };
        private static readonly Type[] UsageTypes = { typeof(Guid), typeof(Guid), typeof(int), typeof(int), typeof(DateTime), typeof(DateTime), typeof(DateTime), typeof(long), typeof(DateTime), typeof(DateTime), typeof(Guid) };

        /// <summary>
        /// Only the license ID, volume type, usage count and today's date matter to the tests; the
        /// other dates are DBNull and the GUIDs random.
        /// </summary>
        private static object[] UsageRow(int licenseId, VolumeType type, long used) =>
            new object[] { Guid.NewGuid(), Guid.NewGuid(), licenseId, (int)type, DBNull.Value, DBNull.Value, DBNull.Value, used, DBNull.Value, Today, Guid.NewGuid() };

        [Fact]
        public void StoredUsageTakesItsLimitsFromTheLicenceAndMayNotExceedThem()
        {
            var volumes = new[] { new VolumeLicense(150, VolumeLicense.PeriodEnum.Monthly, 100, 40) };
            // Limits come from volume license 150, not from the rows: absolute 40, periodic 100
            // monthly, starting on the first of the current month.
            var usage = LicenseUsageRepository.ReadLicenseUsageFromReader(new DataReaderWrapper(Rows(UsageColumns, UsageTypes, UsageRow(150, VolumeType.Absolute, 30), UsageRow(150, VolumeType.Periodic, 60))), volumes, Today);
            var absolute = usage.Single(l => l.VolumeType == VolumeType.Absolute);
            var periodic = usage.Single(l => l.VolumeType == VolumeType.Periodic);
            Assert.Equal(new[] { 30L, 40L }, new[] { absolute.UsageCount, absolute.MaxUsage });
            Assert.Equal(new[] { 60L, 100L }, new[] { periodic.UsageCount, periodic.MaxUsage });
            Assert.Equal(VolumeLicense.PeriodEnum.Monthly, periodic.PeriodTime);
            Assert.Equal(new DateTime(Today.Year, Today.Month, 1), periodic.PeriodStart);

            // Passing license ID 150 makes the reader check usage against the limit, so 41 over
            // the absolute 40 throws.
            Assert.Throws<ApplicationException>(() => LicenseUsageRepository.ReadLicenseUsageFromReader(new DataReaderWrapper(Rows(UsageColumns, UsageTypes, UsageRow(150, VolumeType.Absolute, 41))), volumes, Today, 150));
        }

        [Fact]
        public void PreAllocatedUsageRowsBecomeCounterStates()
        {
            Guid version = Guid.NewGuid();
            // One row becomes one counter state whose slot, limit, current value and key come from
            // the four columns in order.
            var states = LicenseUsageRepository.ReadPreAllocatedUsageFromReader(new DataReaderWrapper(Rows(new[] { "ᒵᓒᓌᓎᓗᓜᓎᒲᓍ", "ᒹᓛᓎᓟᓒᓘᓞᓜᒾᓜᓊᓐᓎᒬᓘᓞᓗᓝ", "ᒹᓛᓎᓟᓒᓘᓞᓜᒻᓎᓚᓞᓎᓜᓝᓎᓍᒾᓜᓊᓐᓎ", "ᒷᓎᓠᒻᓘᓠᒿᓎᓛᓜᓒᓘᓗ" },
                                                                                                           new[] { typeof(int), typeof(long), typeof(long), typeof(Guid) },
                                                                                                           new object[] { 240, 3L, 5L, version })));
            var state = Assert.Single(states);
            Assert.Equal(new object[] { 240, 3L, 5L, version }, new object[] { state.Slot, state.Limit, state.Current, state.Key });
        }

        [Fact]
        public void RepositoryCallToAnUnreachableServerIsRetriedThenFails()
        {
            // After one failed connect the pool answers the next tries at once, so the time is the retries' waits.
            Assert.Throws<SqlException>(() => new SqlConnection(NoServer).Open());
            // Timing starts after the priming open, so the elapsed time measures the repository's
            // waits between retries.
            var watch = Stopwatch.StartNew();
            Assert.Throws<SqlException>(() => new LicenseActivationRepository(NoServer).ReadLicenseActivation("Acme", "OnPremise"));
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(1), "two retries 500 ms apart");
            // The busy flag is cleared even when every try fails.
            Assert.False(LicenseActivationRepository.IsBusy);
        }

        [Fact]
        public void CachedTenantIsEvictedByTypeAndTenantAndItsLicenceUseIsRefused()
        {
            // Creation fails at connect, yet the entry stays registered: the first Evict returns
            // it and the second finds nothing; Evict takes type before tenant, the reverse of
            // GetOrCreate.
            Assert.Throws<SqlException>(() => LicenseCache.GetOrCreate(NoServer, "Evicted", "Cloud"));
            LicenseCache cache = LicenseCache.Evict("Cloud", "Evicted");
            Assert.NotNull(cache);
            Assert.Null(LicenseCache.Evict("Cloud", "Evicted"));

            int response = 12345;
            Exception error;
            // Using an evicted cache throws ClientChallenge and leaves the ref response untouched.
            Assert.Equal(SALicErrorCodes.ClientChallenge, Assert.Throws<LicenseException>(() => cache.TryUseLicense(250, ref response, out error)).ErrorCode);
            Assert.Equal(12345, response);
        }
    }
}
