namespace HamCommandCenter.Core.Radio.Sdr;

/// <summary>
/// One block of the radio's complex baseband.
/// </summary>
public delegate void IqBlock(ReadOnlySpan<byte> iq);
