/*
 * Builds the host's HTTP pipeline and route table in one extension method on WebApplication. A
 * request first passes a peer check against the configured API listen scope. It then passes a
 * restore gate that lets only /health through, and forwarded-header handling trusted only from
 * loopback proxies. A later middleware rate-limits /v1 traffic and binds /v1 and /api requests to
 * the caller's logbook. Routes then run: the open health and meta routes, the /v1 group guarded by
 * AuthFilter, and the WaveLog-compatible /api routes. Middleware added with app.Use runs in the
 * order it is added, so the order of these calls sets which check rejects a request first.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Net;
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

public static partial class EndpointMapper
{
    public static void MapSentinel(this Microsoft.AspNetCore.Builder.WebApplication app)
    {
        // Listen-range gate: reject peers outside the configured API listen scope.
        app.Use(async (ctx, next) =>
        {
            var settings = ctx.RequestServices.GetRequiredService<Settings.SettingsStore>();
            // Settings are read again on every request, so a saved ApiListen change applies from
            // the next request on without a restart.
            var scope = LanAcl.ParseScope(settings.Current.ApiListen);
            var peer = ctx.Connection.RemoteIpAddress;
            // A connection with no remote address skips the check and is let through.
            if (peer is not null && !LanAcl.IsAllowedPeer(peer, scope, null))
            {
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                await ctx.Response.WriteAsJsonAsync(new { error = "peer not allowed" });
                // Returning without calling next ends the pipeline, so no later middleware or
                // endpoint runs for this request.
                return;
            }
            await next();
        });
        // While a system restore is running, all traffic except /health is rejected.
        app.Use(async (ctx, next) =>
        {
            var gate = ctx.RequestServices.GetRequiredService<SystemRestoreGate>();
            // The match is an exact, case-insensitive path compare, so "/HEALTH" passes but
            // "/health/x" is rejected. A peer outside the listen scope still gets 403 here,
            // because the peer check runs first.
            if (gate.IsSystemRestoring &&
                !ctx.Request.Path.Equals("/health", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await ctx.Response.WriteAsJsonAsync(new { error = "system restore in progress" });
                return;
            }
            await next();
        });
        // Registered after both gates, so the peer check above sees the socket address of the
        // direct connection, not an X-Forwarded-For value.
        app.UseForwardedHeaders(new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto,
            // Only trust forwarded headers from a local proxy.
            KnownProxies = { IPAddress.Loopback, IPAddress.IPv6Loopback },
        });

        MapWebFiles(app);

        app.MapGet("/health", (SettingsStore settings) =>
        {
            // Reads the key file on every health request, so the flag follows edits to that file
            // without a restart.
            var tokenConfigured = !ApiToken.IsPlaceholder(ApiToken.ReadKeyFile());
            return Results.Json(new
            {
                ok = true,
                version = "1.5.74",
                token_configured = tokenConfigured,
                public_port = true,
                bind = settings.Current.ApiListen,
                station_mode = StationMode.Enabled,
                logbook_api = StationMode.Enabled,
                identity = StationMode.Enabled ? "station" : "account",
            });
        });

        // Needs no auth; deployment reports "local" when StationMode is enabled and "web"
        // otherwise.
        app.MapGet("/v1/meta", () => Results.Json(new
        {
            public_port = true,
            product = "Sentinel LogBook",
            version = "1.5.74",
            health_path = "/health",
            deployment = StationMode.Enabled ? "local" : "web",
            station_mode = StationMode.Enabled,
            logbook_api = StationMode.Enabled,
            identity = StationMode.Enabled ? "station" : "account",
        }));

        MapWebSession(app);
        OnboardingEndpointMapper.MapOnboarding(app);

        // Rate limit /v1 traffic and bind /v1 and /api requests to the session's logbook.
        app.Use(async (ctx, next) =>
        {
            // StartsWithSegments matches "/v1" and "/v1/..." but not "/v1x", so unrelated paths
            // fall through to the final next call.
            var v1Path = ctx.Request.Path.StartsWithSegments("/v1");
            if (v1Path || ctx.Request.Path.StartsWithSegments("/api"))
            {
                // Remote UIs poll /qsos/live frequently; per-IP throttle breaks those clients.
                var live = ctx.Request.Path.StartsWithSegments("/v1/qsos/live");
                // Log downloads are on-demand and exempt from the shared budget.
                var download = IsOperatorDownload(ctx.Request.Path);
                // Only /v1 paths draw on RequestGate; /api paths are bound below but never
                // throttled here. For example /v1/status is counted, while /v1/qsos/live and
                // /api/qso are not.
                if (v1Path && !live && !download &&
                    !ctx.RequestServices.GetRequiredService<RequestGate>().Allow(ctx))
                {
                    ctx.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                    await ctx.Response.WriteAsync("rate limit");
                    return;
                }

                var accounts = ctx.RequestServices.GetRequiredService<AccountService>();
                OperatorSession? session = null;
                // An auth failure is swallowed, so the request continues with no session and the
                // endpoint's own checks decide whether to reject it.
                try
                {
                    session = await ResolveAccountAsync(ctx, accounts, ctx.RequestAborted);
                }
                catch (ApiAuthException) { }

                try
                {
                    // The == true comparison treats a null session like one without a log, so
                    // binding is skipped in both cases.
                    if (session?.HasLog == true)
                        await LogRequest.BindPathAsync(ctx, session, ctx.RequestAborted);
                }
                catch (ApiAuthException) { }
            }
            // Other paths skip both rate limiting and logbook binding entirely.
            await next(ctx);
        });

        // Logbook resource API (`/v1` + per-log bind).
        var v1 = app.MapGroup("/v1").AddEndpointFilter(AuthFilter);

        v1.MapGet("/status", async (HttpContext http, LogbookDbContext db, QsoIngestService ingest, CancellationToken ct) =>
        {
            // The returned principal's OrganizationId scopes the QSO count to the caller's
            // organization.
            var p = ApiKeyAuth.Require(http, "read");
            var count = await ingest.CountAsync(p.OrganizationId, ct);
            // DXCC entities that are not soft-deleted.
            var modesCount = await db.DxccEntities.CountAsync(e => !e.Deleted, ct);
            var st = http.RequestServices.GetRequiredService<SettingsStore>();
            return Results.Json(new
            {
                ok = true,
                version = "1.5.74",
                qso_count = count,
                dxcc_modes_count = modesCount,
                band_slots_total = 340,
                wsjtx = UdpStatus(http),
                sync_activity = SyncActivity.Snapshot(),
                hmac_secret_set = !string.IsNullOrWhiteSpace(st.Current.UdpHmacSecret),
            });
        });

        v1.MapGet("/station/udp", (HttpContext http) =>
        {
            // In station mode any key with read scope is enough; otherwise an admin key is
            // required.
            if (StationMode.Enabled) ApiKeyAuth.Require(http, "read");
            else ApiKeyAuth.RequireAdmin(http, "read");
            return Results.Json(UdpStatus(http));
        });

        v1.MapPut("/station/udp", async (HttpContext http, SettingsStore store, CancellationToken ct) =>
        {
            if (StationMode.Enabled) ApiKeyAuth.Require(http, "write");
            else ApiKeyAuth.RequireAdmin(http, "write");
            using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
            // Edits the copy that Current hands out, so a 400 below leaves the live settings as
            // they were.
            var s = store.Current;
            var root = doc.RootElement;
            // Each field accepts a snake_case or camelCase name. Invalid values are ignored rather
            // than rejected: a port of 70000 or a blank host leaves the old value in place.
            if (TryBool(root, "wsjtx_udp_enabled", "wsjtxUdpEnabled", out var wEn))
                s.WsjtxUdpEnabled = wEn;
            if (TryString(root, "wsjtx_udp_host", "wsjtxUdpHost", out var wHost)
                && !string.IsNullOrWhiteSpace(wHost))
                s.WsjtxUdpHost = wHost.Trim();
            if (TryInt(root, "wsjtx_udp_port", "wsjtxUdpPort", out var wPort) && wPort is > 0 and <= 65535)
                s.WsjtxUdpPort = wPort;
            // Unlike the host, a blank group is stored as an empty string after trimming.
            if (TryString(root, "wsjtx_multicast_group", "wsjtxMulticastGroup", out var wGrp))
                s.WsjtxMulticastGroup = wGrp.Trim();
            if (TryInt(root, "udp_listen_port", "udpListenPort", out var udpLis) && udpLis is > 0 and <= 65535)
                s.UdpListenPort = udpLis;
            // Checks the merged values, so a body that changes only udp_listen_port can still
            // collide with the stored WSJT-X port. For example, with WSJT-X enabled on 2237,
            // setting the listen port to 2237 gives a 400.
            if (s.WsjtxUdpEnabled && s.WsjtxUdpPort == s.UdpListenPort)
                return Results.Json(new { ok = false, error = "wsjtx_udp_port must differ from udp_listen_port" },
                    statusCode: 400);

            // The new settings are saved first, and then each matching gateway is asked to rebind.
            // The response reports UdpStatus after this request's changes.
            store.Save(s);
            // The gateways are found among the registered hosted services by type check rather
            // than resolved directly.
            foreach (var svc in http.RequestServices.GetServices<Microsoft.Extensions.Hosting.IHostedService>())
            {
                if (svc is UdpGatewayService udp) udp.RequestRebind();
                if (svc is WsjtxGatewayService wsjtx) wsjtx.RequestRebind();
            }
            return Results.Json(UdpStatus(http));
        });

        // These add more routes to the same group, so each one also runs behind AuthFilter.
        MapQsos(v1);
        MapAwards(v1);
        MapSettings(v1);
        MapCatalogs(v1);
        MapLogs(v1);
        MapBackups(v1);
        MapSync(v1);
        MapContests(v1);
        MapEvents(v1);
        MeEndpointMapper.MapMe(v1);
        AdminEndpointMapper.MapAdmin(v1);

        // WaveLog compatibility API. Same ingest pipeline and legacy auth.
        app.MapPost("/api/get_contacts_adif", async (
            HttpContext http,
            QsoIngestService ingest,
            LogbookDbContext db,
            UserSendGate sends,
            CancellationToken ct) =>
        {
            // The compat key or station identity is bound first, so the Require call below has a
            // principal to check.
            await BindCompatApiKeyOrStationAsync(http, db, ct);
            var p = ApiKeyAuth.Require(http, "read");
            string content;
            // The send gate is held only for the length of the export, which is capped at 100,000
            // QSOs.
            using (sends.Enter())
                content = await ingest.ExportAdifAsync(p.OrganizationId,
                    new QsoSearchQuery { Take = 100_000 }, ct);
            return Results.Json(new { content });
        }).AddEndpointFilter(AuthFilter);

        app.MapPost("/api/qso", async (
            HttpContext http,
            QsoIngestService ingest,
            LogbookDbContext db,
            CancellationToken ct) =>
        {
            await BindCompatApiKeyOrStationAsync(http, db, ct);
            var p = ApiKeyAuth.Require(http, "write");
            using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
            var fields = ReadFields(doc.RootElement);
            // Fields go through the shared ingest upsert with "wavelog" passed as the source name.
            var result = await ingest.UpsertAsync(p.OrganizationId, fields, "wavelog", ct);
            return Results.Json(new
            {
                status = "created",
                qso_id = result.QsoId,
                identity = result.IdentityKey,
            });
        }).AddEndpointFilter(AuthFilter);

        // Operator UI fallback.
        MapSpaFallback(app);
    }
}
