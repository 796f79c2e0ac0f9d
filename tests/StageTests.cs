/*
 * Runs each migration stage over seeded legacy and target rows and checks what it writes. A link
 * that resolves is kept, and a link to a missing row becomes null, usually with a report line.
 * Rows that cannot stand are left out and counted. Each test starts its own MigrationRun, so no
 * databases are shared. Results are read back ordered by Id, and report lines are compared in the
 * order the stage writes them.
 */
using Dapper;
using Xunit;

/// <summary>
/// Each stage through Program's own code, over legacy rows in the SQL Server stand-in and a
/// fresh target database, read back from the target tables and the invalid-reference report.
/// </summary>
public class StageTests
{
    /// <summary>
    /// The same date is used for every seeded batch and cane day, so expected values can name it
    /// directly.
    /// </summary>
    private static readonly DateTime Day = new(2024, 2, 1);

    [Fact]
    public async Task LogisticsDerivesYardPlacesNullsBrokenLinksAndJoinsPaymentsToBatches()
    {
        await using var run = await MigrationRun.StartAsync();
        await run.TargetRowsAsync("ref.Village", new { Id = 5, CommuneId = 50 });
        await run.TargetRowsAsync("ref.Commune", new { Id = 50, DistrictId = 500 });
        await run.TargetRowsAsync("ref.District", new { Id = 500 });
        await run.TargetRowsAsync("ref.Season", new { Id = 12 });
        // Yard 1 names village 5, which the target ref tables chain to commune 50 and district
        // 500; yard 2 has no village.
        await run.LegacyRowsAsync("tbl_BaiTapKet", new { ID = 1, ThonID = (int?)5, MaBai = "Y1" }, new { ID = 2, ThonID = (int?)null, MaBai = "Y2" });
        await run.LegacyRowsAsync("tbl_HopDongVanChuyen", new { ID = 7, MaHopDong = "TC7" });
        // Vehicle 30 points at transport contract 99, which does not exist; vehicle 31 points at
        // contract 7, which does.
        await run.LegacyRowsAsync("tbl_XeVanChuyen", new { ID = 30, HopDongVanChuyenID = 99 }, new { ID = 31, HopDongVanChuyenID = 7 });
        await run.LegacyRowsAsync("tbl_BaiTapKetVatTu", new { ID = 40, TenBai = "M40" });
        await run.LegacyRowsAsync("tbl_BaiTapKet_GiaCuocVatTu", new { ID = 60, BaiTapKetID = 41 }, new { ID = 61, BaiTapKetID = 40 });
        // Only batches 3 and 4 exist in the legacy batch table, both for season 12.
        await run.LegacyRowsAsync("tbl_DotTTVanChuyen", new { DotTT = 3, Ngay = Day, VuTrongID = 12 }, new { DotTT = 4, Ngay = Day, VuTrongID = 12 });
        await run.LegacyRowsAsync("tbl_ThanhToanVanChuyen",
            new { ID = 80, HopDongVanChuyenID = (int?)7, VuTrongID = 12, DotThanhToanID = (int?)3 },
            new { ID = 81, HopDongVanChuyenID = (int?)null, VuTrongID = 12, DotThanhToanID = (int?)4 },
            new { ID = 82, HopDongVanChuyenID = (int?)null, VuTrongID = 12, DotThanhToanID = (int?)null },
            new { ID = 83, HopDongVanChuyenID = (int?)null, VuTrongID = 12, DotThanhToanID = (int?)9 });

        await Program.MigrateLogisticsAsync(run.Target, run.Legacy, run.Report);

        // The stage derives commune and district from the village through the target's ref tables.
        // Yard 2, with no village, gets null in all three columns.
        Assert.Equal(
            new[] { (1, (int?)5, (int?)50, (int?)500), (2, null, null, null) },
            await run.Target.QueryAsync<(int, int?, int?, int?)>("SELECT Id, VillageId, CommuneId, DistrictId FROM logistics.StagingYard ORDER BY Id"));
        // Vehicle 30's missing contract becomes null, and the report check below expects no line
        // for it.
        Assert.Equal(
            new[] { (30, (int?)null), (31, 7) },
            await run.Target.QueryAsync<(int, int?)>("SELECT Id, TransportContractId FROM logistics.Vehicle ORDER BY Id"));
        // Rate 60 names yard 41, which is missing, so its link is nulled; rate 61 keeps yard 40.
        Assert.Equal(
            new[] { (60, (int?)null), (61, 40) },
            await run.Target.QueryAsync<(int, int?)>("SELECT Id, MaterialStagingYardId FROM logistics.MaterialTransportRate ORDER BY Id"));
        // Batches are read back through LegacyBatchNo rather than by Id, so the check does not
        // depend on how batch Ids are built. Payment 82 had no batch and stays null without a
        // report line. Payment 83 named batch 9, which is not in the legacy batch table.
        Assert.Equal(
            new[] { (80, (int?)3), (81, 4), (82, null), (83, null) },
            await run.Target.QueryAsync<(int, int?)>(@"SELECT p.Id, b.LegacyBatchNo FROM logistics.TransportPayment p
                LEFT JOIN logistics.TransportPaymentBatch b ON b.Id = p.TransportPaymentBatchId ORDER BY p.Id"));
        // Only the nulled links that had a value are reported: rate 60 with 41 and payment 83 with
        // 9.
        Assert.Equal(
            new[]
            {
                "logistics.MaterialTransportRate|60|MaterialStagingYardId|41",
                "logistics.TransportPayment|83|TransportPaymentBatchId|9",
            },
            await run.ReportAsync());
    }

    [Fact]
    public async Task PlanningAndQualityCopyLookupsPlansAndTheKcsChain()
    {
        await using var run = await MigrationRun.StartAsync();
        await run.TargetRowsAsync("ref.Season", new { Id = 12 });
        await run.TargetRowsAsync("core.SugarCaneIntake", new { Id = 500 });
        // Season 13 exists only in the legacy table and not in ref.Season, so it counts as missing
        // for the target.
        await run.LegacyRowsAsync("tbl_VuTrong", new { ID = 12 }, new { ID = 13 });
        await run.LegacyRowsAsync("tbl_TinhTrangThuaRuong", new { ID = 1, Ten = (string?)"Good" }, new { ID = 2, Ten = (string?)null });
        await run.LegacyRowsAsync("tbl_KeHoachSanLuong", new { ID = 1, VuTrongID = 12, KhongChe = 1 }, new { ID = 2, VuTrongID = 99, KhongChe = 0 });
        await run.LegacyRowsAsync("tbl_KeHoachSanLuong_ChiTiet", new { ID = 10, KeHoachID = 1, VuTrongID = 13 }, new { ID = 11, KeHoachID = 5, VuTrongID = 99 });
        await run.LegacyRowsAsync("tbl_NgayMia", new { NgayMia = Day.AddDays(1), MaCan = 1 }, new { NgayMia = Day, MaCan = 2 });
        await run.LegacyRowsAsync("KCS_TinhTrangMia", new { Id = 1, Ten = "Fresh" });
        await run.LegacyRowsAsync("KCS_NghiemThuMia", new { ID = 100, tbl_NhapMia_ID = 500 }, new { ID = 101, tbl_NhapMia_ID = 501 });
        await run.LegacyRowsAsync("KCS_EpMia", new { ID = 200, KCS_NghiemThuMia_ID = 100, TinhTrangMiaEpID = 1 }, new { ID = 201, KCS_NghiemThuMia_ID = 150, TinhTrangMiaEpID = 1 });
        await run.LegacyRowsAsync("KCS_PhanTich", new { ID = 300, KCS_EpMia_ID = 200, Pol = 12.5m }, new { ID = 301, KCS_EpMia_ID = 250, Pol = 9m });

        await Program.MigratePlanningAndQualityAsync(run.Target, run.Legacy, run.Report);

        // A condition with a null name gets a made-up name, so condition 2 becomes
        // "ParcelCondition-2".
        Assert.Equal(new[] { "Good", "ParcelCondition-2" }, await run.Target.QueryAsync<string>("SELECT Name FROM planning.ParcelCondition ORDER BY Id"));
        // Plan 1 keeps season 12 and its KhongChe of 1 becomes IsLocked true. Plan 2's season 99
        // is nulled and reported.
        Assert.Equal(
            new[] { (1, (int?)12, true), (2, null, false) },
            await run.Target.QueryAsync<(int, int?, bool)>("SELECT Id, SeasonId, IsLocked FROM planning.ProductionPlan ORDER BY Id"));
        // Detail 10 keeps plan 1 but loses season 13, because only the target's seasons count.
        // Detail 11 loses both plan 5 and season 99, and the expected report has no line for it.
        Assert.Equal(
            new[] { (10, (int?)1, (int?)null), (11, null, null) },
            await run.Target.QueryAsync<(int, int?, int?)>("SELECT Id, ProductionPlanId, SeasonId FROM planning.ProductionPlanDetail ORDER BY Id"));
        // Cane days get Ids in date order, not insert order: Day, inserted second with scale 2,
        // becomes Id 1.
        Assert.Equal(
            new[] { (1L, Day, 2), (2L, Day.AddDays(1), 1) },
            await run.Target.QueryAsync<(long, DateTime, int)>("SELECT Id, CaneDate, ScaleCode FROM planning.CaneDay ORDER BY Id"));
        Assert.Equal(
            new[] { (100, (int?)500), (101, null) },
            await run.Target.QueryAsync<(int, int?)>("SELECT Id, SugarCaneIntakeId FROM quality.KcsAcceptance ORDER BY Id"));
        Assert.Equal(
            new[] { (200, (int?)100, (int?)1), (201, null, 1) },
            await run.Target.QueryAsync<(int, int?, int?)>("SELECT Id, KcsAcceptanceId, CaneConditionId FROM quality.KcsCrushing ORDER BY Id"));
        Assert.Equal(
            new[] { (300, (int?)200, 12.5m), (301, null, 9m) },
            await run.Target.QueryAsync<(int, int?, decimal)>("SELECT Id, KcsCrushingId, Pol FROM quality.KcsAnalysisResult ORDER BY Id"));
        Assert.Equal(
            new[]
            {
                "planning.ProductionPlan|2|SeasonId|99",
                "planning.ProductionPlanDetail|10|SeasonId|13",
                "quality.KcsAcceptance|101|SugarCaneIntakeId|501",
                "quality.KcsCrushing|201|KcsAcceptanceId|150",
                "quality.KcsAnalysisResult|301|KcsCrushingId|250",
            },
            await run.ReportAsync());
    }

    [Fact]
    public async Task ParcelsAreCountedSkippedOrKeptWithBlankedLinks()
    {
        await using var run = await MigrationRun.StartAsync();
        await run.TargetRowsAsync("core.Contract", new { Id = 1, Code = "HD1", IsDeleted = false });
        await run.TargetRowsAsync("ref.FieldStation", new { Id = 3 });
        await run.LegacyRowsAsync("tbl_HopDong", new { ID = 1 }, new { ID = 2 });
        await run.LegacyRowsAsync("tbl_DanhMucCanBoNongVu", new { ID = 8 });
        await run.LegacyRowsAsync("tbl_ThuaRuong",
            new { ID = 1, HopDongID = 1, TramNongVuID = 3, CanBoNongVuID = 8 },
            new { ID = 2, HopDongID = 1, TramNongVuID = 4, CanBoNongVuID = 9 },
            new { ID = 3, HopDongID = 2, TramNongVuID = 3, CanBoNongVuID = 9 },
            new { ID = 4, HopDongID = 77, TramNongVuID = 3, CanBoNongVuID = 9 },
            new { ID = 0, HopDongID = 1, TramNongVuID = 3, CanBoNongVuID = 9 });

        var counts = await Program.MigrateParcelsAsync(run.Target, run.Legacy, run.Report);

        // Parcels 1 and 2 are written and parcels 3, 4 and 0 are left out, which gives the pair
        // (2, 3).
        Assert.Equal((2, 3), counts);
        // Officer 8 exists in the legacy table but was not seeded in the target, so parcel 1 loses
        // it. Parcel 2 loses station 4 and officer 9.
        Assert.Equal(
            new[] { (1, 1, (int?)3, (int?)null), (2, 1, null, null) },
            await run.Target.QueryAsync<(int, int, int?, int?)>("SELECT Id, ContractId, StationId, ExtensionOfficerId FROM core.Parcel ORDER BY Id"));
        // Parcel 3 is dropped because contract 2 exists only in the legacy table, and it is
        // reported. Parcel 0 is reported against Id. Parcel 4, with contract 77, has no line, and
        // parcel 2 has a line only for its station.
        Assert.Equal(
            new[]
            {
                "core.Parcel|1|ExtensionOfficerId|8",
                "core.Parcel|2|StationId|4",
                "core.Parcel|3|ContractId|2",
                "core.Parcel|0|Id|0",
            },
            await run.ReportAsync());
    }

    [Fact]
    public async Task InventoryIssuesResolveTheirMaterialAndReceiptsTakeTheIssuesMaterial()
    {
        await using var run = await MigrationRun.StartAsync();
        // Material 1 carries legacy investment type 10, which is the key issues use to find their
        // material; material 2 has none.
        await run.LegacyRowsAsync("tbl_DanhMucVatTu", new { ID = 1, DanhMucDauTuID = (int?)10 }, new { ID = 2, DanhMucDauTuID = (int?)null });
        await run.LegacyRowsAsync("tbl_XuatVatTu", new { ID = 100, VatTuID = 10 }, new { ID = 101, VatTuID = 20 });
        await run.LegacyRowsAsync("tbl_NhanVatTu", new { ID = 500, XuatVatTuID = 100 }, new { ID = 501, XuatVatTuID = 101 }, new { ID = 502, XuatVatTuID = 999 });

        // The private stage takes the legacy connection first, unlike the public stages, and
        // reflection needs that exact order.
        await MigrationRun.PrivateStage("MigrateInventoryAsync", run.Legacy, run.Target, run.Report);

        // Issue 100's VatTuID of 10 resolves to material 1. Issue 101's 20 matches nothing, so its
        // MaterialId is null while LegacyMaterialRefId keeps 20.
        Assert.Equal(
            new[] { (100, (int?)1, (int?)10), (101, null, 20) },
            await run.Target.QueryAsync<(int, int?, int?)>("SELECT Id, MaterialId, LegacyMaterialRefId FROM inventory.MaterialIssue ORDER BY Id"));
        // Receipts take their issue's resolved material: 500 gets 1 and 501 gets null. Receipt
        // 502's issue 999 is missing, so both links are null, and the report check below has no
        // line for it.
        Assert.Equal(
            new[] { (500, (int?)100, (int?)1), (501, 101, null), (502, null, null) },
            await run.Target.QueryAsync<(int, int?, int?)>("SELECT Id, MaterialIssueId, MaterialId FROM inventory.MaterialReceipt ORDER BY Id"));
        Assert.Equal(new[] { "inventory.MaterialIssue|101|MaterialId|20" }, await run.ReportAsync());
    }

    [Fact]
    public async Task SqlScriptLogNumbersOnlyResultSetsWithColumns()
    {
        await using var run = await MigrationRun.StartAsync();
        string script = Path.Combine(Path.GetDirectoryName(run.ReportPath)!, "script.sql");
        string log = Path.ChangeExtension(script, ".log");
        // The CREATE returns no result set. The bare SELECT FROM t returns rows with no columns,
        // so only the last two statements should be numbered.
        await File.WriteAllTextAsync(script, @"CREATE TEMP TABLE t AS SELECT 1 AS a, NULL::text AS b UNION ALL SELECT 2, 'x';
            SELECT FROM t;
            SELECT a, b FROM t ORDER BY a;
            SELECT count(*) AS n FROM t;");

        await MigrationRun.PrivateStage("RunSqlScriptToLogAsync", script, run.Target, log);

        string rule = new('=', 65);
        // Each numbered set is a rule of 65 '=' characters, its title and a rule, then
        // tab-separated column names and rows, then "(rows: N)" and an empty line. A null is
        // written as <NULL>.
        Assert.Equal(
            new[] { rule, "Result Set 1", rule, "a\tb", "1\t<NULL>", "2\tx", "(rows: 2)", "", rule, "Result Set 2", rule, "n", "2", "(rows: 1)", "" },
            await File.ReadAllLinesAsync(log));
    }

    [Fact]
    public async Task MainRunsEveryStageFromItsSettingsAndASecondRunUpdatesInPlace()
    {
        await using var run = await MigrationRun.StartAsync();
        await run.TargetRowsAsync("core.Contract", new { Id = 1, Code = "HD1", IsDeleted = false });
        await run.LegacyRowsAsync("tbl_HopDong", new { ID = 1 });
        await run.LegacyRowsAsync("tbl_BaiTapKet", new { ID = 1, MaBai = "Y1" });
        await run.LegacyRowsAsync("tbl_PheCanh", new { ID = 1, LyDoPheCanh = "Flood" });
        await run.LegacyRowsAsync("tbl_ThuaRuong", new { ID = 1, HopDongID = 1, BaiTapKetID = 1, PheCanhID = 1 });
        await run.LegacyRowsAsync("tbl_XuatVatTu", new { ID = 100, BaiTapKetID = 1 });
        // Environment variables are process-wide, so the finally block clears them to keep them
        // from reaching other tests.
        Environment.SetEnvironmentVariable("ConnectionStrings__LegacySqlServer", run.LegacyConnectionString);
        Environment.SetEnvironmentVariable("ConnectionStrings__TargetPostgres", run.TargetConnectionString);
        // Main gets its own report file, because run.Report still holds the default one open.
        Environment.SetEnvironmentVariable("InvalidReferenceReportPath", run.ReportPath + ".main");
        string script = run.ReportPath + ".sql";
        await File.WriteAllTextAsync(script, "SELECT count(*) AS parcels FROM core.Parcel;");
        Environment.SetEnvironmentVariable("SqlScriptPath", script);
        Environment.SetEnvironmentVariable("SqlScriptLogPath", script + ".log");
        try
        {
            await Program.Main();
            // Main runs twice over the same target, and the second run must update the rows it
            // wrote rather than insert them again.
            await Program.Main();
        }
        finally
        {
            Environment.SetEnvironmentVariable("ConnectionStrings__LegacySqlServer", null);
            Environment.SetEnvironmentVariable("ConnectionStrings__TargetPostgres", null);
            Environment.SetEnvironmentVariable("InvalidReferenceReportPath", null);
            Environment.SetEnvironmentVariable("SqlScriptPath", null);
            Environment.SetEnvironmentVariable("SqlScriptLogPath", null);
        }

        // Each UNION ALL branch must give exactly one row, so a duplicate from the second run
        // would fail the check. The parcel row must have both yard 1 and fallow reason 1 resolved,
        // and the issue row must have yard 1.
        Assert.Equal(
            new[] { ("logistics.StagingYard", "DataMigrator-v1"), ("core.Parcel", "DataMigrator-v3"), ("inventory.MaterialIssue", "DataMigrator-v1") },
            await run.Target.QueryAsync<(string, string)>(@"
                SELECT 'logistics.StagingYard', UpdatedBy FROM logistics.StagingYard
                UNION ALL SELECT 'core.Parcel', UpdatedBy FROM core.Parcel WHERE StagingYardId = 1 AND FallowReasonId = 1
                UNION ALL SELECT 'inventory.MaterialIssue', UpdatedBy FROM inventory.MaterialIssue WHERE StagingYardId = 1"));
        // Skip(3) steps over the two rules and the title; then come the column name, the count of
        // one parcel and the row count.
        Assert.Equal(new[] { "parcels", "1", "(rows: 1)" }, (await File.ReadAllLinesAsync(script + ".log")).Skip(3).Take(3));
    }
}
