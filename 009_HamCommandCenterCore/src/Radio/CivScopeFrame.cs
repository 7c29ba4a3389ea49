namespace HamCommandCenter.Core.Radio;
/// <summary>
/// CI-V scope command constants and helpers. Scope data arrives as a
/// sequence of packets starting at 1; the header rides the first packet
/// and the pixels follow in the rest.
/// </summary>
public static class CivScopeFrame
{
    public const byte CmdSpectrum = 0x27;
    public const byte SubData = 0x00;
    public const byte SubOutput = 0x11;
    public const int Pixels = 475;
    /// <summary>
    /// Highest packet sequence number in a USB burst.
    /// </summary>
    public const int UsbSeqMax = 11;
    /// <summary>
    /// Raw pixel amplitude at full scale; the assembler scales this to 255.
    /// </summary>
    public const byte AmpMax = 0xA0; // 160 — full scale
    public const int MaxPixels = 1024;
    public const byte SubScope = 0x10;

    /// <summary>27 10 01 — scope on.</summary>
    public static byte[] ScopeOn(byte to = 0x94, byte from = 0xE0)
        => new byte[] { 0xFE, 0xFE, to, from, CmdSpectrum, SubScope, 0x01, 0xFD };

    public static byte[] OutputOn(byte to = 0x94, byte from = 0xE0)
        => new byte[] { 0xFE, 0xFE, to, from, CmdSpectrum, SubOutput, 0x01, 0xFD };

    public static byte[] OutputOff(byte to = 0x94, byte from = 0xE0)
        => new byte[] { 0xFE, 0xFE, to, from, CmdSpectrum, SubOutput, 0x00, 0xFD };

    /// <summary>
    /// Replay a captured burst (a list of CI-V packets) through the
    /// assembler. Returns true and the last completed frame, if any.
    /// </summary>
    public static bool TryDecodeBurst(IReadOnlyList<byte[]> packets, int generation, out RfScopeFrame? frame)
    {
        frame = null;
        if (packets is null || packets.Count == 0)
            return false;
        var asm = new CivScopeAssembler();
        RfScopeFrame? last = null;
        foreach (var pkt in packets)
            if (asm.TryPush(pkt, generation, out var f))
                last = f;
        if (last is null)
            return false;
        frame = last;
        return true;
    }

    /// <summary>BCD5 → hertz (5 bytes, least significant digit pair first).</summary>
    public static uint Bcd5ToHz(ReadOnlySpan<byte> b)
    {
        // Short or non-decimal input gives 0, the unknown frequency.
        if (b.Length < 5)
            return 0;
        uint hz = 0;
        // The last byte holds the highest digits: 00 00 07 14 00 gives 14,070,000 Hz.
        for (int i = 4; i >= 0; i--)
        {
            uint hi = (uint)((b[i] >> 4) & 0xF);
            uint lo = (uint)(b[i] & 0xF);
            if (hi > 9 || lo > 9)
                return 0;
            hz = hz * 100 + hi * 10 + lo;
        }

        return hz;
    }

    public static void HzToBcd5(uint hz, Span<byte> dest)
    {
        dest.Clear();
        // Digits above ten are dropped, since five bytes hold at most 9,999,999,999.
        for (int i = 0; i < 5 && i < dest.Length; i++)
        {
            int lo = (int)(hz % 10);
            hz /= 10;
            int hi = (int)(hz % 10);
            hz /= 10;
            dest[i] = (byte)((hi << 4) | lo);
        }
    }
}
