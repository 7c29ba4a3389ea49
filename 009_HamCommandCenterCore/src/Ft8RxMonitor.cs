using System.Runtime.InteropServices;
using HamCommandCenter.Core.Radio;

namespace HamCommandCenter.Core;

/// <summary>
/// Lets the operator HEAR incoming audio through this PC's speaker, smooth.
///
/// Pull model: the play thread is the CLOCK. It keeps Buffers x ChunkMs of
/// audio queued in the output device and asks for a chunk the instant one
/// frees. Incoming audio waits in _ring and ONLY in _ring, so dropping its
/// head to cap the lag never touches what is already queued for playback.
/// `_dgMaxPullMs` and the `trim` counter report how the pulls went.
///
/// Upsampled by linear interpolation, not sample repeat, to 48 kHz stereo.
/// </summary>
public sealed partial class Ft8RxMonitor : IDisposable
{
    const int OutRate = 48000;
    const int Channels = 2;
    const int Buffers = 8;     // play list depth = Buffers x ChunkMs of cushion
    const int ChunkMs = 40;    // one chunk == one pull from the clock
    const int PrerollMs = 250; // wait until the ring holds this before the first pull
    const int RingMs = 2000;   // holds, at any rate, more than MaxLagMs
    const int MaxLagMs = 700;  // ring backlog above which the head is trimmed
    const uint WaveMapper = 0xFFFFFFFF;
    const ushort WaveFormatPcm = 1;
    const uint WhdrDone = 0x00000001;

    readonly object _gate = new();
    readonly object _life = new();   // start / stop / dispose
    short[] _ring = [];
    /// <summary>
    /// Speaker-filter scratch, written only by Write.
    /// </summary>
    short[] _earBuf = [];
    /// <summary>
    /// _r is the ring index of the oldest sample and _count the number of valid samples. Both are
    /// guarded by _gate.
    /// </summary>
    int _r, _count;
    volatile int _rate;              // 0 until the first audio arrives
    Thread? _thread;
    volatile bool _run;              // the output device is open and pulling
    volatile bool _armed;            // CAPTURE is on; gates the fan-out, not the device
    bool _disposed;

    int _dgChunks, _dgPad, _dgSilence, _dgTrim, _dgMaxRing, _dgMaxPullMs;
    int _dgMinRing = int.MaxValue;
    long _dgPullAt, _dgIn, _dgOut, _dgInCalls;

    /// <summary>
    /// Hands every incoming chunk, as it arrived and BEFORE the ear filter, to
    /// whoever asked for it, together with its rate. Null when nobody listens.
    /// Invoked on the writer's thread with a copy it owns, never inside _gate;
    /// exceptions from it are swallowed.
    /// </summary>
    public Action<short[], int>? Tap;

    /// <summary>Optional filter applied to the speaker audio only; the Tap
    /// always sees the unfiltered capture.</summary>
    public CwEarFilter? Ear { get; set; }

    /// <summary>Arms the FAN-OUT: Write now feeds the Tap. Called when capture
    /// goes on. Nothing here opens a device — that is Start. Idempotent.
    /// </summary>
    public void Arm()
    {
        if (_disposed) return;
        Volatile.Write(ref _armed, true);
    }

    /// <summary>Disarms the FAN-OUT, drops the Tap and stops playback.
    /// Called when capture stops.
    /// </summary>
    public void Disarm()
    {
        Volatile.Write(ref _armed, false);
        Tap = null;  // a disposed consumer must never be called again
        Stop();
    }

    /// <summary>
    /// Opens the device and starts the pull thread. Idempotent. No-op off
    /// Windows, and after Dispose.
    /// </summary>
    public void Start()
    {
        lock (_life)
        {
            if (_disposed || _run || !OperatingSystem.IsWindows()) return;
            // Playing arms the fan-out too.
            _armed = true;
            _run = true;
            _thread = new Thread(Pump) { IsBackground = true, Name = "ft8-rx-hear", Priority = ThreadPriority.AboveNormal };
            _thread.Start();
        }
    }

