/*
 * Exercises host services over a fresh seeded SQLite log. LogWithQsosAsync creates the database
 * file, opens one shared connection, and imports three contacts, and each caller must dispose the
 * context it gets back. The search preset, PDF and award tests query that log. The load balancer
 * and log deletion tests need no database.
 */
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Data;
using SentinelLogBook.Data.HotPath;
using SentinelLogBook.Data.Seed;
using SentinelLogBook.Host.Services;
using Xunit;

namespace SentinelLogBook.Tests.Host;

/// <summary>The host's own services over a temporary seeded log.</summary>
public class HostServicesTests
{
    /// <summary>
    /// The three records are DL1ABC on 20m CW with no state, W1XYZ on 40m SSB in CT with DXCC 291,
    /// and JA1ABC on 15m FT8 via satellite AO-7.
    /// </summary>
    internal const string Adif =
        "<EOH>\n<CALL:6>DL1ABC <QSO_DATE:8>20240102 <TIME_ON:4>1200 <BAND:3>20m <MODE:2>CW <STATION_CALLSIGN:4>K1AB <EOR>\n" +
        "<CALL:5>W1XYZ <QSO_DATE:8>20240103 <TIME_ON:4>1300 <BAND:3>40m <MODE:3>SSB <STATE:2>CT <DXCC:3>291 <STATION_CALLSIGN:4>K1AB <EOR>\n" +
        "<CALL:6>JA1ABC <QSO_DATE:8>20240104 <TIME_ON:4>1400 <BAND:3>15m <MODE:3>FT8 <SAT_NAME:4>AO-7 <PROP_MODE:3>SAT <STATION_CALLSIGN:4>K1AB <EOR>\n";

    /// <summary>
    /// Creates the seeded file, opens a context and opens its connection explicitly so the hot
    /// path's raw connection is already open. It then imports the three records into the first
    /// logbook under the required organization.
    /// </summary>
    internal static async Task<(LogbookDbContext Db, QsoHotPath Hot, Guid Org)> LogWithQsosAsync()
    {
        var path = TestRoot.NewDb();
        await DatabaseSeeder.EnsureFileAsync(path);
        var db = LogbookContextFactory.OpenSqlite(path);
        await db.Database.OpenConnectionAsync();
        var hot = new QsoHotPath(db.Database.GetDbConnection(), "sqlite");
        var org = await db.Organizations.RequireAsync();
        await hot.ImportAdifAsync(org.Id, (await db.Logbooks.FirstAsync()).Id, Adif, "adif");
        return (db, hot, org.Id);
    }

    [Fact]
    public async Task Presets_narrow_a_search_by_award_need_and_by_satellite()
    {
        var (db, hot, org) = await LogWithQsosAsync();
        await using var _ = db;
        var awards = new AwardQueryService(db);

        var sat = new QsoSearchQuery { Preset = "sat_only" };
        await QsoQueryPresets.ApplyAsync(sat, awards, org, default);
        // Only JA1ABC has PROP_MODE SAT, so the sat_only preset must leave exactly that contact.
        Assert.Equal("JA1ABC", Assert.Single(await hot.SearchAsync(org, sat)).ContactedCall);

        var was = new QsoSearchQuery { Preset = "was_needed" };
        await QsoQueryPresets.ApplyAsync(was, awards, org, default);
        // Among the three contacts only W1XYZ carries a state, CT, so was_needed must leave
        // exactly that contact.
        Assert.Equal("W1XYZ", Assert.Single(await hot.SearchAsync(org, was)).ContactedCall);

        await Assert.ThrowsAsync<SentinelLogBook.Data.Search.QsoQueryException>(
            () => QsoQueryPresets.ApplyAsync(new QsoSearchQuery { Preset = "nonsense" }, awards, org, default));
    }

