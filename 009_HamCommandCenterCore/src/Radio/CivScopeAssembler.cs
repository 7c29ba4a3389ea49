/*
 * Collects the packets of one CI-V scope burst into a single 850-cell frame. TryPush strips the
 * CI-V framing and reads the packet number and packet count as BCD. Packet 1 discards any partial
 * burst, parses the header and allocates a 1024-byte pixel buffer. Later packets that carry the
 * same count append their pixels. Once the announced number of packets is in, Finish resamples the
 * pixels and Reset drops the buffer; the header fields carry over to the next burst.
 */
namespace HamCommandCenter.Core.Radio;
/// <summary>
/// Reassembles a CI-V scope data burst into one <see cref="RfScopeFrame"/>.
/// The first packet carries the header (center or fixed edges); the rest
/// carry pixels. A frame is emitted once the announced packet count is in.
/// </summary>
public sealed class CivScopeAssembler
{
    public int AmpMax { get; set; } = CivScopeFrame.AmpMax;

    byte[]? _pixels;
    int _len;
    int _got;
    int _expect;
    int _seqMax;
    uint _center;
    uint _low, _high;
    int _span = 20_000;
    RfScopeMode _mode;

    public bool TryPush(ReadOnlySpan<byte> civ, int generation, out RfScopeFrame? frame)
    {
        frame = null;
        if (!SlicePayload(civ, out var data) || data.Length < 4)
            return false;
        // The first payload byte is not read; 0x11 decodes as 11.
        int seq = BcdByte(data[1]);
        int max = BcdByte(data[2]);
        if (max <= 0 || seq <= 0)
            return false;
        var rest = data[3..];
        if (seq == 1)
        {
            _seqMax = max;
            _expect = max;
            _got = 1;
            _len = 0;
            _pixels = new byte[CivScopeFrame.MaxPixels];
            ParseHeader(rest);
            if (_got < _expect)
                return false;
            // A one-packet burst carries its pixels after the 11 header bytes.
            if (rest.Length > 11)
            {
                int m = Math.Min(rest.Length - 11, _pixels.Length);
                rest.Slice(11, m).CopyTo(_pixels);
                _len = m;
            }
            frame = Finish(generation);
            Reset();
            return true;
        }

        // A continuation packet with no open burst, or with a different count, is ignored and
        // changes no state.
        if (_pixels is null || max != _seqMax)
            return false;
        // Copying is capped at the room left in the 1024-byte buffer, so surplus pixels are
        // dropped.
        int n = Math.Min(rest.Length, _pixels.Length - _len);
        if (n > 0)
            rest[..n].CopyTo(_pixels.AsSpan(_len));
        _len += Math.Max(0, n);
        _got++;
        if (_got < _expect)
            return false;
        frame = Finish(generation);
        Reset();
        return true;
    }

    void ParseHeader(ReadOnlySpan<byte> data)
    {
        if (data.Length < 1)
            return;
        // When header byte 0 is 1, bytes 1–5 are the low edge and bytes 6–10 the high edge;
        // otherwise bytes 1–5 are the center and bytes 6–10 the span.
        if (data[0] == 1 && data.Length >= 11)
        {
            _mode = RfScopeMode.Fixed;
            _low = CivScopeFrame.Bcd5ToHz(data.Slice(1, 5));
            _high = CivScopeFrame.Bcd5ToHz(data.Slice(6, 5));
            // Equal or inverted edges leave the earlier _span and _center in place; 14,000,000 to
            // 14,350,000 gives span 350,000 and center 14,175,000.
            if (_high > _low)
            {
                _span = (int)(_high - _low);
                _center = _low + (uint)(_span / 2);
            }
        }
        else if (data.Length >= 11)
        {
            _mode = RfScopeMode.Center;
            _center = CivScopeFrame.Bcd5ToHz(data.Slice(1, 5));
            uint span = CivScopeFrame.Bcd5ToHz(data.Slice(6, 5));
            // An out-of-range span keeps the previous one (20,000 at start); center 7,100,000 with
            // span 100,000 gives edges 7,050,000 and 7,150,000.
            if (span > 0 && span < 5_000_000)
                _span = (int)span;
            uint half = (uint)(_span / 2);
            _low = _center > half ? _center - half : 0u;
            _high = _center + half;
        }

        // A center outside 30 kHz–75 MHz, including the 0 that bad BCD yields, is rebuilt from the
        // low edge.
        if (_center is < 30_000 or > 75_000_000)
            _center = _low + (uint)(_span / 2);
    }

    RfScopeFrame Finish(int generation)
    {
        var src = _pixels ?? Array.Empty<byte>();
        int n = Math.Min(src.Length, _len > 1 ? _len : CivScopeFrame.Pixels);
        int last = Math.Max(1, n - 1);
        var outBuf = new byte[850];
        // Resample the received pixels onto the 850-cell display, scaling
        // 0..AmpMax to 0..255.
        int ampMax = AmpMax > 0 ? AmpMax : CivScopeFrame.AmpMax;
        // Full scale AmpMax maps to 255; with the default 160, a raw value of 80 becomes 128.
        double scale = 255d / ampMax;
        for (int i = 0; i < outBuf.Length; i++)
        {
            // Cell i lands between two source pixels; interpolate between them.
            double at = (double)(i * last) / Math.Max(1, outBuf.Length - 1);
            int lo = (int)at;
            int hi = Math.Min(last, lo + 1);
            double frac = at - lo;
            double v = (src[lo] + (src[hi] - src[lo]) * frac) * scale;
            outBuf[i] = (byte)Math.Clamp((int)Math.Round(v), 0, 255);
        }

        if (outBuf.Length > 1)
            outBuf[0] = outBuf[1];
        return new RfScopeFrame(generation, _center, _span, _mode, _low, _high, outBuf,
                                DateTime.UtcNow.Ticks);
    }

    void Reset()
    {
        _pixels = null;
        _len = 0;
        _got = 0;
        _expect = 0;
        _seqMax = 0;
    }

    static bool SlicePayload(ReadOnlySpan<byte> civ, out ReadOnlySpan<byte> payload)
    {
        payload = default;
        int i = 0;
        // Leading FE bytes are skipped while at least seven bytes remain, so i ends on the first
        // address byte and j on the command two bytes later.
        while (i + 6 < civ.Length && civ[i] == 0xFE)
            i++;
        if (i + 4 >= civ.Length)
            return false;
        int j = i + 2;
        if (j + 2 >= civ.Length || civ[j] != CivScopeFrame.CmdSpectrum || civ[j + 1] != CivScopeFrame.SubData)
            return false;
        j += 2;
        int end = civ.Length;
        if (civ[end - 1] == 0xFD)
            end--;
        int start = j;
        payload = civ[start..end];
        return payload.Length >= 3;
    }

    static int BcdByte(byte b)
    {
        int hi = (b >> 4) & 0xF, lo = b & 0xF;
        // A byte that is not valid BCD, such as 0xA5, is returned raw as 165.
        if (hi > 9 || lo > 9)
            return b;
        return hi * 10 + lo;
    }
}
