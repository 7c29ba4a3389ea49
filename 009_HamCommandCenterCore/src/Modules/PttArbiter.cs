using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules;

/// <summary>
/// The one PTT key of a radio shared by several modules: one owner holds the window at a time, every window
/// is capped by a time-out, and it is dropped when the radio goes offline or leaves an amateur band. A keyed
/// window is also dropped when the radio's SWR stays at or above the operator's limit.
/// </summary>
public sealed class PttArbiter : IPttArbiter
{
    /// <summary>
    /// A fault must show on two polls in a row before the window drops, so one bad read is
    /// tolerated; at a 250 ms step that is about half a second.
    /// </summary>
    public const int WatchMisses = 2;

    /// <summary>
    /// SWR reports stamped less than 700 ms after key-down are ignored; reports more than 1500 ms
    /// old when read are ignored.
    /// </summary>
    public const int SwrSettleMs = 700;
    public const int SwrStaleMs = 1500;
    public const int SwrSteps = 6;
    /// <summary>
    /// SWR must stay at or above the limit across at least two new reports spanning 1250 ms or
    /// more.
    /// </summary>
    public const int SwrHoldMs = 1250;

    /// <summary>Extra attempts to return to receive after a failed one.</summary>
    public const int RxRetries = 2;

    /// <summary>The cap that applies when no caller gives one — the WSJT-X PTT timeout default — and the ceiling over any caller's.</summary>
    public static readonly TimeSpan HardCap = TimeSpan.FromSeconds(300);

    /// <summary>How often the lease is polled: a dead cable or a VFO walked to a broadcast band both surface here.</summary>
    public static readonly TimeSpan WatchStep = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// The quick retries run 150 ms apart; a background pass then tries up to 20 more times, one
    /// second apart.
    /// </summary>
    public static int RxRetryGapMs = 150;
    public static int RxLateRetries = 20;
    public static int RxLateGapMs = 1000;

    private readonly Func<bool, Task<string>> _key;
    private readonly Func<bool> _connected;
    private readonly Func<long> _freqHz;
    private readonly Func<long, bool> _amateur;

    private readonly object _gate = new();
    private string? _owner;
    private bool _keyed;
    private CancellationTokenSource? _lease;

    /// <summary>Millisecond clock for the time-out and the SWR report stamps.</summary>
    public Func<long> Clock { get; set; } = () => Environment.TickCount64;

    /// <summary>The radio's SWR for the key-down judgement; null when no SWR is available.</summary>
    public Func<SwrReading>? Swr { get; set; }

    /// <summary>The operator's limit at this instant — read every judgement, so changing it mid-TX applies.</summary>
    public Func<double>? SwrLimit { get; set; }

