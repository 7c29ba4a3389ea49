/*
 * Serves the web login and session endpoints and the shared helpers that turn a login, a station
 * claim or a cookie token into an operator session. Register, station-callsign and login all end
 * in FinishLoginAsync, which issues the cookie and stores the account in HttpContext.Items.
 * AuthFilter guards other endpoints in a fixed order: restore gate, then existing users, then
 * session, then API key. Before calling the endpoint, it binds the caller's log path and stores a
 * principal under the "sentinel.principal" key. The rest are small readers for JSON bodies and
 * query strings, plus the SPA fallback that serves index.html for non-API GETs.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Core.Settings;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Data.HotPath;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Services;
using SentinelLogBook.Host.Workers;
using SentinelLogBook.Host.Settings;

namespace SentinelLogBook.Host.Api;

public static partial class EndpointMapper
{
    private static void MapWebSession(WebApplication app)
    {
        // 1.5 — public bootstrap for the web login page. Tells the SPA whether
        // initial installation is done and whether to show the create-first-user
        // form. Unauthenticated; reveals only "one user exists" + the version.
        app.MapGet("/v1/auth/status", async (AccountService accounts, CancellationToken ct) =>
        {
            // Read once and used twice: registrationAllowed is true only on a non-station install
            // with no users, so a fresh server answers installed=false, registrationAllowed=true.
            var hasUsers = await accounts.HasUsersAsync(ct);
            return Results.Json(new
            {
                ok = true,
                version = "1.5.74",
                installed = hasUsers,
                registrationAllowed = !StationMode.Enabled && !hasUsers,
                localStation = StationMode.Enabled
            });
        });

        // 1.5 — self-service registration. The login is the callsign.
        app.MapPost("/v1/auth/register", async (HttpContext http, AccountService accounts, CancellationToken ct) =>
        {
            // Registration is refused with 403 unless a RegistrationTestGate is registered in the
            // service container; the body is not read in that case.
            if (http.RequestServices.GetService<RegistrationTestGate>() is null)
                return Results.Json(new { error = "registration requires an approved access request" }, statusCode: 403);
            using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
            // Each field accepts either key, and a blank first key falls through to the second, so
            // {"callsign":" ","username":"K1ABC"} yields "K1ABC".
            var username = FirstStr(doc.RootElement, "callsign", "username");
            var password = ReadStr(doc.RootElement, "password");
            var firstLog = FirstStr(doc.RootElement, "log_name", "first_log");
            // Only InvalidOperationException from the service is turned into a 400 carrying its
            // message; other exceptions are not caught here.
            try
            {
                var session = await accounts.RegisterAsync(username, password, firstLog, ct);
                return await FinishLoginAsync(http, accounts, session, ct);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        // Account login = callsign + password. (/v1/web/login is kept as an alias.)
        app.MapPost("/v1/auth/login", LoginHandler);
        // Both routes share one handler, so the alias behaves identically.
        app.MapPost("/v1/web/login", LoginHandler);

        // Station Mode onboarding: claim the reserved "local" row with the operator's callsign.
        app.MapPost("/v1/auth/station-callsign", async (HttpContext http, AccountService accounts, CancellationToken ct) =>
        {
            // Outside Station Mode the route answers 404, as if it did not exist.
            if (!StationMode.Enabled) return Results.Json(new { error = "not a local station" }, statusCode: 404);
            using var doc2 = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
            var callsign = FirstStr(doc2.RootElement, "callsign", "username");
            // A blank callsign is rejected here, before the service is called.
            if (string.IsNullOrWhiteSpace(callsign))
                return Results.Json(new { error = "callsign required" }, statusCode: 400);
            try
            {
                var session = await accounts.ClaimLocalCallsignAsync(callsign, ct);
                return await FinishLoginAsync(http, accounts, session, ct);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        app.MapPost("/v1/auth/logout", LogoutHandler);
        // Alias route sharing the same logout handler.
        app.MapPost("/v1/web/logout", LogoutHandler);

        app.MapGet("/v1/web/session", async (HttpContext http, AccountService accounts,
            SettingsStore settings, InstallationService installation, CancellationToken ct) =>
        {
            // Returns null when neither the station session nor the token resolves, which becomes
            // the 401 below.
            var session = await ResolveAccountAsync(http, accounts, ct);
            if (session is null) return Results.Json(new { authenticated = false }, statusCode: 401);
            var profile = await installation.GetProfileAsync(ct);
            http.Items["sentinel.account"] = session;
            if (session.HasLog) http.Items["sentinel.logPath"] = session.SqlitePath;
            // serverName falls back in order: profile ServerName, then BootstrapCallsign if not
            // blank, then the session's display name; with no profile and a blank bootstrap
            // callsign it is DisplayName.
            return Results.Json(new
            {
                authenticated = true,
                version = "1.5.74",
                serverName = profile?.ServerName
                    ?? (string.IsNullOrWhiteSpace(settings.Current.BootstrapCallsign) ? session.DisplayName : settings.Current.BootstrapCallsign),
                entryCallsign = session.DisplayName,
                username = session.Username,
                displayName = session.DisplayName,
                role = session.Role,
                name = session.Name,
                canWrite = session.CanWrite,
                superAdmin = session.IsSuperAdmin,
                needsSetup = !session.HasLog,
                localStation = StationMode.Enabled,
                stationCallsignClaim = StationMode.Enabled && session.Username.Equals("local", StringComparison.OrdinalIgnoreCase)
            });
        });
    }

    private static async Task<IResult> LoginHandler(HttpContext http, AccountService accounts, CancellationToken ct)
    {
        using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
        var username = FirstStr(doc.RootElement, "callsign", "username");
        var password = ReadStr(doc.RootElement, "password");
        // Whitespace-only values count as missing and get 400 before any login attempt reaches the
        // service.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            return Results.Json(new { error = "callsign and password required" }, statusCode: 400);
        try
        {
            // Source IP is handed to AccountService with the login attempt.
            var ip = http.Connection.RemoteIpAddress?.ToString();
            // Login failures surface as InvalidOperationException and are answered with 401 and
            // the service's message.
            var session = await accounts.LoginAsync(username, password, ct, ip);
            return await FinishLoginAsync(http, accounts, session, ct);
        }
        catch (InvalidOperationException ex)
        {
            return Results.Json(new { error = ex.Message }, statusCode: 401);
        }
    }

    private static async Task<IResult> LogoutHandler(HttpContext http, AccountService accounts, CancellationToken ct)
    {
        // The token read from the request is passed to the service, and the cookie is then
        // cleared; the response is ok=true in either case.
        await accounts.LogoutAsync(AccountAuth.ReadToken(http), ct);
        AccountAuth.ClearCookie(http);
        return Results.Json(new { ok = true });
    }

    /// <summary>
    /// Final step for register, station claim and login: the service returns the token and the
    /// resolved session, and the response body is built from that resolved session rather than the
    /// one passed in.
    /// </summary>
    private static async Task<IResult> FinishLoginAsync(HttpContext http, AccountService accounts, OperatorSession? session, CancellationToken ct)
    {
        var (token, resolved) = await accounts.IssueCookieAsync(session, ct);
        AccountAuth.SetCookie(http, token);
        http.Items["sentinel.account"] = resolved;
        if (resolved.HasLog) http.Items["sentinel.logPath"] = resolved.SqlitePath;
        return Results.Json(AccountAuth.LoginBody(token, resolved));
    }

    /// <summary>
    /// Resolves the caller and, on success, records the account and, when it has a log, its SQLite
    /// path in HttpContext.Items for later steps.
    /// </summary>
    private static async Task<OperatorSession?> ResolveAccountAsync(HttpContext http, AccountService accounts, CancellationToken ct)
    {
        // In Station Mode no token is read at all; the local station session stands for every
        // request.
        if (StationMode.Enabled)
        {
            // Station Mode: no login. Every request runs as the local station; if the
            // user never claimed a callsign we return null.
            var local = await accounts.LocalStationSessionAsync(ct);
            if (local is not null)
            {
                http.Items["sentinel.account"] = local;
                if (local.HasLog) http.Items["sentinel.logPath"] = local.SqlitePath;
            }
            return local;
        }

        var token = AccountAuth.ReadToken(http);
        var session = await accounts.AuthenticateTokenAsync(token, ct);
        // An unknown or missing token leaves HttpContext.Items untouched.
        if (session is null) return null;
        http.Items["sentinel.account"] = session;
        if (session.HasLog) http.Items["sentinel.logPath"] = session.SqlitePath;
        return session;
    }

    /// <summary>
    /// Finds the running gateway instances among the hosted services; if one is not registered, its
    /// snapshot is null. The configured values are returned alongside so the client can compare
    /// what runs with what is set.
    /// </summary>
    private static object UdpStatus(HttpContext http)
    {
        UdpGatewayService? udpListener = null;
        WsjtxGatewayService? wsjtxListener = null;
        foreach (var hosted in http.RequestServices.GetServices<Microsoft.Extensions.Hosting.IHostedService>())
        {
            if (hosted is UdpGatewayService l) udpListener = l;
            if (hosted is WsjtxGatewayService w) wsjtxListener = w;
        }
        var station = http.RequestServices.GetRequiredService<SettingsStore>().Current;
        return new
        {
            udp = udpListener?.Snapshot(),
            wsjtx = wsjtxListener?.Snapshot(),
            configuredWsjtxEnabled = station.WsjtxUdpEnabled,
            configuredWsjtxHost = station.WsjtxUdpHost,
            configuredWsjtxPort = station.WsjtxUdpPort,
            // Flex SmartSDR multicast is joined when MulticastGroup is non-blank.
            configuredWsjtxMulticastGroup = station.WsjtxMulticastGroup,
            configuredUdpListenPort = station.UdpListenPort,
        };
    }

    /// <summary>
    /// Only JSON true and false count; a string "true" or a number returns false and leaves value
    /// false.
    /// </summary>
    private static bool TryBool(JsonElement root, string snake, string camel, out bool value)
    {
        value = false;
        if (!TryEl(root, snake, camel, out var el)) return false;
        if (el.ValueKind == JsonValueKind.True) { value = true; return true; }
        if (el.ValueKind == JsonValueKind.False) { value = false; return true; }
        return false;
    }

    private static bool TryInt(JsonElement root, string snake, string camel, out int value)
    {
        value = 0;
        if (!TryEl(root, snake, camel, out var el)) return false;
        // Fractional or out-of-range numbers return false.
        return el.TryGetInt32(out value);
    }

    private static bool TryString(JsonElement root, string snake, string camel, out string value)
    {
        value = "";
        if (!TryEl(root, snake, camel, out var el)) return false;
        // Non-string kinds return false; a JSON null string is coerced to "".
        if (el.ValueKind != JsonValueKind.String) return false;
        value = el.GetString() ?? "";
        return true;
    }

    /// <summary>
    /// The snake_case key wins over the camelCase one: {"udp_port":1,"udpPort":2} yields 1.
    /// </summary>
    private static bool TryEl(JsonElement root, string snake, string camel, out JsonElement el)
    {
        if (root.TryGetProperty(snake, out el)) return true;
        if (root.TryGetProperty(camel, out el)) return true;
        el = default;
        return false;
    }

    /// <summary>
    /// Returns the first value that is not blank, untrimmed, or "" when every name is missing or
    /// blank.
    /// </summary>
    private static string FirstStr(JsonElement el, params string[] names)
    {
        foreach (var n in names)
        {
            var s = ReadStr(el, n);
            if (!string.IsNullOrWhiteSpace(s)) return s;
        }
        return "";
    }

    /// <summary>
    /// Unlike FirstStr, the chosen value is trimmed: (" ", " K1ABC ") gives "K1ABC".
    /// </summary>
    private static string FirstNonBlank(params string[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

    private static string ReadStr(JsonElement el, string name)
    {
        // A missing property yields "" so callers can test with IsNullOrWhiteSpace.
        if (!el.TryGetProperty(name, out var v)) return "";
        return v.GetString() ?? "";
    }

    private static async Task BindCompatApiKeyOrStationAsync(HttpContext http, LogbookDbContext db, CancellationToken ct)
    {
        // An API key takes precedence; when it resolves, its principal replaces whatever is
        // already in Items.
        var principal = await ApiKeyAuth.AuthenticateAsync(http, db, ct);
        if (principal is not null)
        {
            http.Items["sentinel.principal"] = principal;
            return;
        }
        // In Station Mode a principal placed earlier in the request is accepted in place of a key;
        // otherwise the call fails with 401.
        if (StationMode.Enabled && http.Items["sentinel.principal"] is Principal)
            return;
        throw new ApiAuthException(401, "invalid API key");
    }

    private static async ValueTask<object?> AuthFilter(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var http = ctx.HttpContext;
        try
        {
            // Refuse endpoints with a uniform 503 while a system
            // restore is staging. The staged-in logbook file may not match the
            // SQLite views the endpoint expects; better to fail clean than 500 mid-flight.
            var gate = http.RequestServices.GetRequiredService<SystemRestoreGate>();
            // Checked first, so no account or log lookups run during a restore.
            if (gate.IsSystemRestoring)
                return Results.Json(new { error = "system restore in progress" }, statusCode: 503);
            var accounts = http.RequestServices.GetRequiredService<AccountService>();
            // No account exists yet (fresh or pre-restore state).
            if (!await accounts.HasUsersAsync(http.RequestAborted))
                return Results.Json(new { error = "initial installation required" }, statusCode: 503);

            // The login IS the principal now — session cookie first, personal API key as fallback.
            var session = await ResolveAccountAsync(http, accounts, http.RequestAborted);
            // The log-specific steps below apply only when the session owns a log file.
            if (session?.HasLog == true)
            {
                // Migration: a default-named file left by an older build is adopted into
                // the callsign-named single file, then bound (path -> data source).
                if (RuntimePaths.AdoptLegacyUserLogIfNeeded(session.SqlitePath))
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                // This happens before the organization lookup below, which queries
                // LogbookDbContext.
                await LogRequest.BindPathAsync(http, session, http.RequestAborted);
            }
            if (session is not null)
            {
                Guid orgId;
                if (session.HasLog)
                {
                    // Log files may predate the Organization seed.
                    var db = http.RequestServices.GetRequiredService<LogbookDbContext>();
                    try
                    {
                        // The organization is read from the log itself; a SqliteException here,
                        // such as a missing table, is logged and answered with 503.
                        orgId = (await OrganizationQuery.RequireAsync(db.Organizations.AsNoTracking(), http.RequestAborted)).Id;
                    }
                    catch (Microsoft.Data.Sqlite.SqliteException ex)
                    {
                        LoggerFor(http).LogError(ex, "AuthFilter: log schema missing at {LogPath} for {Method} {HttpPath}", session.SqlitePath, http.Request.Method, http.Request.Path);
                        return Results.Json(new { error = "logbook is not ready" }, statusCode: 503);
                    }
                }
                else orgId = await http.RequestServices.GetRequiredService<AccountDbContext>().Users.AsNoTracking()
                    .Where(u => u.Id == session.UserId).Select(u => u.OrgId)
                    .FirstAsync(http.RequestAborted);
                // The principal combines the session with the org id just found and is what the
                // endpoint sees.
                http.Items["sentinel.principal"] = AccountAuth.ToPrincipal(session, orgId);
                return await next(ctx);
            }

            // Reached only when no session resolved; the API key is checked against
            // LogbookDbContext without any log path bound by this filter.
            var callerDb = http.RequestServices.GetRequiredService<LogbookDbContext>();
            var principal = await ApiKeyAuth.AuthenticateAsync(http, callerDb, http.RequestAborted);
            if (principal is null)
            {
                LoggerFor(http).LogDebug("AuthFilter: no session/API-key resolved for {Method} {Path}", http.Request.Method, http.Request.Path);
                return Results.Json(new { error = "sign in required" }, statusCode: 401);
            }
            http.Items["sentinel.principal"] = principal;
            return await next(ctx);
        }
        catch (ApiAuthException ex)
        {
            // An ApiAuthException from any step above is answered with its own status and message,
            // after a warning is logged.
            LoggerFor(http).LogWarning("AuthFilter: {Status} {Detail} for {Method} {Path}", ex.Status, ex.Message, http.Request.Method, http.Request.Path);
            return Results.Json(new { error = ex.Message }, statusCode: ex.Status);
        }
    }

    /// <summary>
    /// A logger with the "AuthFilter" category is created on each call from the request's services.
    /// </summary>
    private static Microsoft.Extensions.Logging.ILogger LoggerFor(HttpContext http)
        => http.RequestServices.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>().CreateLogger("AuthFilter");

    private static void MapSpaFallback(WebApplication app)
    {
        // The web client is a React SPA built into wwwroot. Any GET that isn't an API
        // path falls back to index.html so client-side routes (e.g. /calculators/mag-loop)
        // keep working on a direct navigation or refresh. API misses return JSON 404.
        var indexFile = Path.Combine(AppContext.BaseDirectory, "wwwroot", "index.html");
        // The check runs once, when routes are mapped; without index.html no fallback is
        // registered at all.
        if (!File.Exists(indexFile)) return;
        app.MapFallback(async ctx =>
        {
            var path = ctx.Request.Path.Value ?? "";
            // API-shaped paths get a JSON 404, so /v1/unknown never returns HTML, while /logbook
            // serves index.html.
            if (path.StartsWith("/v1", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("/api", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/health", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Response.StatusCode = 404;
                await ctx.Response.WriteAsJsonAsync(new { error = "not found" });
                return;
            }
            ctx.Response.ContentType = "text/html; charset=utf-8";
            // index.html must never be cached: it references content-hashed asset names that
            // change every build, so a stale cached copy points the browser at dead JS and
            // forces a hard refresh.
            ctx.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
            // Content type and cache headers are set before the file is sent, because headers
            // cannot change once the body starts.
            await ctx.Response.SendFileAsync(indexFile);
        });
    }

    // The search/filter chrome shared by /logbook/qsos and /logbook/qsos/export.
    private static QsoSearchQuery ReadSearch(IQueryCollection q) => new()
    {
        Call = TrimOrNull(q["call"]),
        Band = TrimOrNull(q["band"]),
        Mode = TrimOrNull(q["mode"]),
        Year = int.TryParse((string?)q["year"], out var y) ? y : null,
        Text = TrimOrNull(q["q"]),
        Qsl = TrimOrNull(q["qsl"]),
        Sat = TrimOrNull(q["sat"]),
        Pota = TrimOrNull(q["pota"]),
        Sota = TrimOrNull(q["sota"]),
        Iota = TrimOrNull(q["iota"]),
        Wwff = TrimOrNull(q["wwff"]),
        Dxcc = TrimOrNull(q["dxcc"]),
        From = TrimOrNull(q["from"]),
        To = TrimOrNull(q["to"]),
        Skip = int.TryParse((string?)q["offset"], out var off) ? Math.Max(0, off) : 0,
        Take = int.TryParse((string?)q["limit"], out var lim) ? Math.Clamp(lim, 1, 500) : 200,
        CallMode = TrimOrNull(q["call_mode"]),
        Station = TrimOrNull(q["station"]),
        Operator = TrimOrNull(q["operator"]),
        Name = TrimOrNull(q["name"]),
        QthFilter = TrimOrNull(q["qth"]),
        SourceFilter = TrimOrNull(q["source"]),
        Grid = TrimOrNull(q["grid"]),
        State = TrimOrNull(q["state"]),
        Cnty = TrimOrNull(q["cnty"]),
        Cont = TrimOrNull(q["cont"]),
        Cqz = int.TryParse((string?)q["cqz"], out var cqz) ? cqz : null,
        Ituz = int.TryParse((string?)q["ituz"], out var ituz) ? ituz : null,
        Prop = TrimOrNull(q["prop"]),
        Pfx = TrimOrNull(q["pfx"]),
        EntityStatus = TrimOrNull(q["entity_status"]),
        ContestId = TrimOrNull(q["contest"]),
        FreqFrom = TrimOrNull(q["freq_from"]),
        FreqTo = TrimOrNull(q["freq_to"]),
        Bands = TrimOrNull(q["bands"]),
        ProgramRole = TrimOrNull(q["role"]),
        EmptyGrid = Truthy((string?)q["empty_grid"]),
        EmptyDxcc = Truthy((string?)q["empty_dxcc"]),
        NotSatellite = Truthy((string?)q["not_sat"]),
        Sort = TrimOrNull(q["sort"]),
        Preset = TrimOrNull(q["preset"]),
        AwardBand = TrimOrNull(q["award_band"]),
        AwardMode = TrimOrNull(q["award_mode"])
    };

    /// <summary>
    /// Trimmed and case-insensitive: " YES " is true, while null, "" or "on" are false.
    /// </summary>
    private static bool Truthy(string? raw)
    {
        var v = (raw ?? "").Trim().ToLowerInvariant();
        return v is "1" or "true" or "y" or "yes";
    }

    // Optional explicit "checked" set — comma-separated GUIDs; unparsable entries are dropped.
    private static void AttachIds(IQueryCollection q, QsoSearchQuery query)
    {
        // A missing or blank ids parameter leaves query.Ids as it was.
        if (!q.TryGetValue("ids", out var raw) || string.IsNullOrWhiteSpace(raw)) return;
        // Unparsable entries map to Guid.Empty and are filtered out, so "x,,<guid>" yields a list
        // holding just the one parsed GUID.
        query.Ids = raw.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => Guid.TryParse(s, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty)
            .ToList();
    }
}
