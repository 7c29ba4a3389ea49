using System.Buffers.Binary;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// Shared scope-frame decoder. It reads the span nibble, the centre frequency and the span-mode
/// flag from fixed offsets in the frame. The 850 amplitude bins are byte-inverted before use
/// (<c>~raw</c>), so that larger values mean "stronger signal".
///
/// <para>This class is pure: no I/O, no state. Callers own pacing and transport.</para>
/// </summary>
public static class ScuScopeFrame
{
    /// <summary>Amplitude bins per scope frame.</summary>
    public const int Bins = 850;

    public const int ParamOff = 2888;      // "OSCU" tag; u32 LE centre Hz follows at 2892
    public const int DataOff = 2900;
    public const int SpanOff = 2932;  // 0>1k 1>2k 2>5k 3>10k 4>20k 5>50k 6>100k 7>200k 8>500k 9>1M Hz
    public const int ModeOff = 2952;  // 0x02 = Fixed, else Center
    public const int BcdVfoOff = 2964;     // centre Hz, packed BCD5, big-endian
    public const int LiveVfoOff = 3032;    // u32 BE — the radio's VFO
    public const int FixedStartOff = 3044; // span-start Hz, u32 BE — the Fixed-mode source
    public const int RadioSyncOff = 4080;  // framing sync, not scope data
    /// <summary>The span reported when the frame carries no valid span index.</summary>
    public const int DefaultSpanHz = 200_000;
    /// <summary>Span-mode flag: this frame is the Fixed-mode sub-span.</summary>
    public const byte FixedModeFlag = 0x02;

    private static ReadOnlySpan<byte> OscuTag => "OSCU"u8;
    private static ReadOnlySpan<byte> RadioSync => [0xFF, 0x01, 0xEE, 0x01, 0xFF, 0x01, 0xEE, 0x01,
                                                    0xFF, 0x01, 0xEE, 0x01, 0xFF, 0x01, 0xEE, 0x01];

    /// <summary>Decode one scope frame. Returns false if the frame cannot be a valid scope frame.</summary>
    public static bool TryDecode(ReadOnlySpan<byte> frame, int generation,
                                 out RfScopeFrame? decoded)
    {
        decoded = null;
        // Only 850 bytes are needed for the bins. All later fields check the frame length on their
        // own and fall back when the frame is too short.
        if (frame.Length < Bins) return false;
        // Frames shorter than SpanOff+1 report DefaultSpanHz. Only the low nibble is read, so the
        // high nibble of the span byte is ignored.
        int spanHz = frame.Length > SpanOff ? SpanHz(frame[SpanOff] & 0x0F) : DefaultSpanHz;
        uint centerHz = CenterHz(frame);
        bool fixedFlag = frame.Length > ModeOff && frame[ModeOff] == FixedModeFlag;
        uint fixedStart = FixedStartHz(frame);
        uint lowHz, highHz;
        RfScopeMode mode = RfScopeMode.Center;
        // Fixed mode needs both the flag and an in-band start. A flagged frame with no usable
        // start falls back to Center framing.
        if (fixedFlag && InBand(fixedStart))
        {
            mode = RfScopeMode.Fixed;
            lowHz = fixedStart;
            highHz = fixedStart + (uint)spanHz;
            // Keeps the centre in band, e.g. a start of 14_000_000 with a 200_000 span gives a
            // centre of 14_100_000.
            if (!InBand(centerHz)) centerHz = fixedStart + (uint)(spanHz / 2);
        }
        else
        {
            uint half = (uint)(spanHz / 2);
            // Clamps at zero instead of letting the uint wrap when the centre is below half the
            // span, for example when CenterHz returned 0.
            lowHz = centerHz > half ? centerHz - half : 0;
            // With no in-band centre, the window is [0, spanHz], so the width still equals the
            // span.
            highHz = InBand(centerHz) ? centerHz + half : lowHz + (uint)spanHz;
        }
        var bins = new byte[Bins];
        for (int i = 0; i < Bins; i++)
        {
            // Bin 0 takes its raw byte from offset 1, so bins 0 and 1 always hold the same value;
            // the raw byte at offset 0 is never used.
            var raw = frame[i == 0 ? 1 : i];
            bins[i] = (byte)((~raw) & 0xFF);
        }
        decoded = new RfScopeFrame(generation, centerHz, spanHz, mode, lowHz, highHz,
                                   bins, DateTime.UtcNow.Ticks);
        return true;
    }

