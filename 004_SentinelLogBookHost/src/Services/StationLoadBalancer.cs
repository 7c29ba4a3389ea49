namespace SentinelLogBook.Host.Services;

/// <summary>
/// Keeps long background work (large imports, primary mirrors) from starving the station's own
/// requests. The station counts as busy while the thread pool has queued work; bulk writers then
/// take smaller chunks and pause between them, and one exclusive job runs at a time.
/// </summary>
public sealed class StationLoadBalancer
{
    private const int BusyQueueLength = 4;
    private static readonly TimeSpan BusyPause = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan QuietPoll = TimeSpan.FromMilliseconds(250);
    private readonly SemaphoreSlim _exclusive = new(1, 1);

    public bool IsBusy => ThreadPool.PendingWorkItemCount > BusyQueueLength;

    /// <summary>Records a bulk writer commits at once: 200 while quiet, 50 while the station is busy.</summary>
    public int ChunkSize() => IsBusy ? 50 : 200;

    /// <summary>Between chunks: a short pause while busy, else only a yield.</summary>
    public async Task YieldIfBusyAsync(CancellationToken ct)
    {
        if (IsBusy) await Task.Delay(BusyPause, ct).ConfigureAwait(false);
        else await Task.Yield();
    }

    /// <summary>Returns once the station is quiet.</summary>
    public async Task WaitUntilQuietAsync(CancellationToken ct)
    {
        while (IsBusy) await Task.Delay(QuietPoll, ct).ConfigureAwait(false);
    }

    /// <summary>Runs the work with no other exclusive work beside it.</summary>
    public async Task RunExclusiveAsync(Func<Task> work, CancellationToken ct)
    {
        await _exclusive.WaitAsync(ct).ConfigureAwait(false);
        try { await work().ConfigureAwait(false); }
        finally { _exclusive.Release(); }
    }
}
