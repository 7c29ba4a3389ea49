namespace HamCommandCenter.Core.Radio;

/// <summary>
/// The Kenwood scope door: CAT frames with framing inside the door, plus raw
/// rig RX/TX PCM streams.
/// </summary>
public interface IScuDoor : IDisposable
{
    string Status { get; }
    bool Connected { get; }

    /// <summary>The door's LAN endpoint. Serial doors return the empty string and port zero.</summary>
    string Host { get; }

    /// <summary>The door's TCP port. Serial doors return zero.</summary>
    int TcpPort { get; }

    /// <summary>Opens (or reopens) the door. True once the streams are usable.</summary>
    bool EnsureConnected();

    /// <summary>One CAT frame out; all response lines back, framing inside the door.</summary>
    Task<List<string>> CommandAsync(string command, CancellationToken ct);

    /// <summary>Raw rig RX PCM into <paramref name="dest"/>; returns the sample count.</summary>
    int ReadRx(Span<short> dest, CancellationToken ct);

    /// <summary>Raw TX PCM at 12 kHz to the rig.</summary>
    void WriteTx(ReadOnlySpan<short> pcm12k);

    /// <summary>Drops any TX PCM not yet sent.</summary>
    void CancelTx();

    /// <summary>
    /// Many CAT frames in one door round trip where the door supports it.
    /// Responses return positionally.
    /// </summary>
    async Task<IReadOnlyList<List<string>>> CommandBatchAsync(
        IReadOnlyList<string> commands, CancellationToken ct)
    {
        // The default sends commands one at a time in order; a failure stops the batch and
        // discards earlier results.
        var result = new List<List<string>>(commands.Count);
        foreach (string command in commands)
            result.Add(await CommandAsync(command, ct).ConfigureAwait(false));
        return result;
    }

    /// <summary>
    /// Default 900 ms of transmit lead; doors may override it.
    /// </summary>
    int TxLeadMs => 900;

    /// <summary>Raw rig RX feeding an external decoder; null stops the feed.</summary>
    void SetRxHearTap(Ft8RxMonitor tap) { }

    /// <summary>
    /// A door's own frequency fast path. False means this door declined.
    /// </summary>
    bool TryFastFreq(long hz) => false;

    /// <summary>
    /// A door's own PTT fast path. False means this door declined.
    /// </summary>
    bool TryFastPtt(bool on) => false;

    /// <summary>
    /// IF-line door: RX and TX pitches are independent, as the rig manages
    /// the transmit offset itself. Default false because a CAT-frame door reads
    /// the one TX CAT pitch, so it can never split.
    /// </summary>
    bool CanSplit => false;

    /// <summary>The rig's own scope on this door; null when the direct spectrum path owns the scope.</summary>
    IRfScopeSource Scope => null;
}
