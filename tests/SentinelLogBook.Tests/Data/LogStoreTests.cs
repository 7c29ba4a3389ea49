using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core.Adif;
using SentinelLogBook.Data;
using SentinelLogBook.Data.HotPath;
using SentinelLogBook.Data.Search;
using SentinelLogBook.Data.Seed;
using Xunit;

namespace SentinelLogBook.Tests.Data;

/// <summary>The log store on a temporary SQLite file, as the host opens it.</summary>
public class LogStoreTests
{
    private const string Adif =
        "<EOH>\n<CALL:6>DL1ABC <QSO_DATE:8>20240102 <TIME_ON:6>030405 <BAND:3>20m <MODE:3>FT8 <STATION_CALLSIGN:4>K1AB <NAME:4>Hans <EOR>\n" +
        "<CALL:5>G3XYZ <QSO_DATE:8>20240103 <TIME_ON:4>1200 <FREQ:6>7.0300 <MODE:2>CW <STATION_CALLSIGN:4>K1AB <EOR>\n";

    private static async Task<(LogbookDbContext Db, QsoHotPath Hot, Guid Org, Guid Log)> SeededAsync()
    {
        var path = TestRoot.NewDb();
        await DatabaseSeeder.EnsureFileAsync(path);
        var db = LogbookContextFactory.OpenSqlite(path);
        var org = await db.Organizations.RequireAsync();
        var log = await db.Logbooks.FirstAsync();
        await db.Database.OpenConnectionAsync();
        return (db, new QsoHotPath(db.Database.GetDbConnection(), "sqlite"), org.Id, log.Id);
    }

    [Fact]
    public async Task Seeder_creates_a_log_with_catalogs_and_one_organization()
    {
        var (db, _, _, _) = await SeededAsync();
        await using var _db = db;
        Assert.True(await db.DxccEntities.CountAsync() > 300);
        Assert.True(await db.Contests.CountAsync() > 0);
        Assert.Equal(1, await db.Organizations.CountAsync());
    }

    [Fact]
    public async Task Adif_import_is_deduplicated_searchable_and_exports_back()
    {
        var (db, hot, org, log) = await SeededAsync();
        await using var _db = db;
        Assert.Equal(2, await hot.ImportAdifAsync(org, log, Adif, "adif"));
        await hot.ImportAdifAsync(org, log, Adif, "adif");
        Assert.Equal(2, await hot.CountAsync(org));

        var found = Assert.Single(await hot.SearchAsync(org, new QsoSearchQuery { Call = "DL1ABC" }));
        Assert.Equal(("20m", "FT8"), (found.Band, found.Mode));

        var export = await hot.LoadExportAsync(org, new QsoSearchQuery());
        var text = AdifCodec.Serialize(export.Select(AdifLedger.ToFields));
        var calls = AdifCodec.Parse(text).Records.Select(r => r.Get("CALL")).Order().ToArray();
        Assert.Equal(["DL1ABC", "G3XYZ"], calls);
        Assert.Equal("40m", export.Single(q => q.Call == "G3XYZ").Band);
    }

    [Fact]
    public async Task A_qso_matches_within_two_minutes_on_the_same_band_only()
    {
        var (db, hot, org, log) = await SeededAsync();
        await using var _db = db;
        await hot.ImportAdifAsync(org, log, Adif, "adif");
        Dictionary<string, string> Fields(string time, string band) => new()
        {
            ["CALL"] = "DL1ABC", ["QSO_DATE"] = "20240102", ["TIME_ON"] = time, ["BAND"] = band, ["MODE"] = "FT8", ["STATION_CALLSIGN"] = "K1AB",
        };
        Assert.NotNull(await hot.FindMatchAsync(org, Fields("030505", "20m")));
        Assert.Null(await hot.FindMatchAsync(org, Fields("031005", "20m")));
        Assert.Null(await hot.FindMatchAsync(org, Fields("030405", "40m")));
    }

    [Fact]
    public async Task A_json_query_compiles_into_a_search()
    {
        var (db, hot, org, log) = await SeededAsync();
        await using var _db = db;
        await hot.ImportAdifAsync(org, log, Adif, "adif");
        var node = System.Text.Json.JsonSerializer.Deserialize<QsoQueryNode>(
            """{ "op": "and", "clauses": [ { "field": "mode", "operator": "eq", "value": "CW" } ] }""",
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))!;
        var rows = await hot.SearchAsync(org, QsoQueryCompiler.ToSearchQuery(node));
        Assert.Equal("G3XYZ", Assert.Single(rows).ContactedCall);

