/*
 * Keeps one WebSocket connection to the tuner's dashboard port, caches the readings it reports and
 * sends commands back. EnsureConnectedAsync opens the socket, sends a sync frame and starts
 * ReceiveLoopAsync. The loop appends received bytes to a shared buffer and calls Drain, which cuts
 * whole frames with Atr1000Codec.TryRead and stores decoded values through ApplyFrame. Cached
 * state is guarded by _gate and sends are serialized by _sendLock. Drop tears down the socket
 * whenever the endpoint changes, a reconnect starts or the object is disposed. Updated fires on
 * connect and disconnect, and at most every 250 ms for incoming data.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;

namespace HamCommandCenter.Core.Radio;

public readonly record struct AtrMemory(int Id, int Sw, int Ind, int Cap, double FreqMhz, double Uh, double Pf);

/// <summary>ATR DASHBOARD WebSocket client (port 60001).</summary>
public sealed class Atr1000Link : IDisposable
{
    public const int Port = 60001;

    public event Action? Updated;

    /// <summary>
    /// _gate guards every mutable field below, including the receive buffer; no await happens while
    /// it is held.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<int, AtrMemory> _mem = new();
    /// <summary>
    /// Received bytes not yet parsed, which can include the start of a frame whose rest has not
    /// arrived.
    /// </summary>
    private readonly List<byte> _buf = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private string _host = "";
    private int _port = Port;
    private string _status = "";
    private string _version = "";
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _run;
    private Task? _loop;
    private bool _online;
    private bool _inline;
    private bool _disposed;
    private int _slot;
    private byte _tuneMode;
    private double _swr;
    private int _fwd;
    private int _maxFwd;
    /// <summary>
    /// Environment.TickCount64 stamp of the last meter frame; 0 means none has arrived since
    /// construction.
    /// </summary>
    private long _meterAt;
    /// <summary>
    /// Earliest tick for the next connection attempt, spacing attempts 2000 ms apart.
    /// </summary>
    private long _nextOpenMs;
    private long _nextNotifyMs;

    /// <summary>
    /// Builds an http URI for the dashboard page from a host string, using ScuLink.ParseEndpoint
    /// with 80 as the default port. A null host is treated as empty.
    /// </summary>
    public static bool TryDashboardUri(string host, out Uri? uri)
    {
        uri = null;
        var (endpoint, _) = ScuLink.ParseEndpoint(host ?? "", 80);
        if (string.IsNullOrWhiteSpace(endpoint)) return false;
        return Uri.TryCreate($"http://{endpoint}/", UriKind.Absolute, out uri);
    }

    public string Host { get { lock (_gate) return _host; } }
    public int TcpPort { get { lock (_gate) return _port; } }
    public string Status { get { lock (_gate) return _status; } }
    public string Version { get { lock (_gate) return _version; } }
    public bool Online { get { lock (_gate) return _online; } }
    public bool Inline { get { lock (_gate) return _inline; } }
    public int Slot { get { lock (_gate) return _slot; } }
    public byte TuneMode { get { lock (_gate) return _tuneMode; } }
    public double Swr { get { lock (_gate) return _swr; } }
    public long MeterAtMs { get { lock (_gate) return _meterAt; } }

    /// <summary>Forward watts from the last meter frame.</summary>
    public int FwdWatts { get { lock (_gate) return _fwd; } }
    public bool HasMeter
    {
        get
        {
            // A reading counts only if it is under 4000 ms old and shows either forward power or a
            // non-zero SWR.
            lock (_gate)
                return _meterAt > 0 && (Environment.TickCount64 - _meterAt) < 4000 && (_fwd > 0 || _swr > 0);
        }
    }

    public IReadOnlyList<AtrMemory> Memories
    {
        // Returns a copy sorted by Id, so callers can enumerate it without holding the lock.
        get { lock (_gate) return _mem.Values.OrderBy(m => m.Id).ToArray(); }
    }

    public void Configure(string host, int port)
    {
        var (endpoint, p) = ScuLink.ParseEndpoint(host, port > 0 ? port : Port);
        // A parsed port of 8765 is replaced by the default Port.
        if (p == 8765) p = Port;
        lock (_gate)
        {
            _host = endpoint;
            _port = p > 0 && p <= 65535 ? p : Port;
            // Clearing the retry stamp lets the next EnsureConnectedAsync try the new endpoint at
            // once, and Drop closes any socket still bound to the old one.
            _nextOpenMs = 0;
        }
        Drop();
    }

    public async Task<bool> EnsureConnectedAsync(CancellationToken cancel = default)
    {
        if (_disposed) return false;
        string host;
        int port;
        lock (_gate)
        {
            host = _host;
            port = _port;
            // An open socket needs no work. Otherwise only one attempt is made per 2000 ms, and
            // the stamp is set before connecting, so concurrent callers in that window return
            // false.
            if (_online && _ws?.State == WebSocketState.Open) return true;
            if (host.Length == 0) return false;
            if (Environment.TickCount64 < _nextOpenMs) return false;
            _nextOpenMs = Environment.TickCount64 + 2000;
        }
        Drop();
        var ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        var cts = new CancellationTokenSource();
        try
        {
            using var open = CancellationTokenSource.CreateLinkedTokenSource(cancel, cts.Token);
            // The 4000 ms limit covers the connect, the 500 ms pause and the sync frame together,
            // and the caller's token can also cancel. cts outlives this block and later stops the
            // receive loop.
            open.CancelAfter(4000);
            await ws.ConnectAsync(new Uri($"ws://{host}:{port.ToString(CultureInfo.InvariantCulture)}/"), open.Token).ConfigureAwait(false);
            await Task.Delay(500, open.Token).ConfigureAwait(false);
            await SendAsync(ws, Atr1000Codec.SyncFrame(), open.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ws.Dispose();
            cts.Dispose();
            lock (_gate)
            {
                _online = false;
                _status = $"ATR {host}:{port.ToString(CultureInfo.InvariantCulture)} — {ex.Message}";
            }
            Notify();
            return false;
        }
        lock (_gate)
        {
            _ws = ws;
            _run = cts;
            _online = true;
            _status = $"ATR {host}:{port.ToString(CultureInfo.InvariantCulture)}";
            // The loop gets ws and the token directly, so a later Drop that swaps the fields
            // cannot redirect it.
            _loop = Task.Run(() => ReceiveLoopAsync(ws, cts.Token));
        }
        Notify();
        return true;
    }

    public AtrMemory? ApplyBand(ulong hz)
    {
        // Works from the sorted Memories copy. It returns null and sends nothing when no slot lies
        // in the band of hz.
        var pick = Atr1000Memory.NearestInBand(Memories, hz);
        if (pick == null) return null;
        // The send is not awaited, and _slot is set immediately rather than from a MemoryStatus
        // reply. If the socket is closed, the command is skipped but _slot still changes.
        Send(Atr1000Codec.ApplyMemory((byte)pick.Value.Id));
        lock (_gate) _slot = pick.Value.Id;
        return pick;
    }

    public Task SetInlineAsync(bool on)
    {
        // _inline records only the requested state. ApplyFrame does not handle TuneStatus frames,
        // so nothing from the device overwrites it.
        lock (_gate) _inline = on;
        return Send(Atr1000Codec.SetInline(on));
    }

    public Task SetTuneModeAsync(byte mode) => Send(Atr1000Codec.SetTuneMode(mode));

    public void Dispose()
    {
        // Once the flag is set, later EnsureConnectedAsync calls return false.
        _disposed = true;
        Drop();
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken cancel)
    {
        var chunk = new byte[1024];
        try
        {
            while (!cancel.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(chunk, cancel).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close) break;
                // The bytes are copied into the shared buffer because chunk is reused by the next
                // receive. A frame can span several chunks.
                lock (_gate) _buf.AddRange(chunk.AsSpan(0, r.Count).ToArray());
                Drain();
            }
        }
        catch (OperationCanceledException) { }
        catch { }
        finally
        {
            lock (_gate)
            {
                // Only the loop that owns the current socket marks the link offline. A loop that
                // ends after a reconnect therefore cannot flag the new connection as down.
                if (ReferenceEquals(_ws, ws))
                {
                    _online = false;
                    _status = "ATR disconnected";
                }
            }
            Notify();
        }
    }

    private void Drain()
    {
        byte[] snapshot;
        // Frames are parsed from a copy, outside the lock. Afterwards only the first offset bytes
        // are removed, leaving any partial frame for the next chunk.
        lock (_gate) snapshot = _buf.ToArray();
        var offset = 0;
        var sentSync = false;
        var needNotify = false;
        while (offset < snapshot.Length)
        {
            var span = snapshot.AsSpan(offset);
            if (!Atr1000Codec.TryRead(span, out var consumed, out var cmd, out var payload))
            {
                // A consumed of zero means an incomplete frame, so parsing stops and waits for
                // more bytes. A positive value skips junk up to the next 0xFF.
                if (consumed <= 0) break;
                offset += consumed;
                continue;
            }
            var frame = span.Slice(0, consumed);
            // After the batch is parsed, one TestReplay frame answers any Test frames in it.
            if (cmd == Atr1000Codec.Test) sentSync = true;
            needNotify |= ApplyFrame(frame);
            offset += consumed;
        }
        lock (_gate) _buf.RemoveRange(0, offset);
        if (sentSync)
            _ = Send(Atr1000Codec.TestReplayFrame()).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        if (needNotify) NotifyThrottled();
    }

    private bool ApplyFrame(ReadOnlySpan<byte> frame)
    {
        // Returns true when a recognized frame updated cached state, which decides whether Drain
        // notifies. Frames that fail their decoder, and unknown commands, are ignored.
        if (frame.Length < 3) return false;
        var cmd = frame[1];
        lock (_gate)
        {
            switch (cmd)
            {
                case Atr1000Codec.Meter:
                    if (!Atr1000Codec.TryMeter(frame, out var swr, out var fwd, out var max)) return false;
                    _swr = swr;
                    _fwd = fwd;
                    // A zero peak keeps the last known non-zero peak.
                    if (max > 0) _maxFwd = max;
                    _meterAt = Environment.TickCount64;
                    return true;
                case Atr1000Codec.MemoryInfo:
                    if (!Atr1000Codec.TryMemoryInfo(frame, out var slot)) return false;
                    _mem[slot.Id] = slot;
                    return true;
                case Atr1000Codec.MemoryStatus:
                    if (!Atr1000Codec.TryMemoryStatus(frame, out var id, out _, out _)) return false;
                    _slot = id;
                    return true;
                case Atr1000Codec.TuneMode:
                    if (!Atr1000Codec.TryTuneMode(frame, out var mode)) return false;
                    _tuneMode = mode;
                    return true;
                case Atr1000Codec.SystemInfo:
                    // The version text starts right after the header and is read for up to 20
                    // bytes.
                    _version = Atr1000Codec.ReadString(frame, 3);
                    return true;
            }
            return false;
        }
    }

    private Task Send(byte[] frame)
    {
        ClientWebSocket? ws;
        lock (_gate) ws = _ws;
        // With no open socket the frame is dropped and a completed task is returned, so callers
        // see no error.
        if (ws == null || ws.State != WebSocketState.Open) return Task.CompletedTask;
        return SendSerializedAsync(ws, frame);
    }

    // One send at a time on the socket.
    private async Task SendSerializedAsync(ClientWebSocket ws, byte[] frame)
    {
        // ClientWebSocket allows only one send in flight, so concurrent callers queue here.
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try { await SendAsync(ws, frame, CancellationToken.None).ConfigureAwait(false); }
        finally { _sendLock.Release(); }
    }

    private static async Task SendAsync(ClientWebSocket ws, byte[] frame, CancellationToken cancel) =>
        await ws.SendAsync(frame, WebSocketMessageType.Binary, true, cancel).ConfigureAwait(false);

    private void Drop()
    {
        ClientWebSocket? ws;
        CancellationTokenSource? run;
        Task? loop;
        lock (_gate)
        {
            ws = _ws;
            run = _run;
            loop = _loop;
            _ws = null;
            _run = null;
            _loop = null;
            _online = false;
            _buf.Clear();
        }
        try { run?.Cancel(); } catch { }
        try { ws?.Abort(); } catch { }
        ws?.Dispose();
        run?.Dispose();
    }

    private void NotifyThrottled()
    {
        var now = Environment.TickCount64;
        lock (_gate)
        {
            if (now < _nextNotifyMs) return;
            // Allows at most one data notification per 250 ms; skipped ones are not replayed
            // later.
            _nextNotifyMs = now + 250;
        }
        Notify();
    }

    private void Notify()
    {
        // Handler exceptions are swallowed so a subscriber cannot end the receive loop.
        try { Updated?.Invoke(); }
        catch { }
    }
}