    [Fact]
    public async Task Pdf_report_renders_a_page_per_screenful_of_qsos()
    {
        var (db, hot, org) = await LogWithQsosAsync();
        await using var _ = db;
        var rows = await hot.SearchAsync(org, new QsoSearchQuery());
        // Three rows repeated 40 times give 120 rows, enough to overflow a single page.
        var many = Enumerable.Repeat(rows, 40).SelectMany(r => r).ToList();

        var one = QsoPdfReport.Render("K1AB", "all QSOs", rows, rows.Count, truncated: false);
        var several = QsoPdfReport.Render("K1AB", "all QSOs", many, many.Count, truncated: false);

        // The first four bytes of a PDF file are the %PDF header.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(one, 0, 4));
        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(several), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        Assert.True(doc.PageCount > 1);
    }

    [Fact]
    public async Task Load_balancer_runs_one_exclusive_job_at_a_time()
    {
        var balancer = new StationLoadBalancer();
        var running = 0;
        var overlap = false;
        async Task Job()
        {
            // The counter goes above one only when a second job starts before the first finishes,
            // which would mean two jobs ran together.
            if (Interlocked.Increment(ref running) > 1) overlap = true;
            await Task.Delay(30);
            Interlocked.Decrement(ref running);
        }
        // Five jobs of 30 ms each are started together, and each must wait its turn.
        await Task.WhenAll(Enumerable.Range(0, 5).Select(_ => balancer.RunExclusiveAsync(Job, default)));
        Assert.False(overlap);
        Assert.InRange(balancer.ChunkSize(), 50, 200);
    }

    [Fact]
    public async Task A_log_is_deleted_only_once_its_name_is_typed()
    {
        // A unique directory under the test root keeps the registry file apart from other tests.
        var dir = Path.Combine(TestRoot.Path, Guid.NewGuid().ToString("N"));
        var registry = new SentinelLogBook.Core.Logs.LogRegistry(Path.Combine(dir, "logs.json"), dir);
        registry.Ensure("");
        var log = registry.Create("Field Day", null);
        var catalog = new LogCatalogService(registry, null!, null!, new Microsoft.AspNetCore.Http.HttpContextAccessor(), new SentinelLogBook.Host.Auth.StationDesk());

        // An empty confirmation must throw and leave the log in the registry.
        await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.DeleteAsync(log.Slug, "", false, default));
        Assert.NotNull(registry.Get(log.Slug));
        // The lowercase "field day" still deletes "Field Day", so the typed name is matched
        // without regard to case.
        await catalog.DeleteAsync(log.Slug, "field day", false, default);
        Assert.Null(registry.Get(log.Slug));
    }

    [Fact]
    public async Task Vucc_rolls_up_the_most_worked_band_and_waip_counts_only_italian_provinces()
    {
        var (db, hot, org) = await LogWithQsosAsync();
        await using var _ = db;
        // Adds W1AAA in FN42 and W2BBB in FN20, both on 6m, and I1CCC on 20m with state TO and
        // DXCC 248.
        await hot.ImportAdifAsync(org, (await db.Logbooks.FirstAsync()).Id,
            "<EOH>\n<CALL:5>W1AAA <QSO_DATE:8>20240105 <TIME_ON:4>1200 <BAND:2>6m <MODE:3>FT8 <GRIDSQUARE:4>FN42 <STATION_CALLSIGN:4>K1AB <EOR>\n" +
            "<CALL:5>W2BBB <QSO_DATE:8>20240105 <TIME_ON:4>1300 <BAND:2>6m <MODE:3>FT8 <GRIDSQUARE:4>FN20 <STATION_CALLSIGN:4>K1AB <EOR>\n" +
            "<CALL:5>I1CCC <QSO_DATE:8>20240105 <TIME_ON:4>1400 <BAND:3>20m <MODE:3>SSB <STATE:2>TO <DXCC:3>248 <STATION_CALLSIGN:4>K1AB <EOR>\n", "adif");
        var awards = new AwardQueryService(db);

        // Worked example: 6m holds two grids, FN42 and FN20, while none of the other contacts
        // carries a grid, so VUCC reports 2.
        Assert.Equal(2, (await awards.ProgramAsync(org, "VUCC", default)).Worked);
        // W1XYZ's CT is Connecticut, not Catania.
        Assert.Equal("TO", Assert.Single((await awards.ProgramAsync(org, "WAIP", default)).Slots).Slot);
    }
}
