namespace SentinelLogBook.Core.Wsjtx;

/// <summary>
/// Merges the short-lived field sets WSJT-X sends while a QSO is still being
/// captured into a single record. A newer logged packet of the same contact
/// supersedes the one still being held; continuity, also with an ADIF record, is
/// keyed on call + band + mode + the logging station's callsign.
/// </summary>
public sealed class QsoCoalescer
{
    private readonly TimeSpan _wait;
    private readonly Func<IReadOnlyDictionary<string, string>, Task> _emit;
    private readonly object _gate = new();

    private Pending? _pending;

    /// <summary>Synchronous convenience form.</summary>
    public QsoCoalescer(Action<IReadOnlyDictionary<string, string>> emit, TimeSpan? wait = null)
        : this(fields =>
        {
            emit(fields);
            return Task.CompletedTask;
        }, wait) { }

    public QsoCoalescer(
        Func<IReadOnlyDictionary<string, string>, Task> emit,
        TimeSpan? wait = null)
    {
        _emit = emit;
        // Default hold of 700 ms before a logged record is emitted.
        _wait = wait ?? TimeSpan.FromMilliseconds(700);
    }

    /// <summary>
    /// A logged QSO destined for the book. Starts a hold; returns a task that
    /// completes once the record has been played or superseded.
    /// </summary>
    public Task OfferLogged(IReadOnlyDictionary<string, string> fields)
    {
        // An empty record is never held, so it cannot supersede a real one.
        if (fields.Count == 0)
            return Task.CompletedTask;

        var key = WsjtxQsoMapper.MergeKey(fields);
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationTokenSource cts;
        Pending? finished = null;

        lock (_gate)
        {
            // Only one record is held at a time. A newer packet of the same contact replaces it;
            // the held record of another contact is complete and is played now.
            if (_pending is { } superseded)
            {
                superseded.Cts.Cancel();
                // A superseded record of the same contact is dropped, not emitted, but its task
                // still completes so its caller can acknowledge.
                if (KeysMatch(superseded.Key, key))
                    superseded.Done.TrySetResult(); // its caller still needs to ack
                else
                    finished = superseded;
            }

            cts = new CancellationTokenSource();
            _pending = new Pending(key, fields, cts, done);
        }

        // Fire and forget; completion and errors surface through done instead of this task.
        if (finished is not null)
            _ = PlayAsync(finished.Fields, finished.Done);
        _ = WaitAsync(key, fields, cts, done);
        return done.Task;
    }

    /// <summary>
    /// The authoritative ADIF record lands now: it supersedes a matching hold
    /// that is open, and is played immediately rather than waiting.
    /// </summary>
    public Task OfferAdif(IReadOnlyDictionary<string, string> fields)
    {
        if (fields.Count == 0)
            return Task.CompletedTask;

        var key = WsjtxQsoMapper.MergeKey(fields);

        lock (_gate)
        {
            // Only a hold with the same key is dropped; a hold for another contact keeps waiting
            // and is emitted later.
            if (_pending is { } open && KeysMatch(open.Key, key))
            {
                open.Cts.Cancel();
                open.Done.TrySetResult();
                _pending = null;
            }
        }

        // Emitted outside the lock so a slow sink never blocks other offers.
        return _emit(fields);
    }

    /// <summary>End of capture: play whatever is still being held.</summary>
    public Task Flush()
    {
        Pending? held;

        lock (_gate)
        {
            held = _pending;
            _pending = null;
            // Cancelling under the lock stops the pending WaitAsync from emitting the same record
            // a second time.
            held?.Cts.Cancel();
        }

        if (held is null)
            return Task.CompletedTask;

        held.Done.TrySetResult();
        return _emit(held.Fields);
    }

    private async Task WaitAsync(
        string key,
        IReadOnlyDictionary<string, string> fields,
        CancellationTokenSource cts,
        TaskCompletionSource done)
    {
        try
        {
            await Task.Delay(_wait, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return; // superseded, flushed or played: whoever cancelled completes done
        }

        lock (_gate)
        {
            // The reference check catches a newer hold with the same key, which must win over this
            // expired one. Whoever took the hold away completes done.
            if (_pending is null || !KeysMatch(_pending.Key, key) || !ReferenceEquals(_pending.Cts, cts))
                return;

            _pending = null;
        }

        await PlayAsync(fields, done).ConfigureAwait(false);
    }

    private async Task PlayAsync(IReadOnlyDictionary<string, string> fields, TaskCompletionSource done)
    {
        try
        {
            await _emit(fields).ConfigureAwait(false);
            done.TrySetResult();
        }
        catch (Exception ex)
        {
            // done carries the sink's failure, so callers waiting on it never hang and never
            // acknowledge a record that was not saved.
            done.TrySetException(ex);
        }
    }

    private static bool KeysMatch(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    private sealed record Pending(
        string Key,
        IReadOnlyDictionary<string, string> Fields,
        CancellationTokenSource Cts,
        TaskCompletionSource Done);
}
