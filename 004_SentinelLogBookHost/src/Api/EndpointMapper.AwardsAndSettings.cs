/*
 * Registers the award, activator-program and settings HTTP routes on the versioned route group.
 * Every handler first checks the caller's API key scope through ApiKeyAuth before doing any work.
 * Handlers that touch logbook data pass the principal's OrganizationId to AwardQueryService or
 * QsoIngestService, so results never cross organizations. Programs that depend on the operator's
 * home entity get it from OperatorHomeDxcc, which is derived from the principal's username.
 * Exports hold a UserSendGate admission token until the export text is built. Settings reads and
 * writes go through SettingsStore and return its masked view.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using SentinelLogBook.Core.Adif;
using SentinelLogBook.Core.Settings;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Data.HotPath;
using SentinelLogBook.Host.Settings;

using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Services;

namespace SentinelLogBook.Host.Api;

public static partial class EndpointMapper
{
    // The operator's home DXCC entity, resolved from their callsign. Null when the callsign has no
    // mapped entity — callers then run without it.
    private static int? OperatorHomeDxcc(SentinelLogBook.Core.Security.Principal principal)
    {
        var d = SentinelLogBook.Core.Catalog.DxccMapper.Decide(principal.Username);
        // Invalid and Unmapped both collapse to null, so a malformed username behaves the same as
        // a callsign with no entity.
        return !d.Invalid && !d.Unmapped ? d.Adif : null;
    }

    private static void MapAwards(RouteGroupBuilder v1)
    {
        v1.MapGet("/awards/catalog", (HttpContext http) =>
        {
            // The returned principal is discarded here because the catalog is static and identical
            // for every organization, but read scope is still enforced.
            ApiKeyAuth.Require(http, "read");
            return Results.Json(SentinelLogBook.Core.Awards.AwardCatalog.Programs
                // RAC is left out of the award roster.
                .Where(p => !p.Code.Equals("RAC", System.StringComparison.OrdinalIgnoreCase))
                .Select(p => new { code = p.Code, name = p.Name, sponsor = p.Sponsor, kind = p.Kind, target = p.Rules.Target }));
        });
        v1.MapGet("/awards/dxcc", async (HttpContext http, AwardQueryService awards, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.Require(http, "read");
            var q = http.Request.Query;
            // Missing parameters fall back to defaults: scope becomes "lifetime" and mode becomes
            // "mixed". A year that does not parse, such as "year=abc", becomes null instead of an
            // error. Band is passed through as given and is null when absent.
            return Results.Json(await awards.DxccAsync(principal.OrganizationId,
                q["scope"].FirstOrDefault() ?? "lifetime",
                int.TryParse((string?)q["year"], out var y) ? y : null, q["mode"].FirstOrDefault() ?? "mixed",
                (string?)q["band"], ct));
        });
        v1.MapGet("/awards/was", async (HttpContext http, AwardQueryService awards, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.Require(http, "read");
            return Results.Json(await awards.WasAsync(principal.OrganizationId,
                http.Request.Query["mode"].FirstOrDefault() ?? "mixed", ct));
        });
        v1.MapGet("/awards/programs", async (HttpContext http, AwardQueryService awards, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.Require(http, "read");
            // The home entity is passed as the last argument and may be null, in which case
            // AllAsync runs without it.
            return Results.Json(await awards.AllAsync(principal.OrganizationId, ct,
                OperatorHomeDxcc(principal)));
        });
        // Generic per-program progress for any AwardCatalog program.
        v1.MapGet("/awards/programs/{code}", async (HttpContext http, string code, AwardQueryService awards, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.Require(http, "read");
            // Any InvalidOperationException raised by ProgramAsync becomes a 404 that echoes the
            // requested code. Other exceptions propagate unchanged.
            try { return Results.Json(await awards.ProgramAsync(principal.OrganizationId, code, ct,
                OperatorHomeDxcc(principal))); }
            catch (InvalidOperationException) { return Results.Json(new { error = $"unknown award program '{code}'" }, statusCode: 404); }
        });
        // Per-activator programs (POTA/SOTA/IOTA/WWFF). POTA has a status view; the rest are exports.
        v1.MapGet("/programs/pota", async (HttpContext http, AwardQueryService awards, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.Require(http, "read");
            return Results.Json(await awards.PotaAsync(principal.OrganizationId, ct));
        });
        v1.MapGet("/programs/pota/export.adi", async (HttpContext http, QsoIngestService ingest, UserSendGate sends, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.Require(http, "read");
            using var quiet = sends.Enter(); // bound admission while the export is in flight
            // Only the Pota field of the query is set, and every other filter keeps its default.
            return Results.Text(await ingest.ExportAdifAsync(principal.OrganizationId,
                new QsoSearchQuery { Pota = "Y" }, ct));
        });
        // Award composites + the remaining emblems (VUCC/WAZ/WPX/WAC/Marathon), plus the LoTW
        // DXCC account and the DXCC challenge check.
        v1.MapGet("/awards/composites", async (HttpContext http, AwardQueryService awards, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.Require(http, "read");
            var c = await awards.CompositesAsync(principal.OrganizationId, ct);
            // The composite result is reshaped into three camel-cased fields, and nothing else
            // from it is returned.
            return Results.Json(new { fiveBand = c.FiveBand, trident = c.Trident, triplePlay = c.TriplePlay });
        });
        // Each iteration registers a fixed route, so for example /awards/waz calls ProgramAsync
        // with "waz". Unlike /awards/programs/{code}, these routes have no 404 mapping for
        // InvalidOperationException.
        foreach (var program in new[] { "vucc", "waz", "wpx", "wac", "marathon" })
        {
            var captured = program;
            // The route path and the program code passed to ProgramAsync come from the same
            // captured string, so they cannot drift apart.
            v1.MapGet("/awards/" + captured, async (HttpContext http, AwardQueryService awards, CancellationToken ct) =>
            {
                var principal = ApiKeyAuth.Require(http, "read");
                return Results.Json(await awards.ProgramAsync(principal.OrganizationId, captured, ct,
                    OperatorHomeDxcc(principal)));
            });
        }
        v1.MapGet("/awards/dxcc/lotw", async (HttpContext http, AwardQueryService awards, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.Require(http, "read");
            return Results.Json(await awards.LotwAccountAsync(principal.OrganizationId, ct));
        });
        v1.MapGet("/awards/dxcc/challenge", async (HttpContext http, AwardQueryService awards, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.Require(http, "read");
            // The challenge is computed in-process by AwardEngine from the organization's loaded
            // QSOs and the entity lookup, rather than by a single service call.
            var qs = await awards.LoadAsync(principal.OrganizationId, ct);
            var lookup = await awards.EntitiesAsync(ct);
            return Results.Json(SentinelLogBook.Core.Awards.AwardEngine.DxccChallenge(qs, lookup));
        });
        v1.MapGet("/programs/sota/export.csv", async (HttpContext http, QsoIngestService ingest, UserSendGate sends, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.Require(http, "read");
            // The gate token is disposed when the handler returns, which happens only after the
            // export text is fully built.
            using var quiet = sends.Enter();
            return Results.Text(await ingest.ExportAdifAsync(principal.OrganizationId,
                new QsoSearchQuery { Sota = "Y" }, ct));
        });
        v1.MapGet("/programs/iota/export.adi", async (HttpContext http, QsoIngestService ingest, UserSendGate sends, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.Require(http, "read");
            using var quiet = sends.Enter();
            return Results.Text(await ingest.ExportAdifAsync(principal.OrganizationId,
                new QsoSearchQuery { Iota = "Y" }, ct));
        });
        v1.MapGet("/programs/wwff/export.adi", async (HttpContext http, QsoIngestService ingest, UserSendGate sends, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.Require(http, "read");
            using var quiet = sends.Enter();
            return Results.Text(await ingest.ExportAdifAsync(principal.OrganizationId,
                new QsoSearchQuery { Wwff = "Y" }, ct));
        });
        // ASP.NET Core routing ranks literal segments above parameters, so /programs/pota still
        // reaches its own handler whatever the registration order. Any other single-segment name
        // lands here and is resolved by ProgramAsync, with the same 404 handling.
        v1.MapGet("/programs/{program}", async (HttpContext http, string program, AwardQueryService awards, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.Require(http, "read");
            try { return Results.Json(await awards.ProgramAsync(principal.OrganizationId, program, ct,
                OperatorHomeDxcc(principal))); }
            catch (InvalidOperationException) { return Results.Json(new { error = $"unknown award program '{program}'" }, statusCode: 404); }
        });
        v1.MapPost("/awards/rebuild", async (HttpContext http, AwardQueryService awards, CancellationToken ct) =>
        {
            // Rebuild requires write scope rather than read, because it is the only mutating award
            // route.
            var principal = ApiKeyAuth.Require(http, "write");
            return Results.Json(await awards.RebuildAsync(principal.OrganizationId, ct));
        });
    }

    private static void MapSettings(RouteGroupBuilder v1)
    {
        v1.MapGet("/settings", (HttpContext http, SettingsStore store) =>
        {
            ApiKeyAuth.RequireAdmin(http, "read");     // admin:read, masked secrets
            return Results.Json(store.Masked());        // secrets never leave in the clear
        });
        v1.MapPut("/settings", async (HttpContext http, SettingsStore store, CancellationToken ct) =>
        {
            ApiKeyAuth.RequireAdmin(http, "write");    // admin:write
            // A body that ReadBodyAsync cannot turn into settings yields null and gets a 400
            // before SaveAsync is called, so stored settings stay untouched.
            var updated = await SettingsStore.ReadBodyAsync(http.Request, ct);
            if (updated is null) return Results.Json(new { error = "invalid body" }, statusCode: 400);
            await store.SaveAsync(updated, ct);
            // The response after saving is the same masked view that GET returns, so clients see
            // the stored result without secrets.
            return Results.Json(store.Masked());
        });
        // Local TQSL install info for the upload profiles: the resolved executable plus the
        // station-location profile names found in the TQSL config.
        v1.MapGet("/tqsl/locations", (HttpContext http) =>
        {
            // Plain read scope is enough here, unlike the settings routes. The executable path and
            // location names are resolved fresh on each request, and nothing is cached.
            ApiKeyAuth.Require(http, "read");
            return Results.Json(new
            {
                tqslExecutable = SentinelLogBook.Core.Tqsl.TqslStationData.ResolveExecutable(),
                locations = SentinelLogBook.Core.Tqsl.TqslStationData.ReadLocations(),
            });
        });
    }
}
