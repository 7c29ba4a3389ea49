using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace HamCommandCenter.Core.Radio.Sdr;

/// <summary>
/// One RTL-SDR dongle, opened and streaming.
///
///   - reads go out as a ring of async transfers, handed to a DSP thread through a bounded queue;
///   - the tuner, the sample rate, the PPM and the gain are control calls made under a lock,
///     never from inside the USB callback.
/// </summary>
internal sealed class RtlSdrDevice : IDisposable
{
    /// <summary>
    /// 262144 bytes are 131072 I/Q pairs; at 1.024 MS/s that is 128 ms.
    /// </summary>
    public const int BlockBytes = 262144;          // 128 ms of 8-bit IQ at 1.024 MS/s

    // 8-bit unsigned I/Q sent in blocks of this many bytes
    // (16 buffers x 32768 = 512 KB outstanding).
    public const int TransferBytes = 32768;
    public const int Transfers = 16;

    // Back-pressure ceiling on the handoff queue: past it the oldest block is dropped.
    private const int MaxQueued = 64;

    // Below this a V3 with an R820T or R828D tuner switches to Q-branch direct sampling.
    public const long TunerMinHz = 24_000_000;

    public RtlSdrNative.Tuner TunerType { get; private set; }

    // A V4 is told apart from a V3 by its USB strings; direct sampling is used only on a V3.
    public bool IsV4 => Product.Contains("V4", StringComparison.OrdinalIgnoreCase)
        && Manufacturer.Contains("RTLSDRBlog", StringComparison.OrdinalIgnoreCase);
    public string Name { get; private set; } = "";
    public string Manufacturer { get; private set; } = "";
    public string Product { get; private set; } = "";
    public string Serial { get; private set; } = "";
    public IReadOnlyList<int> Gains => _gains;

    public long CenterHz { get; private set; }

    private readonly object _gate = new();
    private nint _dev;
    private int[] _gains = Array.Empty<int>();
    private long _dropped;

    // The USB callback only queues; the DSP thread is the only consumer of the blocks.
    private readonly ConcurrentQueue<byte[]> _blocks = new();
    private readonly ConcurrentBag<byte[]> _pool = new();
    private readonly SemaphoreSlim _ready = new(0);
    private Thread? _reader, _worker;
    private volatile bool _run;

    // librtlsdr's direct sampling is 0 off, 1 the I branch, 2 the Q branch. LORRALOR uses only 2.
    private bool _direct;
    private int _ppm;

    /// <summary>
    /// Held in a field so the delegate stays alive while librtlsdr holds its function pointer.
    /// </summary>
    private RtlSdrNative.ReadAsyncCallback? _cb;

    public static int Count()
    {
        try { return (int)RtlSdrNative.rtlsdr_get_device_count(); }
        catch { return 0; }
    }

    public static RtlSdrDevice? TryOpen(int index, int rate, out string error)
    {
        if (!RtlSdrNative.Available(out error))
        {
            return null;
        }

        var count = Count();
        // Indices are zero-based, so an index equal to the count is already past the end.
        if (count <= index)
        {
            error = count == 0 ? "no RTL-SDR on USB" : $"RTL-SDR {index} not found ({count} present)";
            return null;
        }

        var code = RtlSdrNative.rtlsdr_open(out var handle, (uint)index);
        if (code != 0 || handle == IntPtr.Zero)
        {
            error = $"RTL-SDR open failed ({code}): install the WinUSB driver with Zadig";
            return null;
        }

        var d = new RtlSdrDevice { _dev = handle };
        try
        {
            d.Name = Marshal.PtrToStringAnsi(RtlSdrNative.rtlsdr_get_device_name((uint)index)) ?? "";
            var mfr = new StringBuilder(256);
            var prod = new StringBuilder(256);
            var ser = new StringBuilder(256);
            if (RtlSdrNative.rtlsdr_get_usb_strings(handle, mfr, prod, ser) == 0)
            {
                d.Manufacturer = mfr.ToString();
                d.Product = prod.ToString();
                d.Serial = ser.ToString();
            }

            d.TunerType = RtlSdrNative.rtlsdr_get_tuner_type(handle);

            // The first call with null returns only the count; the second fills the array.
            var n = RtlSdrNative.rtlsdr_get_tuner_gains(handle, null);
            if (n > 0)
            {
                var g = new int[n];
                RtlSdrNative.rtlsdr_get_tuner_gains(handle, g);
                // Sorted low to high.
                d._gains = g.OrderBy(x => x).ToArray();
            }

            if (RtlSdrNative.rtlsdr_set_sample_rate(handle, (uint)rate) != 0)
            {
                error = $"RTL-SDR refused {rate} S/s";
                // Dispose closes the opened handle, so a refused rate leaves no device open.
                d.Dispose();
                return null;
            }

            // RTL AGC off and a fixed manual gain at 70% of the available steps as the starting
            // point.
            RtlSdrNative.rtlsdr_set_agc_mode(handle, 0);
            d.SetGain(0.7);
            // Clears any samples buffered before the settings took effect.
            RtlSdrNative.rtlsdr_reset_buffer(handle);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            d.Dispose();
            return null;
        }

        error = "";
        return d;
    }

