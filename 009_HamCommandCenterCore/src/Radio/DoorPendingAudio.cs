namespace HamCommandCenter.Core.Radio;

/// <summary>
/// What a digital mode holds until the door answers. It is never handed out as a
/// working radio: TryStart always declines, so every mode falls back to its own
/// no-audio diagnostic, and its reads return no samples.
/// </summary>
public sealed class DoorPendingAudio : IFt8AudioIo
{
    public const string Waiting = "waiting for the radio's door";

    /// <summary>
    /// The rate is fixed at 12 kHz, matching the pcm12k format expected by Write.
    /// </summary>
    public int SampleRate => 12000;
    public string Hint => "door";

    public bool TryStart(out string error)
    {
        error = Waiting;
        return false;
    }

    public void Stop() { }

    public int Read(Span<short> dest, CancellationToken ct)
    {
        // Waiting up to 100 ms keeps a reader loop from spinning while still ending quickly on
        // cancel.
        ct.WaitHandle.WaitOne(100);
        return 0;
    }

    public void Write(ReadOnlySpan<short> pcm12k) { }
    public void CancelTx() { }
    public void Dispose() { }
}
