namespace HamCommandCenter.Core.Radio;

/// <summary>
/// The IC-746's IF scope fill: a 48 kHz span in 850 levels. A fill packet starts with 'I','F' and the
/// span in Hz (Int32, little-endian), followed by the levels, LOW IF FIRST. <see cref="Frame"/> reverses
/// them into the pan's order and centres the frame at the dial plus the mode's passband offset.
/// </summary>
public static class Ic746IfPan
{
    /// <summary>The radio's IF centre, Hz.</summary>
    public const int IfHz = 69011500;
    /// <summary>The IC-746's IF-scope span, Hz.</summary>
    public const int SpanHz = 48000;
    /// <summary>Bins per scope fill.</summary>
    public const int Bins = 850;
    /// <summary>Fill wire size: 'I','F', the Int32 span, then 850 levels.</summary>
    public const int PacketBytes = 6 + Bins;
    /// <summary>The SSB passband centre the Icom sets against the dial.</summary>
    public const int SsbCenterHz = 1500;

    /// <summary>
    /// The signed Hz from the DIAL to the pan's RF centre: <c>−1500</c> in LSB modes, <c>+1500</c> in USB,
    /// packet and data modes, ZERO otherwise (AM / FM / unknown or empty mode).
    /// </summary>
    public static int CenterOffsetHz(string mode)
    {
        string m = (mode ?? "").Trim().ToUpperInvariant();
        if (m.Length == 0) return 0;
        // The LSB checks run first, so "PKTLSB" and "DATA-L" are not caught by the PKT and DATA
        // prefixes below.
        bool lsb = m.StartsWith("LSB", System.StringComparison.Ordinal) || m == "PKTLSB" || m == "DATA-L";
        if (lsb) return -SsbCenterHz;
        if (m.StartsWith("USB", System.StringComparison.Ordinal) || m.StartsWith("PKT", System.StringComparison.Ordinal)
            || m.StartsWith("DATA", System.StringComparison.Ordinal))
            return SsbCenterHz;
        return 0;
    }

    /// <summary>True when <paramref name="packet"/> is a 48 kHz IF fill.</summary>
    public static bool TryLevels(System.ReadOnlySpan<byte> packet, out System.ReadOnlySpan<byte> lowIfFirst)
    {
        lowIfFirst = default;
        if (packet.Length < PacketBytes || packet[0] != (byte)'I' || packet[1] != (byte)'F') return false;
        // A fill with any span other than 48000 is refused, so bins always map to 48 kHz.
        if (System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(packet[2..]) != SpanHz) return false;
        // Levels are LOW IF FIRST on the wire. Do NOT reverse them here.
        lowIfFirst = packet.Slice(6, Bins);
        return true;
    }

    /// <summary>Frame one decoded IF fill.</summary>
    /// <param name="dialHz"><b>RECEIVE</b> — H.A.M.'s real RX frequency.</param>
    /// <param name="centerOffsetHz">
    /// The pan center's deviation from the dial, <see cref="CenterOffsetHz"/> — <c>0</c> outside
    /// SSB. Added to <paramref name="dialHz"/> and clamped at 0.
    /// </param>
    public static RfScopeFrame Frame(uint dialHz, System.ReadOnlySpan<byte> lowIfFirst, int generation,
                                     int centerOffsetHz = 0)
    {
        var bins = new byte[Bins];
        int n = System.Math.Min(Bins, lowIfFirst.Length);
        // Reversing puts the high-IF level in bin 0; with 850 bins, bins[0] = lowIfFirst[849]. A
        // short input leaves the tail bins zero.
        for (int k = 0; k < n; k++) bins[k] = lowIfFirst[n - 1 - k];
        // The sum is done in long and clamped at 0, so a dial of 1000 with offset -1500 gives
        // centre 0 instead of wrapping.
        uint center = (uint)System.Math.Max(0L, dialHz + centerOffsetHz);
        const uint half = SpanHz / 2;
        // The low edge clamps at 0; for centre 14,201,500 the window is 14,177,500..14,225,500.
        uint low = center > half ? center - half : 0u, high = center + half;
        return new RfScopeFrame(generation, center, SpanHz, RfScopeMode.Center, low, high, bins,
                                System.DateTime.UtcNow.Ticks);
    }
}
