/*
 * Provides two receive and transmit back ends. The silent one hands out zeroed 48 kHz samples at
 * the pace of elapsed time and drops transmit audio. The winmm one queues sixteen 20 ms input
 * buffers before recording starts; Read polls them in queue order, copies each finished buffer and
 * queues it again. Write allocates one native buffer per call and frees finished ones only on a
 * later Write or on Stop. TryStart must come before Read and Write, and Stop releases both devices
 * and all native memory.
 */
using System.Runtime.InteropServices;
using HamCommandCenter.Core;

namespace HamCommandCenter.Audio;

/// <summary>Where no sound card API is at hand (outside Windows): receives silence, paced to real time,
/// and discards transmit audio.</summary>
public sealed class SilentFt8AudioIo : IFt8AudioIo
{
    /// <summary>
    /// -1 marks stopped, and Read returns 0 then.
    /// </summary>
    private long _startMs = -1;
    private long _read;

    public int SampleRate => 48_000;
    public string Hint => "no audio device";

    public bool TryStart(out string error)
    {
        _startMs = Environment.TickCount64;
        _read = 0;
        error = "";
        return true;
    }

    public void Stop() => _startMs = -1;

    public int Read(Span<short> dest, CancellationToken ct)
    {
        if (_startMs < 0 || dest.IsEmpty) return 0;
        // Due samples are elapsed milliseconds times 48 minus those already returned. At 100 ms
        // with 3000 read, that is 4800 - 3000 = 1800.
        var due = (Environment.TickCount64 - _startMs) * SampleRate / 1000 - _read;
        if (due <= 0)
        {
            // When nothing is due, waits up to 20 ms (less if the token cancels) and then counts
            // again. The count may still be 0.
            ct.WaitHandle.WaitOne(20);
            due = (Environment.TickCount64 - _startMs) * SampleRate / 1000 - _read;
        }
        // Capped at the span's length; what is left comes on the next call.
        var n = (int)Math.Clamp(due, 0, dest.Length);
        dest[..n].Clear();
        _read += n;
        return n;
    }

    public void Write(ReadOnlySpan<short> pcm12k) { }
    public void CancelTx() { }
    public void Dispose() => Stop();
}

/// <summary>A sound card through Windows' waveIn/waveOut: receive at 48 kHz mono in 20 ms buffers,
/// transmit 12 kHz mono as it is written.</summary>
public sealed partial class Ft8WinmmAudio : IFt8AudioIo
{
    /// <summary>
    /// 960 samples at 48 kHz is 20 ms, so sixteen input buffers hold 320 ms before Read has to
    /// drain them.
    /// </summary>
    private const int InRate = 48_000, OutRate = 12_000, BufSamples = 960, InBuffers = 16;
    /// <summary>
    /// WaveMapper is the device id for the system default. WhdrDone is the header flag set once the
    /// device has finished a buffer.
    /// </summary>
    private const uint WaveMapper = 0xFFFFFFFF, WhdrDone = 1;
    private readonly int _capture, _playback;
    private readonly object _gate = new();
    private readonly List<(nint Hdr, nint Pcm)> _in = [];
    private readonly List<(nint Hdr, nint Pcm)> _out = [];
    private nint _hwi, _hwo;
    /// <summary>
    /// Ring index of the next input buffer. Buffers complete in the order they were queued, so only
    /// this one needs checking.
    /// </summary>
    private int _next;

    public static bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>Device indexes; -1 is the system's default device.</summary>
    public Ft8WinmmAudio(int capture, int playback)
    {
        _capture = capture;
        _playback = playback;
    }

    public int SampleRate => InRate;
    public string Hint => $"winmm in {_capture} out {_playback}";

    public bool TryStart(out string error)
    {
        lock (_gate)
        {
            // If input is already open, a second start reports success and changes nothing.
            if (_hwi != 0) { error = ""; return true; }
            var fmt = Format(InRate);
            // No callback is passed, so finished buffers are found only by polling the header
            // flags.
            var r = waveInOpen(out _hwi, _capture < 0 ? WaveMapper : (uint)_capture, in fmt, 0, 0, 0);
            if (r != 0) { _hwi = 0; error = "waveInOpen " + r; return false; }
            for (var i = 0; i < InBuffers; i++)
            {
                var b = Alloc(BufSamples);
                waveInPrepareHeader(_hwi, b.Hdr, HdrSize);
                waveInAddBuffer(_hwi, b.Hdr, HdrSize);
                _in.Add(b);
            }
            var ofmt = Format(OutRate);
            // If output fails to open, _hwo stays 0 and the start still succeeds. Receive then
            // works, while Write and CancelTx do nothing.
            if (waveOutOpen(out _hwo, _playback < 0 ? WaveMapper : (uint)_playback, in ofmt, 0, 0, 0) != 0) _hwo = 0;
            waveInStart(_hwi);
            _next = 0;
            error = "";
            return true;
        }
    }

