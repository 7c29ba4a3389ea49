/*
 * Runs a sync for every user who owns logs, one sweep at a time, and publishes progress as a
 * status snapshot that is swapped under a lock. RunAsync waits for the sweep semaphore, while
 * TryStartMaster takes it only if free and runs the sweep on a background task. Both paths enter
 * RunHeldAsync with the semaphore already held. Each user gets their own DI scope, a hydrated
 * session set as the background operator, a push-only or full sync, and then DXCC processing
 * unless the run gate reports that user waiting. A failure for one user becomes a failed row
 * rather than ending the sweep, while cancellation stops the loop.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Data;
using SentinelLogBook.Host.Auth;

namespace SentinelLogBook.Host.Services;

/// <summary>Runs the sync for each operator that owns a log.</summary>
public sealed class OperatorSyncSweep
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<OperatorSyncSweep> _log;
    /// <summary>
    /// Optional; when null, DXCC processing runs for every synced user.
    /// </summary>
    private readonly SyncRunGate? _runGate;

    // One sweep at a time.
    private readonly SemaphoreSlim _sweep = new(1, 1);
    private readonly object _gate = new();
    /// <summary>
    /// Replaced as a whole under _gate and never mutated, so Status always returns a complete
    /// snapshot.
    /// </summary>
    private OperatorSweepStatus _status = new();

    public OperatorSyncSweep(
        IServiceScopeFactory scopes,
        ILogger<OperatorSyncSweep> log,
        SyncRunGate? gate = null)
    {
        _scopes = scopes;
        _log = log;
        _runGate = gate;
    }

    public OperatorSweepStatus Status
    {
        get { lock (_gate) return _status; }
    }

    /// <summary>Run a sweep now (waits if one is already running).</summary>
    public async Task<OperatorSweepStatus> RunAsync(string reason, bool pushOnly, CancellationToken ct)
    {
        // The wait sits outside the try, so a canceled wait throws without releasing a slot it
        // never took.
        await _sweep.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await RunHeldAsync(reason, pushOnly, ct).ConfigureAwait(false);
        }
        finally
        {
            _sweep.Release();
        }
    }

    public bool TryStartMaster()
    {
        // Wait(0) returns at once, giving false when a sweep already holds the semaphore. Setting
        // the status before the task starts lets a caller that reads Status right away see
        // Running.
        if (!_sweep.Wait(0)) return false;
        lock (_gate)
            _status = OperatorSweepStatus.Start("master");

        // Suppressing flow keeps the caller's AsyncLocal state out of the background task. Undo
        // must run on this thread, hence the finally.
        var flow = System.Threading.ExecutionContext.SuppressFlow();
        try
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await RunHeldAsync("master", false, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Reached only when RunHeldAsync itself throws, such as while listing users,
                    // because per-user errors are caught inside it.
                    _log.LogWarning(ex, "master sweep failed");
                    lock (_gate)
                        _status = _status.Finish(false);
                }
                finally
                {
                    // The semaphore stays held for the task's whole run and is released here, not
                    // in TryStartMaster.
                    _sweep.Release();
                }
            });
        }
        finally
        {
            flow.Undo();
        }

        return true;
    }

    /// <summary>
    /// The caller must already hold _sweep.
    /// </summary>
    private async Task<OperatorSweepStatus> RunHeldAsync(string reason, bool pushOnly, CancellationToken ct)
    {
        var started = DateTimeOffset.UtcNow;
        lock (_gate)
            _status = OperatorSweepStatus.Start(reason, started);

        ActivityLog.Write("sync", $"sweep start {reason}");

        IReadOnlyList<Guid> userIds;
        // This scope serves only to list the user ids and is disposed before the per-user loop
        // begins.
        await using (var scope = _scopes.CreateAsyncScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<AccountService>();
            userIds = await users.ListUserIdsWithOwnedLogsAsync(ct).ConfigureAwait(false);
            if (StationMode.Enabled)
            {
                var station = await users.LocalStationUserIdAsync(ct).ConfigureAwait(false);
                // In station mode only the local station user is kept, and only if they own logs.
                // With no station user the list is empty and nothing syncs.
                userIds = station is { } id
                    ? userIds.Where(i => i == id).ToList()
                    : [];
            }
        }

        var rows = new List<OperatorSweepUser>();
        foreach (var uid in userIds)
        {
            // Cancellation is checked between users, and the rows collected so far are still
            // published as a completed status.
            if (ct.IsCancellationRequested) break;
            try
            {
                await using var userScope = _scopes.CreateAsyncScope();
                var accounts = userScope.ServiceProvider.GetRequiredService<AccountService>();
                var operatorSession = await accounts.HydrateForBackgroundAsync(uid, ct).ConfigureAwait(false);
                // A user whose session cannot be hydrated is skipped without adding a row.
                if (operatorSession is null) continue;

                // WithCurrent copies rows, so later Adds do not alter the published snapshot.
                lock (_gate)
                    _status = _status.WithCurrent(operatorSession.Username, rows);

                using var authScope = BackgroundOperator.Use(operatorSession);
                var coord = userScope.ServiceProvider.GetRequiredService<SyncCoordinator>();
                var report = pushOnly
                    ? await coord.RunPushAsync(ct).ConfigureAwait(false)
                    : await coord.RunAllAsync(ct).ConfigureAwait(false);
                _log.LogInformation(
                    "sweep {Reason} user={User} {@Report}",
                    reason, operatorSession.Username, report);

                // Only process when no user is downloading.
                if (_runGate?.UserIsWaiting(uid) == true)
                {
                    ActivityLog.Write("sync", "processing waits — a user is downloading");
                }
                else
                {
                    // Reconcile DXCC; then callbook fill of empty DXCC.
                    try
                    {
                        var ingest = userScope.ServiceProvider.GetRequiredService<QsoIngestService>();
                        var org = await OrganizationQuery
                            .RequireIdAsync(
                                userScope.ServiceProvider.GetRequiredService<LogbookDbContext>().Organizations, ct)
                            .ConfigureAwait(false);
                        // Reconcile runs before the empty-DXCC fill. A failure in either is only
                        // logged, and the user's row still records the sync report.
                        await ingest.ReconcileDxccAsync(org, ct).ConfigureAwait(false);
                        await ingest.FillEmptyDxccAsync(org, take: 80, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(
                            ex,
                            "empty DXCC callbook fill failed for {User}",
                            operatorSession.Username);
                    }
                }

                rows.Add(new OperatorSweepUser(operatorSession.UserId, operatorSession.Username, report.Ok,
                    report.ToString()));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                ActivityLog.Write("sync", $"sweep canceled {reason}");
                break;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "sweep {Reason} failed for user {UserId}", reason, uid);
                // The username is left empty because the session may never have been obtained.
                rows.Add(new OperatorSweepUser(uid, "", false, ex.Message));
            }
        }

        // The completed snapshot has no Current user, since Complete does not set it.
        var done = OperatorSweepStatus.Complete(reason, started, rows);
        lock (_gate)
            _status = done;
        ActivityLog.Write("sync", $"sweep done {reason} n={rows.Count}");
        return done;
    }
}
