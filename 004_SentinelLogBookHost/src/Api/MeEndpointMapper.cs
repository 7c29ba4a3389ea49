/*
 * Registers the signed-in operator's self-service HTTP endpoints on a route group: backup disk
 * choice, profile, password, signing certificates, platform settings, sync jobs, logs and quota,
 * certificate registry, portable backups and devices. Each handler first resolves a principal from
 * the API key with the scope it needs, then passes that principal's UserId to a service, so no
 * route parameter ever picks the account. Request bodies are read with JsonDocument or
 * JsonSerializer. InvalidOperationException from a service becomes a JSON error carrying its
 * message, mostly with status 400. The two backup-disk routes also check station mode and share
 * SettingsStore, where the chosen directory persists.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core;
using SentinelLogBook.Host.Settings;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Data;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Services;

namespace SentinelLogBook.Host.Api;

/// <summary>
/// Self-service surface for the signed-in operator.
///
/// All of these derive identity from the <b>API key</b>, never from a
/// path parameter.
/// </summary>
public static class MeEndpointMapper
{
    /// <summary>
    /// Extension on RouteGroupBuilder, so every path below is relative to the group's prefix; the
    /// scope strings passed to ApiKeyAuth are "read" for queries and "write" for changes, except
    /// the SLB export, which needs only "read".
    /// </summary>
    public static void MapMe(this RouteGroupBuilder g)
    {
        // G-25.4-B — the operator's local backup disk. /me rather than an
        // admin route: this is per-workstation.
        g.MapPut("/me/backup-disk", async (HttpContext http, InstallationService installation,
            SettingsStore settings, CancellationToken ct) =>
        {
            // Station mode is checked before the key, so a host that is not a local station
            // answers 404 even to a request without a valid key.
            if (!StationMode.Enabled)
                return Results.Json(new { error = "not a local station" }, statusCode: 404);
            ApiKeyAuth.Require(http, new[] { "write" });
            using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
            // A missing or JSON-null "path" becomes an empty string, and TryReadyDrive decides
            // whether that names a usable drive.
            var path = doc.RootElement.TryGetProperty("path", out var p) ? p.GetString() ?? "" : "";
            if (!installation.TryReadyDrive(path, out var root))
                return Results.Json(new { error = "that drive is not available" }, statusCode: 400);

            // The backup folder is fixed beneath the drive root; on Windows a root of E:\ gives
            // E:\SentinelLogBook\backups.
            var backupDir = Path.Combine(root, "SentinelLogBook", "backups");
            var s = settings.Current;
            s.BackupDir                  = backupDir;
            // The directory and the cleared separate-device flag are written together, so a single
            // Save persists both.
            s.BackupRequireSeparateDevice = false;
            settings.Save(s);
            // The folder is prepared only after the settings are saved, and the response echoes
            // the path that was stored.
            RuntimePaths.EnsureBackupStorage(backupDir, false);
            return Results.Json(new { ok = true, backup_dir = backupDir });
        });

        g.MapGet("/me/backup-disk", (HttpContext http, InstallationService installation,
            SettingsStore settings) =>
        {
            if (!StationMode.Enabled)
                return Results.Json(new { error = "not a local station" }, statusCode: 404);
            ApiKeyAuth.Require(http, new[] { "read" });
            // Returns the saved directory alongside the drives the installation offers, so a
            // client can show the current choice among the candidates.
            return Results.Json(new { ok = true, backup_dir = settings.Current.BackupDir,
                                     candidates = installation.StorageCandidates() });
        });

        g.MapGet("/me", async (HttpContext http, AccountDbContext db, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, new[] { "read" });
            // AsNoTracking because the rows are only read; a principal whose user row is gone gets
            // 404, while a missing org only yields empty name and slug.
            var u = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == p.UserId, ct);
            if (u is null) return Results.Json(new { error = "user not found" }, statusCode: 404);
            var org = await db.Orgs.AsNoTracking().FirstOrDefaultAsync(o => o.Id == u.OrgId, ct);
            return Results.Json(new
            {
                ok = true,
                user = new
                {
                    username = u.Username, display_name = u.DisplayName, role = u.Role,
                    is_super_admin = u.IsSuperAdmin,
                    org = new { name = org?.Name ?? "", slug = org?.Slug ?? "" },
                },
            });
        });

        // G-25.4-E — change own password. Takes the current password: a stale
        // key should not be sufficient to lock the operator out of their own
        // account.
        g.MapPost("/me/password", async (HttpContext http, AccountService accounts, CancellationToken ct) =>
        {
            // A key alone is not enough here. The request must also carry an account session, or
            // it gets 401 before the body is read.
            var p = ApiKeyAuth.RequireIdentity(http, new[] { "write" });
            var session = AccountAuth.Current(http)
                          ?? throw new ApiAuthException(401, "sign in required");
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                // JsonElement.GetString throws InvalidOperationException for a non-string value,
                // so a numeric password field lands in the 400 handler below, as do the service's
                // own validation failures.
                var current = doc.RootElement.TryGetProperty("current_password", out var c)
                    ? c.GetString() ?? "" : "";
                var next = doc.RootElement.TryGetProperty("new_password", out var n)
                    ? n.GetString() ?? "" : "";
                await accounts.ChangePasswordAsync(p.UserId, session.SessionId, current, next, ct);
                return Results.Json(new { ok = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        // 10.8 — personal signing certificates. ME-scoped: the artifact is
        // the operator's own.
        g.MapGet("/me/certificates", async (HttpContext http, UserSecretsService secrets,
            CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, new[] { "read" });
            var certs = await secrets.ListCertificatesAsync(p.UserId, ct);
            return Results.Json(new { ok = true, certificates = certs });
        });

        g.MapPost("/me/certificates", async (HttpContext http, UserSecretsService secrets,
            CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, new[] { "write" });
            var length = http.Request.ContentLength;
            // A null ContentLength, as with a chunked body, is rejected together with zero and
            // anything over 65536 bytes; a 70000-byte upload gets 400 and the message reads "max
            // 64KB".
            if (length is null or 0 || length > MaxCertificateBytes)
                return Results.Json(new { error =
                    $"certificate file required (.p12, max {MaxCertificateBytes / 1024}KB)" },
                    statusCode: 400);
            // The stream is presized from the declared length; the check above keeps that value at
            // or below 65536, so the int cast cannot overflow.
            using var buffer = new MemoryStream((int)length.Value);
            await http.Request.Body.CopyToAsync(buffer, ct);
            try
            {
                var info = await secrets.UploadCertificateAsync(p.UserId, buffer.ToArray(), ct);
                return Results.Json(new { ok = true, certificate = info });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapDelete("/me/certificates/{id:guid}", async (HttpContext http, Guid id,
            UserSecretsService secrets, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, new[] { "write" });
            try
            {
                await secrets.DeleteCertificateAsync(p.UserId, id, ct);
                return Results.Json(new { ok = true });
            }
            catch (InvalidOperationException ex)
            {
                // Here a failure from the service maps to 404 rather than 400, so an id that is
                // not among this user's certificates reads as not found.
                return Results.Json(new { error = ex.Message }, statusCode: 404);
            }
        });

        // 10.5 — the account's common configuration. Replace-all so a removed
        // setting is truly gone.
        g.MapGet("/me/settings", async (HttpContext http, UserSecretsService secrets, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, new[] { "read" });
            // A user with no stored settings gets a default record: "auto" first, the two nullable
            // members null, and every other string empty, so the response always has the full
            // shape.
            var s = await secrets.GetSettingsAsync(p.UserId, ct)
                    ?? new UserPlatformSettings("auto",
                                                "", "", "", "", "", "", "", "", "", "",
                                                "", "", "", "", "", "", "", "", "", "",
                                                "", "", "",
                                                null, null,
                                                "", "", "", "", "");
            return Results.Json(s);
        });

        g.MapPut("/me/settings", async (HttpContext http, UserSecretsService secrets,
            CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, new[] { "write" });
            try
            {
                // Web defaults give camelCase, case-insensitive property matching. A literal JSON
                // null body deserializes to null and is replaced by the same default record, so
                // PUT null resets every setting.
                var s = await JsonSerializer.DeserializeAsync<UserPlatformSettings>(
                    http.Request.Body, SettingsJsonOptions, ct)
                    ?? new UserPlatformSettings("auto",
                                                "", "", "", "", "", "", "", "", "", "",
                                                "", "", "", "", "", "", "", "", "", "",
                                                "", "", "",
                                                null, null,
                                                "", "", "", "", "");
                // The whole record is handed over as a replacement, so a field left out of the
                // body is stored as its default rather than kept. The stored record is echoed
                // back.
                await secrets.PutSettingsAsync(p.UserId, s, ct);
                return Results.Json(s);
            }
            catch (JsonException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        // G-25.4-D — upload sync progress. It must see the operator's own
        // jobs and nobody else's.
        g.MapGet("/me/jobs", (HttpContext http, PrimaryMirrorQueue jobs) =>
        {
            var p = ApiKeyAuth.Require(http, new[] { "read" });
            // The queue filters by the principal's user id, so the list never includes other
            // operators' jobs.
            return Results.Json(new { ok = true, jobs = jobs.ListForUser(p.UserId) });
        });
        g.MapGet("/me/jobs/{id:guid}", (HttpContext http, Guid id, PrimaryMirrorQueue jobs) =>
        {
            var p = ApiKeyAuth.Require(http, new[] { "read" });
            // The lookup takes both the job id and the user id, so another operator's job returns
            // null and gets the same 404 as an unknown id.
            var j = jobs.ForUser(id, p.UserId);
            return j is not null ? Results.Json(j) : Results.Json(new { error = "job not found" }, statusCode: 404);
        });

        // G-25.4-C — the operator's own logs and the tier quota shown beside
        // them.
        g.MapGet("/me/logs", async (HttpContext http, LogCatalogService logCatalog,
            AccountService accounts, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, new[] { "read" });
            var list = await logCatalog.ListAsync(ct, p.UserId);
            // The catalog result is read by reflection for a property named "logs"; if there is no
            // such property, the field is null in the response.
            var logsField = list.GetType().GetProperty("logs")?.GetValue(list);
            // Quota is computed from the owned log count against a fixed limit of 5, and remaining
            // is clamped at zero: 3 used gives 2 remaining, 7 used gives 0.
            var used = await accounts.GetOwnedLogCountAsync(p.UserId, ct);
            return Results.Json(new
            {
                ok = true,
                logs = logsField,
                quota = new { used, limit = 5,
                              remaining = Math.Max(0, 5 - used) },
            });
        });

        // The signed-in operator's OWN certificate registry.
        g.MapGet("/me/master/stats", async (HttpContext http, MasterDbService master, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, new[] { "read" });
            return Results.Json(new { ok = true, stats = await master.GetStatsAsync(p.UserId, ct) });
        });

        g.MapPost("/me/master/rebuild", async (HttpContext http, MasterDbService master, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, new[] { "write" });
            // Any exception from the rebuild, not only InvalidOperationException, becomes a 500
            // carrying the exception message; success returns the count from RebuildAsync.
            try { return Results.Json(new { ok = true, count = await master.RebuildAsync(p.UserId, ct) }); }
            catch (Exception ex) { return Results.Json(new { error = ex.Message }, statusCode: 500); }
        });

        g.MapPost("/me/backups/export", async (HttpContext http, PortableBackupService backups, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, new[] { "read" });
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                var password = doc.RootElement.TryGetProperty("password", out var pw)
                    ? pw.GetString() ?? "" : "";
                // An absent slug stays null, unlike the password, which defaults to an empty
                // string.
                var slug = doc.RootElement.TryGetProperty("slug", out var sl) ? sl.GetString() : null;
                var export = await backups.ExportUserAsync(p.UserId, password, slug, false, ct);
                // The export is streamed from the path the service wrote, with the SLB media type
                // and the service's download file name.
                return Results.File(export.Path, "application/vnd.sentinel-logbook.slb", export.FileName);
            }
            catch (InvalidOperationException ex) { return Results.Json(new { error = ex.Message }, statusCode: 400); }
            catch (Exception ex)
            {
                // Unexpected failures are logged in full to the "vault" activity log, while the
                // client gets only a generic message. InvalidOperationException is caught first,
                // so validation errors still return their own message with 400.
                ActivityLog.Write("vault", $"SLB export failed · {ex}");
                return Results.Json(new { error = "SLB export failed; review the server audit log" },
                                    statusCode: 500);
            }
        });

        g.MapGet("/me/devices", async (HttpContext http, DeviceService devices, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.RequireIdentity(http, new[] { "read" });
            var list = await devices.ListMineAsync(p.UserId, ct);
            return Results.Json(new { ok = true, devices = list });
        });

        g.MapPost("/me/devices", async (HttpContext http, DeviceService devices, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.RequireIdentity(http, new[] { "write" });
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                // Local helper reading a string field: a missing key or JSON null gives "", and a
                // non-string value throws InvalidOperationException, which the handler turns into
                // 400.
                string S(string k) => doc.RootElement.TryGetProperty(k, out var v) ? v.GetString() ?? "" : "";
                var d = await devices.RegisterAsync(p.UserId, S("token"), S("platform"), S("locale"),
                                                    S("app_version"), ct);
                return Results.Json(new { ok = true, device = d });
            }
            catch (InvalidOperationException ex) { return Results.Json(new { error = ex.Message }, statusCode: 400); }
        });

        g.MapDelete("/me/devices", async (HttpContext http, DeviceService devices, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.RequireIdentity(http, new[] { "write" });
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                // The device is identified by its token in the request body; removal is scoped to
                // the principal's user id.
                var token = doc.RootElement.TryGetProperty("token", out var t) ? t.GetString() ?? "" : "";
                await devices.RemoveAsync(p.UserId, token, ct);
                return Results.Json(new { ok = true });
            }
            catch (InvalidOperationException ex) { return Results.Json(new { error = ex.Message }, statusCode: 400); }
        });

        g.MapPost("/me/backups/import", async (HttpContext http, PortableBackupService backups, CancellationToken ct) =>
        {
            var p = ApiKeyAuth.Require(http, new[] { "write" });
            // The form content type is checked before any read, so a non-multipart request is
            // refused without touching the body.
            if (!http.Request.HasFormContentType)
                return Results.Json(new { error = "multipart form required" }, statusCode: 400);
            // Declared outside the try so the finally block can see the path of an upload that was
            // already written.
            string? saved = null;
            try
            {
                var upload = await SlbUploadReader.ReadAsync(
                    http.Request, backups, p.UserId, ct);
                saved = upload.Path;
                // The current account session id, or null when there is none, is passed to the
                // import as the session to keep.
                var keep = AccountAuth.Current(http)?.SessionId;
                return Results.Json(await backups.ImportUserAsync(p.UserId, saved, upload.Password, upload.Mode, keep, ct));
            }
            catch (InvalidOperationException ex) { return Results.Json(new { error = ex.Message }, statusCode: 400); }
            catch (Exception ex)
            {
                ActivityLog.Write("vault", $"SLB import failed · {ex}");
                return Results.Json(new { error = "SLB import failed; review the server audit log" },
                                    statusCode: 500);
            }
            finally
            {
                // Runs after success and after either failure path, deleting the uploaded file
                // once the reader has saved one; if the reader threw before returning, there is no
                // path and nothing to delete.
                if (saved is not null) backups.DeleteUploadedFile(saved);
            }
        });
    }

    // Replace-all settings payload; camelCase web defaults.
    private static readonly JsonSerializerOptions SettingsJsonOptions =
        new(JsonSerializerDefaults.Web);

    // 10.8 certificate upload cap: a .p12 is a few KB.
    private const long MaxCertificateBytes = 64 * 1024;
}
