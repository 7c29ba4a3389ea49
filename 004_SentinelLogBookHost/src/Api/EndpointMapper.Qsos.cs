/*
 * Registers the HTTP endpoints for logged contacts (QSOs) on a route group. They cover ingest as
 * flat JSON, sealed envelopes and ADIF text, search and saved searches, ADIF and PDF export,
 * single-row read, patch and delete, undo, duplicate detection, callsign resolution and callbook
 * lookup. Each inline handler first calls ApiKeyAuth.Require with "read" or "write", and QSO data
 * calls pass the returned principal's OrganizationId, while saved searches are keyed by UserId.
 * Query-driven handlers build a query, let QsoQueryPresets.ApplyAsync work on it with
 * AwardQueryService, then search or stream, and turn QsoQueryException into a 400 JSON error.
 */
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using SentinelLogBook.Core.Adif;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Catalog;
using SentinelLogBook.Data.HotPath;
using SentinelLogBook.Data.Search;
using SentinelLogBook.Host.Services;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Catalog;
using SentinelLogBook.Host.Auth;

namespace SentinelLogBook.Host.Api;

public static partial class EndpointMapper
{
    /// <summary>
    /// Every route here is relative to q. The {id:guid} constraint matches only GUID values, so
    /// literal paths such as /qsos/stats or /qsos/saved are not captured by the id routes.
    /// </summary>
    static void MapQsos(RouteGroupBuilder q)
    {
        // POST /v1/qsos — tool upsert. body: {"fields":{...}} | flat fields
        q.MapPost("/qsos", async (HttpContext http, QsoIngestService ingest, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "write");
            using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
            // Both body shapes are accepted: with a "fields" property only that object is read,
            // otherwise the whole root object is handed to ReadFields as the flat field set.
            Dictionary<string, string> fields = doc.RootElement.TryGetProperty("fields", out var fe)
                ? ReadFields(fe)
                : ReadFields(doc.RootElement);
            string source = "api";
            if (doc.RootElement.TryGetProperty("source", out var src))
            {
                string s = (src.GetString() ?? "").Trim().ToLowerInvariant();
                // The source stays "api" unless the supplied value, trimmed and lower-cased, is
                // accepted by CallbookLookup.IsInteractive. For example " Logger " becomes
                // "logger" and is used only if IsInteractive("logger") is true.
                if (CallbookLookup.IsInteractive(s)) source = s;
            }
            IngestResult result = await ingest.UpsertAsync(p.OrganizationId, fields, source, ct);
            return Microsoft.AspNetCore.Http.Results.Json(result);
        });