    // ---- control -------------------------------------------------------

    /// <summary>
    /// Tune the dongle. Direct sampling follows the frequency: on below
    /// <see cref="TunerMinHz"/> for a V3 with an R820T or R828D tuner, off otherwise.
    /// </summary>
    public bool SetCenter(long hz)
    {
        lock (_gate)
        {
            if (_dev == IntPtr.Zero)
            {
                return false;
            }

            // Direct sampling is used only on a V3 with an R820T or R828D below 24 MHz.
            var direct = hz < TunerMinHz && !IsV4 && TunerType is RtlSdrNative.Tuner.R820T or RtlSdrNative.Tuner.R828D;
            // Mode is switched only on a change, so retuning inside one range makes one call.
            if (direct != _direct)
            {
                RtlSdrNative.rtlsdr_set_direct_sampling(_dev, direct ? 2 : 0);
                _direct = direct;
            }

            // Clamped to the uint range the library takes; CenterHz is updated only when the call
            // succeeds.
            var ok = RtlSdrNative.rtlsdr_set_center_freq(_dev, (uint)Math.Clamp(hz, 0, uint.MaxValue)) == 0;
            if (ok)
            {
                CenterHz = hz;
            }

            return ok;
        }
    }

    public bool DirectSampling
    {
        get { lock (_gate) return _direct; }
    }

    public void SetGain(double level)
    {
        lock (_gate)
        {
            if (_dev == IntPtr.Zero || _gains.Length == 0)
            {
                return;
            }

            RtlSdrNative.rtlsdr_set_tuner_gain_mode(_dev, 1);
            // A 0..1 level picks an index into the sorted steps: 0.7 of 29 steps gives index
            // round(19.6) = 20.
            var i = (int)Math.Round(Math.Clamp(level, 0, 1) * (_gains.Length - 1));
            RtlSdrNative.rtlsdr_set_tuner_gain(_dev, _gains[i]);
        }
    }

    public void SetPpm(int ppm)
    {
        lock (_gate)
        {
            if (_dev == IntPtr.Zero || ppm == _ppm)
            {
                return;
            }

            RtlSdrNative.rtlsdr_set_freq_correction(_dev, ppm);
            _ppm = ppm;
        }
    }

    /// <summary>Snap to a tuner step (tenths of a dB), turning the tuner AGC off.</summary>
    public int SetGainTenths(int tenths)
    {
        lock (_gate)
        {
            if (_dev == IntPtr.Zero || _gains.Length == 0)
            {
                return 0;
            }

            // Nearest step by absolute difference; on a tie the lower step wins, as the list is
            // sorted ascending.
            var snapped = _gains.OrderBy(x => Math.Abs(x - tenths)).First();
            RtlSdrNative.rtlsdr_set_tuner_gain_mode(_dev, 1);
            RtlSdrNative.rtlsdr_set_tuner_gain(_dev, snapped);
            return snapped;
        }
    }

    public void SetAutoGain()
    {
        lock (_gate)
        {
            if (_dev == IntPtr.Zero)
            {
                return;
            }

            // Mode 0 hands the gain back to the tuner's own automatic control.
            RtlSdrNative.rtlsdr_set_tuner_gain_mode(_dev, 0);
        }
    }

    public void SetRtlAgc(bool on)
    {
        lock (_gate)
        {
            if (_dev == IntPtr.Zero)
            {
                return;
            }

            RtlSdrNative.rtlsdr_set_agc_mode(_dev, on ? 1 : 0);
        }
    }

