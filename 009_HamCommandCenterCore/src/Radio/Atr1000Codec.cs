/*
 * Builds and parses the binary frames exchanged over the ATR dashboard socket. Each frame is 0xFF,
 * a command byte, a one-byte payload length, then the payload. Frame and its small wrappers
 * produce outgoing requests, and TryRead cuts a byte stream into whole frames. The TryMeter,
 * TryMemoryInfo, TryMemoryStatus and TryTuneMode decoders read fields at fixed offsets of a
 * complete frame, header included. Multi-byte fields are little-endian.
 */
using System.Buffers.Binary;

namespace HamCommandCenter.Core.Radio;

/// <summary>ATR DASHBOARD WebSocket protocol constants and frame helpers.</summary>
public static class Atr1000Codec
{
    public const byte Flag = 0xFF;
    public const byte Sync = 0x01;
    public const byte Meter = 0x02;
    public const byte TuneStatus = 0x03;
    public const byte TuneMode = 0x04;
    public const byte Relay = 0x05;
    public const byte MemoryStatus = 0x06;
    public const byte MemoryInfo = 0x07;
    public const byte MemoryApply = 0x08;
    public const byte SystemInfo = 0x0D;
    public const byte TestReplay = 0xFD;
    public const byte Test = 0xFE;
    public const byte ModeReset = 0x00;
    public const byte ModeMem = 0x01;
    public const byte ModeFull = 0x02;
    public const byte ModeFine = 0x03;

    /// <summary>Build FF cmd len payload.</summary>
    public static byte[] Frame(byte cmd, ReadOnlySpan<byte> payload)
    {
        // The header is three bytes. The length byte holds payload.Length cast to byte, so only
        // payloads of up to 255 bytes round-trip through TryRead.
        var outBuf = new byte[3 + payload.Length];
        outBuf[0] = Flag;
        outBuf[1] = cmd;
        outBuf[2] = (byte)payload.Length;
        payload.CopyTo(outBuf.AsSpan(3));
        return outBuf;
    }

    public static byte[] SyncFrame() => Frame(Sync, ReadOnlySpan<byte>.Empty);

    public static byte[] TestReplayFrame() => Frame(TestReplay, ReadOnlySpan<byte>.Empty);

    public static byte[] ApplyMemory(byte id) => Frame(MemoryApply, [id]);

    public static byte[] SetInline(bool on) => Frame(TuneStatus, [(byte)(on ? 1 : 0)]);

    public static byte[] SetTuneMode(byte mode) => Frame(TuneMode, [mode]);

    /// <summary>Raw VSWR * 100; values below 100 are returned unchanged.</summary>
    public static double SwrFromRaw(ushort raw)
    {
        // Small readings pass through as they are: raw 150 gives 1.5, but raw 95 stays 95.
        if (raw < 100) return raw;
        return raw / 100.0;
    }

    /// <summary>
    /// Reads one frame from the front of a stream buffer, and consumed tells the caller how many
    /// bytes to drop. It drops everything when no 0xFF is present, the bytes before the first 0xFF
    /// when the data does not start with one, and the whole frame on success. False with consumed 0
    /// means the frame is incomplete and more data is needed; for example 10 FF ... returns false
    /// with consumed 1.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> data, out int consumed, out byte cmd, out ReadOnlySpan<byte> payload)
    {
        consumed = 0;
        cmd = 0;
        payload = default;
        if (data.Length == 0) return false;
        int flag = data.IndexOf(Flag);
        if (flag < 0)
        {
            consumed = data.Length;
            return false;
        }
        if (flag > 0)
        {
            consumed = flag;
            return false;
        }
        if (data.Length < 3) return false;
        byte len = data[2];
        // A payload length byte of 7 gives a 10-byte frame.
        int total = 3 + len;
        if (data.Length < total) return false;
        cmd = data[1];
        payload = data.Slice(3, len);
        consumed = total;
        return true;
    }

    public static bool TryMeter(ReadOnlySpan<byte> frame, out double swr, out int fwd, out int maxFwd)
    {
        swr = 0;
        fwd = 0;
        maxFwd = 0;
        // Offsets count from the 0xFF, so payload byte 0 at offset 3 is skipped. The three
        // little-endian words sit at offsets 4 to 9.
        if (frame.Length < 10 || frame[1] != Meter) return false;
        swr = SwrFromRaw(BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(4, 2)));
        fwd = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(6, 2));
        maxFwd = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(8, 2));
        return true;
    }

    public static bool TryMemoryInfo(ReadOnlySpan<byte> frame, out AtrMemory slot)
    {
        slot = default;
        if (frame.Length < 13 || frame[1] != MemoryInfo) return false;
        int id = frame[3];
        int sw = frame[4];
        int ind = frame[5];
        double uh = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(6, 2)) / 100.0;
        int cap = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(8, 2));
        double pf = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(10, 2)) * 0.001;
        int mask = frame[12];
        slot = new AtrMemory(id, mask, sw, ind, pf, uh, cap);
        // slot is filled even when this returns false, and an id of zero counts as no usable slot.
        return id > 0;
    }

    public static bool TryMemoryStatus(ReadOnlySpan<byte> frame, out int id, out double mhz, out int max)
    {
        id = 0;
        mhz = 0;
        max = 0;
        if (frame.Length < 7 || frame[1] != MemoryStatus) return false;
        id = frame[3];
        // The raw word is scaled by 0.001, so 14074 reads as 14.074, and the 16-bit field tops out
        // at 65.535.
        mhz = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(4, 2)) * 0.001;
        max = frame[6];
        return true;
    }

    public static bool TryTuneMode(ReadOnlySpan<byte> frame, out byte mode)
    {
        mode = 0;
        if (frame.Length < 4 || frame[1] != TuneMode) return false;
        mode = frame[3];
        return true;
    }

    public static string ReadString(ReadOnlySpan<byte> frame, int offset, int size = 20)
    {
        // An out-of-range offset yields an empty string instead of throwing.
        if (offset < 0 || offset >= frame.Length) return "";
        int end = Math.Min(size, frame.Length - offset);
        Span<char> chars = stackalloc char[end];
        int n = 0;
        for (int i = 0; i < end; i++)
        {
            byte b = frame[offset + i];
            // Reading stops at the first zero byte or after size bytes. Each byte becomes the char
            // with the same code, and the result is trimmed.
            if (b == 0) break;
            chars[n++] = (char)b;
        }
        return n == 0 ? "" : new string(chars[..n]).Trim();
    }
}
