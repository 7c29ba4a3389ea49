/*
 * Maps the signed-out setup, access-request and password-recovery HTTP endpoints onto the app,
 * each handing its work to an injected service and returning the result as JSON. Most POST
 * handlers parse the body with JsonDocument and pull snake_case string fields through Read. They
 * turn any InvalidOperationException from parsing or from the service into a JSON error, mostly
 * with status 400. Every flow that ends signed in (bootstrap, both access-request completions and
 * password reset) passes its OperatorSession to IssueSessionAsync, which sets the auth cookie and
 * builds the login body from the same token.
 */
using System.Text.Json;
using SentinelLogBook.Core;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Services;

namespace SentinelLogBook.Host.Api;

/// <summary>
/// Setup-flow endpoints that must stay open on a fresh (pre-bootstrap)
/// install: status, storage candidates, the club installer, and the
/// signed-out access-request and recovery flows.
/// </summary>
public static class OnboardingEndpointMapper
{
    public static void MapOnboarding(this WebApplication app)
    {
        // Answers unconditionally with whatever the installation service reports, unlike the
        // storage route below, which closes once users exist.
        app.MapGet("/v1/setup/status", async (InstallationService installation, CancellationToken ct) =>
            Results.Json(await installation.StatusAsync(ct)));

        app.MapGet("/v1/setup/storage", async (AccountService accounts, InstallationService installation, CancellationToken ct) =>
        {
            // Once any user account exists, the storage candidates are withheld and the route
            // answers 404, the same status an unmapped route would give.
            if (await accounts.HasUsersAsync(ct))
            {
                return Results.Json(new { error = "setup is closed" }, statusCode: 404);
            }

            return Results.Json(new
            {
                adminConfigRequired = true,
                storageCandidates = installation.StorageCandidates(),
            });
        });

        app.MapPost("/v1/setup/bootstrap", async (HttpContext http, InstallationService installation, AccountService accounts, CancellationToken ct) =>
        {
            // In station mode the installer is refused with 404 before the request body is read at
            // all.
            if (StationMode.Enabled)
            {
                return Results.Json(new { error = "this station does not use the club installer" }, statusCode: 404);
            }

            try
            {
                // Web defaults match camelCase property names without regard to case, unlike the
                // snake_case fields the other handlers read. A body that is the JSON literal null
                // deserializes to null and becomes the 400 below. Malformed JSON raises
                // JsonException, which this catch does not handle.
                var input = (await JsonSerializer.DeserializeAsync<InstallationRequest>(http.Request.Body, new JsonSerializerOptions(JsonSerializerDefaults.Web), ct))
                    ?? throw new InvalidOperationException("setup payload required");
                await installation.BootstrapAsync(input, ct);
                // Signs in straight after bootstrap with the submitted password, using the
                // username "admin" when none was given, so a successful install also returns a
                // session.
                var session = await accounts.LoginAsync(
                    string.IsNullOrWhiteSpace(input.AdminUsername) ? "admin" : input.AdminUsername,
                    input.Password,
                    ct,
                    ip: http.Connection.RemoteIpAddress?.ToString());
                return await IssueSessionAsync(http, accounts, session, ct);
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is mapped here, and its message is sent to the
                // client as the error text.
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        // ---- access requests (signed out by definition) ------------------
        app.MapPost("/v1/access-requests", async (HttpContext http, EnrollmentService enrollment, CancellationToken ct) =>
        {
            try
            {
                // The parsed document is disposed when the handler returns, so every value is
                // copied out as a string through Read before that.
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                var root = doc.RootElement;
                // Missing fields reach the service as empty strings, so any required-field checks
                // happen inside EnrollmentService.
                var result = await enrollment.RequestAsync(
                    Read(root, "callsign"),
                    Read(root, "display_name"),
                    Read(root, "email"),
                    http.Connection.RemoteIpAddress?.ToString(),
                    ct);
                // 202 Accepted, with the request id and expiry from the service and its MailSent
                // flag echoed back.
                return Results.Json(new
                {
                    ok = true,
                    requestId = result.RequestId,
                    expiresAt = result.ExpiresAt,
                    mailSent = result.MailSent,
                }, statusCode: 202);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        // Returns the service's status object for a callsign and access key; no session or cookie
        // is issued on this route.
        app.MapPost("/v1/access-requests/continue", async (HttpContext http, EnrollmentService enrollment, CancellationToken ct) =>
        {
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                var root = doc.RootElement;
                var status = await enrollment.ContinueAsync(
                    Read(root, "callsign"), Read(root, "access_key"), ct);
                return Results.Json(status);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        // Completes an access request found by callsign and access key rather than by request id,
        // then signs the caller in the same way bootstrap does.
        app.MapPost("/v1/access-requests/complete", async (HttpContext http, EnrollmentService enrollment, AccountService accounts, CancellationToken ct) =>
        {
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                var root = doc.RootElement;
                var session = await enrollment.CompleteByCallsignAsync(
                    Read(root, "callsign"),
                    Read(root, "access_key"),
                    Read(root, "password"),
                    Read(root, "log_name"),
                    ct);
                return await IssueSessionAsync(http, accounts, session, ct);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        // The guid route constraint keeps non-GUID ids from matching this route at all. Any
        // InvalidOperationException here, including one from reading the body, answers 404 rather
        // than 400.
        app.MapPost("/v1/access-requests/{id:guid}/status", async (Guid id, HttpContext http, EnrollmentService enrollment, CancellationToken ct) =>
        {
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                var root = doc.RootElement;
                var status = await enrollment.GetStatusAsync(
                    id, Read(root, "receipt_token"), ct);
                return Results.Json(status);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 404);
            }
        });

        // ---- forgot password / CLI reset key / email verification --------
        app.MapPost("/v1/auth/forgot-password", async (HttpContext http, AccountRecoveryService recovery, CancellationToken ct) =>
        {
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                var callsign = Read(doc.RootElement, "callsign");
                // The 202 carries only ok and nothing from the service; the caller learns nothing
                // beyond whether the service threw.
                await recovery.RequestForgotPasswordAsync(
                    callsign, http.Connection.RemoteIpAddress?.ToString(), ct);
                return Results.Json(new { ok = true }, statusCode: 202);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        app.MapPost("/v1/auth/reset-password/continue", async (HttpContext http, AccountRecoveryService recovery, CancellationToken ct) =>
        {
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                var status = await recovery.ContinueResetAsync(
                    Read(doc.RootElement, "callsign"),
                    Read(doc.RootElement, "reset_key"),
                    ct);
                return Results.Json(status);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        // A successful reset ends signed in: the session returned by the recovery service is
        // turned into a cookie.
        app.MapPost("/v1/auth/reset-password/complete", async (HttpContext http, AccountRecoveryService recovery, AccountService accounts, CancellationToken ct) =>
        {
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                var root = doc.RootElement;
                var session = await recovery.CompleteResetAsync(
                    Read(root, "callsign"),
                    Read(root, "reset_key"),
                    Read(root, "password"),
                    ct);
                return await IssueSessionAsync(http, accounts, session, ct);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        // Email verification answers a bare ok with status 200 and, unlike reset, issues no
        // session.
        app.MapPost("/v1/auth/verify-email", async (HttpContext http, AccountRecoveryService recovery, CancellationToken ct) =>
        {
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                var root = doc.RootElement;
                await recovery.VerifyEmailAsync(
                    Read(root, "callsign"),
                    Read(root, "verify_key"),
                    ct);
                return Results.Json(new { ok = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        // Same completion as the callsign route, but the request is found by its GUID plus the
        // receipt token from the body.
        app.MapPost("/v1/access-requests/{id:guid}/complete", async (Guid id, HttpContext http, EnrollmentService enrollment, AccountService accounts, CancellationToken ct) =>
        {
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
                var root = doc.RootElement;
                var session = await enrollment.CompleteAsync(
                    id,
                    Read(root, "receipt_token"),
                    Read(root, "password"),
                    Read(root, "log_name"),
                    ct);
                return await IssueSessionAsync(http, accounts, session, ct);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });
    }

    /// <summary>
    /// Asks AccountService to persist the session as a cookie token, sets that cookie on the
    /// response, then returns the login body built from the same token and issued value, so cookie
    /// and body always agree.
    /// </summary>
    private static async Task<IResult> IssueSessionAsync(
        HttpContext http, AccountService accounts, OperatorSession session, CancellationToken ct)
    {
        var (token, issued) = await accounts.IssueCookieAsync(session, ct);
        AccountAuth.SetCookie(http, token);
        return Results.Json(AccountAuth.LoginBody(token, issued));
    }

    /// <summary>
    /// Returns "" for a missing property or JSON null. TryGetProperty throws
    /// InvalidOperationException when the body is not an object, and GetString does when the value
    /// is not a string, for example {"callsign": 5}. Such bodies therefore land in each handler's
    /// catch and get its error status.
    /// </summary>
    private static string Read(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
}
