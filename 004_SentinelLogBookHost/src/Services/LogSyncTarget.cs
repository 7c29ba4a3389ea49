using Microsoft.AspNetCore.Http;
using SentinelLogBook.Core.Logs;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Settings;

namespace SentinelLogBook.Host.Services;

/// <summary>
/// The single resolver for which log a sync writes to.
///
/// The resolution, in order:
/// <list type="number">
/// <item><b>The operator</b> — the signed-in operator of the current request, else the background
/// operator, else the desk's current operator.</item>
/// <item><b>The logs to choose from</b> — the logs that operator may access, or every registered log
/// when there is no operator or the list is empty.</item>
/// <item><b>The current log</b> — the one matching the operator's slug (or the registry's active slug),
/// else the one sharing the operator's SQLite path (or the active log's path), else the registry's
/// active log.</item>
/// <item><b>The primary log</b> — the one the sync policy marks as primary, else <c>main</c>, else the
/// first accessible log, else the registry's <c>main</c>, else the current log.</item>
/// </list>
/// </summary>
public sealed class LogSyncTarget(
    LogRegistry registry,
    StationDesk desk,
    AccountService accounts,
    SettingsStore settings,
    IHttpContextAccessor? httpCtx = null)
{
    private OperatorSession? Operator()
    {
        var ctx = httpCtx?.HttpContext;
        // Without an accessor or an active request, the request step is skipped and the fallbacks
        // decide.
        var fromRequest = ctx is not null ? AccountAuth.Current(ctx) : null;
        // The request's operator first; background sync work falls back to the pinned background
        // operator, and only then to the desk's current operator.
        return fromRequest ?? BackgroundOperator.Value ?? desk.Current;
    }

    public async Task<LogSyncPlan> ResolveAsync(CancellationToken ct)
    {
        // Lazy: seed the flagship entries on first look.
        registry.Ensure(settings.Current.DatabaseUrl);

        // The signed-in operator's permitted logs first, falling back to every registered log if the
        // operator can't be resolved or has none.
        var op = Operator();
        var logs = op is not null
            ? await accounts.ListAccessibleAsync(op.UserId, ct)
            : registry.All;
        // An operator with no accessible logs gets the whole registry rather than an empty choice.
        if (logs.Count == 0) logs = registry.All;

        // The operator's own log, found by slug first and by SQLite path second; the registry's
        // active entry stands in when there is no operator.
        var currentSlug = op?.Slug ?? registry.ActiveSlug;
        // The path is the fallback when no log's slug matches, such as when a log is found under
        // another slug for the same SQLite file.
        var currentPath = op?.SqlitePath ?? registry.Active.Path;
        // Slug matching ignores case; when neither slug nor path matches, the registry's active
        // log is used even if the operator can't access it.
        var current = logs.FirstOrDefault(l => l.Slug.Equals(currentSlug, StringComparison.OrdinalIgnoreCase))
                      ?? logs.FirstOrDefault(l => LogSyncPolicy.SameSqlite(l.Path, currentPath))
                      ?? registry.Active;

        // The primary log: the one the sync policy marks as primary, then the plain `main` log.
        var primary =
            logs.FirstOrDefault(LogSyncPolicy.IsPrimary)
            ?? logs.FirstOrDefault(l => l.Slug.Equals("main", StringComparison.OrdinalIgnoreCase))
            ?? logs.FirstOrDefault()
            ?? registry.Get("main")
            ?? current;

        // Matching by SQLite file counts two entries over one database as the same log, so the
        // sync doesn't write a contact into one file twice.
        var currentIsPrimary = LogSyncPolicy.SameSqlite(current.Path, primary.Path)
                               || LogSyncPolicy.IsPrimary(current);

        return new LogSyncPlan(current, primary, currentIsPrimary);
    }
}

/// <summary>What the canonical resolver decided.</summary>
public sealed record LogSyncPlan(LogEntry Current, LogEntry Primary, bool CurrentIsPrimary);

/// <summary>
/// Per-log count of contacts in the sync master, attributed by the source log.
/// </summary>
public sealed record MasterLogBreakdown(Guid SourceLogId, string LogName, int QsoCount);

/// <summary>What the account's master mirror holds: totals, its time range, and counts per source log, band and mode.</summary>
public sealed record MasterStats(
    bool Exists, int Total, int DistinctDxcc, DateTimeOffset? First, DateTimeOffset? Last,
    IReadOnlyList<MasterLogBreakdown> Logs, IReadOnlyDictionary<string, int> ByBand, IReadOnlyDictionary<string, int> ByMode);
