/*
 * Handles the operator session token over HTTP. Login stores the token in a cookie built from
 * shared options. Later requests return it through that cookie or one of two headers. Logout
 * deletes it along with the API key web cookie. The class also turns a session into a Principal
 * and shapes the body returned after login.
 */
using SentinelLogBook.Core.Security;
using Microsoft.AspNetCore.Http;

namespace SentinelLogBook.Host.Auth;

/// <summary>Cookie session for operator accounts.</summary>
public static class AccountAuth
{
    public const string CookieName = "sentinel.session";
    public const string SessionHeaderName = "X-Sentinel-Session";
    public const string ItemKey = "sentinel.account";
    public const string LogPathKey = "sentinel.logPath";

    /// <summary>Cookie options aligned with login <see cref="SetCookie"/>.</summary>
    public static CookieOptions CookieOptions(HttpContext http, bool delete = false) => new()
    {
        HttpOnly = true,
        Secure = http.Request.IsHttps,
        SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax,
        Path = "/",
        IsEssential = true,
        MaxAge = delete ? TimeSpan.Zero : TimeSpan.FromDays(7),
    };

    public static void SetCookie(HttpContext http, string token)
    {
        // Secure is set only when the current request arrived over HTTPS, and the cookie lasts
        // seven days.
        http.Response.Cookies.Append(CookieName, token, CookieOptions(http));
    }

    public static void ClearCookie(HttpContext http)
    {
        // The delete reuses the login path and flags with a zero max age, so the browser matches
        // the stored cookie and drops it.
        http.Response.Cookies.Delete(CookieName, CookieOptions(http, delete: true));
        ApiKeyAuth.ClearWebCookie(http);
    }

    /// <summary>Token from httpOnly cookie (browser), session header or Authorization header.</summary>
    public static string? ReadToken(HttpContext http)
    {
        // Lookup order is the cookie, then the session header, then a Bearer token, and a blank
        // value at any step falls through to the next. For example, with no cookie and
        // "Authorization: bearer abc " the prefix matches case-insensitively and "abc" is
        // returned.
        if (http.Request.Cookies.TryGetValue(CookieName, out var c) && !string.IsNullOrWhiteSpace(c))
            return c;
        var hdr = http.Request.Headers[SessionHeaderName].FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(hdr))
            return hdr.Trim();
        var auth = http.Request.Headers.Authorization.FirstOrDefault();
        if (!string.IsNullOrEmpty(auth) && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            var bearer = auth["Bearer ".Length..].Trim();
            if (!string.IsNullOrWhiteSpace(bearer))
                return bearer;
        }

        return null;
    }

    public static OperatorSession? Current(HttpContext http) =>
        http.Items[ItemKey] as OperatorSession;

    /// <summary>
    /// A super admin gets role "admin" whatever its stored role is, and every session receives the
    /// full ApiScopes.Known set.
    /// </summary>
    public static Principal ToPrincipal(OperatorSession session, Guid organizationId) =>
        new(
            session.UserId,
            organizationId,
            session.Username,
            ApiScopes.Known,
            "session",
            session.IsSuperAdmin ? "admin" : session.Role,
            session.CanWrite);

    /// <summary>
    /// needsSetup is true while the session has no log, and the email field is filled from the
    /// session's Name.
    /// </summary>
    public static object LoginBody(string token, OperatorSession issued) => new
    {
        ok = true,
        version = "1.5.74",
        username = issued.Username,
        displayName = issued.DisplayName,
        name = issued.DisplayName,
        role = issued.Role,
        email = issued.Name,
        needsSetup = !issued.HasLog,
        token,
        isSuperAdmin = issued.IsSuperAdmin,
        canWrite = issued.CanWrite,
    };
}
