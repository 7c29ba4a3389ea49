using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Data.HotPath;
using SentinelLogBook.Data.Search;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Services;

namespace SentinelLogBook.Host.Api;

public static partial class EndpointMapper
{
    private static readonly JsonSerializerOptions QueryJson = new(JsonSerializerDefaults.Web);
    private static readonly JsonSerializerOptions SyncJson = new(JsonSerializerDefaults.Web);

    // ---- search read ----

    // GET /api/v1/logs/search. The query string is parsed into a search query, and the organization's
    // presets are applied to it before the page of matching QSOs is fetched.
    private static async Task<IResult> SearchJsonAsync(
        HttpContext http, QsoIngestService ingest, AwardQueryService awards, CancellationToken ct)
    {
        var p = ApiKeyAuth.Require(http, new[] { "read" });
        try
        {
            var query = ReadSearch(http.Request.Query);
            await QsoQueryPresets.ApplyAsync(query, awards, p.OrganizationId, ct);
            var (rows, total) = await ingest.SearchPageAsync(p.OrganizationId, query, ct);
            // max is the row count of this page, and totalMatches counts all matches.
            return Results.Json(new { qsos = rows, max = rows.Count, totalMatches = total });
        }
        catch (QsoQueryException ex)
        {
            // Only query errors become 400. Other exceptions propagate.
            return Results.Json(new { error = ex.Message }, statusCode: 400);
        }
    }

    // Reads a JSON query body: the root object is the QsoQueryNode tree, with optional `q` (full text)
    // and `ids` (array or comma-separated string) siblings.
    private static async Task<QsoSearchQuery> ReadQueryBodyAsync(HttpContext http, CancellationToken ct)
    {
        JsonDocument json;
        try
        {
            // Stream the body straight into the parser — no intermediate string.
            json = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
        }
        catch (JsonException)
        {
            throw new QsoQueryException("invalid query json");
        }
        using (json)
        {
            var root = json.RootElement;
            // A JSON null body deserializes to null and falls back to an empty node, which matches
            // everything the other filters allow.
            var q = JsonSerializer.Deserialize<QsoQueryNode>(root.GetRawText(), QueryJson) ?? new QsoQueryNode();
            var query = QsoQueryCompiler.ToSearchQuery(q);
            // Keep the full tree too so the hot path can push non-simple conditions down to SQL.
            var hasGrouping = q.Clauses is { Count: > 0 } || !string.IsNullOrWhiteSpace(q.Field);
            // A tree with neither clauses nor a field adds nothing beyond the flattened query, so
            // it is not kept.
            query.Tree = hasGrouping ? q : null;
            if (root.TryGetProperty("q", out var fts) && fts.ValueKind == JsonValueKind.String)
                query.Text = fts.GetString();
            // Entries that do not parse, and Guid.Empty itself, are dropped rather than rejected.
            // "a, , x" yields an empty list.
            if (root.TryGetProperty("ids", out var idsEl))
                query.Ids = idsEl.ValueKind == JsonValueKind.String
                    ? idsEl.GetString()!
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(s => Guid.TryParse(s, out var g) ? g : Guid.Empty)
                        .Where(g => g != Guid.Empty)
                        .ToList()
                    : idsEl.EnumerateArray()
                        .Select(x => Guid.TryParse(x.GetString(), out var g) ? g : Guid.Empty)
                        .Where(g => g != Guid.Empty)
                        .ToList();
            return query;
        }
    }

    internal static string? TrimOrNull(string value)
    {
        // Whitespace-only and empty input both become null, so callers see one "absent" value.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    // Reads a name→value map with upper-cased names: every value a string, booleans rendered as Y/N,
    // nested arrays/objects kept as their JSON text.
    private static Dictionary<string, string> ReadFields(JsonElement el)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (el.ValueKind != JsonValueKind.Object) return fields;
        foreach (var prop in el.EnumerateObject())
        {
            // Names are stored upper-cased in a case-insensitive map. "call" and "CALL" collide,
            // and the later one wins. Numbers keep their raw text, so 14.070 stays "14.070".
            fields[prop.Name.ToUpperInvariant()] = prop.Value.ValueKind switch
            {
                JsonValueKind.String => prop.Value.GetString() ?? "",
                JsonValueKind.Number => prop.Value.ToString(),
                JsonValueKind.True => "Y",
                JsonValueKind.False => "N",
                _ => prop.Value.ToString()
            };
        }
        return fields;
    }

    private static bool TryReadInt32(JsonElement el, out int value)
    {
        // string form too, for clients that send every value as text.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out value)) return true;
        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out value)) return true;
        value = 0;
        return false;
    }

    // Starts the response at once and writes a space every 8 seconds while the work runs, so the
    // connection stays open; the JSON result follows when the work completes.
    private static async Task WriteJsonKeepingAlive<T>(HttpContext http, Task<T> work, CancellationToken ct)
    {
        http.Response.ContentType = "application/json; charset=utf-8";
        // Without this, the flushed spaces could sit in a buffer and never reach the client while
        // the work runs.
        http.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
        await http.Response.StartAsync(ct);
        while (!work.IsCompleted)
        {
            var beat = Task.Delay(TimeSpan.FromSeconds(8), ct);
            // WhenAny returns whichever task finished first. The extra IsCompleted check stops a
            // space being written once the work has ended, even if the delay finished in the same
            // moment.
            if (ReferenceEquals(await Task.WhenAny(work, beat), beat) && !work.IsCompleted)
            {
                await http.Response.WriteAsync(" ", ct);
                await http.Response.Body.FlushAsync(ct);
            }
        }
        // Headers were sent by StartAsync, so the status is already fixed. A fault in the work
        // surfaces here, after any spaces, and cannot become an error status. The leading spaces
        // are JSON whitespace, so clients still parse the payload.
        var payload = JsonSerializer.Serialize(await work, SyncJson);
        await http.Response.WriteAsync(payload, ct);
    }

    private static bool TryReadBool(JsonElement el, out bool value)
    {
        if (el.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            value = el.GetBoolean();
            return true;
        }
        if (el.ValueKind == JsonValueKind.String)
        {
            var s = el.GetString();
            // bool.TryParse accepts "true" and "false" in any letter case. Other strings fall
            // through to the Y/N and 1/0 forms.
            if (bool.TryParse(s, out value)) return true;
            if (s is "1" or "Y" or "y") { value = true; return true; }
            if (s is "0" or "N" or "n") { value = false; return true; }
        }
        value = false;
        return false;
    }

    private static string ToSnake(string name)
    {
        // Each character adds at most one underscore, so twice the length always fits. "BandMode"
        // becomes "band_mode", and "ID" becomes "i_d".
        Span<char> buffer = stackalloc char[name.Length * 2];
        var n = 0;
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (char.IsUpper(c) && i > 0) buffer[n++] = '_';
            buffer[n++] = char.ToLowerInvariant(c);
        }
        return new string(buffer[..n]);
    }

    // A download counts as an operator download when its path contains "/export".
    private static bool IsOperatorDownload(PathString path)
        => (path.Value ?? "").Contains("/export", StringComparison.OrdinalIgnoreCase);
}
