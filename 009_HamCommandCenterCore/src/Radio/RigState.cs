namespace HamCommandCenter.Core.Radio;
/// <summary>
/// The small amount of rig state a remote client shows and reasons about:
/// which VFOs, the active one, split, per-VFO modes, transmit, and the
/// meters. Pure data — equality-comparable so the controller remote can
/// tell when anything changed without re-reading twelve properties.
///
/// A frequency of zero means unknown, not 0.000 MHz.
/// </summary>
public sealed record RigState(
    ulong   FreqA,
    ulong   FreqB,
    string  ActiveVfo,
    bool    Split,
    string  ModeA,
    string  ModeB,
    bool    Ptt,
    double? SMeterDb,
    double  PoWatts,
    double  Swr,
    double  Alc,
    double  Comp,
    bool    HasRxMeters = false)
{
    // The not-known-yet state: zero frequencies, VFO A, no modes, no meters.
    public static RigState Empty { get; } = new(0, 0, "A", false, "", "", false, null, 0, 0, 0, 0, false);
}