        // "ne" excludes the mode, and a three-digit morning time reads as 0304.
        foreach (var (clause, call) in new[] { ("""{ "field": "mode", "operator": "ne", "value": "CW" }""", "DL1ABC"),
                                                ("""{ "field": "time_utc", "operator": "eq", "value": "3:04" }""", "DL1ABC") })
        {
            node = System.Text.Json.JsonSerializer.Deserialize<QsoQueryNode>("""{ "op": "and", "clauses": [ """ + clause + " ] }",
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))!;
            Assert.Equal(call, Assert.Single(await hot.SearchAsync(org, QsoQueryCompiler.ToSearchQuery(node))).ContactedCall);
        }
    }

    [Fact]
    public async Task Full_text_search_matches_names_and_calls()
    {
        var (db, hot, org, log) = await SeededAsync();
        await using var _db = db;
        await hot.ImportAdifAsync(org, log, Adif, "adif");
        var conn = db.Database.GetDbConnection();
        Assert.Single(await FtsIndex.MatchAsync(conn, "sqlite", "hans"));
        Assert.Single(await FtsIndex.MatchAsync(conn, "sqlite", "G3XYZ"));
        Assert.Empty(await FtsIndex.MatchAsync(conn, "sqlite", "nobody"));

        // A confirmation download carries no NAME; the contact is still found by its name.
        await hot.UpsertAsync(org, log, new Dictionary<string, string>
        {
            ["CALL"] = "DL1ABC", ["QSO_DATE"] = "20240102", ["TIME_ON"] = "030405", ["BAND"] = "20m", ["MODE"] = "FT8",
            ["STATION_CALLSIGN"] = "K1AB", ["LOTW_QSL_RCVD"] = "Y",
        }, "lotw", confirmationsOnly: true);
        Assert.Single(await FtsIndex.MatchAsync(conn, "sqlite", "hans"));
    }

    [Fact]
    public void A_cty_csv_row_gives_entity_number_continent_and_zones()
    {
        var row = Assert.Single(SentinelLogBook.Data.Catalog.CtyIngest.ParseCsv("1A,Sov Mil Order of Malta,246,EU,15,28,41.90,-12.43,-1.0,1A;"));
        Assert.Equal((246, "EU", 15, 28), (row.Adif, row.Cont, row.Cqz, row.Ituz));
    }

    [Fact]
    public async Task Account_database_is_created_on_open()
    {
        await using var accounts = AccountContextFactory.Open();
        await accounts.Database.EnsureCreatedAsync();
        Assert.True(File.Exists(SentinelLogBook.Core.RuntimePaths.AccountsDatabase));
        // The users table is there; the daemon tests share the root and may already have added the station user.
        Assert.True(await accounts.Users.CountAsync() >= 0);
    }

    [Fact]
    public async Task Search_lists_plain_grids_and_takes_y_as_any_iota_reference()
    {
        var (db, hot, org, log) = await SeededAsync();
        await using var _db = db;
        await hot.ImportAdifAsync(org, log,
            "<EOH>\n<CALL:5>VP9AA <QSO_DATE:8>20240102 <TIME_ON:4>1200 <BAND:3>20m <MODE:2>CW <GRIDSQUARE:6>FM72ab <IOTA:6>NA-005 <EOR>\n" +
            "<CALL:5>G3XYZ <QSO_DATE:8>20240103 <TIME_ON:4>1200 <BAND:3>40m <MODE:2>CW <EOR>\n", "adif");

        var rows = await hot.SearchAsync(org, new QsoSearchQuery());
        Assert.Equal("FM72ab", rows.Single(r => r.ContactedCall == "VP9AA").Gridsquare);
        Assert.Equal("", rows.Single(r => r.ContactedCall == "G3XYZ").Gridsquare);
        Assert.Equal("VP9AA", Assert.Single(await hot.SearchAsync(org, new QsoSearchQuery { Iota = "Y" })).ContactedCall);
    }

    [Fact]
    public async Task Reference_search_finds_a_name_whatever_its_case()
    {
        var (db, _, _, _) = await SeededAsync();
        await using var _db = db;
        await SentinelLogBook.Data.Catalog.RefsIngest.UpsertParksAsync(db,
            SentinelLogBook.Core.Catalog.RefsOfficial.ParsePotaCsv("reference,name\nK-0001,Acadia National Park\n"));
        Assert.Single(await SentinelLogBook.Data.Catalog.RefsIngest.SearchAsync(db, "pota", "acadia", 10));
    }
}
