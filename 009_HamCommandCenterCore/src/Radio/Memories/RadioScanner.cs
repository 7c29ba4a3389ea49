namespace HamCommandCenter.Core.Radio.Memories;

public enum ScanState { Off, Settling, Listening, Holding }

/// <summary>How the scanner measures and waits. <c>DwellMs</c> is how long it listens at a
/// quiet channel before moving on; <c>ResumeMs</c> is how long past the last sniff of signal
/// it waits before it believes the conversation is over. A rig with no S-meter (WSJT, playback)
/// dwells the full <c>DwellMs</c> too.</summary>
public sealed record ScanSettings
{
    public int SettleMs { get; init; } = 150;
    public int DwellMs { get; init; } = 300;
    public double ThresholdDb { get; init; } = -42;
    public int ResumeMs { get; init; } = 2000;
    public bool StopOnSignal { get; init; }
}

/// <summary>Channel-to-channel logic with no threads or clocks inside; the caller passes
/// the time in, so resume and wrap can be checked here.</summary>
public sealed class RadioScanner
{
    public string ChannelId { get; private set; } = "";
    public ScanSettings Settings { get; set; } = new();
    public ScanState State { get; private set; } = ScanState.Off;

    public bool Running => State != ScanState.Off;

    long _until;
    long _lastAbove;

    /// <summary>Start just after <paramref name="fromId"/> if it is on the list, else at the top.</summary>
    public MemChannel? Start(IReadOnlyList<MemChannel> list, long now, string? fromId = null)
    {
        if (list.Count == 0) { Stop(); return null; }
        // An unknown fromId makes Next return index 0, so the scan starts at the top.
        var first = fromId == null ? list[0] : Next(list, fromId);
        Go(first, now);
        return first;
    }

    public void Stop()
    {
        State = ScanState.Off;
        ChannelId = "";
    }

    void Go(MemChannel ch, long now)
    {
        ChannelId = ch.Id;
        State = ScanState.Settling;
        // A negative SettleMs counts as zero.
        _until = now + Math.Max(0, Settings.SettleMs);
    }

    static MemChannel Next(IReadOnlyList<MemChannel> list, string id)
    {
        var at = -1;
        for (var i = 0; i < list.Count; i++)
            if (list[i].Id == id) { at = i; break; }
        // When the id is not found, at stays -1 and (at + 1) picks the first channel; the modulo
        // wraps from the last channel to the first.
        return list[(at + 1) % list.Count];
    }

    /// <summary>One poll. Returns the channel to <b>tune</b> to, or null when nothing should be
    /// retuned. A return value is a directive; the caller’s CAT send is what makes it real.</summary>
    public MemChannel? Tick(IReadOnlyList<MemChannel> list, long now, double? levelDb)
    {
        if (State == ScanState.Off) return null;
        if (list.Count == 0) { Stop(); return null; }
        // A null level never counts as loud, so a rig with no meter never holds and moves on after
        // each dwell.
        var loud = levelDb is { } db && db >= Settings.ThresholdDb;

        switch (State)
        {
            case ScanState.Settling:
                // No level is checked while settling, so a reading taken during the retune cannot
                // start a hold.
                if (now < _until) return null;
                State = ScanState.Listening;
                // At least 1 ms keeps a zero DwellMs from moving on during the same tick that
                // settling ends.
                _until = now + Math.Max(1, Settings.DwellMs);
                // Falls through so a signal already present on the first listening tick holds at
                // once.
                goto case ScanState.Listening;

            case ScanState.Listening:
                if (loud) { State = ScanState.Holding; _lastAbove = now; return null; }
                if (now < _until) return null;
                break;

            case ScanState.Holding:
                if (loud) { _lastAbove = now; return null; }
                // With StopOnSignal set, a hold never times out; the scanner stays until Stop or
                // Start is called. Otherwise, with a ResumeMs of 2000, the last loud reading at
                // 10,000 means a move at 12,000 or later.
                if (Settings.StopOnSignal || now - _lastAbove < Settings.ResumeMs) return null;
                break; // silent for ResumeMs
        }

        // If the current channel has left the list, for example after being marked skip, Next
        // restarts from the top.
        var next = Next(list, ChannelId);
        Go(next, now);
        return next;
    }
}
