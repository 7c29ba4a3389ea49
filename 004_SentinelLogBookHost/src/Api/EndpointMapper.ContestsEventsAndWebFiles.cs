/*
 * Registers the contest, special-event and static web file routes of the /api/v1 table. Each
 * contest and event handler first calls ApiKeyAuth.Require with "read" or "write". Most of them
 * then pass the returned principal's OrganizationId to ContestQueryService, QsoIngestService or
 * LogbookDbContext, so results come from that organization's data. Cabrillo export gathers
 * operator details from the user's saved settings, the key's username and the shared
 * SettingsStore. Static files are served only when a wwwroot folder sits beside the app binaries.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core.Contest;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Core.Settings;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Data.HotPath;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Services;
using SentinelLogBook.Host.Settings;
using SentinelLogBook.Host.Workers;

namespace SentinelLogBook.Host.Api;

/// <summary>
/// Central route table for /api/v1/*.
/// </summary>
public static partial class EndpointMapper
{
    // /api/v1/contests/* endpoints.
    private static void MapContests(RouteGroupBuilder v1)
    {
        v1.MapGet("/contests", async (HttpContext http, LogbookDbContext db, CancellationToken ct) =>
        {
            // The principal is not kept here, because the query below reads every Contests row;
            // the call only enforces the read scope.
            ApiKeyAuth.Require(http, "read");
            // AsNoTracking suits this read-only list; total is simply the number of rows returned.
            var rows = await db.Contests.AsNoTracking().OrderBy(c => c.AdifId).ToListAsync(ct);
            return Results.Json(new { contests = rows, total = rows.Count });
        });

        v1.MapGet("/contests/catalog", async (HttpContext http, ContestQueryService contests, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, "read");
            return Results.Json(await contests.CatalogAsync(p.OrganizationId, ct));
        });

        v1.MapGet("/contests/status", async (HttpContext http, ContestQueryService contests, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, "read");
            // "ALL" in place of an ADIF id and a null callsign ask the service for the status of
            // every contest, with no callsign given.
            return Results.Json(await contests.StatusAsync(p.OrganizationId, "ALL", ct, null));
        });

        v1.MapGet("/contests/status/{adifId}", async (HttpContext http, string adifId, ContestQueryService contests, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, "read");
            // A user with no saved settings gets a default settings object, so the property reads
            // below never see null.
            var settings = await http.RequestServices.GetRequiredService<UserSecretsService>().GetSettingsAsync(p.UserId, ct)
                ?? new UserPlatformSettings("auto");
            // The status lookup uses the saved operator callsign, or the key's username when that
            // is blank, upper-cased. Station mode's user ("local") is no callsign: blank, the log's
            // STATION_CALLSIGN is used.
            var callsign = FirstNonBlank(settings.OperatorCallsign, Core.StationMode.Enabled ? "" : p.Username).ToUpperInvariant();
            return Results.Json(await contests.StatusAsync(p.OrganizationId, adifId, ct, callsign));
        });

        v1.MapGet("/contests/{adifId}/dupes", async (HttpContext http, string adifId, ContestQueryService contests, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, "read");
            return Results.Json(await contests.DupesAsync(p.OrganizationId, adifId, ct));
        });

        v1.MapGet("/contests/{adifId}/entry", async (HttpContext http, string adifId, ContestQueryService contests, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, "read");
            return Results.Json(await contests.GetEntryAsync(p.OrganizationId, adifId, ct));
        });

        v1.MapPut("/contests/{adifId}/entry", async (HttpContext http, string adifId, ContestQueryService contests, ContestEntryRequest body, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, "write");
            return Results.Json(await contests.SaveEntryAsync(p.OrganizationId, adifId, body, ct));
        });

        v1.MapPost("/contests/{adifId}/entries", async (HttpContext http, string adifId, ContestQueryService contests, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, "write");
            return Results.Json(await contests.CreateEntryAsync(p.OrganizationId, adifId, ct));
        });

        v1.MapGet("/contests/{id}/cabrillo", async (HttpContext http, string id, ContestQueryService contests, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, "read");
            var settings = http.RequestServices.GetRequiredService<SettingsStore>().Current;
            var secrets = http.RequestServices.GetRequiredService<UserSecretsService>();
            var q = http.Request.Query;
            // claimed_score becomes a number only when it parses as an integer: "1234" gives 1234,
            // while a missing value, "12.5" or "abc" gives null.
            int? claimedScore = int.TryParse(q["claimed_score"], out var parsedScore) ? parsedScore : null;
            var userSettings = await secrets.GetSettingsAsync(p.UserId, ct) ?? new UserPlatformSettings("auto");
            // The callsign falls back from the saved operator callsign to the key's username, then
            // to the bootstrap callsign. For example, a blank saved callsign and username "k1abc"
            // give "K1ABC". Unlike the status route, station mode is not checked here.
            var operatorCallsign = FirstNonBlank(userSettings.OperatorCallsign, p.Username, settings.BootstrapCallsign).ToUpperInvariant();
            // ContestOperatorName is used only when OperatorName is blank.
            var operatorName = FirstNonBlank(userSettings.OperatorName, userSettings.ContestOperatorName);
            // A blank location is turned into null in the call below.
            var location = (q["location"].ToString() ?? "");
            // The CQ zone is padded to two digits, so 5 becomes "05"; a missing zone stays null.
            var stateCqz = userSettings.StationCqz?.ToString("00");
            // A non-empty sent_qth query value takes priority over the saved US state.
            var sentQth = FirstNonBlank(q["sent_qth"].ToString(), userSettings.StationUsState);
            // Each optional query parameter is passed only when it is non-empty; a missing or
            // empty value becomes null.
            var text = await contests.ExportCabrilloAsync(p.OrganizationId, id, operatorCallsign, ct,
                categoryOperator: q["category_operator"].ToString() is { Length: > 0 } o ? o : null,
                categoryBand: q["category_band"].ToString() is { Length: > 0 } b ? b : null,
                categoryPower: q["category_power"].ToString() is { Length: > 0 } p2 ? p2 : null,
                categoryMode: q["category_mode"].ToString() is { Length: > 0 } m ? m : null,
                claimedScore: claimedScore,
                club: userSettings.ContestClub,
                operatorName: operatorName,
                address: userSettings.ContestAddress,
                operators: q["operators"].ToString() is { Length: > 0 } ops ? ops : null,
                location: location.Length > 0 ? location : null,
                categoryAssisted: q["category_assisted"].ToString() is { Length: > 0 } asst ? asst : null,
                categoryStation: q["category_station"].ToString() is { Length: > 0 } stn ? stn : null,
                categoryTransmitter: q["category_transmitter"].ToString() is { Length: > 0 } txr ? txr : null,
                categoryOverlay: q["category_overlay"].ToString() is { Length: > 0 } ovl ? ovl : null,
                email: q["email"].ToString() is { Length: > 0 } em ? em : null,
                gridLocator: q["grid_locator"].ToString() is { Length: > 0 } gl ? gl : null,
                sentZone: stateCqz,
                sentQth: sentQth.Length > 0 ? sentQth : null);
            // The Cabrillo log is returned as raw text/plain, not wrapped in JSON.
            return Results.Text(text, "text/plain");
        });

        // This route imports an uploaded Cabrillo log. The route id is only echoed back in the
        // response and plays no part in the conversion.
        v1.MapPost("/contests/{id}/cabrillo", async (HttpContext http, string id, QsoIngestService ingest, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, "write");
            using var reader = new StreamReader(http.Request.Body);
            // The whole body is read as Cabrillo text before it is converted. The import then
            // receives "cabrillo" as its source.
            var text = await reader.ReadToEndAsync(ct);
            var adif = CabrilloCodec.ToAdif(text, null);
            // The anonymous object evaluates its members in order, so LastBackground is read only
            // after the awaited import has finished.
            return Results.Json(new { imported = await ingest.ImportAdifAsync(p.OrganizationId, adif, "cabrillo", ct), contestId = id, background = ingest.LastBackground });
        });
    }

    // /api/v1/events/* endpoints.
    private static void MapEvents(RouteGroupBuilder v1)
    {
        v1.MapGet("/events/{callsign}", async (HttpContext http, string callsign, LogbookDbContext db, QsoIngestService ingest, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, "read");
            // The event lookup matches an upper-cased callsign, while the QSO search below
            // receives the callsign as given.
            var ev = await db.SpecialEvents.AsNoTracking().FirstOrDefaultAsync(e => e.OrganizationId == p.OrganizationId && e.Callsign == callsign.ToUpperInvariant(), ct);
            // Take caps the search at 500 QSOs, so total reports at most 500.
            var qsos = await ingest.SearchAsync(p.OrganizationId, new QsoSearchQuery { Call = callsign, Take = 500 }, ct);
            // The name is prefixed with @ because event is a C# keyword; it serializes as "event".
            return Results.Json(new { @event = ev, qsos, total = qsos.Count });
        });

        v1.MapPost("/events", async (HttpContext http, LogbookDbContext db, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, "write");
            // The body must be a JSON object: TryGetProperty throws InvalidOperationException on
            // any other root kind, and GetString throws on a non-string value.
            using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
            var b = doc.RootElement;
            // Missing fields or JSON null become empty strings, and the callsign is upper-cased.
            var row = new SpecialEvent
            {
                OrganizationId = p.OrganizationId,
                Callsign = (b.TryGetProperty("callsign", out var cs) ? cs.GetString() ?? "" : "").ToUpperInvariant(),
                Name = b.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "",
                Sponsor = b.TryGetProperty("sponsor", out var sp) ? sp.GetString() ?? "" : "",
                QslManager = b.TryGetProperty("qsl_manager", out var qm) ? qm.GetString() ?? "" : ""
            };
            db.SpecialEvents.Add(row);
            await db.SaveChangesAsync(ct);
            // row.Id is read only after SaveChangesAsync, so a key the database generates on
            // insert is included in the response.
            return Results.Json(new { ok = true, id = row.Id, callsign = row.Callsign });
        });
    }

    // ---------------------------------------------------------------------
    // Static file serving from the wwwroot/ sub-directory
    // ---------------------------------------------------------------------
    private static void MapWebFiles(WebApplication app)
    {
        // Without a wwwroot folder under AppContext.BaseDirectory, no static-file middleware is
        // added at all.
        if (!Directory.Exists(Path.Combine(AppContext.BaseDirectory, "wwwroot")))
        {
            return;
        }

        // UseDefaultFiles has to run before UseStaticFiles. It rewrites a directory request to a
        // default file such as index.html, which UseStaticFiles then serves.
        app.UseDefaultFiles();
        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = ctx =>
            {
                var ext = Path.GetExtension(ctx.File.Name);
                // The extension match is case-sensitive, so ".HTML" keeps the default caching.
                // Other types, such as images, are left alone.
                if (ext is ".html" or ".js" or ".css" or ".json")
                {
                    // These files may still be cached, but clients must revalidate them before
                    // each use, so a new build is picked up.
                    ctx.Context.Response.Headers.CacheControl = "no-cache, must-revalidate";
                }
            }
        });
    }
}
