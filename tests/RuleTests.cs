/*
 * Checks two rules directly: ComputeHashKey, and how MigrateParcelsAsync fills a parcel's Note.
 */
using Dapper;
using Xunit;

/// <summary>
/// The rules that the stages rest on.
/// </summary>
public class RuleTests
{
    [Fact]
    public void ComputeHashKeyIsStableNegativeAndCountsNullAsEmpty()
    {
        long key = Program.ComputeHashKey("TransportPaymentBatch", 3, 12, new DateTime(2024, 2, 1));

        Assert.Equal(key, Program.ComputeHashKey("TransportPaymentBatch", 3, 12, new DateTime(2024, 2, 1)));
        Assert.True(key < 0);
        // Changing one part (batch 3 to 4) must change the key, and a null part must hash the same
        // as an empty string.
        Assert.NotEqual(key, Program.ComputeHashKey("TransportPaymentBatch", 4, 12, new DateTime(2024, 2, 1)));
        Assert.Equal(Program.ComputeHashKey("a", null!, "b"), Program.ComputeHashKey("a", "", "b"));
    }

    [Fact]
    public async Task ParcelNotePrefersTheFallowCauseAndCountsBlankAsEmpty()
    {
        await using var run = await MigrationRun.StartAsync();
        await run.TargetRowsAsync("core.Contract", new { Id = 1, Code = "HD1", IsDeleted = false });
        await run.LegacyRowsAsync("tbl_HopDong", new { ID = 1 });
        await run.LegacyRowsAsync("tbl_ThuaRuong",
            new { ID = 1, HopDongID = 1, NguyenNhanphecanh = (string?)"Flood", NoteModify = (string?)"edited" },
            new { ID = 2, HopDongID = 1, NguyenNhanphecanh = (string?)" ", NoteModify = (string?)" x" },
            new { ID = 3, HopDongID = 1, NguyenNhanphecanh = (string?)null, NoteModify = (string?)"  " });

        await Program.MigrateParcelsAsync(run.Target, run.Legacy, run.Report);

        // Row 1 takes its cause "Flood" over the note. Row 2's cause is whitespace only, so its
        // note " x" is used, leading space kept. Row 3 has a null cause and a whitespace-only
        // note, so its Note is null.
        Assert.Equal(new[] { "Flood", " x", null }, await run.Target.QueryAsync<string?>("SELECT Note FROM core.Parcel ORDER BY Id"));
    }
}
