/*
 * Tests the channel sync rules against a SyncCoordinator wired to a temporary seeded log, with
 * every HTTP reply produced by a delegate. CoordinatorAsync builds the service graph for each
 * test: it points saved settings at the test log's SQLite file, sets QRZ and eQSL credentials, and
 * gives one CannedHttp to both the coordinator and the callbook lookup, so a test can read the
 * requests that went out. The LotW and gate tests call standalone helpers and need no coordinator.
 */
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core.Logs;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Data;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Services;
using SentinelLogBook.Host.Settings;
using Xunit;

namespace SentinelLogBook.Tests.Host;

/// <summary>The rules the channel sync rests on, through SyncCoordinator over a temporary log, with the
/// services' replies canned.</summary>
[Collection("daemon")]
public class SyncRulesTests
{
    private static async Task<(SyncCoordinator Sync, LogbookDbContext Db, CannedHttp Http)> CoordinatorAsync(Func<HttpRequestMessage, string> reply)
    {
        // Reuses the seeded log from the host service tests, and its DataSource gives the file
        // path the settings must name.
        var (db, _, _) = await HostServicesTests.LogWithQsosAsync();
        var path = db.Database.GetDbConnection().DataSource;
        var store = new SettingsStore();
        var s = store.Load();
        s.DatabaseUrl = "sqlite:///" + path;
        s.QrzLogbookKey = "QRZ-KEY";
        s.EqslUser = "K1AB";
        s.EqslPassword = "secret";
        store.Save(s);

        var http = new CannedHttp(reply);
        // The registry gets its own temporary folder, so its logs.json starts empty in each test.
        var dir = Directory.CreateTempSubdirectory("registry-").FullName;
        var registry = new LogRegistry(Path.Combine(dir, "logs.json"), dir);
        var desk = new StationDesk();
        var accountsDb = AccountContextFactory.Open();
        // The accounts database is created here because AccountService and UserSecretsService read
        // from it.
        await accountsDb.Database.EnsureCreatedAsync();
        var secrets = new UserSecretsService(accountsDb);
        var accounts = new AccountService(accountsDb, registry, store, desk, secrets);
        var ingest = new QsoIngestService(db, store, new UndoBuffer(), new CallbookLookup(db, store, http));
        var sync = new SyncCoordinator(http, store, db, ingest, new LogSyncTarget(registry, desk, accounts, store));
        return (sync, db, http);
    }

    [Fact]
    public async Task A_refused_login_fails_the_channel_and_keeps_its_cursor()
    {
        // Replies are routed by host: QRZ answers with an AUTH refusal and every other host gets
        // an eQSL-style bad-login message.
        var (sync, db, http) = await CoordinatorAsync(r => r.RequestUri!.Host.Contains("qrz")
            ? "RESULT=AUTH&REASON=invalid api key"
            : "Error: No such Username/Password found");
        await using var _ = db;

        var qrz = await sync.RunChannelAsync("qrz", default);
        Assert.False(qrz.Ok);
        Assert.StartsWith("RESULT=AUTH", qrz.Reason);

        var eqsl = await sync.RunChannelAsync("eqsl", default);
        Assert.False(eqsl.Ok);
        // Neither failed channel may write a sync cursor, so the next run starts from the same
        // point.
        Assert.Empty(await db.SyncCursors.ToListAsync());
        // Shows the QRZ request really went out and the failure came from its reply.
        Assert.Contains(http.Requests, u => u.Host.Contains("qrz"));
    }

    [Fact]
    public async Task Club_log_matches_confirm_the_qso_they_name_within_fifteen_minutes()
    {
        var (sync, db, _) = await CoordinatorAsync(_ => "");
        await using var _db = db;
        var matches = ClubLogMatches.Parse("""
            [["DL1ABC","x","2024-01-02 12:10:00","20","CW"],
             ["W1XYZ","x","2024-01-03 13:00:00","20","SSB"],
             ["JA1ABC","x","2024-01-04 15:00:00","15","FT8"]]
            """);

        // Of the three rows, only one is expected to match a logged QSO within fifteen minutes, so
        // the count is 1.
        Assert.Equal(1, await sync.ApplyClublogMatchesAsync(matches, default));
        var confirmed = await db.QsoConfirmations.Where(c => c.Channel == "clublog").Join(db.Qsos, c => c.QsoId, q => q.Id, (c, q) => new { q.ContactedCall, c.Status }).ToListAsync();
        Assert.Equal(("DL1ABC", "confirmed"), Assert.Single(confirmed.Select(c => (c.ContactedCall, c.Status))));
    }

    [Fact]
    public void Lotw_cursor_moves_to_the_reported_stamp_or_one_second_past_the_request()
    {
        // The reported stamp is later than the request, so it becomes the cursor; below, the
        // reported date is earlier, so the cursor is the request plus one second.
        Assert.Equal("2024-03-01 10:00:00", LotwReport.NextCursor("2024-01-01", "2024-03-01 10:00:00"));
        Assert.Equal("2024-01-01 00:00:01", LotwReport.NextCursor("2024-01-01 00:00:00", "2023-12-31"));
        Assert.Equal("2024-05-06", LotwReport.SinceDate("2024-05-06 07:08:09"));
        // A reply holding only the header end marker counts as empty.
        Assert.True(LotwReport.IsEmpty("<EOH>"));
    }

    [Fact]
    public void A_remembered_lotw_qsl_report_serves_only_windows_it_covers()
    {
        // A report remembered from 2024-01-01 covers a window starting 2024-02-01, but not one
        // starting earlier, on 2023-12-01.
        var gate = new SyncRunGate();
        var user = Guid.NewGuid();
        gate.RememberLotwQsl(user, "2024-01-01");
        Assert.True(gate.LotwQslFresh(user, "2024-02-01"));
        Assert.False(gate.LotwQslFresh(user, "2023-12-01"));
    }
}
