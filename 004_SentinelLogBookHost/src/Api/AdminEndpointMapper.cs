/*
 * Registers the administrative HTTP API on a route group. Read endpoints report server health,
 * counts, storage, backup freshness and security posture; write endpoints review enrollment
 * requests, manage users, logs, installation and push settings, portable backups and the operator
 * sync sweep. Each handler first calls ApiKeyAuth.RequireAdmin with a scope of read, write or
 * sync, and several write handlers pass the returned principal's UserId to the service as the
 * acting admin. Handlers read small JSON bodies by hand and hand the work to injected services,
 * and every handler wrapped in try turns InvalidOperationException into a 400 JSON error. The
 * private helpers at the end build the anonymous objects for the overview and for sweep status.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Settings;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Services;
using SentinelLogBook.Host.Settings;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Host.Api;

/// <summary>
/// Static holder for the MapAdmin extension and its payload helpers; it keeps no state of its own,
/// so every value comes from the injected services, the database context or the process and file
/// system at call time.
/// </summary>
public static class AdminEndpointMapper
{
    /// <summary>
    /// Extension on a RouteGroupBuilder, so each path below is relative to whatever prefix and
    /// filters the group already carries. Routes written with {id:guid} only match a well-formed
    /// GUID, so any other id falls through routing. Routes written with plain {id} take the raw
    /// string and answer a malformed GUID with their own 400 JSON error.
    /// </summary>
    public static void MapAdmin(this RouteGroupBuilder g)
    {
        g.MapGet("/admin/overview", async (
            HttpContext http,
            AccountDbContext db,
            InstallationService installation,
            AccountService accounts,
            SettingsStore settings,
            CancellationToken ct) =>
        {
            // The principal returned here is not used by this handler; the call only gates access
            // under the read scope.
            ApiKeyAuth.RequireAdmin(http, "read");
            var profile = await installation.GetProfileAsync(ct);
            // Every registration request is loaded untracked and filtered in memory, because the
            // pending count below also depends on the current clock.
            var requests = await db.RegistrationRequests.AsNoTracking().ToListAsync(ct);
            // A request counts only when its status is exactly "pending" and it has not yet
            // expired. For example, a pending request whose ExpiresAt was one minute ago is left
            // out, and a request with status "Pending" is also left out because the comparison is
            // case-sensitive.
            var pending = requests.Count(r => r.Status == "pending" && r.ExpiresAt > DateTimeOffset.UtcNow);
            // The service returns three totals as a tuple, which are renamed here and reported
            // under counts as qsos, remoteQsos and perLog.
            var (qsoCount, remoteQsoCount, logCount) = await accounts.CountAllStoredQsosAsync(ct);
            var process = System.Diagnostics.Process.GetCurrentProcess();
            // When no installation profile is saved, the machine name stands in for the server
            // name.
            var server = profile?.ServerName ?? Environment.MachineName;
            // Process.StartTime is local time, so it is converted to UTC before subtracting from
            // the UTC clock. The cast to long drops the fraction, so a process that started 90.8
            // seconds ago reports 90.
            var uptime = (long)(DateTimeOffset.UtcNow - process.StartTime.ToUniversalTime()).TotalSeconds;
            // GetTotalMemory(false) reads the managed heap without forcing a collection, so the
            // figure can include garbage that has not been reclaimed yet. workingSet is the OS
            // view of the whole process, so the two numbers normally differ.
            var memory = new { workingSet = process.WorkingSet64, managed = GC.GetTotalMemory(false), threads = process.Threads.Count, cpuSeconds = process.TotalProcessorTime.TotalSeconds };
            // load1m is null on any platform other than Linux, and also whenever /proc/loadavg
            // cannot be read or parsed.
            var host = new { name = Environment.MachineName, os = Environment.OSVersion.ToString(), cpuCount = Environment.ProcessorCount, load1m = ReadLoadAverage() };
            // users counts every account and active counts only accounts whose Disabled flag is
            // false, so users minus active gives the number of disabled accounts.
            var users = await db.Users.CountAsync(ct);
            var active = await db.Users.CountAsync(u => !u.Disabled, ct);
            var logs = await db.Logs.CountAsync(ct);
            // The storage, backup and security sections all fall back to the RuntimePaths defaults
            // when the profile is missing, so the report is still built on a fresh install with no
            // saved profile.
            return Results.Json(new
            {
                ok = true,
                server,
                uptimeSeconds = uptime,
                memory,
                host,
                counts = new { users, active, logs, qsos = qsoCount, remoteQsos = remoteQsoCount, perLog = logCount, pendingRequests = pending },
                storage = new
                {
                    databaseRoot = StorageStat(profile?.DatabaseRoot ?? RuntimePaths.UserDataRoot),
                    backupRoot = StorageStat(profile?.BackupRoot ?? RuntimePaths.BackupDir)
                },
                backup = BackupFreshness(profile?.BackupRoot ?? RuntimePaths.BackupDir),
                security = Posture(settings.Current, profile?.BackupRoot ?? RuntimePaths.BackupDir),
                now = DateTimeOffset.UtcNow
            });
        });

        g.MapGet("/admin/registration-requests", async (HttpContext http, EnrollmentService enrollment, CancellationToken ct) =>
        {
            ApiKeyAuth.RequireAdmin(http, "read");
            // The list comes straight from the enrollment service; no filtering by status or
            // expiry is applied here, unlike the pending count in the overview.
            var list = await enrollment.ListAsync(ct);
            return Results.Json(new { ok = true, requests = list });
        });

        g.MapGet("/admin/security-events", async (HttpContext http, AccountDbContext db, CancellationToken ct) =>
        {
            ApiKeyAuth.RequireAdmin(http, "read");
            // All security events are read and then sorted in memory, so only the 200 newest by
            // CreatedAt are returned, newest first. The projection renames the columns to short
            // JSON keys.
            var events = (await db.SecurityEvents.AsNoTracking().ToListAsync(ct))
                .OrderByDescending(e => e.CreatedAt).Take(200)
                .Select(e => new { id = e.Id, type = e.EventType, actor = e.ActorUserId, subject = e.SubjectId, detail = e.Detail, at = e.CreatedAt });
            return Results.Json(new { ok = true, events });
        });

        g.MapPost("/admin/registration-requests/{id:guid}/approve", async (HttpContext http, Guid id, EnrollmentService enrollment, CancellationToken ct) =>
        {
            // The acting admin's id is handed to the review so the enrollment service knows who
            // decided the request.
            var principal = ApiKeyAuth.RequireAdmin(http, "write");
            try
            {
                // Approve and reject share ReviewAsync and differ only in the approve flag.
                // mailSent passes on whether the service managed to send its notification; a false
                // value still comes with ok true.
                var review = await enrollment.ReviewAsync(id, principal.UserId, approve: true, ct);
                return Results.Json(new { ok = true, mailSent = review.MailSent });
            }
            catch (InvalidOperationException ex)
            {
                // The exception message becomes the client-facing error text. Other exception
                // types are not caught here and propagate to the host pipeline.
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapPost("/admin/registration-requests/{id:guid}/reject", async (HttpContext http, Guid id, EnrollmentService enrollment, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.RequireAdmin(http, "write");
            try
            {
                // This is the same call as approve with approve set to false, so any validation
                // the service applies to the request's state also applies here.
                var review = await enrollment.ReviewAsync(id, principal.UserId, approve: false, ct);
                return Results.Json(new { ok = true, mailSent = review.MailSent });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapPost("/admin/registration-requests/{id:guid}/resend", async (HttpContext http, Guid id, EnrollmentService enrollment, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.RequireAdmin(http, "write");
            try
            {
                // Resending goes through a separate service call but returns the same mailSent
                // shape as a review.
                var review = await enrollment.ResendAccessKeyAsync(id, principal.UserId, ct);
                return Results.Json(new { ok = true, mailSent = review.MailSent });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapGet("/admin/orgs", async (HttpContext http, AccountService accounts, CancellationToken ct) =>
        {
            ApiKeyAuth.RequireAdmin(http, "read");
            var list = await accounts.ListOrgsAsync(ct);
            return Results.Json(new { ok = true, orgs = list });
        });

        g.MapGet("/admin/users", async (HttpContext http, AccountService accounts, CancellationToken ct) =>
        {
            ApiKeyAuth.RequireAdmin(http, "read");
            var list = await accounts.ListUsersAsync(ct);
            return Results.Json(new { ok = true, users = list });
        });

        // Route parameters and injected services bind by type and name, so the order of the lambda
        // parameters here differs from the other handlers without changing behaviour.
        g.MapPost("/admin/users/{id:guid}/reset-password", async (
            Guid id,
            HttpContext http,
            AccountRecoveryService recovery,
            CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.RequireAdmin(http, "write");
            try
            {
                // The service receives the acting admin first and the target user second.
                var result = await recovery.AdminResetPasswordAsync(principal.UserId, id, ct);
                // A mail failure is reported as 502 after the service call has already returned,
                // so nothing in this handler undoes what the service stored. When the service
                // gives no MailError, a fixed message is used.
                if (!result.MailSent)
                    return Results.Json(new { error = result.MailError ?? "reset mail was not sent", mailSent = false }, statusCode: 502);
                return Results.Json(new { ok = true, mailSent = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapPost("/admin/users/{id:guid}/email", async (
            Guid id,
            HttpContext http,
            AccountRecoveryService recovery,
            CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.RequireAdmin(http, "write");
            try
            {
                // The body must be a JSON object. Malformed or empty JSON throws JsonException,
                // which this catch does not handle. TryGetProperty on a non-object root, or
                // GetString on a value that is neither a string nor null, throws
                // InvalidOperationException and so yields a 400.
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                // A missing "email" property and a JSON null both become an empty string, which is
                // then passed on for the service to validate.
                var email = doc.RootElement.TryGetProperty("email", out var e) ? e.GetString() ?? "" : "";
                var result = await recovery.AdminChangeEmailAsync(principal.UserId, id, email, ct);
                if (!result.MailSent)
                    return Results.Json(new { error = result.MailError ?? "confirmation mail was not sent", mailSent = false }, statusCode: 502);
                return Results.Json(new { ok = true, mailSent = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapPost("/admin/users/{id:guid}/email/resend", async (
            Guid id,
            HttpContext http,
            AccountRecoveryService recovery,
            CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.RequireAdmin(http, "write");
            try
            {
                // The resend needs no body; it sends again to whatever address the service already
                // holds for the user.
                var result = await recovery.AdminResendEmailAsync(principal.UserId, id, ct);
                if (!result.MailSent)
                    return Results.Json(new { error = result.MailError ?? "confirmation mail was not sent", mailSent = false }, statusCode: 502);
                return Results.Json(new { ok = true, mailSent = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapPost("/admin/system-admins", async (HttpContext http, AccountService accounts, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.RequireAdmin(http, "write");
            try
            {
                // The same rules for reading the body apply here: a missing or null username or
                // password becomes an empty string, and a non-string value throws
                // InvalidOperationException, which is reported as 400.
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                var username = doc.RootElement.TryGetProperty("username", out var un) ? un.GetString() ?? "" : "";
                var password = doc.RootElement.TryGetProperty("password", out var pw) ? pw.GetString() ?? "" : "";
                // The service receives the creating admin's id along with the new credentials and
                // returns the new account's id, which is echoed back to the caller.
                var userId = await accounts.CreateSystemAdminAsync(principal.UserId, username, password, ct);
                return Results.Json(new { ok = true, userId });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapPost("/admin/installation-profile", async (HttpContext http, InstallationService installation, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.RequireAdmin(http, "write");
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                // This local function captures doc, so it is only valid while the using
                // declaration keeps the document alive, which is until the end of the try block.
                // Each field defaults to an empty string when it is absent or null.
                string GetStr(string name) =>
                    doc.RootElement.TryGetProperty(name, out var p) ? p.GetString() ?? "" : "";
                // The JSON keys are snake_case while the service parameters follow the profile
                // fields. Empty strings are passed through unchanged, so the service decides
                // whether they clear a value or are rejected.
                await installation.SaveLegacyProfileAsync(
                    principal.UserId,
                    GetStr("server_name"),
                    GetStr("address"),
                    GetStr("admin_email"),
                    GetStr("database_root"),
                    GetStr("backup_root"),
                    ct);
                return Results.Json(new { ok = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapGet("/admin/installation-profile", async (HttpContext http, InstallationService installation, CancellationToken ct) =>
        {
            ApiKeyAuth.RequireAdmin(http, "read");
            // When no profile has been saved, the response carries ok true with profile null
            // rather than an error.
            var profile = await installation.GetProfileAsync(ct);
            return Results.Json(new
            {
                ok = true,
                profile = profile == null ? null : new
                {
                    serverName = profile.ServerName,
                    address = profile.Address,
                    adminEmail = profile.AdminEmail,
                    databaseRoot = profile.DatabaseRoot,
                    backupRoot = profile.BackupRoot,
                    updatedAt = profile.UpdatedAt,
                    // Push (APNs) setup state.
                    // Only booleans / non-secret ids leak; the P8 body and its
                    // sealed blob never leave the server.
                    push = new
                    {
                        configured = !string.IsNullOrWhiteSpace(profile.ApnsP8Sealed),
                        teamId = profile.ApnsTeamId,
                        keyId = profile.ApnsKeyId,
                        bundleId = profile.ApnsBundleId
                    }
                }
            });
        });

        // Hosted push (APNs) configuration for the management console —
        // team / key / bundle / P8 key. The P8 body is sealed server-side and
        // never returned; only GET /admin/installation-profile reports state.
        g.MapPost("/admin/apns", async (HttpContext http, InstallationService installation, CancellationToken ct) =>
        {
            // Write scope is required because this call stores push credentials.
            var principal = ApiKeyAuth.RequireAdmin(http, "write");
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                // The same local reader as for the installation profile: absent or null fields
                // become empty strings before they reach the service.
                string GetStr(string name) =>
                    doc.RootElement.TryGetProperty(name, out var p) ? p.GetString() ?? "" : "";
                // The raw P8 text in the body goes straight to the service, and this handler only
                // reports ok, so the key body is never echoed back.
                await installation.SaveApnsAsync(
                    principal.UserId,
                    GetStr("team_id"),
                    GetStr("key_id"),
                    GetStr("bundle_id"),
                    GetStr("p8"),
                    ct);
                return Results.Json(new { ok = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        // Operator sync console GET /admin/activity
        g.MapGet("/admin/activity", (HttpContext http, int? limit) =>
        {
            ApiKeyAuth.RequireAdmin(http, "read");
            // When the query string has no limit, 80 lines are requested. Any supplied value,
            // including zero or a negative number, is passed to ActivityLog unchanged.
            var lines = ActivityLog.ReadRecent(limit ?? 80);
            return Results.Json(new { ok = true, lines });
        });

        // This route takes the id as a plain string, so an id that is not a GUID gets a JSON 400
        // instead of a routing miss.
        g.MapPost("/admin/users/{id}/promote", async (HttpContext http, string id, AccountService accounts, CancellationToken ct) =>
        {
            ApiKeyAuth.RequireAdmin(http, "write");
            if (!Guid.TryParse(id, out var userId))
                return Results.Json(new { error = "invalid user id" }, statusCode: 400);
            try
            {
                // Unlike the role change below, this call passes no acting admin id.
                await accounts.PromoteToSuperAdminAsync(userId, ct);
                return Results.Json(new { ok = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapPost("/admin/users/{id}/role", async (HttpContext http, string id, AccountService accounts, CancellationToken ct) =>
        {
            // The principal is kept here because SetUserRoleAsync needs the acting admin as well
            // as the target.
            var principal = ApiKeyAuth.RequireAdmin(http, "write");
            if (!Guid.TryParse(id, out var targetId))
                return Results.Json(new { error = "invalid user id" }, statusCode: 400);
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                // A missing or null role becomes an empty string, and the service decides whether
                // that is a valid role.
                var role = doc.RootElement.TryGetProperty("role", out var r) ? r.GetString() ?? "" : "";
                await accounts.SetUserRoleAsync(principal.UserId, targetId, role, ct);
                return Results.Json(new { ok = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapPost("/admin/users/{id}/demote", async (HttpContext http, string id, AccountService accounts, CancellationToken ct) =>
        {
            ApiKeyAuth.RequireAdmin(http, "write");
            if (!Guid.TryParse(id, out var userId))
                return Results.Json(new { error = "invalid user id" }, statusCode: 400);
            try
            {
                // This is the counterpart of promote and likewise passes only the target id.
                await accounts.DemoteSuperAdminAsync(userId, ct);
                return Results.Json(new { ok = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapPost("/admin/users/{id}/disable", async (HttpContext http, string id, AccountService accounts, CancellationToken ct) =>
        {
            ApiKeyAuth.RequireAdmin(http, "write");
            if (!Guid.TryParse(id, out var userId))
                return Results.Json(new { error = "invalid user id" }, statusCode: 400);
            try
            {
                // Disable and enable share SetUserDisabledAsync and differ only in the flag. The
                // Disabled flag it changes is the same one the overview's active count reads.
                await accounts.SetUserDisabledAsync(userId, true, ct);
                return Results.Json(new { ok = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapPost("/admin/users/{id}/enable", async (HttpContext http, string id, AccountService accounts, CancellationToken ct) =>
        {
            ApiKeyAuth.RequireAdmin(http, "write");
            if (!Guid.TryParse(id, out var userId))
                return Results.Json(new { error = "invalid user id" }, statusCode: 400);
            try
            {
                await accounts.SetUserDisabledAsync(userId, false, ct);
                return Results.Json(new { ok = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapGet("/admin/logs", async (HttpContext http, AccountService accounts, CancellationToken ct) =>
        {
            ApiKeyAuth.RequireAdmin(http, "read");
            // The list is returned as produced by the service, with no paging applied in this
            // handler.
            var list = await accounts.ListAllLogsForAdminAsync(ct);
            return Results.Json(new { ok = true, logs = list });
        });

        g.MapPost("/admin/logs/{id}/backup", async (HttpContext http, string id, AccountService accounts, CancellationToken ct) =>
        {
            ApiKeyAuth.RequireAdmin(http, "write");
            if (!Guid.TryParse(id, out var logId))
                return Results.Json(new { error = "invalid log id" }, statusCode: 400);
            try
            {
                // The service result is serialized as the whole response body, so its shape, and
                // whether it carries ok, is set by the service rather than by this handler.
                var result = await accounts.BackupLogAsAdminAsync(logId, ct);
                return Results.Json(result);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapPost("/admin/logs/{id}/optimize", async (HttpContext http, string id, AccountService accounts, CancellationToken ct) =>
        {
            ApiKeyAuth.RequireAdmin(http, "write");
            if (!Guid.TryParse(id, out var logId))
                return Results.Json(new { error = "invalid log id" }, statusCode: 400);
            try
            {
                // As with backup, the optimize result object is returned directly as JSON.
                var result = await accounts.OptimizeLogAsAdminAsync(logId, ct);
                return Results.Json(result);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapPost("/admin/logs/{id}/disable", async (HttpContext http, string id, AccountService accounts, CancellationToken ct) =>
        {
            ApiKeyAuth.RequireAdmin(http, "write");
            if (!Guid.TryParse(id, out var logId))
                return Results.Json(new { error = "invalid log id" }, statusCode: 400);
            try
            {
                // Log disable and enable share SetLogDisabledAsync with opposite flags.
                await accounts.SetLogDisabledAsync(logId, true, ct);
                return Results.Json(new { ok = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapPost("/admin/logs/{id}/enable", async (HttpContext http, string id, AccountService accounts, CancellationToken ct) =>
        {
            ApiKeyAuth.RequireAdmin(http, "write");
            if (!Guid.TryParse(id, out var logId))
                return Results.Json(new { error = "invalid log id" }, statusCode: 400);
            try
            {
                await accounts.SetLogDisabledAsync(logId, false, ct);
                return Results.Json(new { ok = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapDelete("/admin/logs/{id}", async (HttpContext http, string id, AccountService accounts, CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.RequireAdmin(http, "write");
            if (!Guid.TryParse(id, out var logId))
                return Results.Json(new { error = "invalid log id" }, statusCode: 400);
            try
            {
                // The acting admin id is passed last here, after the cancellation token, because
                // that is the service's parameter order.
                await accounts.DeleteLogAsAdminAsync(logId, ct, principal.UserId);
                return Results.Json(new { ok = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapPost("/admin/users/{id}/backups/export", async (
            HttpContext http,
            string id,
            PortableBackupService backups,
            CancellationToken ct) =>
        {
            // This export runs under the read scope.
            ApiKeyAuth.RequireAdmin(http, "read");
            if (!Guid.TryParse(id, out var targetUserId))
                return Results.Json(new { error = "invalid user id" }, statusCode: 400);
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                var password = doc.RootElement.TryGetProperty("password", out var pw) ? pw.GetString() ?? "" : "";
                // slug stays null when the property is absent, while password defaults to an empty
                // string. The literal true is passed through as the service's fourth argument.
                string? slug = doc.RootElement.TryGetProperty("slug", out var sl) ? sl.GetString() : null;
                var result = await backups.ExportUserAsync(targetUserId, password, slug, true, ct);
                // The exported file is streamed from the path the service returns, under the given
                // download name and a product-specific content type.
                return Results.File(result.Path, "application/vnd.sentinel-logbook.slb", result.FileName);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapPost("/admin/backups/master/export", async (
            HttpContext http,
            PortableBackupService backups,
            CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.RequireAdmin(http, "read");
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                var password = doc.RootElement.TryGetProperty("password", out var pw) ? pw.GetString() ?? "" : "";
                // The master export is tied to the requesting admin's id and protected by the
                // supplied password.
                var result = await backups.ExportMasterAsync(principal.UserId, password, ct);
                return Results.File(result.Path, "application/vnd.sentinel-logbook.slb", result.FileName);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        g.MapPost("/admin/backups/master/import", async (
            HttpContext http,
            PortableBackupService backups,
            CancellationToken ct) =>
        {
            var principal = ApiKeyAuth.RequireAdmin(http, "write");
            // The upload must arrive as a form post; any other content type is rejected before the
            // body is read.
            if (!http.Request.HasFormContentType)
                return Results.Json(new { error = "multipart form required" }, statusCode: 400);
            // The path is recorded outside the try block so the finally block can remove the
            // uploaded file.
            string? savedPath = null;
            try
            {
                var upload = await SlbUploadReader.ReadAsync(http.Request, backups, null, ct);
                // The path is stored as soon as the upload is written, so a failure inside
                // ImportMasterAsync still leaves a file for the finally block to delete. If
                // ReadAsync itself throws, savedPath stays null and nothing is deleted here.
                savedPath = upload.Path;
                var result = await backups.ImportMasterAsync(principal.UserId, savedPath, upload.Password, ct);
                return Results.Json(result);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            finally
            {
                // Cleanup runs after success, after a handled 400 and after any other exception,
                // so a stored upload does not outlive the request.
                if (savedPath != null)
                    backups.DeleteUploadedFile(savedPath);
            }
        });

        // Operator "Sync from master" — a full outbound sweep to every
        // host-managed user (VPN/station/mobile; email-only accounts own
        // nothing on the server). GET polls status; POST starts the sweep
        // in the background and 409s if one is already in flight.
        g.MapGet("/admin/sync/master", (HttpContext http, OperatorSyncSweep sweep) =>
        {
            ApiKeyAuth.RequireAdmin(http, "read");
            // Polling never starts anything, so started is always false in this response.
            return Results.Json(SweepPayload(sweep.Status));
        });

        g.MapPost("/admin/sync/master", (HttpContext http, OperatorSyncSweep sweep, SystemRestoreGate restore) =>
        {
            // Starting a sweep needs the separate sync scope rather than write.
            ApiKeyAuth.RequireAdmin(http, "sync");
            // A running system restore takes precedence and yields 503 before the sweep is even
            // tried.
            if (restore.IsSystemRestoring)
                return Results.Json(new { ok = false, error = "system restore in progress" }, statusCode: 503);
            // TryStartMaster returning false means a sweep is already in flight. The 409 body
            // includes the current status, so a client can show progress without a second request.
            if (!sweep.TryStartMaster())
            {
                return Results.Json(
                    new { ok = false, running = true, error = "already running", status = SweepPayload(sweep.Status) },
                    statusCode: 409);
            }
            // Status is read again after a successful start, so the response already reflects the
            // new run.
            return Results.Json(SweepPayload(sweep.Status, started: true));
        });
    }

    /// <summary>
    /// Builds the status object shared by both sync routes. started defaults to false and is true
    /// only when the POST has just launched a sweep. Each user entry is reduced to id, name,
    /// success flag and summary.
    /// </summary>
    private static object SweepPayload(OperatorSweepStatus s, bool started = false) => new
    {
        ok = true,
        started,
        running = s.Running,
        reason = s.Reason,
        current = s.Current,
        startedAt = s.StartedAt,
        finishedAt = s.FinishedAt,
        users = s.Users.Select(u => new { userId = u.UserId, username = u.Username, ok = u.Ok, summary = u.Summary })
    };

    /// <summary>
    /// Returns the one-minute load average on Linux and null everywhere else. Any read or parse
    /// failure is swallowed and also yields null, so the overview never fails because of this
    /// figure.
    /// </summary>
    private static double? ReadLoadAverage()
    {
        try
        {
            if (!OperatingSystem.IsLinux()) return null;
            // The first whitespace-separated field of /proc/loadavg is the one-minute average, for
            // example 0.52 from a line that starts with "0.52 0.48 0.41".
            var firstField = System.IO.File.ReadAllText("/proc/loadavg").Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
            // InvariantCulture makes the dot the decimal separator regardless of the server's
            // locale, so "0.52" parses as 0.52 rather than 52 or failing.
            return double.TryParse(firstField, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var l) ? l : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reports where a path lives and how much space its volume has. The path is resolved to an
    /// absolute one first, so a relative root is measured against the process working directory.
    /// </summary>
    private static object StorageStat(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // Among the ready drives, the one whose root is the longest prefix of the path wins.
            // For example, with mounts "/" and "/srv", the path "/srv/data/db" resolves to "/srv"
            // because it is the longer match. The comparison is ordinal and case-sensitive. If no
            // drive matches, First throws and the catch below returns the reduced object.
            var drive = DriveInfo.GetDrives()
                .Where(d => d.IsReady)
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .First(d => full.StartsWith(Path.GetFullPath(d.RootDirectory.FullName), StringComparison.Ordinal));
            // total and free come from the volume, not from the directory, so two roots on one
            // volume report the same numbers.
            return new
            {
                path = full,
                exists = Directory.Exists(full),
                volume = drive.RootDirectory.FullName,
                filesystem = drive.DriveFormat,
                total = drive.TotalSize,
                free = drive.AvailableFreeSpace
            };
        }
        catch { return new { path, exists = false }; }
    }

    /// <summary>
    /// Summarises configuration that affects exposure: the listen mode, whether a metadata key is
    /// set, and whether backups sit on a different device from the runtime data.
    /// </summary>
    private static object Posture(StationSettings settings, string backupRoot)
    {
        // Trimming and lowercasing make " Local " count as "local". A null ApiListen becomes an
        // empty string, which is not "local", so internetServer is then true.
        var listen = (settings.ApiListen ?? "").Trim().ToLowerInvariant();
        return new
        {
            apiListen = listen,
            internetServer = listen != "local",
            metadataKeyConfigured = !string.IsNullOrWhiteSpace(settings.UdpHmacSecret),
            backupIndependent = !RuntimePaths.BackupSharesRuntimeDevice(backupRoot)
        };
    }

    /// <summary>
    /// Finds the newest write time of any file under the backup root, searching all subdirectories.
    /// scheduled is true only when that newest file is less than 24 hours old.
    /// </summary>
    private static object BackupFreshness(string root)
    {
        try
        {
            // FirstOrDefault gives default(DateTime) when the tree holds no files. That value is
            // reported as null and can never be newer than 24 hours ago, so scheduled comes out
            // false.
            var newest = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(File.GetLastWriteTimeUtc).OrderByDescending(x => x).FirstOrDefault();
            // GetLastWriteTimeUtc yields UTC times, so a zero offset keeps the instant unchanged.
            // For example, a newest file written 30 hours ago gives a timestamp but scheduled
            // false.
            return new
            {
                newestFileAt = newest == default ? (DateTimeOffset?)null : new DateTimeOffset(newest, TimeSpan.Zero),
                scheduled = newest > DateTime.UtcNow.AddHours(-24)
            };
        }
        catch { return new { newestFileAt = (DateTimeOffset?)null, scheduled = false }; }
    }
}
