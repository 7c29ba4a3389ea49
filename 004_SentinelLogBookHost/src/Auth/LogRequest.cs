using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SentinelLogBook.Core.Logs;
using SentinelLogBook.Host.Services;

namespace SentinelLogBook.Host.Auth;

/// <summary>
/// Optional per-request log binding (<c>X-Hamlog-Log: &lt;slug&gt;</c>) — stock HamLog tools can
/// post to a named shack log without changing URL paths. Accepts the slug on a sentinel
/// station log, or legacy <c>X-Sentinel-Log</c>. Unknown log → 404.
/// </summary>
public static class LogRequest
{
    /// <summary>Preferred header name (HamLog-compatible).</summary>
    public const string HeaderName = "X-Hamlog-Log";

    /// <summary>Slug from the request headers, if present and non-empty.</summary>
    public static string? RequestedSlug(HttpContext http)
    {
        var raw = http.Request.Headers[HeaderName].FirstOrDefault()
                  ?? http.Request.Headers["X-Sentinel-Log"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var slug = raw.Trim();
        return string.IsNullOrWhiteSpace(slug) ? null : slug;
    }

    /// <summary>
    /// Replaces <c>sentinel.logPath</c> when the caller names a log.
    /// The log must be one they're granted access to — a key or session may not
    /// reach a sibling's log by guessing its slug.
    /// </summary>
    public static async Task BindPathAsync(HttpContext http, OperatorSession? session, CancellationToken ct)
    {
        var slug = RequestedSlug(http);
        if (slug == null)
        {
            if (session != null)
                http.Items["sentinel.logPath"] = session.SqlitePath;
            return;
        }

        if (session != null)
        {
            var accounts = http.RequestServices.GetRequiredService<AccountService>();
            var for_user = await accounts.ListAccessibleAsync(session.UserId, ct);
            var log = for_user.FirstOrDefault(l => l.Slug.Equals(slug, StringComparison.OrdinalIgnoreCase))
                      ?? throw new ApiAuthException(404, $"log '{slug}' not found");
            http.Items["sentinel.logPath"] = log.Path;
            return;
        }

        var registry = http.RequestServices.GetRequiredService<LogRegistry>();
        var entry = registry.Get(slug) ?? throw new ApiAuthException(404, $"log '{slug}' not found");
        http.Items["sentinel.logPath"] = entry.Path;
    }
}