    /// <summary>Owners whose keying is never cut off by the SWR limit.</summary>
    public ISet<string> SwrExempt { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// long.MinValue makes the first report of a window always count as new.
    /// </summary>
    private long _swrLastAt = long.MinValue;
    private long _txStartMs;
    private long _swrHighSince;
    private int _swrHighN;
    private int _rxLate;

    public PttArbiter(Func<bool, Task<string>> key, Func<bool> connected, Func<long> freqHz, Func<long, bool> amateur)
    {
        _key = key;
        _connected = connected;
        _freqHz = freqHz;
        _amateur = amateur;
    }

    public string? Owner
    {
        get
        {
            lock (_gate) return _owner;
        }
    }

    /// <summary>
    /// Raised with the owner and the reason whenever a live window ends without its owner releasing
    /// it.
    /// </summary>
    public event Action<string, string>? Dropped;
    /// <summary>
    /// Each call is wrapped, so a throwing handler never stops PTT handling.
    /// </summary>
    public Action<string>? Fault { get; set; }

    /// <summary>
    /// Returns "" when keying is allowed. The owner must already be normalised, so a null or blank
    /// owner arrives here as "".
    /// </summary>
    private string Refusal(string owner)
    {
        if (owner.Length == 0) return "PTT: no owner";
        if (!_connected()) return "PTT: radio offline";

        return _amateur(_freqHz()) ? "" : "PTT: frequency outside an amateur band";
    }

    public async Task<string> KeyAsync(string owner, TimeSpan maxOn)
    {
        owner = Norm(owner);
        var refusal = Refusal(owner);
        if (refusal.Length > 0) return refusal;
        var cap = Cap(maxOn);

        // Ownership is recorded before the radio is keyed, so a second module is refused while
        // this key call is still in flight.
        var lease = Take(owner, keyed: true, out var busy);
        if (lease is null) return busy;

        string err;
        try
        {
            err = await _key(true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            err = "PTT: " + ex.Message;
        }

        if (err.Length > 0)
        {
            // Only this window is forgotten; a newer owner that took over meanwhile is left alone.
            Clear(lease);
            await SafeRx().ConfigureAwait(false);
            return err;
        }

        // The key call awaited outside the gate, so the window may have been dropped or replaced
        // in the meantime.
        bool current, reKeyed, free;
        lock (_gate)
        {
            current = ReferenceEquals(_lease, lease);
            reKeyed = !current && _owner == owner;
            free = _owner is null;
        }

        if (!current)
        {
            // The window has moved on while the kit keyed: the same owner keyed again behind us.
            if (reKeyed) return "";

            // Dropped while keying and nobody re-keyed behind us: make sure the radio is back on receive.
            if (free) await SafeRx().ConfigureAwait(false);

            return "PTT: dropped while keying";
        }

        // This is not awaited. The watcher ends the window itself on time-out or fault.
        WatchAsync(owner, lease, cap);
        return "";
    }

    public Task<string> ReserveAsync(string owner, TimeSpan maxOn)
    {
        owner = Norm(owner);
        var refusal = Refusal(owner);
        if (refusal.Length > 0) return Task.FromResult(refusal);

        var lease = Take(owner, keyed: false, out var busy);
        if (lease is null) return Task.FromResult(busy);

        WatchAsync(owner, lease, Cap(maxOn));
        return Task.FromResult("");
    }

    public async Task<string> ReleaseAsync(string owner)
    {
        owner = Norm(owner);
        bool releaseRx;
        lock (_gate)
        {
            // Active leases only: a finished window ended itself in WatchAsync and went through RaiseDropped.
            if (_owner is not null && _owner != owner) return "";

            // With no owner, receive is still sent, so a release after the window already ended
            // still un-keys the radio.
            releaseRx = _owner is null || _keyed; // an unkeyed reservation left no PTT for us to release
            End();
        }

        return releaseRx ? await SafeRx().ConfigureAwait(false) : "";
    }

    public async Task ForceRxAsync(string reason)
    {
        string? was;
        lock (_gate)
        {
            was = _owner;
            End();
        }

        await SafeRx().ConfigureAwait(false);
        // Dropped is raised only when a window was actually ended.
        if (was is not null) RaiseDropped(was, reason);
    }

    private async Task WatchAsync(string owner, CancellationTokenSource lease, TimeSpan cap)
    {
        // A 120 s cap started at clock 5000 gives until = 125000.
        var until = Clock() + (long)cap.TotalMilliseconds;
        var misses = 0;
        var why = "";
        bool judgeSwr;
        long startMs;

        lock (_gate)
        {
            // SWR is judged only for a keyed window with a meter to read and an owner that is not exempt.
            judgeSwr = _keyed && Swr is not null && !SwrExempt.Contains(owner);
            startMs = _txStartMs;
        }

        try
        {
            while (true)
            {
                var remain = TimeSpan.FromMilliseconds(until - Clock());
                if (remain <= TimeSpan.Zero)
                {
                    why = $"TOT {(int)cap.TotalSeconds} s";
                    break;
                }

                // This sleeps no longer than what is left, so the time-out fires on time rather
                // than up to one step late.
                await Task.Delay(remain < WatchStep ? remain : WatchStep, lease.Token).ConfigureAwait(false);

                string fault;
                try
                {
                    fault = !_connected()
                        ? "PTT: radio offline"
                        : !_amateur(_freqHz())
                            ? "PTT: frequency outside an amateur band"
                            : "";
                }
                catch (Exception ex)
                {
                    fault = "PTT: " + ex.Message;
                }
                misses = fault.Length > 0 ? misses + 1 : 0;
                if (misses >= WatchMisses)
                {
                    why = fault;
                    break;
                }

                // A limit below 1.1 turns the SWR cut-off off.
                if (!judgeSwr || SwrLimit is not { } limitFn) continue;
                double limit;
                try
                {
                    limit = limitFn();
                }
                catch
                {
                    continue;
                }
                if (limit < 1.1) continue;

                SwrReading reading;
                try
                {
                    // A meter read that throws only skips this poll.
                    reading = Swr!();
                }
                catch
                {
                    continue;
                }

                var now = Clock();
                // With key-down at 10000, reports stamped before 10700 are ignored.
                if (reading.AtMs < startMs + SwrSettleMs) continue;
                if (now - reading.AtMs > SwrStaleMs) continue; // dead line: not a reading of this carrier
                lock (_gate)
                {
                    // The window has been replaced, so its token is cancelled and the next delay
                    // ends the loop.
                    if (!ReferenceEquals(_lease, lease)) continue;
                    if (reading.AtMs == _swrLastAt) continue; // a report already weighed: only NEW information counts

                    _swrLastAt = reading.AtMs;
                    if (reading.Swr >= limit)
                    {
                        if (_swrHighN++ == 0) _swrHighSince = reading.AtMs;
                    }
                    else
                    {
                        _swrHighN = 0;
                    }

                    // High reports at 2000, 2600 and 3300 drop the window (1300 ms span). Reports
                    // at 2000 and 3000 only span 1000 ms, which is not enough.
                    if (_swrHighN >= 2 && reading.AtMs - _swrHighSince >= SwrHoldMs)
                    {
                        why = $"SWR {reading.Swr.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}: TX stopped " +
                              $"(limit {limit.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)})";
                    }
                }

                if (why.Length > 0) break;
            }
        }
        catch (OperationCanceledException)
        {
            // No receive is sent and no Dropped is raised here; whoever cancelled handles that.
            return; // cancelled from outside (ReleaseAsync) or by a peer's ownership swap — nobody's business but theirs
        }

        bool wasKeyed;
        lock (_gate)
        {
            if (!ReferenceEquals(_lease, lease)) return; // taken over since: not this window that failed
            wasKeyed = _keyed;
            End();
        }

        // A keyed window, or one ended by a radio fault, sends the radio back to receive.
        if (wasKeyed || why.StartsWith("PTT:", StringComparison.Ordinal)) await SafeRx().ConfigureAwait(false);
        RaiseDropped(owner, why);
    }

    private void RaiseDropped(string owner, string reason)
    {
        // This is a snapshot, so subscribers changing during the loop do not affect this raise.
        var sinks = Dropped;
        if (sinks is null) return;

        foreach (var sink in sinks.GetInvocationList())
        {
            try
            {
                ((Action<string, string>)sink)(owner, reason);
            }
            catch (Exception ex)
            {
                // A faulty sink must not break the window — nor the next sink in the chain.
                try { Fault?.Invoke("PTT dropped handler: " + ex.Message); } catch { }
            }
        }
    }

    /// <param name="keyed">True when this caller will key the radio.</param>
    private CancellationTokenSource? Take(string owner, bool keyed, out string busy)
    {
        lock (_gate)
        {
            if (_owner is not null && _owner != owner)
            {
                busy = "PTT: " + _owner + " is transmitting";
                return null;
            }

            var lease = new CancellationTokenSource();
            var old = _lease;
            // When the same owner re-keys a keyed window, the start time and SWR history are kept.
            // A reservation, a switch from reserved to keyed, or a new owner starts them fresh.
            var newWindow = !keyed || !_keyed || _owner != owner;
            _lease = lease;
            // The same owner reserving over its keyed window leaves the radio keyed.
            _keyed = keyed || (_keyed && _owner == owner);
            _owner = owner;
            if (newWindow)
            {
                _txStartMs = Clock();
                _swrHighN = 0;
                _swrLastAt = long.MinValue; // a new window weighs ITS carrier's reports, not the last one's
            }

            // Cancelling the old lease ends its watcher through the cancellation path, quietly.
            try { old?.Cancel(); } catch (ObjectDisposedException) { }

            busy = "";
            return lease;
        }
    }

    /// <summary>A refused or failed keying forgets only its own window.</summary>
    private void Clear(CancellationTokenSource lease)
    {
        lock (_gate)
        {
            if (ReferenceEquals(_lease, lease)) End();
        }
    }

    /// <summary>Forget the active window. Caller holds the gate and owes the radio a PTT release.</summary>
    private void End()
    {
        if (_lease is not null)
        {
            try { _lease.Cancel(); } catch (ObjectDisposedException) { }
        }

        _lease = null;
        _owner = null;
        _keyed = false;
    }

    private async Task<string> TryRx()
    {
        try
        {
            return await _key(false).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return "RX: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns the radio to receive, retrying a failed attempt while nobody owns the key. If it still
    /// fails, the failure is reported and a slower background pass keeps trying.
    /// </summary>
    private async Task<string> SafeRx()
    {
        var err = await TryRx().ConfigureAwait(false);
        for (var i = 0; i < RxRetries && err.Length > 0; i++)
        {
            await Task.Delay(RxRetryGapMs).ConfigureAwait(false);
            lock (_gate)
            {
                // Someone has taken the key, so sending receive now could cut their transmission
                // off.
                if (_owner is not null) return err;
            }

            err = await TryRx().ConfigureAwait(false);
        }

        if (err.Length == 0) return "";

        try { Fault?.Invoke("PTT off did not go through (" + err + "); trying again"); } catch { }

        // Only one background pass runs at a time. The flag is cleared when it finishes.
        if (Interlocked.Exchange(ref _rxLate, 1) == 0) _ = LateRxAsync();
        return err;
    }

    private async Task LateRxAsync()
    {
        try
        {
            for (var i = 0; i < RxLateRetries; i++)
            {
                await Task.Delay(RxLateGapMs).ConfigureAwait(false);
                lock (_gate)
                {
                    // This stops as soon as anyone owns the key again.
                    if (_owner is not null) return;
                }

                if ((await TryRx().ConfigureAwait(false)).Length == 0)
                {
                    try { Fault?.Invoke("PTT off went through after " + (i + 1) + " more tries"); } catch { }
                    return;
                }
            }

            try { Fault?.Invoke("PTT off never went through: check the radio"); } catch { }
        }
        finally
        {
            Interlocked.Exchange(ref _rxLate, 0);
        }
    }

    /// <summary>
    /// A null owner becomes "". Owners compare trimmed and lower-case, so "Ft8 " and "ft8" are the
    /// same owner.
    /// </summary>
    private static string Norm(string? owner) => (owner ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// A zero or negative cap gives 300 s, 600 s gives 300 s, and 120 s stays 120 s.
    /// </summary>
    private static TimeSpan Cap(TimeSpan maxOn)
        => maxOn <= TimeSpan.Zero || maxOn > HardCap ? HardCap : maxOn;

    /// <summary>
    /// AtMs must come from the same clock as Clock for the settle and stale checks to hold.
    /// </summary>
    public readonly record struct SwrReading(double Swr, long AtMs);
}
