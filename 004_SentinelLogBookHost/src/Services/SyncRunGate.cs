using System.Collections.Concurrent;
using SentinelLogBook.Core.Sync;

namespace SentinelLogBook.Host.Services;

/// <summary>Per-user serialization for every sync path: all of an account's syncs queue behind
/// one gate per account, so two runs can never race to INSERT the same contact.
///
/// <para>Gates are long-lived and per-account (one per login, not per callsign or per sync).</para>
/// </summary>
public sealed class SyncRunGate
{
    /// <summary>
    /// A QSL report younger than three minutes is reused instead of fetched again; older ones count
    /// as stale.
    /// </summary>
    public static readonly TimeSpan LotwQslFreshFor = TimeSpan.FromMinutes(3);

    /// <summary>
    /// One semaphore per account, created on first use and never removed, so every path for that
    /// account shares the same gate.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _gates = new();

    /// <summary>The window start and time of the last LoTW QSL report run for each account.</summary>
    private readonly ConcurrentDictionary<Guid, (string Since, DateTimeOffset At)> _lotwQsl = new();

    /// <summary>The background run currently holding each account's gate, so a user sync can cancel it.</summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _background = new();

    /// <summary>True only when a LoTW QSL report ran for this account within
    /// <see cref="LotwQslFreshFor"/> AND its window started early enough to cover the request.</summary>
    public bool LotwQslFresh(Guid userId, string? since)
    {
        // An account with no recorded report is never fresh.
        if (!_lotwQsl.TryGetValue(userId, out var report)) return false;
        if (DateTimeOffset.UtcNow - report.At > LotwQslFreshFor) return false;
        // Fresh only when the requested window starts no earlier than the remembered one, compared
        // ordinally on the normalized stamps.
        return string.CompareOrdinal(LotwReport.SinceStamp(since), LotwReport.SinceStamp(report.Since)) >= 0;
    }

    /// <summary>
    /// Overwrites any earlier entry, so only the latest window and time are kept per account.
    /// </summary>
    public void RememberLotwQsl(Guid userId, string? since) => _lotwQsl[userId] = (since, DateTimeOffset.UtcNow);

    /// <summary>How many user-driven syncs are waiting on this account's gate right now. A
    /// background sweep that acquires the gate behind one of these yields the gate and lets
    /// the user's run go first — see <see cref="RunBackgroundAsync{T}"/>. Counter, not bool:
    /// two user syncs from the same account can be waiting at once.</summary>
    private readonly ConcurrentDictionary<Guid, int> _userWaiting = new();
    /// <summary>
    /// A missing entry or a count of zero both mean no user sync is waiting.
    /// </summary>
    public bool UserIsWaiting(Guid userId) => _userWaiting.TryGetValue(userId, out int n) && n > 0;

    /// <summary>Run <paramref name="work"/> serialized with every other sync for this account.
    /// The caller's ct is honored while waiting in line; once inside the critical section the
    /// work runs to completion.</summary>
    public async Task<T> RunAsync<T>(Guid userId, Func<Task<T>> work, CancellationToken ct = default)
    {
        var gate = _gates.GetOrAdd(userId, _ => new SemaphoreSlim(1, 1));
        // Cancellation is observed only while queued; once the gate is taken, work runs to the end
        // and the gate is always released.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await work().ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Like <see cref="RunAsync{T}"/>, but <paramref name="work"/> receives a
    /// token the gate can revoke — for the background caller, which must step aside the
    /// instant a user sync arrives. User work always goes first.</summary>
    public Task<T> RunBackgroundAsync<T>(Guid userId, Func<CancellationToken, Task<T>> work, CancellationToken ct)
        => RunCoreAsync(userId, work, ct, userDownload: false);

    /// <summary>A USER's sync. Cancels any background task holding the gate, and holds the
    /// waiting mark until the work actually completes, so a sweep that asks "does the user
    /// want this gate" still sees they do.</summary>
    public Task<T> RunUserAsync<T>(Guid userId, Func<CancellationToken, Task<T>> work, CancellationToken ct)
        => RunCoreAsync(userId, work, ct, userDownload: true);

    /// <summary>
    /// The waiting mark and the background cancel are raised before queuing, so a sweep that
    /// already holds the gate or gets it next sees the user and steps aside.
    /// </summary>
    private async Task<T> RunCoreAsync<T>(Guid userId, Func<CancellationToken, Task<T>> work,
        CancellationToken ct, bool userDownload)
    {
        var gate = _gates.GetOrAdd(userId, _ => new SemaphoreSlim(1, 1));
        if (userDownload)
        {
            // Incremented before waiting and decremented in the outer finally, so the mark holds
            // through the whole user run, including cancellation while queued.
            _userWaiting.AddOrUpdate(userId, 1, (_, n) => n + 1);
            CancelBackground(userId);
            ActivityLog.Write("sync", "user download goes first");
        }
        try
        {
            // If this wait is cancelled, no gate is held, and only the outer finally runs.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            CancellationTokenSource? owned = null;
            try
            {
                CancellationToken workCt = ct;
                if (!userDownload)
                {
                    // Linked to the caller's token so either the caller or an arriving user sync
                    // can stop the background work.
                    owned = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    _background[userId] = owned;
                    // A user asked while we waited: step aside at once.
                    if (UserIsWaiting(userId)) owned.Cancel();
                    // Background work sees only the revocable token; user work gets the caller's
                    // token unchanged.
                    workCt = owned.Token;
                }
                return await work(workCt).ConfigureAwait(false);
            }
            finally
            {
                if (owned != null)
                {
                    // Removes only this run's own source, so a later registration under the same
                    // account is not dropped.
                    _background.TryRemove(new KeyValuePair<Guid, CancellationTokenSource>(userId, owned));
                    owned.Dispose();
                }
                // Released after the background source is unregistered, so the next holder never
                // finds a stale source to cancel.
                gate.Release();
            }
        }
        finally
        {
            // Clamped at zero so an unmatched decrement can never leave a negative count.
            if (userDownload)
                _userWaiting.AddOrUpdate(userId, 0, (_, n) => Math.Max(0, n - 1));
        }
    }

    private void CancelBackground(Guid userId)
    {
        if (!_background.TryGetValue(userId, out var cts)) return;
        // Cancelling only signals the token; the background work must observe it to yield the
        // gate.
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { /* it finished and disposed between our get and cancel */ }
    }
}
