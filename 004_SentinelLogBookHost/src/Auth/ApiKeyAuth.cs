using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Host.Auth;

/// <summary>
/// API authentication for the SPA, the desktop window and tool-to-log integrations.
///
/// * **Web** — HttpOnly **`sentinel.web`** cookie carrying the token.
/// * **API keys** — `X-API-Key: sl_…` or `Authorization: Bearer sl_…` for tools (the key
///   carries the user).
///
/// Family tokens authenticate as the station user; Station mode grants all known scopes
/// to companion DRADENO clients.
/// </summary>
public static class ApiKeyAuth
{
    public const string ItemKey = "sentinel.principal";

    /// <summary>HttpOnly browser cookie carrying the token after session bootstrap.</summary>
    public const string WebCookieName = "sentinel.web";

    /// <summary>Options for the browser session token — same policy on append and delete.</summary>
    public static CookieOptions WebCookieOptions(HttpContext http, bool delete = false) => new()
    {
        HttpOnly = true,
        Secure = http.Request.IsHttps,
        SameSite = SameSiteMode.Lax,
        Path = "/",
        IsEssential = true,
        MaxAge = delete ? TimeSpan.Zero : TimeSpan.FromDays(7),
    };

    /// <summary>Resolves a principal from <c>X-API-Key</c> or <c>Authorization: Bearer</c>.</summary>
    public static async Task<Principal?> AuthenticateAsync(
        HttpContext http, LogbookDbContext db, CancellationToken ct)
    {
        var suppliedKey = http.Request.Headers["X-API-Key"].FirstOrDefault();
        if (string.IsNullOrEmpty(suppliedKey))
        {
            var bearer = http.Request.Headers.Authorization.FirstOrDefault();
            if (bearer != null && bearer.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                suppliedKey = bearer["Bearer ".Length..].Trim();
        }

        return await AuthenticateTokenAsync(suppliedKey, db, ct);
    }

    public static async Task<Principal?> AuthenticateTokenAsync(
        string? token, LogbookDbContext db, CancellationToken ct)
    {
        // A placeholder token in the request is never a settable credential.
        if (ApiToken.IsPlaceholder(token) || token == "dev-key-change-me") return null;

        var suppliedHash = ApiToken.Hash(token);
        var digestBytes = Encoding.UTF8.GetBytes(suppliedHash);

        var keys = await db.ApiKeys.Include(k => k.User).ToListAsync(ct);
        ApiKey? key = null;
        foreach (var candidate in keys)
        {
            var candidateBytes = Encoding.UTF8.GetBytes(candidate.TokenHash);
            if (CryptographicOperations.FixedTimeEquals(digestBytes, candidateBytes)) key = candidate;
        }
        if (key == null) return null;

        // Station mode: family companion tokens get every known scope.
        var scopes = key.Scopes;
        if (StationMode.Enabled && DradenoFamily.IsStationCompanionToken(token))
        {
            scopes = [.. ApiScopes.Known];
            SentinelLogBook.Core.Sync.ActivityLog.Write("auth",
                "family station pass · " + key.Label);
        }
        else if (DradenoFamily.IsFamilyToken(token))
            SentinelLogBook.Core.Sync.ActivityLog.Write("auth",
                "family read token · " + key.Label);

        key.LastUsedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        return new Principal(key.User.Id, key.User.OrganizationId, key.User.Username, scopes,
            key.Label, key.User.Role, true);
    }

    /// <summary>Sets the web session cookie after a token is validated.</summary>
    public static void SetWebCookie(HttpContext http, string token)
    {
        http.Response.Cookies.Append(WebCookieName, token.Trim(), WebCookieOptions(http));
    }

    /// <summary>Clears the web session cookie.</summary>
    public static void ClearWebCookie(HttpContext http)
    {
        http.Response.Cookies.Delete(WebCookieName, WebCookieOptions(http, delete: true));
    }

    /// <summary>
    /// The authenticated identity for this request, enforcing the given scopes.
    /// </summary>
    /// <exception cref="ApiAuthException">401 unauthenticated, 403 insufficient scope.</exception>
    public static Principal RequireIdentity(HttpContext http, params string[] scopes)
    {
        if (http.Items[ItemKey] is not Principal principal)
            throw new ApiAuthException(401, "invalid API key");
        if (!principal.Allows(scopes))
            throw new ApiAuthException(403,
                scopes.Length == 1 ? $"this endpoint requires the {scopes[0]} scope" : "insufficient scope");
        return principal;
    }

    /// <summary>
    /// As <see cref="RequireIdentity"/>, and a request for the write scope also needs
    /// write access to the log.
    /// </summary>
    public static Principal Require(HttpContext http, params string[] scopes)
    {
        var principal = RequireIdentity(http, scopes);
        if (scopes.Contains("write") && !principal.CanWrite)
            throw new ApiAuthException(403, "this log is read-only for your account");
        return principal;
    }

    /// <summary>As <see cref="RequireIdentity"/>, and the identity must also be an administrator.</summary>
    public static Principal RequireAdmin(HttpContext http, params string[] scopes)
    {
        var principal = RequireIdentity(http, scopes);
        // Station mode's one local user is the station's operator and may do what an admin does.
        if (!principal.IsAdmin && !StationMode.Enabled)
            throw new ApiAuthException(403, "this endpoint requires the admin role");
        return principal;
    }
}

public sealed class ApiAuthException(int status, string detail) : Exception(detail)
{
    public int Status { get; } = status;
}