    public int Read(Span<short> dest, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            lock (_gate)
            {
                if (_hwi == 0) return 0;
                var (hdr, pcm) = _in[_next];
                var h = Marshal.PtrToStructure<WaveHdr>(hdr);
                if ((h.Flags & WhdrDone) != 0)
                {
                    // Bytes recorded divided by two gives 16-bit samples. A span shorter than
                    // BufSamples takes only the start of the buffer, because the buffer is queued
                    // again straight away.
                    var n = Math.Min(dest.Length, (int)h.BytesRecorded / 2);
                    unsafe { new ReadOnlySpan<short>((void*)pcm, n).CopyTo(dest); }
                    waveInAddBuffer(_hwi, hdr, HdrSize);
                    _next = (_next + 1) % _in.Count;
                    return n;
                }
            }
            // Waits 5 ms between polls outside the lock, so Write and Stop can run meanwhile.
            ct.WaitHandle.WaitOne(5);
        }
        return 0;
    }

    public void Write(ReadOnlySpan<short> pcm12k)
    {
        lock (_gate)
        {
            if (_hwo == 0 || pcm12k.IsEmpty) return;
            // Walks backwards so RemoveAt does not shift entries not yet checked. Buffers still
            // playing stay in _out.
            for (var i = _out.Count - 1; i >= 0; i--)
            {
                var (hdr, pcm) = _out[i];
                if ((Marshal.PtrToStructure<WaveHdr>(hdr).Flags & WhdrDone) == 0) continue;
                waveOutUnprepareHeader(_hwo, hdr, HdrSize);
                Free(hdr, pcm);
                _out.RemoveAt(i);
            }
            // Each call gets its own native buffer sized to the samples given.
            var b = Alloc(pcm12k.Length);
            unsafe { pcm12k.CopyTo(new Span<short>((void*)b.Pcm, pcm12k.Length)); }
            waveOutPrepareHeader(_hwo, b.Hdr, HdrSize);
            waveOutWrite(_hwo, b.Hdr, HdrSize);
            _out.Add(b);
        }
    }

    public void CancelTx()
    {
        // Reset stops playback and returns any pending buffers. Their memory is freed by the next
        // Write or by Stop.
        lock (_gate) if (_hwo != 0) waveOutReset(_hwo);
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_hwi != 0)
            {
                // Reset comes first so the device hands back every queued buffer. Only then can
                // headers be unprepared and their memory freed.
                waveInReset(_hwi);
                foreach (var (hdr, pcm) in _in) { waveInUnprepareHeader(_hwi, hdr, HdrSize); Free(hdr, pcm); }
                waveInClose(_hwi);
                _in.Clear();
                _hwi = 0;
            }
            if (_hwo != 0)
            {
                waveOutReset(_hwo);
                foreach (var (hdr, pcm) in _out) { waveOutUnprepareHeader(_hwo, hdr, HdrSize); Free(hdr, pcm); }
                waveOutClose(_hwo);
                _out.Clear();
                _hwo = 0;
            }
        }
    }

    public void Dispose() => Stop();

    private static uint HdrSize => (uint)Marshal.SizeOf<WaveHdr>();

    private static (nint Hdr, nint Pcm) Alloc(int samples)
    {
        // Allocates two bytes per sample, plus a header that points at that memory and holds its
        // byte length.
        var pcm = Marshal.AllocHGlobal(samples * 2);
        var hdr = Marshal.AllocHGlobal(Marshal.SizeOf<WaveHdr>());
        Marshal.StructureToPtr(new WaveHdr { LpData = pcm, BufferLength = (uint)(samples * 2) }, hdr, false);
        return (hdr, pcm);
    }

    private static void Free(nint hdr, nint pcm)
    {
        Marshal.FreeHGlobal(hdr);
        Marshal.FreeHGlobal(pcm);
    }

    /// <summary>
    /// Format tag 1 is PCM. Mono 16-bit gives a block of two bytes and the rate times two bytes per
    /// second.
    /// </summary>
    private static WaveFormatEx Format(int rate) => new()
    {
        FormatTag = 1, Channels = 1, SamplesPerSec = (uint)rate, AvgBytesPerSec = (uint)(rate * 2), BlockAlign = 2, BitsPerSample = 16,
    };

    /// <summary>
    /// This struct and WaveHdr use sequential layout so they marshal field by field as the winmm
    /// WAVEFORMATEX and WAVEHDR.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveFormatEx
    {
        public ushort FormatTag, Channels;
        public uint SamplesPerSec, AvgBytesPerSec;
        public ushort BlockAlign, BitsPerSample, Size;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHdr
    {
        public nint LpData;
        public uint BufferLength, BytesRecorded;
        public nint User;
        public uint Flags, Loops;
        public nint Next, Reserved;
    }

    [LibraryImport("winmm")] private static partial int waveInOpen(out nint phwi, uint device, in WaveFormatEx fmt, nint callback, nint instance, uint flags);
    [LibraryImport("winmm")] private static partial int waveInPrepareHeader(nint hwi, nint hdr, uint size);
    [LibraryImport("winmm")] private static partial int waveInUnprepareHeader(nint hwi, nint hdr, uint size);
    [LibraryImport("winmm")] private static partial int waveInAddBuffer(nint hwi, nint hdr, uint size);
    [LibraryImport("winmm")] private static partial int waveInStart(nint hwi);
    [LibraryImport("winmm")] private static partial int waveInReset(nint hwi);
    [LibraryImport("winmm")] private static partial int waveInClose(nint hwi);
    [LibraryImport("winmm")] private static partial int waveOutOpen(out nint phwo, uint device, in WaveFormatEx fmt, nint callback, nint instance, uint flags);
    [LibraryImport("winmm")] private static partial int waveOutPrepareHeader(nint hwo, nint hdr, uint size);
    [LibraryImport("winmm")] private static partial int waveOutUnprepareHeader(nint hwo, nint hdr, uint size);
    [LibraryImport("winmm")] private static partial int waveOutWrite(nint hwo, nint hdr, uint size);
    [LibraryImport("winmm")] private static partial int waveOutReset(nint hwo);
    [LibraryImport("winmm")] private static partial int waveOutClose(nint hwo);
}
