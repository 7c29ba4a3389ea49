namespace HamCommandCenter.Core.Radio;
/// <summary>
/// A CI-V byte passthrough that knows where the frames end. Bytes are
/// copied out exactly as they arrived; alongside, each direction is
/// buffered and a frame from FE FE up to FD is offered to a callback.
/// </summary>
public sealed class CivPassthrough
{
    readonly byte[] _rx = new byte[4096];
    readonly byte[] _tx = new byte[4096];
    int _rxAt, _txAt;

    public void FromRadio(ReadOnlySpan<byte> bytes, Span<byte> copyDest, out int copied,
                          Action<byte[]>? onFrame)
    {
        // The copy is truncated to the destination; framing still sees every input byte.
        copied = Copy(bytes, copyDest);
        Feed(_rx, ref _rxAt, bytes, onFrame);
    }

    public void FromClient(ReadOnlySpan<byte> bytes, Span<byte> copyDest, out int copied,
                           Action<byte[]>? onFrame)
    {
        copied = Copy(bytes, copyDest);
        Feed(_tx, ref _txAt, bytes, onFrame);
    }

    static int Copy(ReadOnlySpan<byte> src, Span<byte> dest)
    {
        int n = Math.Min(src.Length, dest.Length);
        src[..n].CopyTo(dest);
        return n;
    }

    static void Feed(byte[] buf, ref int at, ReadOnlySpan<byte> src, Action<byte[]>? onFrame)
    {
        for (int i = 0; i < src.Length; i++)
        {
            // An overrun wraps to the start and overwrites, losing any partial frame.
            if (at >= buf.Length)
                at = 0;
            buf[at++] = src[i];
            // An FD in a buffer shorter than six bytes is kept as data, not taken as a frame end.
            if (src[i] != 0xFD || at < 6)
                continue;
            // Start the frame at the first FE FE in the buffer.
            int start = 0;
            // Leading junk before FE FE is skipped.
            while (start + 1 < at && (buf[start] != 0xFE || buf[start + 1] != 0xFE))
                start++;
            // Without a preamble or with under six bytes from it, the buffer is dropped.
            if (start + 5 >= at)
            {
                // Too short to be a frame.
                at = 0;
                continue;
            }

            int n = at - start;
            var frame = new byte[n];
            Array.Copy(buf, start, frame, 0, n);
            at = 0;
            // The callback gets its own array, so it may hold on to it.
            onFrame?.Invoke(frame);
        }
    }
}