    /// <summary>Span Hz from the span index; out-of-range indices give <see cref="DefaultSpanHz"/>.</summary>
    public static int SpanHz(int nibble) =>
        nibble is >= 0 and < 10 ? SpanTable[nibble] : DefaultSpanHz;

    /// <summary>Span nibble for a Hz value (nearest entry of <see cref="SpanTable"/>).</summary>
    public static int SpanIndex(int spanHz)
    {
        // Starts at index 7 (200_000), which is the entry matching DefaultSpanHz. Strict < keeps
        // the lower index on ties, e.g. 1_500 maps to index 0 (1_000).
        int best = 7, bestDiff = int.MaxValue;
        for (int i = 0; i < SpanTable.Length; i++)
        {
            int diff = Math.Abs(SpanTable[i] - spanHz);
            if (diff < bestDiff) { bestDiff = diff; best = i; }
        }
        return best;
    }

    /// <summary>Scope centre frequency in Hz, priority order: radio VFO u32 BE @3032 →
    /// u32 LE @2892 (OSCU form) → BCD5 @2964 → 0.</summary>
    public static uint CenterHz(ReadOnlySpan<byte> frame)
    {
        // Reading the VFO needs 3036 bytes, which is LiveVfoOff + 4.
        if (frame.Length >= 3036)
        {
            uint live = BinaryPrimitives.ReadUInt32BigEndian(
                frame.Slice(LiveVfoOff, frame.Length - LiveVfoOff));
            if (InBand(live)) return live;
        }
        // The little-endian centre is read only when the OSCU tag is present, because without the
        // tag those bytes are not a centre.
        if (IsOscu(frame) && frame.Length >= 2896)
        {
            uint le = BinaryPrimitives.ReadUInt32LittleEndian(
                frame.Slice(2892, frame.Length - 2892));
            if (InBand(le)) return le;
        }
        if (frame.Length >= BcdVfoOff + 5)
        {
            uint bcd = Bcd5(frame.Slice(BcdVfoOff, 5));
            if (InBand(bcd)) return bcd;
        }
        return 0;
    }

    /// <summary>Fixed-mode span start (Hz, u32 BE @3044); 0 when short or out of band.</summary>
    public static uint FixedStartHz(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < FixedStartOff + 4) return 0;
        uint hz = BinaryPrimitives.ReadUInt32BigEndian(
            frame.Slice(FixedStartOff, frame.Length - FixedStartOff));
        return InBand(hz) ? hz : 0;
    }

    /// <summary>True when the frame carries the "OSCU" tag at 2888 — required before trusting
    /// the 2892 u32 centre.</summary>
    public static bool IsOscu(ReadOnlySpan<byte> frame) =>
        frame.Length >= ParamOff + 4 && frame.Slice(ParamOff, 4).SequenceEqual(OscuTag);

    /// <summary>True when the 16-byte sync pattern <c>FF 01 EE 01 …</c> sits at
    /// <see cref="RadioSyncOff"/>, i.e. the frame carries framing rather than scope data.
    /// </summary>
    public static bool IsRadioScope(ReadOnlySpan<byte> frame)
    {
        if (frame.Length >= RadioSyncOff + RadioSync.Length &&
            frame.Slice(RadioSyncOff, RadioSync.Length).SequenceEqual(RadioSync))
            return true;
        return false;
    }

    /// <summary>
    /// Every frequency source, including fixedStart and Bcd5 results, passes through this 30 kHz to
    /// 75 MHz check. A zero therefore means "absent".
    /// </summary>
    public static bool InBand(uint hz) => hz >= 30_000 && hz <= 75_000_000;

    /// <summary>5-byte packed BCD, big-endian; any non-decimal nibble → 0 (invalid).</summary>
    private static uint Bcd5(ReadOnlySpan<byte> packed)
    {
        uint hz = 0;
        for (int i = 0; i < packed.Length; i++)
        {
            uint hi = (uint)((packed[i] >> 4) & 0x0F), lo = (uint)(packed[i] & 0x0F);
            // Returning 0 marks the value invalid, because 0 fails InBand.
            if (hi > 9 || lo > 9) return 0;
            // Each byte adds two decimal digits, e.g. 00 14 07 40 00 gives 14_074_000.
            hz = hz * 100 + hi * 10 + lo;
        }
        return hz;
    }

    /// <summary>Span table (nibble → Hz).</summary>
    public static readonly int[] SpanTable = [1_000, 2_000, 5_000, 10_000, 20_000, 50_000,
                                              100_000, 200_000, 500_000, 1_000_000];
}