    /// <summary>
    /// Stops playback, empties the ring and waits briefly for the pull thread
    /// to close the device. Arming is left as it is.
    /// </summary>
    public void Stop()
    {
        Thread? t;
        // The thread is taken under _life, so a concurrent Start either sees _run still true or
        // begins a new thread after this one is detached.
        lock (_life) { _run = false; t = _thread; _thread = null; }
        // Emptying under _gate means a Write in progress either finishes before the clear or lands
        // in an empty ring.
        lock (_gate) { _count = 0; _r = 0; }
        // The join is bounded. If the pump does not exit in 800 ms, Stop returns anyway and the
        // thread finishes closing the device on its own.
        try { t?.Join(800); } catch { }
    }

    /// <summary>Feeds audio in, at whatever rate it arrives at. The Tap gets
    /// it whenever armed or playing; the ring only while playing. The ring
    /// keeps the source rate; the play thread converts on the way out.</summary>
    public void Write(ReadOnlySpan<short> pcm, int rate)
    {
        if (_disposed || pcm.IsEmpty || rate <= 0) return;
        // Nothing is done unless armed or playing, so audio arriving while idle costs no copy.
        if (!Volatile.Read(ref _armed) && !Volatile.Read(ref _run)) return;

        // The consumer wants the capture AS CAPTURED — unfiltered, this rate.
        // A copy is handed over, so a consumer that holds it past the call
        // cannot read a span the next chunk overwrote.
        var tap = Tap;
        if (tap != null)
        {
            var copy = pcm.ToArray();
            try
            {
                tap(copy, rate);
            }
            catch
            {
                // A failing consumer costs one missed chunk, never the capture path.
            }
        }

        // The speaker path only runs while playing.
        if (!Volatile.Read(ref _run)) return;

        // Speaker audio only; the Tap above already got the unfiltered chunk.
        var ear = Ear;
        if (ear != null)
        {
            // Reused across calls and grown only when needed. It is touched only by the writer's
            // thread, outside _gate.
            if (_earBuf.Length < pcm.Length) _earBuf = new short[pcm.Length];
            // The filtered output replaces pcm only when Process returns true; otherwise the raw
            // chunk goes to the ring.
            if (ear.Process(pcm, rate, _earBuf.AsSpan(0, pcm.Length)))
                pcm = _earBuf.AsSpan(0, pcm.Length);
        }

        lock (_gate)
        {
            // Ring sized to RingMs at the incoming rate; a rate change starts over.
            int need = Math.Max(rate, rate * RingMs / 1000);
            // The ring length is derived only from rate, so a length change means the rate
            // changed. Audio at the old rate is discarded rather than played at the wrong speed.
            if (_ring.Length != need)
            {
                _ring = new short[need];
                _r = 0; _count = 0;
                _rate = rate;
            }

            // A chunk longer than the ring keeps only its TAIL — the newest audio,
            // which is what a monitor wants, and what makes the copy below safe.
            var ring = _ring;
            int off = 0, len = pcm.Length;
            _dgIn += len; _dgInCalls++;
            // With len >= ring length, this branch leaves exactly ring.Length samples starting at
            // index 0, so the two-part copy below stays in bounds.
            if (len >= ring.Length)
            {
                off = pcm.Length - ring.Length;
                pcm = pcm.Slice(off, pcm.Length - off);
                len = pcm.Length;
                _r = 0; _count = 0;
            }
            else if (_count + len > ring.Length)
            {
                // Drop the OLDEST items to make room.
                int drop = _count + len - ring.Length;
                _r = (_r + drop) % ring.Length;
                _count -= drop;
            }

            // The write position is the tail, just after the _count valid samples that start at
            // _r.
            int w = (_r + _count) % ring.Length;
            // The copy is split in two where the tail wraps past the end of the array.
            int p1 = Math.Min(len, ring.Length - w);
            pcm.Slice(0, p1).CopyTo(ring.AsSpan(w, p1));
            if (p1 < len) pcm.Slice(p1).CopyTo(ring.AsSpan(0, len - p1));
            _count += len;
        }
    }

