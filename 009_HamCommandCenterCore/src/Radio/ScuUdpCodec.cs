/*
 * Builds and parses key-masked packets with a 14-byte header. Encode writes two 0x5A bytes, a
 * little-endian length, a fixed 0x00 0x01, the sequence number, and header fields XORed with a key
 * byte that is stored unmasked at index 11. Each payload byte is then XORed with the key and G(i).
 * Decode checks every header byte it can recompute, then applies the same XOR to recover the
 * payload.
 */
namespace HamCommandCenter.Core.Radio;

internal static class ScuUdpCodec
{
    static readonly byte[] Offsets = [0, 0xFF, 0xFE, 5];

    /// <summary>
    /// Mask for payload index i: 4*(i/4)+6 plus a per-slot offset, cut to one byte (+ binds before
    /// &amp;). For i=0..4 this gives 6, 5, 4, 11, 10.
    /// </summary>
    public static byte G(int i) => (byte)(4 * (i / 4) + 6 + Offsets[i % 4] & 0xFF);

    public static byte[] Encode(byte seq, byte channel, byte msgType, byte key, byte[] plain)
    {
        var n = plain.Length;
        var p = new byte[14 + n];
        p[0] = p[1] = 0x5A;
        // The length counts the 10 header bytes after index 3 plus the payload, so the total
        // packet size is this value plus 4.
        p[2] = (byte)(10 + n); p[3] = (byte)((10 + n) >> 8); p[4] = 0x00; p[5] = 0x01;
        p[6] = seq;
        p[7] = (byte)(key ^ seq ^ 0xFC);
        p[8] = (byte)(key ^ channel);
        p[9] = (byte)(key ^ 0x03);
        p[10] = (byte)(key ^ msgType);
        p[11] = key;
        p[12] = (byte)(key ^ (byte)n);
        p[13] = (byte)(key ^ (0x07 ^ (byte)(n >> 8)));
        for (var i = 0; i < n; i++)
            p[14 + i] = (byte)(plain[i] ^ key ^ G(i));
        return p;
    }

    public readonly record struct Header(byte Seq, byte Channel, byte Type, byte Key, int Len);

    public static (Header Header, byte[] Plain) Decode(byte[] packet)
    {
        if (packet.Length < 14 || packet[0] != 0x5A || packet[1] != 0x5A
            || packet[4] != 0x00 || packet[5] != 0x01)
            throw new System.IO.IOException("bad SCU packet");
        var embedded = packet[2] | (packet[3] << 8);
        // The length must match exactly. A value of 10 means an empty payload.
        if (embedded + 4 != packet.Length || embedded < 10)
            throw new System.IO.IOException("bad SCU packet");
        var key = packet[11];
        var seq = packet[6];
        // Channel and type carry data, so only these bytes and the length bytes can be checked
        // against the key.
        if (packet[7] != (byte)(key ^ seq ^ 0xFC) || packet[9] != (byte)(key ^ 0x03))
            throw new System.IO.IOException("bad SCU packet");
        var n = embedded - 10;
        if (packet[12] != (byte)(key ^ (byte)n)
            || packet[13] != (byte)(key ^ (0x07 ^ (byte)(n >> 8))))
            throw new System.IO.IOException("bad SCU packet");
        var plain = new byte[n];
        for (var i = 0; i < n; i++)
            plain[i] = (byte)(packet[14 + i] ^ key ^ G(i));
        return (new Header(seq, (byte)(packet[8] ^ key), (byte)(packet[10] ^ key), key, n), plain);
    }
}
