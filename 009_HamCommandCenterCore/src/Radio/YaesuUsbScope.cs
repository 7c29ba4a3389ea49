/*
 * Reads a radio's spectrum over an FT4222 SPI master and publishes it as RF scope frames. Start
 * launches one background thread running Supervise, which calls ReadOnce over and over, stores the
 * status each session ends with, and waits two seconds between sessions. ReadOnce opens and
 * configures the device, then appends 4096-byte SPI reads to an accumulator that Drain scans for
 * the sync mark. Drain cuts the 4096 bytes after each mark and passes them to Publish, which
 * decodes them with ScuScopeFrame.TryDecode, sets Latest under _gate and raises Frame. Stop
 * cancels, clears Latest and waits up to 1.5 s for the thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// A Yaesu's scope straight off its own USB-C bridge (FT-710) while CAT stays on the same cable.
/// An SPI read over the FT4222H clocks out 4096-byte blocks, each behind the sync FF 01 EE 01 repeated four times.
/// LibFT4222-64.dll sits next to ftd2xx.dll. Both load lazily, by full path.
/// </summary>
public sealed class YaesuUsbScope : IRfScopeSource, IDisposable
{
    /// <summary>
    /// FindSync matches all 16 bytes as one sequence, so a single FF 01 EE 01 run does not count as
    /// a sync.
    /// </summary>
    private static readonly byte[] SyncMark = [0xFF, 0x01, 0xEE, 0x01, 0xFF, 0x01, 0xEE, 0x01, 0xFF, 0x01, 0xEE, 0x01, 0xFF, 0x01, 0xEE, 0x01];

    public const int Block = 4096;

    /// <summary>SPI master over the FT4222: the D2XX entry points.</summary>
    private static class Native
    {
        private const string D2xx = "ftd2xx.dll";
        private const string Lib  = "LibFT4222-64.dll";
        public const uint OpenByDescription = 2;
        public const int SysClk48 = 2;                                // 48 MHz

        [DllImport(D2xx, CharSet = CharSet.Ansi)] public static extern uint FT_OpenEx(string arg, uint flags, out nint handle);
        [DllImport(D2xx)] public static extern uint FT_Close(nint handle);
        [DllImport(D2xx)] public static extern uint FT_ResetDevice(nint handle);
        [DllImport(D2xx)] public static extern uint FT_SetTimeouts(nint handle, uint readMs, uint writeMs);
        [DllImport(D2xx)] public static extern uint FT_SetLatencyTimer(nint handle, byte ms);
        [DllImport(D2xx)] public static extern uint FT_SetUSBParameters(nint handle, uint inSize, uint outSize);
        [DllImport(Lib)] public static extern int FT4222_SetClock(nint handle, int clk);
        [DllImport(Lib)] public static extern int FT4222_SPIMaster_Init(
            nint handle, int ioLine, int clock, int cpol, int cpha, byte ssoMap);
        [DllImport(Lib)] public static extern int FT4222_SPIMaster_SingleRead(
            nint handle, byte[] buffer, ushort size, ref ushort got, int isEndTransaction);
        [DllImport(Lib)] public static extern int FT4222_UnInitialize(nint handle);

        /// <summary>
        /// Set only after both libraries load, so a failed load is tried again at the next session.
        /// </summary>
        private static bool _loaded;

        /// <summary>First use loads the pair: ftd2xx.dll from System32 or Tools/ft4222, LibFT4222-64.dll from Tools/ft4222 or the app folder.</summary>
        public static bool Load(out string missing)
        {
            missing = "";
            if (_loaded) return true;
            var dir = Path.Combine(AppContext.BaseDirectory, "Tools", "ft4222");
            if (!NativeLibrary.TryLoad(D2xx, typeof(Native).Assembly,
                                       DllImportSearchPath.System32, out _) &&
                !NativeLibrary.TryLoad(Path.Combine(dir, D2xx), out _))
            { missing = D2xx; return false; }
            if (!NativeLibrary.TryLoad(Path.Combine(dir, Lib), out _) &&
                !NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, Lib), out _))
            { missing = Lib; return false; }
            _loaded = true;
            return true;
        }
    }

    /// <summary>
    /// Guards _latest, _thread and _cts, which the caller's thread and the reading thread both
    /// touch.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource _cts;
    private Thread _thread;
    private RfScopeFrame _latest;
    /// <summary>
    /// Increments once per block that has a full payload, including blocks that later fail to
    /// decode.
    /// </summary>
    private int _gen;

    public RfScopeFrame Latest { get { lock (_gate) return _latest; } }
    public event Action<RfScopeFrame> Frame;
    public bool Running { get { lock (_gate) return _thread != null; } }

    public string Status { get; private set; } = "";

    public void Start()
    {
        CancellationToken ct;
        lock (_gate)
        {
            // A second Start while a thread exists does nothing.
            if (_thread != null) return;
            _cts = new CancellationTokenSource();
            ct = _cts.Token;
            _thread = new Thread(() => Supervise(ct)) { IsBackground = true, Name = "yaesu-usb-scope" };
            _thread.Start();
        }
    }

    public void Stop()
    {
        Thread thread;
        // State is cleared under the lock so Running and Latest change at once. The Join happens
        // outside the lock because the reading thread takes _gate in Supervise and Publish. After
        // 1.5 s Stop returns even if that thread has not yet exited.
        lock (_gate) { _cts?.Cancel(); thread = _thread; _thread = null; _cts = null; _latest = null; }
        thread?.Join(1500);
    }

    public void Dispose() => Stop();

    /// <summary>Runs USB sessions one after another, two seconds apart, until stopped.</summary>
    private void Supervise(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { Status = ReadOnce(ct); }
            catch (DllNotFoundException) { Status = "USB scope: LibFT4222 is not installed"; }
            catch (EntryPointNotFoundException) { Status = "USB scope: wrong LibFT4222"; }
            catch (Exception exception) { Status = "USB scope: " + exception.Message; }
            lock (_gate) _latest = null;                              // a stale frame belongs to no dial the desks show
            // Cancellation signals the wait handle, so Stop does not have to sit out the full two
            // seconds.
            ct.WaitHandle.WaitOne(2000);
        }
    }

    /// <summary>The USB session itself; returns the status it ended with.</summary>
    private string ReadOnce(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return "USB scope: Windows only";
        if (!Native.Load(out var missing)) return "USB scope: " + missing + " not found (Tools/ft4222)";
        if (Native.FT_OpenEx("FT4222 A", Native.OpenByDescription, out var handle) != 0 || handle == IntPtr.Zero)
            return "USB scope: no FT4222 (radio menu SCU-LAN10 must be ON)";
        try
        {
            Native.FT_ResetDevice(handle);
            Native.FT_SetTimeouts(handle, 200, 200);
            Native.FT_SetLatencyTimer(handle, 2);
            // The inbound transfer size equals one payload block.
            Native.FT_SetUSBParameters(handle, Block, 0);      // in 4096, out 0
            Native.FT_SetTimeouts(handle, 200, 200);
            if (Native.FT4222_SetClock(handle, Native.SysClk48) != 0) return "USB scope: FT4222 clock";
            if (Native.FT4222_SPIMaster_Init(handle, 1 /*single*/, 4,
                                             1, 1, 0x01) != 0) return "USB scope: FT4222 SPI master";
            Native.FT_SetTimeouts(handle, 200, 200);
            Status = "USB scope: reading the radio";
            // Three blocks leave room to assemble a sync plus a full payload that spans two or
            // more reads.
            var acc = new byte[3 * Block];
            var blockBuf = new byte[Block];
            int n = 0, dry = 0;
            long lastFrame = Environment.TickCount64;
            while (!ct.IsCancellationRequested)
            {
                ushort got = 0;
                // A failed read and an empty read both count as dry. The 26th dry read in a row
                // ends the session.
                if (Native.FT4222_SPIMaster_SingleRead(handle, blockBuf, Block, ref got, 0) != 0 || got == 0)
                {
                    if (++dry > 25) return "USB scope: no spectrum from the radio";
                    Thread.Sleep(20);
                    // The sync timer is also checked while reads are dry, so a silent device ends
                    // the session after two seconds.
                    if (Environment.TickCount64 - lastFrame > 2000) return "USB scope: no sync";
                    continue;
                }
                dry = 0;
                // When the next read would overflow, only the last 32 bytes are kept. Example: n =
                // 10000 and got = 4096 give 14096 > 12288, so n becomes 32 and then 4128.
                if (n + got > acc.Length) { Buffer.BlockCopy(acc, n - 32, acc, 0, 32); n = 32; }
                Buffer.BlockCopy(blockBuf, 0, acc, n, got);
                n += got;
                n = Drain(acc, n, ref lastFrame);
                // lastFrame only moves when Drain publishes, so two seconds of bytes with no sync
                // also ends the session.
                if (Environment.TickCount64 - lastFrame > 2000) return "USB scope: no sync in the SPI stream";
            }
            // Reached only on cancellation, leaving an empty status.
            return "";
        }
        finally
        {
            // Runs on every exit after a successful open, including the early returns for clock
            // and SPI setup.
            try { Native.FT4222_UnInitialize(handle); } catch { }
            Native.FT_Close(handle);
        }
    }

    /// <summary>Keeps the yet unexamined tail. Returns the new length.</summary>
    public int Drain(byte[] acc, int n, ref long lastFrame)
    {
        while (true)
        {
            // Each pass handles one sync and its payload, then scans the shifted remainder again.
            int s = FindSync(acc.AsSpan(0, n));
            if (s < 0)
            {
                // A sync may straddle the end of the data. Keep the tail.
                if (n > SyncMark.Length * 512) { Buffer.BlockCopy(acc, n - 32, acc, 0, 32); n = 32; }
                return n;
            }
            // A sync is present but its payload is incomplete, so the bytes stay in place until
            // more arrive.
            if (n - (s + SyncMark.Length) < Block) return n;
            Publish(acc.AsSpan(s + SyncMark.Length, Block));
            lastFrame = Environment.TickCount64;
            // Example: a sync at s = 100 consumes 100 + 16 + 4096 = 4212 bytes, and the rest moves
            // to the front.
            int consumed = s + SyncMark.Length + Block;
            Buffer.BlockCopy(acc, consumed, acc, 0, n - consumed);
            n -= consumed;
        }
    }

    /// <summary>
    /// Returns the index of the first full match, or -1 when there is none.
    /// </summary>
    public static int FindSync(ReadOnlySpan<byte> buf) => buf.IndexOf(SyncMark);

    private void Publish(ReadOnlySpan<byte> block)
    {
        // Framing and smoothing stay with the proven Kenwood path. Only the payload differs.
        int gen = Interlocked.Increment(ref _gen);
        // A block that fails to decode is dropped, and Latest keeps its previous frame.
        if (!ScuScopeFrame.TryDecode(block, gen, out var frame)) return;
        lock (_gate) _latest = frame;
        // Handlers run on the reading thread, outside the lock.
        Frame?.Invoke(frame);
    }
}