    public void Dispose()
    {
        // _disposed is set under _life, so a Start racing with Dispose cannot open the device
        // afterwards.
        lock (_life) _disposed = true;
        Disarm();
    }

    // ---- play thread ------------------------------------------------------

    /// <summary>
    /// Waits for the first audio and a preroll cushion, opens the device,
    /// fills the play list and then keeps it fed until _run goes false.
    /// </summary>
    void Pump()
    {
        // 1 ms scheduler granularity while the device is open, so the pull gap
        // never rides the default ~15.6 ms tick. Paired with timeEndPeriod in
        // the finally on every exit path.
        Winmm.timeBeginPeriod(1);
        try
        {
        // Nothing to hear until audio arrives. Poll, don't block — Stop must
        // be able to end the thread at any point.
        while (_run && Volatile.Read(ref _rate) == 0) Thread.Sleep(5);
        if (!_run) return;
        int srcRate = Volatile.Read(ref _rate);

        // Build a cushion before opening, so the first pulls are ready.
        int preroll = Math.Max(1, srcRate * PrerollMs / 1000);
        // Preroll waits at most 2 s. After that, playback opens with whatever is buffered, and the
        // forced fill pads or queues silence.
        long giveUp = Environment.TickCount64 + 2000;
        while (_run && Environment.TickCount64 < giveUp)
        {
            lock (_gate) { if (_count >= preroll) break; }
            Thread.Sleep(5);
        }
        if (!_run) return;

        // Clearing _run lets Start be called again later. Write also stops filling the ring.
        if (!TryOpen(out var hwo)) { _run = false; return; }

        // OutRate / 25 is one ChunkMs of output frames: 1920 frames, or 3840 interleaved samples per
        // buffer.
        int frames = OutRate / 25;                     // 40 ms
        int samples = frames * Channels;
        var bufs = new PlayBuf[Buffers];
        for (int i = 0; i < bufs.Length; i++) bufs[i] = new PlayBuf(samples);

        // scratch: one pull of source audio, at least frames long.
        var mono = new short[Math.Max(frames, Math.Max(1, srcRate * ChunkMs / 1000))];
        var hw = new short[samples];

        try
        {
            // A header that fails to prepare ends the thread before anything is written. The
            // finally still resets, unprepares, closes and frees.
            foreach (var b in bufs) if (b.Prepare(hwo) != 0) return;

            // FILL first, so the play list is full before playback starts. The
            // fill is FORCED so the first headers carry audio or silence.
            for (int i = 0; i < bufs.Length && _run; i++)
                QueueChunk(hwo, bufs[i], mono, hw, frames, force: true);

            // CLOCK. Runs until _run goes false.
            while (_run && hwo != 0)
            {
                PlayBuf? idle = null;
                int busy = 0;
                for (int i = 0; i < bufs.Length; i++)
                {
                    var b = bufs[i];
                    if (b.Playing) busy++; else if (idle == null) idle = b;
                }

                // Every buffer is in the device. Sleeping 1 ms under the raised timer resolution
                // polls the done flags often enough for 40 ms chunks.
                if (idle == null) { Thread.Sleep(1); continue; }   // all queued, wait

                // Force the top-up whenever the play list is empty.
                bool force = busy == 0;
                if (!QueueChunk(hwo, idle, mono, hw, frames, force))
                {
                    // nothing queued: wait a tick for more audio.
                    Thread.Sleep(2);
                }
            }
        }
        finally
        {
            if (hwo != 0)
            {
                // reset kills queued-but-unplayed audio, as it should: on Stop,
                // or on a device fault.
                Winmm.waveOutReset(hwo);
                foreach (var b in bufs) b.Unprepare(hwo);
                Winmm.waveOutClose(hwo);
            }
            foreach (var b in bufs) b.Dispose();
            // Cleared on every exit path, so a device fault also reads as not playing and a later
            // Start can reopen.
            _run = false;
        }
        }
        finally { Winmm.timeEndPeriod(1); }
    }

