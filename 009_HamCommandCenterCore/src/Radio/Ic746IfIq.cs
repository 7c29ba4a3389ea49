using System.Buffers.Binary;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// The IF I/Q stream — complex samples of the pan around the receive frequency. One UDP datagram,
/// little-endian on the wire:
///
/// <code>
/// off  size  name           notes
///  0    2    magic          'I','Q'
///  2    1    version        = 1
///  3    1    flags          bit0 = GAP (the buffer ran dry and is zero-filled)
///  4    4    seq            uint32, + per packet
///  8    8    utc_ticks      of THE FIRST SAMPLE in the payload
/// 16    4    rate           = 48000
/// 20    4    if_hz          the radio's IF centre
/// 24    2    n              samples
/// </code>
/// Payload: <c>n</c> complex samples, <b>real then imaginary, little-endian Int16</b>.
/// </summary>
public static class Ic746IfIq
{
    public const byte Version = 1;
    public const int HeaderBytes = 26;
    public const int Rate = 48_000;

    public const byte HelloProbe = 0;
    public const byte HelloSend = 1;

    public static bool TryParse(System.ReadOnlySpan<byte> p, out Packet packet)
    {
        packet = default;
        // A header shorter than 26 bytes, a wrong magic or a version other than 1 rejects the
        // packet.
        if (p.Length < HeaderBytes || p[0] != (byte)'I' || p[1] != (byte)'Q' || p[2] != Version) return false;
        int rate = BinaryPrimitives.ReadInt32LittleEndian(p[16..]);
        if (rate != Rate) return false;
        int n = BinaryPrimitives.ReadUInt16LittleEndian(p[24..]);
        // Each complex sample is 4 bytes (two Int16), so n = 240 needs at least 26 + 960 = 986
        // bytes; trailing bytes are ignored.
        if (p.Length < HeaderBytes + n * 4) return false;
        long ticks = BinaryPrimitives.ReadInt64LittleEndian(p[8..]);
        // Ticks outside DateTime's range would make the DateTimeOffset constructor throw, so they
        // are rejected here.
        if (ticks < System.DateTime.MinValue.Ticks || ticks > System.DateTime.MaxValue.Ticks) return false;
        var payload = p.Slice(HeaderBytes, n * 4);
        System.ReadOnlySpan<short> iq;
        if (System.BitConverter.IsLittleEndian)
            iq = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(payload);
        else
        {
            // Big-endian hosts pay for a byte-swapped copy, so Iq then no longer aliases the
            // input.
            var tmp = new short[n * 2];
            for (int i = 0; i < tmp.Length; i++) tmp[i] = BinaryPrimitives.ReadInt16LittleEndian(payload[(2 * i)..]);
            iq = tmp;
        }
        packet = new Packet(BinaryPrimitives.ReadUInt32LittleEndian(p[4..]),
            new System.DateTimeOffset(ticks, System.TimeSpan.Zero), rate,
            BinaryPrimitives.ReadInt32LittleEndian(p[20..]), (p[3] & 1) != 0, iq);
        return true;
    }

    /// <summary>One decoded packet — a view over the caller's buffer, so read it before the next
    /// receive overwrites it.</summary>
    public readonly ref struct Packet
    {
        public Packet(uint seq, System.DateTimeOffset utc, int rate, int ifHz, bool gap, System.ReadOnlySpan<short> iq)
        { Seq = seq; Utc = utc; Rate = rate; IfHz = ifHz; Gap = gap; Iq = iq; }
        public uint Seq { get; }
        public System.DateTimeOffset Utc { get; }
        public int Rate { get; }
        public int IfHz { get; }
        public bool Gap { get; }
        public System.ReadOnlySpan<short> Iq { get; }
    }
}
