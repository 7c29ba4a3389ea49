using System;
using System.Buffers.Binary;
using System.Text;

namespace SentinelLogBook.Core.Wsjtx;

/// <summary>
/// Big-endian cursor over a WSJT-X datagram. Qt serialises every primitive
/// element in network byte order, and its strings arrive as a 32-bit length
/// followed by UTF-8 bytes - with <c>0xFFFFFFFF</c> as the null-string marker.
/// </summary>
internal sealed class QtReader
{
    private readonly byte[] _buf;
    private int _i;

    /// <summary>
    /// Copies the span so the reader owns its bytes and can outlive the caller's buffer.
    /// </summary>
    public QtReader(ReadOnlySpan<byte> buffer) => _buf = buffer.ToArray();

    public bool AtEnd => _i >= _buf.Length;

    public uint ReadU32()
    {
        Need(4);
        var v = BinaryPrimitives.ReadUInt32BigEndian(_buf.AsSpan(_i));
        _i += 4;
        return v;
    }

    public ulong ReadU64()
    {
        Need(8);
        var v = BinaryPrimitives.ReadUInt64BigEndian(_buf.AsSpan(_i));
        _i += 8;
        return v;
    }

    public long ReadI64()
    {
        Need(8);
        var v = BinaryPrimitives.ReadInt64BigEndian(_buf.AsSpan(_i));
        _i += 8;
        return v;
    }

    public int ReadI32()
    {
        Need(4);
        var v = BinaryPrimitives.ReadInt32BigEndian(_buf.AsSpan(_i));
        _i += 4;
        return v;
    }

    public double ReadF64()
    {
        Need(8);
        var bits = BinaryPrimitives.ReadInt64BigEndian(_buf.AsSpan(_i));
        _i += 8;
        return BitConverter.Int64BitsToDouble(bits);
    }

    public byte ReadU8()
    {
        Need(1);
        return _buf[_i++];
    }

    public bool ReadBool() => ReadU8() != 0;

    /// <summary>Null string ⇒ marker; empty string ⇒ length 0.</summary>
    public string? ReadUtf8()
    {
        // A string absent at the end of the datagram reads as null, so older senders with fewer
        // trailing fields still parse.
        if (AtEnd)
            return null;

        var len = ReadU32();
        if (len == uint.MaxValue)
            return null;

        // Compares against remaining bytes before the int cast, so a length above int.MaxValue
        // throws here instead of becoming negative.
        if (len > _buf.Length - _i)
            throw new InvalidOperationException("utf8 truncated");

        var s = Encoding.UTF8.GetString(_buf, _i, (int)len);
        _i += (int)len;
        return s;
    }

    /// <summary>
    /// QDateTime over the wire: i64 Julian day + u32 ms-of-day + u8 spec
    /// (+ i32 offset-secs when spec is OffsetFromUTC, + timezone string when zoned).
    /// </summary>
    public DateTimeOffset ReadDateTime()
    {
        var julian = ReadI64();
        var msec = ReadU32();
        // A missing spec byte is treated as 1, which falls through to the UTC branch below.
        var spec = AtEnd ? (byte)1 : ReadU8();

        var date = JulianToDate(julian);
        // Clamps to the last millisecond of the day, so a bad value never rolls the date forward.
        var ms = (int)Math.Clamp(msec, 0u, 86_399_999u);
        var dt = date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc).AddMilliseconds(ms);

        // Spec 2 carries an offset only if bytes remain; without it the value is read as UTC.
        if (spec == 2 && !AtEnd)
        {
            var offsetSec = ReadI32();

            // Unspecified keeps the local wall clock rather than pretending it
            // was UTC; subtracting the offset gives the true instant.
            return new DateTimeOffset(
                DateTime.SpecifyKind(dt, DateTimeKind.Unspecified),
                TimeSpan.FromSeconds(offsetSec)).ToUniversalTime();
        }

        // The zone name is consumed only to keep the cursor aligned; the value is then returned as
        // UTC.
        if (spec == 3 && !AtEnd)
            _ = ReadUtf8();

        // LocalTime: the current machine's zone is the honest interpretation
        // of the wall clock it carried.
        return spec == 0
            ? new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Local)).ToUniversalTime()
            : new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc));
    }

    /// <summary>QDate::fromJulianDay: the proleptic Gregorian conversion.</summary>
    public static DateOnly JulianToDate(long julianDay)
    {
        // Example: JD 2440589 gives 1 day after the epoch, 1970-01-02.
        var daysFromEpoch = julianDay - 2_440_588L; // UnixEpoch = JD 2440588
        return DateOnly.FromDateTime(DateTime.UnixEpoch.AddDays(daysFromEpoch));
    }

    private void Need(int n)
    {
        // The reader is left unchanged on failure, since the cursor only advances after this
        // check.
        if (_i + n > _buf.Length)
            throw new InvalidOperationException("truncated WSJT-X datagram");
    }
}

/// <summary>Writer twin of <see cref="QtReader"/>.</summary>
internal sealed class QtWriter
{
    private readonly System.Collections.Generic.List<byte> _buf = new(256);

    public QtWriter WriteU32(uint value)
    {
        // Each write appends big-endian bytes in call order, which must mirror the reader's field
        // order.
        Span<byte> tmp = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(tmp, value);
        _buf.AddRange(tmp.ToArray());
        return this;
    }

    public QtWriter WriteU64(ulong value)
    {
        Span<byte> tmp = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(tmp, value);
        _buf.AddRange(tmp.ToArray());
        return this;
    }

    public QtWriter WriteI64(long value)
    {
        Span<byte> tmp = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(tmp, value);
        _buf.AddRange(tmp.ToArray());
        return this;
    }

    public QtWriter WriteI32(int value)
    {
        Span<byte> tmp = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(tmp, value);
        _buf.AddRange(tmp.ToArray());
        return this;
    }

    public QtWriter WriteF64(double value)
    {
        Span<byte> tmp = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(tmp, BitConverter.DoubleToInt64Bits(value));
        _buf.AddRange(tmp.ToArray());
        return this;
    }

    public QtWriter WriteU8(byte value) { _buf.Add(value); return this; }

    public QtWriter WriteBool(bool value) { _buf.Add(value ? (byte)1 : (byte)0); return this; }

    public QtWriter WriteUtf8(string? value)
    {
        if (value is null)
        {
            // The all-ones length is the null marker, so null and an empty string stay distinct on
            // the wire.
            return WriteU32(uint.MaxValue);
        }

        var bytes = Encoding.UTF8.GetBytes(value);
        WriteU32((uint)bytes.Length);
        _buf.AddRange(bytes);
        return this;
    }

    public QtWriter WriteDateTime(DateTimeOffset value)
    {
        var utc = value.ToUniversalTime();
        // Whole days since the epoch plus the epoch's Julian day, the inverse of JulianToDate.
        var julian = (long)(utc.Date - DateTime.UnixEpoch).TotalDays + 2_440_588L;
        WriteI64(julian);
        WriteU32((uint)utc.TimeOfDay.TotalMilliseconds);
        // Always spec 1 with no offset, so the reader takes its UTC branch.
        return WriteU8(1); // UTC
    }

    public byte[] ToArray() => _buf.ToArray();
}