    /// <summary>Playback statistics since the last call, taken under _gate;
    /// the counters are reset.</summary>
    public string TakeDiag()
    {
        int ch, pd, sl, mn, tr, mx, gp;
        long gin, gout, gincalls;
        lock (_gate)
        {
            ch = _dgChunks; pd = _dgPad; sl = _dgSilence; mn = _dgMinRing; tr = _dgTrim; mx = _dgMaxRing; gp = _dgMaxPullMs; gin = _dgIn; gout = _dgOut; gincalls = _dgInCalls;
            _dgIn = _dgOut = _dgInCalls = 0;
            _dgChunks = _dgPad = _dgSilence = _dgTrim = _dgMaxRing = _dgMaxPullMs = 0; _dgMinRing = int.MaxValue;
        }
        return $"play={(_run ? 1 : 0)} chunks={ch} padded={pd} silent={sl} trim={tr} in={gin}/{gincalls} out={gout} maxRing={mx} maxPullGap={gp}ms minRing={(mn == int.MaxValue ? -1 : mn)}";
    }

    /// <summary>
    /// Queue one chunk worth of source rate audio.
    ///
    /// A whole chunk is taken when the ring holds one. Otherwise, when forced,
    /// what is there is taken and padded with silence, or a chunk of silence
    /// is queued. Not forced and not enough audio: nothing is queued and false
    /// is returned. Also false when the device refuses the buffer.
    /// </summary>
    bool QueueChunk(nint hwo, PlayBuf cur, short[] mono, short[] hw, int frames, bool force)
    {
            int n, src, want;
            lock (_gate)
            {
                src = _rate;
                // want is one ChunkMs of source audio, for example 480 samples at 12000 Hz. It is
                // clamped to mono, which Pump sized for the rate seen at open, so a later rate
                // rise shortens each pull rather than overrunning.
                want = src <= 0 ? frames : Math.Max(1, src * ChunkMs / 1000);
                if (want > mono.Length) want = mono.Length;
                if (_count < _dgMinRing) _dgMinRing = _count;
                if (_count > _dgMaxRing) _dgMaxRing = _count;

                // Cap the lag, dropping from the HEAD only. Everything in the
                // ring is not-yet-played audio, so dropping the head stops it
                // growing without touching audio already queued. Drops to the
                // preroll cushion rather than to empty.
                if (src > 0 && _count > src * MaxLagMs / 1000)
                {
                    int keep = src * PrerollMs / 1000;
                    int drop = _count - keep;
                    // Strictly forward around the ring.
                    _r = (_r + drop) % _ring.Length;
                    _count = keep;
                    _dgTrim++;
                }

                if (_count >= want)
                {
                    _dgChunks++;
                    long now = Environment.TickCount64;
                    // Tracks the longest gap between pulls that found a whole chunk. The first
                    // pull after a reset only sets the start time.
                    if (_dgPullAt != 0 && now - _dgPullAt > _dgMaxPullMs) _dgMaxPullMs = (int)(now - _dgPullAt);
                    _dgPullAt = now;
                    n = want;
                    Dequeue(mono.AsSpan(0, n));
                }
                else if (force && _count > 0)
                {
                    _dgPad++;
                    n = _count;
                    Dequeue(mono.AsSpan(0, n));
                    // Pads the short pull with zeros up to a full want, so the converted chunk
                    // keeps the same length in time.
                    mono.AsSpan(n, want - n).Clear();
                    n = want;
                }
                else if (force)
                {
                    // Play list is running dry — emit silence rather than
                    // leave it empty.
                    _dgSilence++;
                    n = 0;
                    mono.AsSpan(0, want).Clear();
                }
                else
                {
                    // Not due yet. Report "nothing queued" so the pump sleeps a
                    // tick instead of spinning on audio that is not here.
                    return false;
                }
            }

            // n is zero only for the all-silence case. Otherwise the full want samples, including
            // any padding, are converted.
            int frame = n > 0 ? ToSpeaker(new ReadOnlySpan<short>(mono, 0, want), src > 0 ? src : OutRate, hw)
                              : Silence(hw, frames);
            // Conversion can yield nothing (for example want = 1 at a very low rate). Writing
            // silence keeps the device fed instead of queueing an empty buffer.
            if (frame <= 0) frame = Silence(hw, frames);
        return cur.Write(hwo, new ReadOnlySpan<short>(hw, 0, frame)) == 0;
    }

