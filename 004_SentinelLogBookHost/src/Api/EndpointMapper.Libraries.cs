/*
 * Registers the catalog and log-management HTTP endpoints on the versioned route group. Every
 * handler first calls the API-key check with a scope ("read" or "write"; catalog uploads and
 * refreshes use the admin variant). It then hands the work to catalog, ingest, log or account
 * services and returns the outcome as JSON. Expected service failures (InvalidOperationException)
 * become ok=false bodies with a 4xx status. The refs update instead reports any exception as
 * ok=false with the default 200 status.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core.Catalog;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Catalog;
using SentinelLogBook.Host.Services;

namespace SentinelLogBook.Host.Api;

public static partial class EndpointMapper
{
    /// <summary>
    /// Catalog read routes need the read scope. Every route that loads or refreshes reference data
    /// needs admin rights with the write scope.
    /// </summary>
    private static void MapCatalogs(RouteGroupBuilder v1)
    {
        v1.MapGet("/catalogs/search", (HttpContext http) =>
        {
            Auth.ApiKeyAuth.Require(http, "read");
            var q = (string?)http.Request.Query["q"];
            // Falls back to 40 when limit is absent or not an integer, so "limit=abc" gives 40 and
            // "limit=10" gives 10. Negative numbers pass through unchanged.
            var limit = int.TryParse(http.Request.Query["limit"], out var l) ? l : 40;
            // q is null when the parameter is missing and is handed to Search as is.
            return Results.Json(AdifCatalog.Search(q, limit));
        });

        v1.MapGet("/catalogs/dxcc", async (HttpContext http, LogbookDbContext db, CancellationToken ct) =>
        {
            Auth.ApiKeyAuth.Require(http, "read");
            var rows = await db.DxccEntities.AsNoTracking()
                .OrderBy(e => e.Adif)
                .ToListAsync(ct);
            // count includes rows flagged Deleted while activeCount leaves them out.
            // staleAfterDays is the fixed value 340 sent to the client, not derived from the data.
            return Results.Json(new { count = rows.Count, activeCount = rows.Count(r => !r.Deleted), staleAfterDays = 340, rows });
        });

        v1.MapGet("/catalogs/refs", async (HttpContext http, LogbookDbContext db, CancellationToken ct) =>
        {
            Auth.ApiKeyAuth.Require(http, "read");
            var stats = await RefsIngest.StatsAsync(db, ct);
            return Results.Json(stats);
        });

        // q is a non-nullable string bound from the query, so minimal API binding rejects a
        // request without it before the handler runs. The limit defaults to 50.
        v1.MapGet("/catalogs/refs/search", async (HttpContext http, LogbookDbContext db, string q, string? program, int? limit, CancellationToken ct) =>
        {
            Auth.ApiKeyAuth.Require(http, "read");
            var results = await RefsIngest.SearchAsync(db, program, q, limit ?? 50, ct);
            return Results.Json(new { ok = true, results });
        });

        v1.MapPost("/catalogs/refs/update", async (HttpContext http, LogbookDbContext db,
            Core.Logs.LogRegistry logs, System.Net.Http.IHttpClientFactory httpFactory, CancellationToken ct) =>
        {
            Auth.ApiKeyAuth.RequireAdmin(http, "write");
            // Any exception from the refresh, not just InvalidOperationException, is returned as
            // ok=false with its message and a 200 status.
            try
            {
                var summary = await Services.RefsUpdate.RunAsync(httpFactory, logs, db, ct);
                return Results.Json(summary);
            }
            catch (Exception ex) { return Results.Json(new { ok = false, error = ex.Message }); }
        });

        v1.MapGet("/catalogs/cty/stats", async (HttpContext http, LogbookDbContext db, CancellationToken ct) =>
        {
            Auth.ApiKeyAuth.Require(http, "read");
            var prefixes = await db.CtyPrefixes.CountAsync(ct);
            var exceptions = await db.CtyExceptions.CountAsync(ct);
            // loaded is a threshold check: 1000 or more prefix rows counts as loaded, so 999 rows
            // reports false.
            return Results.Json(new { prefixes, exceptions, loaded = prefixes >= 1000 });
        });

        v1.MapPost("/catalogs/cty/update", async (HttpContext http, LogbookDbContext db,
            System.Net.Http.IHttpClientFactory httpFactory, CancellationToken ct) =>
        {
            Auth.ApiKeyAuth.RequireAdmin(http, "write");
            // Both counts in the response are queried after RefreshAsync completes, so they show
            // the tables as the refresh left them.
            var (inserted, used) = await Services.ClubLogCtyRefresh.RefreshAsync(httpFactory, db, ct);
            return Results.Json(new
            {
                ok = true,
                inserted,
                url = used,
                prefixCount = await db.CtyPrefixes.CountAsync(ct),
                exceptionCount = await db.CtyExceptions.CountAsync(ct),
            });
        });

        // The three CTY upload routes share one shape. The raw body is read into a single string
        // and only the ingest parser called differs: CSV here, DAT and XML below.
        v1.MapPost("/catalogs/cty.csv", async (HttpContext http, LogbookDbContext db, CancellationToken ct) =>
        {
            Auth.ApiKeyAuth.RequireAdmin(http, "write");
            // StreamReader decodes with its default UTF-8 handling, and the whole body is held in
            // memory before parsing.
            var reader = new StreamReader(http.Request.Body);
            var body = await reader.ReadToEndAsync(ct);
            var inserted = await CtyIngest.IngestCsvAsync(db, body, ct);
            return Results.Json(new { ok = true, inserted });
        });

        v1.MapPost("/catalogs/cty.dat", async (HttpContext http, LogbookDbContext db, CancellationToken ct) =>
        {
            Auth.ApiKeyAuth.RequireAdmin(http, "write");
            var reader = new StreamReader(http.Request.Body);
            var body = await reader.ReadToEndAsync(ct);
            var inserted = await CtyIngest.IngestDatAsync(db, body, ct);
            return Results.Json(new { ok = true, inserted });
        });

        v1.MapPost("/catalogs/cty.xml", async (HttpContext http, LogbookDbContext db, CancellationToken ct) =>
        {
            Auth.ApiKeyAuth.RequireAdmin(http, "write");
            var reader = new StreamReader(http.Request.Body);
            var body = await reader.ReadToEndAsync(ct);
            var inserted = await CtyIngest.IngestXmlAsync(db, body, ct);
            return Results.Json(new { ok = true, inserted });
        });
    }

    /// <summary>
    /// Log routes: catalog-level actions go through LogCatalogService, while sharing a log goes
    /// through AccountService using the caller's principal.
    /// </summary>
    private static void MapLogs(RouteGroupBuilder v1)
    {
        v1.MapGet("/logs", async (HttpContext http, LogCatalogService logs, CancellationToken ct) =>
        {
            Auth.ApiKeyAuth.Require(http, "read");
            return Results.Json(await logs.ListAsync(ct));
        });

        v1.MapPost("/logs", async (HttpContext http, LogCatalogService logs, CancellationToken ct) =>
        {
            Auth.ApiKeyAuth.Require(http, "write");
            using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
            // A missing or JSON-null name becomes an empty string, which is passed on to
            // CreateAsync.
            var name = doc.RootElement.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            // kind defaults to "general" when absent or null.
            var kind = doc.RootElement.TryGetProperty("kind", out var k) ? k.GetString() ?? "general" : "general";
            try
            {
                var created = await logs.CreateAsync(name, kind, ct);
                return Results.Json(new { ok = true, log = created });
            }
            catch (InvalidOperationException ex) { return Results.Json(new { ok = false, error = ex.Message }, statusCode: 400); }
        });

        v1.MapPost("/logs/{slug}/select", async (HttpContext http, string slug, LogCatalogService logs, CancellationToken ct) =>
        {
            Auth.ApiKeyAuth.Require(http, "write");
            // A failed select maps to 404, unlike the other log routes, which use 400.
            try { return Results.Json(await logs.SelectAsync(slug, ct)); }
            catch (InvalidOperationException ex) { return Results.Json(new { ok = false, error = ex.Message }, statusCode: 404); }
        });

        v1.MapDelete("/logs/{slug}", async (HttpContext http, string slug, LogCatalogService logs, CancellationToken ct) =>
        {
            Auth.ApiKeyAuth.Require(http, "write");
            // confirm is forwarded raw. It is an empty string when the parameter is missing.
            var confirm = http.Request.Query["confirm"].ToString();
            var sentinel = http.Request.Query["exported_slb"].ToString();
            // Only the exact lowercase strings "1", "true" or "yes" count as exported; for example
            // "True" or "on" give false.
            var exported = sentinel == "1" || sentinel == "true" || sentinel == "yes";
            try
            {
                var result = await logs.DeleteAsync(slug, confirm, exported, ct);
                return Results.Json(result);
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException must stay caught before the general handler so that
                // expected refusals return 400 instead of 500.
                return Results.Json(new { ok = false, error = ex.Message }, statusCode: 400);
            }
            catch (Exception ex)
            {
                // Unexpected failures write the full exception text to the "account" activity log,
                // then return its message with status 500.
                SentinelLogBook.Core.Sync.ActivityLog.Write("account", $"log delete failed · {ex}");
                return Results.Json(new { ok = false, error = ex.Message }, statusCode: 500);
            }
        });

        v1.MapPost("/logs/{slug}/optimize", async (HttpContext http, string slug, LogCatalogService logs, CancellationToken ct) =>
        {
            Auth.ApiKeyAuth.Require(http, "write");
            try { return Results.Json(await logs.OptimizeAsync(slug, ct)); }
            catch (InvalidOperationException ex) { return Results.Json(new { ok = false, error = ex.Message }, statusCode: 400); }
        });

        // Share a log with another user. Body: { grantee, can_write }.
        v1.MapPost("/logs/{slug}/grants", async (HttpContext http, string slug, AccountService accounts, CancellationToken ct) =>
        {
            // The principal returned by the check supplies the acting user id for the grant.
            var principal = Auth.ApiKeyAuth.Require(http, "write");
            using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
            var grantee = ReadStr(doc.RootElement, "grantee");
            // can_write is false when the property is absent.
            var canWrite = doc.RootElement.TryGetProperty("can_write", out var cw) && cw.GetBoolean();
            try
            {
                // The caller's UserId, the slug and the grantee go to the service. Any
                // InvalidOperationException it raises becomes a 400.
                var grant = await accounts.GrantLogAccessAsync(principal.UserId, slug, grantee, canWrite, ct);
                return Results.Json(new { ok = true, grantee = grant.Grantee, can_write = grant.CanWrite, created_at = grant.CreatedAt });
            }
            catch (InvalidOperationException ex) { return Results.Json(new { ok = false, error = ex.Message }, statusCode: 400); }
        });

        // List who else has access to a log.
        v1.MapGet("/logs/{slug}/grants", async (HttpContext http, string slug, AccountService accounts, CancellationToken ct) =>
        {
            var principal = Auth.ApiKeyAuth.Require(http, "read");
            try
            {
                var grants = await accounts.ListLogGrantsAsync(principal.UserId, slug, ct);
                // Grants are projected to the same snake_case field names the POST route returns.
                return Results.Json(new { ok = true, grants = grants.Select(g => new { grantee = g.Grantee, can_write = g.CanWrite, created_at = g.CreatedAt }) });
            }
            catch (InvalidOperationException ex) { return Results.Json(new { ok = false, error = ex.Message }, statusCode: 400); }
        });

        v1.MapDelete("/logs/{slug}/grants/{granteeUsername}", async (HttpContext http, string slug, string granteeUsername, AccountService accounts, CancellationToken ct) =>
        {
            var principal = Auth.ApiKeyAuth.Require(http, "write");
            // Revocation returns only ok=true on success. Service refusals map to 400 like the
            // other grant routes.
            try { await accounts.RevokeLogGrantAsync(principal.UserId, slug, granteeUsername, ct); return Results.Json(new { ok = true }); }
            catch (InvalidOperationException ex) { return Results.Json(new { ok = false, error = ex.Message }, statusCode: 400); }
        });
    }
}
