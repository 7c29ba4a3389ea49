using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Logs;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Catalog;

namespace SentinelLogBook.Host.Services;

/// <summary>
/// Fetches the official POTA, SOTA, WWFF and IOTA reference lists into the runtime's official
/// catalog folder and ingests them into the active log and every other registered log.
/// SENTINEL_REFS_URL, when set, is a base URL that serves the four files under their own names.
/// </summary>
public static class RefsUpdate
{
    public static readonly TimeSpan Week = TimeSpan.FromDays(7);

    private static readonly (string File, string Url)[] Sources =
    [
        ("pota_parks.csv", "https://pota.app/all_parks_ext.csv"),
        ("sota_summits.csv", "https://storage.sota.org.uk/summitslist.csv"),
        ("wwff_directory.csv", "https://wwff.co/wwff-data/wwff_directory.csv"),
        ("iota_groups.json", "https://www.iota-world.org/rest/get/iota/groups"),
    ];

    public static async Task<object> RunAsync(IHttpClientFactory http, LogRegistry logs, LogbookDbContext db, CancellationToken ct)
    {
        var folder = RuntimePaths.OfficialCatalogDir;
        Directory.CreateDirectory(folder);
        var baseUrl = Environment.GetEnvironmentVariable("SENTINEL_REFS_URL")?.TrimEnd('/');
        var client = http.CreateClient();
        var fetched = new Dictionary<string, object>();
        foreach (var (file, url) in Sources)
        {
            var from = string.IsNullOrWhiteSpace(baseUrl) ? url : baseUrl + "/" + file;
            try
            {
                var bytes = await client.GetByteArrayAsync(from, ct);
                var tmp = Path.Combine(folder, file + ".tmp");
                await File.WriteAllBytesAsync(tmp, bytes, ct);
                File.Move(tmp, Path.Combine(folder, file), overwrite: true);
                fetched[file] = bytes.Length;
            }
            catch (HttpRequestException ex)
            {
                // A list that cannot be fetched keeps its last downloaded copy.
                fetched[file] = "failed: " + ex.Message;
            }
        }
        // A refresh that fetched nothing is no update: the caller reports it failed (and retries).
        if (!fetched.Values.Any(v => v is int))
            throw new InvalidOperationException("no reference list could be fetched: " + string.Join(", ", fetched.Select(kv => kv.Key + "=" + kv.Value)));
        var active = await RefsIngest.IngestOfficialFilesAsync(db, folder, ct);
        var current = Path.GetFullPath(db.Database.GetDbConnection().DataSource);
        var others = 0;
        // An empty file is a log never given its schema (the registry's placeholder): nothing to fill.
        foreach (var log in logs.All.Where(l => !string.Equals(Path.GetFullPath(l.Path), current, StringComparison.Ordinal) && File.Exists(l.Path) && new FileInfo(l.Path).Length > 0))
        {
            await using var other = LogbookContextFactory.OpenSqlite(log.Path);
            await RefsIngest.IngestOfficialFilesAsync(other, folder, ct);
            others++;
        }
        ActivityLog.Write("refs", $"official update: {string.Join(", ", fetched.Select(kv => kv.Key + "=" + kv.Value))}; other logs {others}");
        return new { ok = true, fetched, ingested = active, otherLogs = others };
    }
}
