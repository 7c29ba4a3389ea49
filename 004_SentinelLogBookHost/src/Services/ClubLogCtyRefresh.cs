using SentinelLogBook.Core.Security;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Catalog;

namespace SentinelLogBook.Host.Services;

/// <summary>Refreshes the log's country prefixes and exceptions from Club Log's country file (cty.xml).</summary>
public static class ClubLogCtyRefresh
{
    /// <summary>Downloads the zipped cty.xml with the application key and ingests it; returns the rows
    /// ingested and the address it came from (without the key).</summary>
    public static async Task<(int Inserted, string Source)> RefreshAsync(IHttpClientFactory http, LogbookDbContext db, CancellationToken ct)
    {
        var bytes = await http.CreateClient().GetByteArrayAsync(ClubLogApi.CtyDownloadUrl(ClubLogApp.Resolve(), zip: true), ct);
        var xml = ClubLogApi.UnpackCtyArchive(bytes, zip: true);
        if (string.IsNullOrWhiteSpace(xml)) throw new InvalidOperationException("Club Log sent an empty country file");
        var inserted = await CtyIngest.IngestXmlAsync(db, xml, ct);
        ActivityLog.Write("cty", $"clublog cty.xml ingested {inserted}");
        return (inserted, ClubLogApi.CtyXmlUrl);
    }
}
