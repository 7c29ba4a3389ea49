/*
 * Maps the v1 routes for backups and for sync. Every handler first calls ApiKeyAuth.Require with a
 * scope name: "read", "write" or "sync". Backup routes call VaultService and return its result as
 * JSON. Sync routes either return one Results.Json, for checks and probes, or hand an
 * already-started SyncCoordinator task to WriteJsonKeepingAlive, for triggers that can run long.
 * Two read routes parse the same scheduler state file.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using SentinelLogBook.Data;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Services;
using SentinelLogBook.Host.Settings;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Core.Vault;

namespace SentinelLogBook.Host.Api;

/// <summary>
/// Functional API surface.
/// </summary>
public static partial class EndpointMapper
{
    /// <summary>
    /// Adds one read route that lists the caller's portable packages, and write routes that each
    /// end in one VaultService call. Most of the write routes differ only in the scope and kind
    /// strings they pass to BackupAsync.
    /// </summary>
    private static void MapBackups(RouteGroupBuilder v1)
    {
        // Portable backups the account owner can download: one user-wide
        // list, not per-station.
        v1.MapGet("/backups", async (HttpContext http, PortableBackupService portable, CancellationToken ct) =>
        {
            // The principal returned by Require supplies the UserId, so the list holds only the
            // caller's own packages.
            var p = ApiKeyAuth.Require(http, "read");
            var items = await portable.ListUserPackagesAsync(p.UserId, ct);
            return Results.Json(new { ok = true, items });
        });
        v1.MapPost("/backups", async (HttpContext http, VaultService vault, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "write");
            // Query values are the defaults, and a JSON body overrides them. With neither, the
            // call becomes BackupAsync("all", "both").
            var scope = http.Request.Query["scope"].FirstOrDefault() ?? "all";
            var kind = http.Request.Query["kind"].FirstOrDefault() ?? "both";
            // ContentLength is null when the request has no Content-Length header. The pattern is
            // false for null or zero, so such a body is never read and the query values stand.
            if (http.Request.ContentLength is > 0)
            {
                using var doc = await System.Text.Json.JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                // A property holding JSON null yields a null string, so the ?? keeps the query
                // value. For example, ?kind=adif with a body of {"kind":null} still backs up with
                // kind adif.
                if (doc.RootElement.TryGetProperty("scope", out var es)) scope = es.GetString() ?? scope;
                if (doc.RootElement.TryGetProperty("kind", out var ek)) kind = ek.GetString() ?? kind;
            }
            return Results.Json(await vault.BackupAsync(scope, kind, ct));
        });
        v1.MapPost("/backups/adif", async (HttpContext http, VaultService vault, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "write");
            // Pinned-argument shortcut: the same as POST /backups with scope all and kind adif.
            // The database route below works the same way with kind database.
            return Results.Json(await vault.BackupAsync("all", "adif", ct));
        });
        v1.MapPost("/backups/database", async (HttpContext http, VaultService vault, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "write");
            return Results.Json(await vault.BackupAsync("all", "database", ct));
        });
        v1.MapPost("/backups/optimize", async (HttpContext http, VaultService vault, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "write");
            return Results.Json(await vault.OptimizeActiveAsync(ct));
        });
        v1.MapPost("/sync/schedule/backup", async (HttpContext http, VaultService vault, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "write");
            // The schedule trigger makes the same call as a bare POST /backups with no query and
            // no body: scope all, kind both.
            return Results.Json(await vault.BackupAsync("all", "both", ct));
        });
        v1.MapPost("/backups/pg-dump", async (HttpContext http, VaultService vault, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "write");
            // Takes nothing from the request. The PgDumpAsync result is returned unchanged as
            // JSON.
            return Results.Json(await vault.PgDumpAsync(ct));
        });
    }

    /// <summary>
    /// Adds the LoTW readiness checks, the sync triggers, the connection probes and the
    /// scheduler-state reads. The read scope guards checks, probes and state reads, and the sync
    /// scope guards the triggers.
    /// </summary>
    private static void MapSync(RouteGroupBuilder v1)
    {
        // LoTW setup pieces: is TQSL installable, can the
        // operator's certificate sign? None of these upload anything.
        v1.MapGet("/sync/lotw", async (HttpContext http, SyncCoordinator sync, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "read");
            // The operator's own LoTW login, as the sync itself uses it.
            var s = await sync.EffectiveSettingsAsync(ct);
            return Results.Json(new
            {
                credentialsConfigured = !string.IsNullOrWhiteSpace(s.LotwUsername),
                tqslInstallable = SentinelLogBook.Core.Tqsl.TqslStationData.ResolveExecutable(),
                tqslLocation = s.TqslLocation
            });
        });
        v1.MapGet("/sync/lotw-signer", async (HttpContext http, UserSecretsService secrets, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, "read");
            // Only the first listed certificate is tested. If there are several, the others are
            // not consulted.
            var certs = await secrets.ListCertificatesAsync(p.UserId, ct);
            if (certs.Count == 0)
                return Results.Json(new { ok = true, hasCertificate = false, validity = "no-certificate", canSign = "not-run" });
            // A null result is reported as ok false with validity certificate-unreadable, which is
            // distinct from the no-certificate answer above.
            var bytes = await secrets.DecryptCertificateAsync(p.UserId, certs[0].Id, ct);
            if (bytes is null)
                return Results.Json(new { ok = false, hasCertificate = false, validity = "certificate-unreadable", canSign = "not-run" });
            try
            {
                using var cert = SentinelLogBook.Core.Lotw.LotwCertificate.LoadFromP12(bytes);
                // A blank subject callsign falls back to the caller's username for the station
                // location.
                var call = string.IsNullOrWhiteSpace(cert.SubjectCallsign) ? p.Username : cert.SubjectCallsign;
                // LotwSigner.Sign requires an already-resolved station country.
                int? dxcc = cert.Dxcc is { } d && d > 0 ? d : OperatorHomeDxcc(p);
                // The is not > 0 test catches both null and non-positive values, so Sign only ever
                // runs with a positive DXCC.
                if (dxcc is not > 0)
                    return Results.Json(new { ok = false, hasCertificate = false, validity = "certificate-has-no-dxcc", canSign = "not-run" });
                // Signs one fixed sample QSO as a dry run. The signed result is only inspected
                // here and is not returned or uploaded.
                var signed = SentinelLogBook.Core.Lotw.LotwSigner.Sign(cert,
                    SentinelLogBook.Core.Lotw.LotwStationLocation.ForDxcc(call, dxcc.Value),
                    new[] { new SentinelLogBook.Core.Lotw.LotwQso
                    {
                        Call = "W1AW", Band = "20M", Mode = "CW",
                        QsoTimeUtc = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero)
                    } });
                // The check passes when Decompress of Tq8 equals Gabbi. usable and canSign then
                // carry the same boolean, while validity stays not-run.
                var signs = SentinelLogBook.Core.Lotw.LotwSigner.Decompress(signed.Tq8) == signed.Gabbi;
                return Results.Json(new { ok = true, hasCertificate = true, usable = signs, canSign = signs, validity = "not-run" });
            }
            catch (Exception ex)
            {
                // Any load or sign failure puts the exception message into validity and reports
                // hasCertificate false, even though a certificate was found.
                return Results.Json(new { ok = false, hasCertificate = false, validity = ex.Message, canSign = "not-run" });
            }
        });
        v1.MapPost("/sync/run", async (HttpContext http, SyncCoordinator sync, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "sync");
            // A full sync can run for minutes on a busy log; the long gap before
            // the response body would look like a dead connection to a remote
            // caller behind tunnels/load balancers, so the response is kept
            // alive while the call is still running.
            await WriteJsonKeepingAlive(http, sync.RunAllAsync(ct, respectBreaker: false, userDownload: true), ct);
        });
        v1.MapPost("/sync/run/{channel}", async (HttpContext http, string channel, SyncCoordinator sync, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "sync");
            // Manual path triggers run regardless of the period/Schedule toggle;
            // the scheduler obeys enabled + period.
            await WriteJsonKeepingAlive(http, sync.RunChannelAsync(channel, ct, respectBreaker: false, userDownload: true), ct);
        });
        v1.MapPost("/settings/test", async (HttpContext http, SyncCoordinator sync, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "read");
            // Probes need only the read scope, while the run routes above need sync.
            return Results.Json(await sync.ProbeAllAsync(ct));
        });
        v1.MapPost("/settings/test/{channel}", async (HttpContext http, string channel, SyncCoordinator sync, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "read");
            return Results.Json(await sync.RunProbeAsync(channel, ct));
        });
        // Next-run queue, read from the scheduler's state file.
        // A missing file (fresh install / scheduler hasn't ticked yet) is not
        // an error.
        v1.MapGet("/sync/schedule", (HttpContext http) =>
        {
            ApiKeyAuth.Require(http, "read");
            try
            {
                // On a missing file, next is an empty object rather than absent, so a caller can
                // read its keys without a null check.
                if (!File.Exists(SentinelLogBook.Core.RuntimePaths.SchedulerStateFile))
                    return Results.Json(new { ok = true, next = new Dictionary<string, string>() });
                var text = File.ReadAllText(SentinelLogBook.Core.RuntimePaths.SchedulerStateFile);
                // A file holding the JSON literal null deserializes to null, so next comes back
                // null while ok is still true.
                var next = System.Text.Json.JsonSerializer
                    .Deserialize<Dictionary<string, string>>(text);
                return Results.Json(new { ok = true, next });
            }
            catch (Exception ex)
            {
                // Read or parse failures still answer with a JSON body carrying ok false and the
                // message. Results.Json uses its default success status here, not an error status.
                return Results.Json(new { ok = false, error = ex.Message });
            }
        });
        v1.MapPost("/sync/schedule/sync", async (HttpContext http, SyncCoordinator sync, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "sync");
            // Makes exactly the call of POST /sync/run, with the same flags.
            await WriteJsonKeepingAlive(http, sync.RunAllAsync(ct, respectBreaker: false, userDownload: true), ct);
        });
        v1.MapPost("/sync/schedule/pull", async (HttpContext http, SyncCoordinator sync, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "sync");
            // Pull keeps the manual-download flags that the sync trigger uses.
            await WriteJsonKeepingAlive(http, sync.RunPullAsync(ct, respectBreaker: false, userDownload: true), ct);
        });
        v1.MapPost("/sync/schedule/push", async (HttpContext http, SyncCoordinator sync, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "sync");
            // Push is the one schedule trigger that does not run as a manual download. It passes null
            // and two false flags instead.
            await WriteJsonKeepingAlive(http, sync.RunPushAsync(ct, null, false, false), ct);
        });
        v1.MapGet("/sync/run", (HttpContext http) =>
        {
            ApiKeyAuth.Require(http, "read");
            try
            {
                // Unlike GET /sync/schedule, a missing file here returns only ok, with no next
                // field. Otherwise both routes read and return the same file.
                if (!File.Exists(SentinelLogBook.Core.RuntimePaths.SchedulerStateFile))
                    return Results.Json(new { ok = true });
                var text = File.ReadAllText(SentinelLogBook.Core.RuntimePaths.SchedulerStateFile);
                var state = System.Text.Json.JsonSerializer
                    .Deserialize<Dictionary<string, string>>(text);
                return Results.Json(new { ok = true, next = state });
            }
            catch (Exception ex)
            {
                return Results.Json(new { ok = false, error = ex.Message });
            }
        });
        // Download and upload both run the whole "lotw" channel. They differ only in the flags
        // passed: a manual download here, two false flags on upload.
        v1.MapPost("/sync/lotw/download", async (HttpContext http, SyncCoordinator sync, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "sync");
            await WriteJsonKeepingAlive(http, sync.RunChannelAsync("lotw", ct, respectBreaker: false, userDownload: true), ct);
        });
        v1.MapPost("/sync/lotw/upload", async (HttpContext http, SyncCoordinator sync, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "sync");
            await WriteJsonKeepingAlive(http, sync.RunChannelAsync("lotw", ct, false, false), ct);
        });
        v1.MapPost("/sync/clublog", async (HttpContext http, SyncCoordinator sync, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "sync");
            // This route and /sync/clublog/fetch below make an identical clublog call.
            await WriteJsonKeepingAlive(http, sync.RunChannelAsync("clublog", ct, respectBreaker: false, userDownload: true), ct);
        });
        v1.MapPost("/sync/clublog/fetch", async (HttpContext http, SyncCoordinator sync, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "sync");
            await WriteJsonKeepingAlive(http, sync.RunChannelAsync("clublog", ct, respectBreaker: false, userDownload: true), ct);
        });
        v1.MapPost("/sync/qrz/fetch", async (HttpContext http, SyncCoordinator sync, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "sync");
            // QRZ and the eQSL inbox follow the same manual-download pattern, each with its own
            // channel name.
            await WriteJsonKeepingAlive(http, sync.RunChannelAsync("qrz", ct, respectBreaker: false, userDownload: true), ct);
        });
        v1.MapPost("/sync/eqsl/inbox", async (HttpContext http, SyncCoordinator sync, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "sync");
            await WriteJsonKeepingAlive(http, sync.RunChannelAsync("eqsl", ct, respectBreaker: false, userDownload: true), ct);
        });
        // As with LoTW, eQSL upload differs from the inbox route only in passing false flags
        // instead of a manual download.
        v1.MapPost("/sync/eqsl/upload", async (HttpContext http, SyncCoordinator sync, CancellationToken ct) =>
        {
            ApiKeyAuth.Require(http, "sync");
            await WriteJsonKeepingAlive(http, sync.RunChannelAsync("eqsl", ct, false, false), ct);
        });
    }
}