    /// <summary>
    /// The 5 V bias tee on the coax centre, for an active antenna or a converter. False when the
    /// device is closed, the call is refused or the DLL has no bias-tee entry point.
    /// </summary>
    public bool SetBiasTee(bool on)
    {
        lock (_gate)
        {
            if (_dev == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                return RtlSdrNative.rtlsdr_set_bias_tee(_dev, on ? 1 : 0) == 0;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }
    }

    public long Dropped => Interlocked.Read(ref _dropped);

    // ---- streaming -----------------------------------------------------

    /// <summary>
    /// Start the USB transfers and the DSP thread. The callback never calls into the device;
    /// it only queues blocks for the DSP thread.
    /// </summary>
    public void Start(IqBlock onBlock, Action<string> onError)
    {
        // A second Start while running does nothing; the threads and callback are created once.
        if (_run)
        {
            return;
        }

        _run = true;

        _cb = (IntPtr buf, uint len, IntPtr _) =>
        {
            if (!_run || len == 0)
            {
                return;
            }

            // Whole I/Q pairs only.
            var length = (int)len & ~1;

            // Buffers cycle between the callback and the DSP thread so the callback rarely allocates.
            if (!_pool.TryTake(out var bytes) || bytes.Length < length)
            {
                bytes = new byte[Math.Max(length, TransferBytes)];
            }

            Marshal.Copy(buf, bytes, 0, length);

            // Bounded queue: if the DSP falls behind, shed the oldest block rather than
            // growing without limit.
            if (_blocks.Count >= MaxQueued && _blocks.TryDequeue(out var old))
            {
                Interlocked.Increment(ref _dropped);
                _pool.Add(old);
            }

            // A buffer larger than the data is copied down to size so consumers see exactly the
            // sample count.
            _blocks.Enqueue(length == bytes.Length ? bytes : bytes[..length]);
            _ready.Release();
        };

        _worker = new Thread(() =>
        {
            while (_run)
            {
                // The 200 ms timeout lets the loop see _run go false without needing a release.
                if (!_ready.Wait(200))
                {
                    continue;
                }

                if (!_blocks.TryDequeue(out var b))
                {
                    continue;
                }

                try { onBlock(b); }
                catch (Exception ex) { onError("SDR: " + ex.Message); }
                // Only full-size buffers go back to the pool; trimmed copies are left to the
                // garbage collector.
                if (b.Length == TransferBytes)
                {
                    _pool.Add(b);
                }
            }
        })
        { IsBackground = true, Name = "RADIO SDR DSP", Priority = ThreadPriority.AboveNormal };
        _worker.Start();

        _reader = new Thread(() =>
        {
            try
            {
                RtlSdrNative.rtlsdr_reset_buffer(_dev);
                // Blocks on this thread until cancel_async or a device error; 16 x 32768 bytes are
                // in flight.
                var code = RtlSdrNative.rtlsdr_read_async(_dev, _cb, IntPtr.Zero, Transfers, TransferBytes);
                // An exit while _run is still true was not requested by Dispose, so it is reported
                // as an error.
                if (_run)
                {
                    onError($"RTL-SDR stopped ({code})");
                }
            }
            catch (Exception ex)
            {
                onError(ex.Message);
            }

            // A failed or finished read stops the DSP loop too.
            _run = false;
        })
        { IsBackground = true, Name = "RADIO SDR USB", Priority = ThreadPriority.AboveNormal };
        _reader.Start();
    }

    public bool Running => _run;

    public void Dispose()
    {
        var wasRunning = _run;
        // Cleared before cancelling so the callback ignores any transfers that complete during
        // shutdown.
        _run = false;
        if (wasRunning && _dev != IntPtr.Zero)
        {
            // Repeated until the reader exits: a cancel sent before the read has started is ignored.
            for (var i = 0; i < 20; i++)
            {
                try { RtlSdrNative.rtlsdr_cancel_async(_dev); }
                catch { /* not open */ }
                try { if (_reader == null || _reader.Join(100)) break; } catch { break; }
            }
        }

        // Both threads are joined before closing so neither touches the handle after rtlsdr_close.
        try { _reader?.Join(2000); } catch { /* shutting down */ }
        try { _worker?.Join(1000); } catch { /* shutting down */ }

        // Under the lock so a control call cannot run against a handle being closed.
        lock (_gate)
        {
            if (_dev == IntPtr.Zero)
            {
                return;
            }

            try { RtlSdrNative.rtlsdr_close(_dev); } catch { /* already gone */ }
            _dev = IntPtr.Zero;
        }
    }
}