    /// <summary>One chunk of silence, in hardware samples, clipped to what
    /// dest holds.</summary>
    static int Silence(Span<short> dest, int frames)
    {
        int n = Math.Min(dest.Length, frames * Channels);
        dest.Slice(0, n).Clear();
        return n;
    }

    /// <summary>Dequeue exactly dest.Length samples. Caller holds _gate.</summary>
    void Dequeue(Span<short> dest)
    {
        _dgOut += dest.Length;
        var ring = _ring;
        int p1 = Math.Min(dest.Length, ring.Length - _r);
        ring.AsSpan(_r, p1).CopyTo(dest);
        if (p1 < dest.Length) ring.AsSpan(0, dest.Length - p1).CopyTo(dest.Slice(p1));
        _r = (_r + dest.Length) % ring.Length;
        _count -= dest.Length;
    }

    /// <summary>
    /// Upsamples by linear interpolation between neighbours into interleaved
    /// stereo in dest. Output is truncated to what dest holds. Returns the
    /// number of samples written.
    /// </summary>
    static int ToSpeaker(ReadOnlySpan<short> src, int srcRate, Span<short> dest)
    {
        if (src.IsEmpty || srcRate <= 0) return 0;

        if (srcRate == OutRate)
        {
            // Same rate: only duplicate to stereo.
            int n = Math.Min(src.Length, dest.Length / 2);
            for (int i = 0; i < n; i++) { dest[i * 2] = src[i]; dest[i * 2 + 1] = src[i]; }
            return n * 2;
        }

        // Output length scales by OutRate/srcRate and is clipped to dest's frames. For example,
        // 320 samples at 8000 Hz give 320 * 6 = 1920 frames, or 3840 samples.
        int outFrames = Math.Min(dest.Length / 2, (int)Math.Round(src.Length * (OutRate / (double)srcRate)));
        if (outFrames <= 0) return 0;
        double step = OutRate / (double)srcRate;

        for (int i = 0; i < outFrames; i++)
        {
            // Maps output frame i back to a fractional source position. j is the sample on the
            // left and f is the weight toward the next sample.
            double pos = i / step;
            int j = (int)pos;
            if (j >= src.Length) j = src.Length - 1;
            double f = pos - j;
            short a = src[j];
            // The last source sample has no right-hand neighbour, so it is held. Without this,
            // reading src[j + 1] would run past the end.
            short b = j + 1 < src.Length ? src[j + 1] : a;
            // The value lies between a and b, so it cannot leave the short range.
            short v = (short)(a + (b - a) * f);
            dest[i * 2] = v; dest[i * 2 + 1] = v;
        }
        return outFrames * 2;
    }

    // ---- winmm ------------------------------------------------------------

    static partial class Winmm
    {
        [LibraryImport("winmm")] public static partial int waveOutPrepareHeader(nint hwo, nint hdr, uint size);
        [LibraryImport("winmm")] public static partial int waveOutUnprepareHeader(nint hwo, nint hdr, uint size);
        [LibraryImport("winmm")] public static partial int waveOutWrite(nint hwo, nint hdr, uint size);
        [LibraryImport("winmm")] public static partial int waveOutSetVolume(nint hwo, uint volume);
        [LibraryImport("winmm")] public static partial int waveOutReset(nint hwo);
        [LibraryImport("winmm")] public static partial int waveOutClose(nint hwo);
        [LibraryImport("winmm")] public static partial uint timeBeginPeriod(uint period);
        [LibraryImport("winmm")] public static partial uint timeEndPeriod(uint period);

        [LibraryImport("winmm")]
        public static partial int waveOutOpen(out nint phwo, uint device, in WaveFormatEx fmt, nint callback, nint instance, uint flags);
    }