        // POST /v1/qsos/ingest - hot path, body is an envelope opened via LocalCrypto
        q.MapPost("/qsos/ingest", async (HttpContext http, QsoIngestService ingest, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "write");
            using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
            // The real request lives inside the envelope, so every following property is read from
            // the opened payload and not from the raw body. A missing action means upsert, and a
            // missing or null source falls back to the fixed default.
            JsonElement payload = LocalCrypto.OpenPayload(doc.RootElement);
            string action = payload.TryGetProperty("action", out var ac) ? ac.GetString() ?? "upsert" : "upsert";
            Dictionary<string, string> fields = payload.TryGetProperty("fields", out var fe) ? ReadFields(fe) : new();
            string source = payload.TryGetProperty("source", out var sc) ? sc.GetString() ?? "n1mm" : "n1mm";
            // The action is compared case-insensitively, so "DELETE" deletes. Any other string,
            // such as "update", falls through to the upsert below. A payload without "fields"
            // sends an empty dictionary to either call.
            if (string.Equals(action, "delete", StringComparison.OrdinalIgnoreCase))
            {
                int removed = await ingest.DeleteMatchAsync(p.OrganizationId, fields, ct);
                // matched is derived from the removed count, so removed = 0 gives matched = false.
                return Microsoft.AspNetCore.Http.Results.Json(new { action = "delete", matched = removed > 0, removed });
            }
            IngestResult result = await ingest.UpsertAsync(p.OrganizationId, fields, source, ct);
            return Microsoft.AspNetCore.Http.Results.Json(result);
        });

        // POST /v1/qsos/adif - ADIF import.
        // Accepts a raw ADIF body (text/plain) or JSON {"adif":"..."}.
        q.MapPost("/qsos/adif", async (HttpContext http, QsoIngestService ingest, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "write");
            using var reader = new StreamReader(http.Request.Body);
            string body = await reader.ReadToEndAsync(ct);
            // The body is treated as JSON when its first non-whitespace character is '{'. Then
            // "adif" is taken from it, a null "adif" becomes "", and a JSON object without "adif"
            // leaves the raw JSON text as the body. Text that starts with '{' but is not valid
            // JSON makes JsonDocument.Parse throw.
            if (body.TrimStart().StartsWith('{'))
            {
                using var jd = JsonDocument.Parse(body);
                body = jd.RootElement.TryGetProperty("adif", out var a) ? a.GetString() ?? "" : body;
            }
            // The import and the analysis run separately over the same text, so the analysis
            // reflects the submitted ADIF and not what the import accepted. LastBackground is read
            // from the service after the import completes.
            int imported = await ingest.ImportAdifAsync(p.OrganizationId, body, "adif", ct);
            AdifAnalysis analysis = AdifLedger.Analyze(body, "");
            return Microsoft.AspNetCore.Http.Results.Json(new
            {
                imported,
                analysis,
                background = ingest.LastBackground
            });
        });

        // POST /v1/qsos/adif/analyze - headers/counts only (no write)
        q.MapPost("/qsos/adif/analyze", async (HttpContext http, CancellationToken ct) =>
        {
            // Only read scope is needed, because this route parses the text through
            // AdifLedger.Analyze and never calls the ingest service.
            ApiKeyAuth.Require(http, "read");
            using var reader = new StreamReader(http.Request.Body);
            string body = await reader.ReadToEndAsync(ct);
            if (body.TrimStart().StartsWith('{'))
            {
                using var jd = JsonDocument.Parse(body);
                body = jd.RootElement.TryGetProperty("adif", out var a) ? a.GetString() ?? "" : body;
            }
            return Microsoft.AspNetCore.Http.Results.Json(AdifLedger.Analyze(body, ""));
        });

        // Both paths are served by the same handler, so they accept identical parameters.
        q.MapGet("/qsos", SearchJsonAsync);
        q.MapGet("/qsos/search", SearchJsonAsync);

        q.MapGet("/qsos/query/catalog", (HttpContext http) =>
        {
            ApiKeyAuth.Require(http, "read");
            return Microsoft.AspNetCore.Http.Results.Json(QsoQueryCompiler.Catalog());
        });

        q.MapPost("/qsos/query", async (HttpContext http, QsoIngestService ingest, AwardQueryService awards, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "read");
            try
            {
                var query = await ReadQueryBodyAsync(http, ct);
                // The return value of ApplyAsync is not captured, so any effect it has on the
                // search comes through the query object it is given, before SearchPageAsync runs.
                await QsoQueryPresets.ApplyAsync(query, awards, p.OrganizationId, ct);
                var (rows, total) = await ingest.SearchPageAsync(p.OrganizationId, query, ct);
                // returned is the size of this page, and total is the full match count reported by
                // SearchPageAsync.
                return Microsoft.AspNetCore.Http.Results.Json(new { rows, returned = rows.Count, total });
            }
            catch (QsoQueryException ex)
            {
                // Only QsoQueryException becomes a 400 with its message; any other exception
                // propagates out of the handler.
                return Microsoft.AspNetCore.Http.Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        // Saved searches belong to the user, not the organization, so colleagues in one
        // organization do not see each other's entries.
        q.MapGet("/qsos/saved", async (HttpContext http, AccountDbContext accounts, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "read");
            // SQLite cannot order by a DateTimeOffset column: the rows are sorted once read.
            var rows = (await accounts.SavedSearches
                .Where(s => s.UserId == p.UserId)
                .Select(s => new { s.Id, s.Name, query = s.QueryJson, s.CreatedAt })
                .ToListAsync(ct)).OrderBy(s => s.CreatedAt);
            // QueryJson is stored as raw text and deserialized back into a JsonElement, so clients
            // get a nested JSON object instead of an escaped string. CreatedAt is used only for
            // ordering and is left out of the response.
            return Microsoft.AspNetCore.Http.Results.Json(rows.Select(r => new
            {
                r.Id,
                r.Name,
                query = JsonSerializer.Deserialize<JsonElement>(r.query)
            }));
        });

        q.MapPost("/qsos/saved", async (HttpContext http, AccountDbContext accounts, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "write");
            using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
            string name = doc.RootElement.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "";
            // Missing, empty or whitespace-only names are rejected with 400, and an accepted name
            // is stored trimmed.
            if (string.IsNullOrWhiteSpace(name))
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "name required" }, statusCode: 400);
            // Whatever JSON value "query" holds is stored verbatim as raw text, and a missing
            // query is stored as "{}".
            string queryJson = doc.RootElement.TryGetProperty("query", out var qe) ? qe.GetRawText() : "{}";
            var row = new Data.Entities.AccountSavedSearch { UserId = p.UserId, Name = name.Trim(), QueryJson = queryJson };
            accounts.SavedSearches.Add(row);
            await accounts.SaveChangesAsync(ct);
            return Microsoft.AspNetCore.Http.Results.Json(new { ok = true, id = row.Id });
        });

        q.MapDelete("/qsos/saved/{id:guid}", async (HttpContext http, Guid id, AccountDbContext accounts, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "write");
            // Filtering by both Id and UserId means another user's search id gets the same 404 as
            // an id that does not exist.
            var row = await accounts.SavedSearches.FirstOrDefaultAsync(s => s.Id == id && s.UserId == p.UserId, ct);
            if (row == null) return Microsoft.AspNetCore.Http.Results.NotFound();
            accounts.SavedSearches.Remove(row);
            await accounts.SaveChangesAsync(ct);
            return Microsoft.AspNetCore.Http.Results.Json(new { ok = true });
        });

        q.MapGet("/qsos/stats", async (HttpContext http, QsoIngestService ingest, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "read");
            return Microsoft.AspNetCore.Http.Results.Json(new { count = await ingest.CountAsync(p.OrganizationId, ct) });
        });

        // Live feed via server-sent events: pushes the row count when it changes
        q.MapGet("/qsos/live", async (HttpContext http, QsoIngestService ingest, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "read");
            http.Response.ContentType = "text/event-stream";
            http.Response.Headers.CacheControl = "no-cache";
            // last starts at -1 so that the first poll is always sent, even when the count is 0.
            int last = -1;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // The loop polls every two seconds and writes an event only when the count
                    // changes. A count of 42 produces the frame data: {"qsos":42} followed by a
                    // blank line. Invariant culture keeps the number's format independent of the
                    // server culture.
                    int n = await ingest.CountAsync(p.OrganizationId, ct);
                    if (n != last)
                    {
                        last = n;
                        await http.Response.WriteAsync(
                            $"data: {{\"qsos\":{n.ToString(System.Globalization.CultureInfo.InvariantCulture)}}}\n\n", ct);
                        // Flushing pushes each event to the client at once instead of leaving it
                        // in the response buffer.
                        await http.Response.Body.FlushAsync(ct);
                    }
                    await Task.Delay(TimeSpan.FromSeconds(2), ct);
                }
            }
            catch (OperationCanceledException) { }
        });

        // GET export supports query strings; POST export.adi accepts the same filters as a JSON body
        // so the browser can download every matching row without URL limits.
        q.MapGet("/qsos/export.adi", async (HttpContext http, QsoIngestService ingest, AwardQueryService awards, UserSendGate sends, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "read");
            var query = ReadSearch(http.Request.Query);
            AttachIds(http.Request.Query, query);
            try
            {
                await QsoQueryPresets.ApplyAsync(query, awards, p.OrganizationId, ct);
                // The stream callback runs only when ASP.NET executes the result, after this
                // handler has returned. The surrounding try therefore catches only errors from
                // building the query and applying presets, not errors raised while writing. The
                // send gate is held just for the duration of the write.
                return Microsoft.AspNetCore.Http.Results.Stream(async stream =>
                {
                    using var _ = sends.Enter();
                    await ingest.WriteAdifAsync(p.OrganizationId, query, stream, ct);
                }, "text/plain");
            }
            catch (QsoQueryException ex)
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });
        q.MapPost("/qsos/export.adi", async (HttpContext http, QsoIngestService ingest, AwardQueryService awards, UserSendGate sends, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "read");
            try
            {
                // This does the same as the GET export, but the filters come from the JSON body,
                // so large filter sets do not hit URL length limits.
                var query = await ReadQueryBodyAsync(http, ct);
                await QsoQueryPresets.ApplyAsync(query, awards, p.OrganizationId, ct);
                return Microsoft.AspNetCore.Http.Results.Stream(async stream =>
                {
                    using var _ = sends.Enter();
                    await ingest.WriteAdifAsync(p.OrganizationId, query, stream, ct);
                }, "text/plain");
            }
            catch (QsoQueryException ex)
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        // POST export.pdf — logger-style query log (up to 5000 matching QSOs).
        q.MapPost("/qsos/export.pdf", async (HttpContext http, QsoIngestService ingest, AwardQueryService awards, UserSendGate sends, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "read");
            // Unlike the ADIF exports, the gate is entered before the body is read and held until
            // the handler returns, covering the search and the PDF rendering as well.
            using var _ = sends.Enter();
            try
            {
                var query = await ReadQueryBodyAsync(http, ct);
                await QsoQueryPresets.ApplyAsync(query, awards, p.OrganizationId, ct);
                // Paging from the client is overridden: the report always starts at the first
                // match and takes at most 5000 rows. With 7200 matches, 5000 rows are rendered and
                // truncated is true.
                query.Skip = 0;
                query.Take = 5000;
                var (rows, total) = await ingest.SearchPageAsync(p.OrganizationId, query, ct);
                var pdf = QsoPdfReport.Render(
                    reporterName: p.Username,
                    querySummary: QsoQueryDescribe.Summarize(query),
                    rows, total,
                    truncated: total > rows.Count);
                return Microsoft.AspNetCore.Http.Results.File(pdf, "application/pdf", "sentinel-qsos.pdf");
            }
            catch (QsoQueryException ex)
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        q.MapGet("/qsos/{id:guid}", async (HttpContext http, Guid id, QsoIngestService ingest, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "read");
            var fields = await ingest.GetFieldsAsync(p.OrganizationId, id, ct);
            // A null field set, meaning no such row for this organization, is answered with 404.
            return fields is null ? Microsoft.AspNetCore.Http.Results.NotFound() : Microsoft.AspNetCore.Http.Results.Json(new { id, fields });
        });

        q.MapPatch("/qsos/{id:guid}", async (HttpContext http, Guid id, QsoIngestService ingest, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "write");
            using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
            // The same two body shapes as POST /qsos are accepted: a "fields" object or flat
            // fields at the root.
            Dictionary<string, string> patch = doc.RootElement.TryGetProperty("fields", out var fe) ? ReadFields(fe) : ReadFields(doc.RootElement);
            await ingest.PatchAsync(p.OrganizationId, id, patch, ct);
            return Microsoft.AspNetCore.Http.Results.Json(new { ok = true, id });
        });

        // Undo the most recent delete.
        q.MapPost("/qsos/undo", async (HttpContext http, QsoIngestService ingest, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "write");
            int n = await ingest.UndoLastDeleteAsync(p.OrganizationId, ct);
            // ok is true only when at least one row was restored.
            return Microsoft.AspNetCore.Http.Results.Json(new { restored = n, ok = n > 0 });
        });

        // Duplicate groups on the current identity key (CALL|DATE|TIME|BAND|MODE)
        q.MapGet("/qsos/duplicates", async (HttpContext http, QsoIngestService ingest, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "read");
            // At most 20,000 rows are examined, so duplicates outside that set are not reported.
            // groups is a deferred LINQ query over the in-memory list; it is evaluated once by
            // Count() and again when serialized.
            var rows = await ingest.SearchAsync(p.OrganizationId, new QsoSearchQuery { Take = 20_000 }, ct);
            var groups = rows.GroupBy(r => r.IdentityKey)
                .Where(g => g.Count() > 1)
                .Select(g => new { key = g.Key, count = g.Count(), ids = g.Select(x => x.Id) });
            return Microsoft.AspNetCore.Http.Results.Json(new { groups, count = groups.Count() });
        });

        // Prior QSOs with a callsign
        q.MapGet("/qsos/previous", async (HttpContext http, QsoIngestService ingest, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "read");
            var call = http.Request.Query["call"].FirstOrDefault();
            // A missing or blank call returns an empty result without querying the store.
            if (string.IsNullOrWhiteSpace(call)) return Microsoft.AspNetCore.Http.Results.Json(new { rows = Array.Empty<object>(), count = 0 });
            // The call is trimmed and the result is capped at 50 rows.
            var rows = await ingest.SearchAsync(p.OrganizationId, new QsoSearchQuery { Call = call.Trim(), Take = 50 }, ct);
            return Microsoft.AspNetCore.Http.Results.Json(new { rows, count = rows.Count });
        });

        // Delete by identity (CALL|DATE|TIME|BAND|MODE) without knowing the row id (desktop sync-delete path)
        q.MapDelete("/qsos/match", async (HttpContext http, QsoIngestService ingest, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "write");
            var qs = http.Request.Query;
            // Query parameters are mapped onto the ADIF identity field names. Absent parameters
            // become empty strings, so DeleteMatchAsync always receives all five keys.
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["CALL"] = qs["call"].FirstOrDefault() ?? "",
                ["QSO_DATE"] = qs["date"].FirstOrDefault() ?? "",
                ["TIME_ON"] = qs["time"].FirstOrDefault() ?? "",
                ["BAND"] = qs["band"].FirstOrDefault() ?? "",
                ["MODE"] = qs["mode"].FirstOrDefault() ?? ""
            };
            int removed = await ingest.DeleteMatchAsync(p.OrganizationId, fields, ct);
            return Microsoft.AspNetCore.Http.Results.Json(new { ok = removed > 0, removed });
        });

        // Callsign -> DXCC resolution, optionally as of a QSO date.
        q.MapGet("/resolve", (HttpContext http) =>
        {
            ApiKeyAuth.Require(http, "read");
            var qs = http.Request.Query;
            string call = qs["call"].FirstOrDefault() ?? "";
            DateTimeOffset? qsoDate = null;
            var dateRaw = qs["date"].FirstOrDefault();
            // A date that is missing or cannot be parsed leaves qsoDate null, and the call is then
            // resolved without a date.
            if (!string.IsNullOrWhiteSpace(dateRaw) && DateTimeOffset.TryParse(dateRaw, out var parsedDate)) qsoDate = parsedDate;
            DxccDecision d = DxccMapper.Decide(call, qsoDate);
            // There are three response shapes: an invalid call, a valid call with no mapping
            // (review but not invalid), and a full resolution with entity, continent and zones.
            if (d.Invalid) return Microsoft.AspNetCore.Http.Results.Json(new { invalid = true, call, review = true, source = d.Source });
            if (d.Unmapped || d.Adif is null) return Microsoft.AspNetCore.Http.Results.Json(new { invalid = false, call, review = true });
            return Microsoft.AspNetCore.Http.Results.Json(new
            {
                ok = true, call, dxcc = d.Adif, entity = d.Name, continent = d.Continent,
                cqZone = d.CqZone, ituZone = d.ItuZone, source = d.Source
            });
        });

        // Exact callbook hit only (no DXCC-only partial row). Calls that do not look complete
        // are not looked up, so a partial call does not show another station's card.
        q.MapGet("/lookup", async (HttpContext http, CallbookLookup lookup, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "read");
            // The call is trimmed and upper-cased before both the completeness check and the
            // lookup.
            string call = (http.Request.Query["call"].FirstOrDefault() ?? "").Trim().ToUpperInvariant();
            Dictionary<string, string> hit;
            if (AmateurCall.LooksComplete(call))
                hit = await lookup.LookupAsync(call, ct, false);
            else
                hit = new Dictionary<string, string>();
            // Any result that ExactHit rejects is discarded, so found reflects only exact matches.
            // The DXCC resolution runs regardless, so dxcc can be present while found is false.
            if (!CallbookLookup.ExactHit(call, hit)) hit = new Dictionary<string, string>();
            DxccSeedRow? dx = DxccResolver.Resolve(call);
            return Microsoft.AspNetCore.Http.Results.Json(new
            {
                found = hit.Count > 0,
                call,
                fields = hit,
                dxcc = dx
            });
        });

        q.MapDelete("/qsos/{id:guid}", async (HttpContext http, Guid id, QsoIngestService ingest, CancellationToken ct) =>
        {
            Principal p = ApiKeyAuth.Require(http, "write");
            // The result of DeleteAsync is not inspected, so the response is ok: true whenever the
            // call completes without throwing.
            await ingest.DeleteAsync(p.OrganizationId, id, ct);
            return Microsoft.AspNetCore.Http.Results.Json(new { ok = true });
        });
    }
}