    static bool TryOpen(out nint hwo)
    {
        var fmt = WaveFormatEx.Pcm(OutRate, Channels);
        if (Winmm.waveOutOpen(out hwo, WaveMapper, in fmt, 0, 0, 0) == 0)
        {
            // Full volume on both channels.
            Winmm.waveOutSetVolume(hwo, WaveMapper); // = unity
            return true;
        }
        hwo = 0;
        return false;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WaveFormatEx
    {
        public static WaveFormatEx Pcm(int rate, int channels)
        {
            ushort ch = (ushort)channels;
            return new WaveFormatEx
            {
                FormatTag = WaveFormatPcm,
                Channels = ch,
                SamplesPerSec = (uint)rate,
                AvgBytesPerSec = (uint)(rate * ch * 2),
                BlockAlign = (ushort)(ch * 2),
                BitsPerSample = 16,
            };
        }
        public ushort FormatTag, Channels;
        public uint SamplesPerSec, AvgBytesPerSec;
        public ushort BlockAlign, BitsPerSample, Size;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WaveHdr
    {
        public nint LpData;
        public uint BufferLength;
        public uint BytesRecorded;
        public nint User;
        public uint Flags;
        public uint Loops;
        public nint Next;
        public nint Reserved;
    }

    sealed class PlayBuf : IDisposable
    {
        readonly int _samples;
        readonly nint _pcm, _hdr;
        bool _prepared;
        bool _inFlight;

        public PlayBuf(int samples)
        {
            _samples = samples;
            _pcm = Marshal.AllocHGlobal(samples * 2);
            _hdr = Marshal.AllocHGlobal(Marshal.SizeOf<WaveHdr>());
            Marshal.StructureToPtr(new WaveHdr { LpData = _pcm, BufferLength = (uint)(samples * 2) }, _hdr, false);
        }

        public bool Playing
        {
            get
            {
                if (!_inFlight) return false;
                var h = Marshal.PtrToStructure<WaveHdr>(_hdr);
                // The device sets WHDR_DONE when it has finished with the header. Once it is seen,
                // the buffer is idle and can be written again without reading the header.
                if ((h.Flags & WhdrDone) != 0) { _inFlight = false; return false; }
                return true;
            }
        }

        public int Prepare(nint hwo)
        {
            int r = Winmm.waveOutPrepareHeader(hwo, _hdr, (uint)Marshal.SizeOf<WaveHdr>());
            _prepared = r == 0;
            return r;
        }

        public unsafe int Write(nint hwo, ReadOnlySpan<short> pcm)
        {
            int n = Math.Min(pcm.Length, _samples);
            fixed (short* src = pcm)
                Buffer.MemoryCopy(src, (void*)_pcm, _samples * 2L, n * 2L);
            // A short chunk is zero-filled to the full buffer, because BufferLength always states
            // the full size.
            if (n < _samples) new Span<byte>((void*)(_pcm + n * 2), (_samples - n) * 2).Clear();

            var h = Marshal.PtrToStructure<WaveHdr>(_hdr);
            // The done flag is cleared before the write, so Playing cannot see a stale done flag
            // from the previous pass.
            h.Flags &= ~WhdrDone;
            h.BufferLength = (uint)(_samples * 2);
            Marshal.StructureToPtr(h, _hdr, false);

            int r = Winmm.waveOutWrite(hwo, _hdr, (uint)Marshal.SizeOf<WaveHdr>());
            // A refused write leaves the buffer idle, so the clock will offer it again.
            _inFlight = r == 0;
            return r;
        }

        public void Unprepare(nint hwo) { if (_prepared) Winmm.waveOutUnprepareHeader(hwo, _hdr, (uint)Marshal.SizeOf<WaveHdr>()); _prepared = false; _inFlight = false; }
        public void Dispose() { if (_pcm != 0) Marshal.FreeHGlobal(_pcm); if (_hdr != 0) Marshal.FreeHGlobal(_hdr); }
    }
}
