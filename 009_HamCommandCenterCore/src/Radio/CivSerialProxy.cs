using System.Net;
using System.Net.Sockets;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// A loopback CI-V TCP endpoint in front of a radio that has no CI-V network interface of its own.
/// The proxy opens the radio's serial port (or a TCP link to it) at the configured baud, listens on
/// 127.0.0.1 for H.A.M.'s client, and splices the two — with its <see cref="CivPassthrough"/> tap on the
/// radio→client path so the rig's own spectrum is recorded as it passes. Every command is forwarded
/// VERBATIM: H.A.M.'s connect handshake runs against the radio end and passes through untouched.
/// Dispose closes both ends.
/// </summary>
public sealed class CivSerialProxy : System.IDisposable
{
    private readonly CivScopeSource _sink;
    private readonly byte _civTo;                      // the radio's CI-V address (also the spectrum's source)
    private readonly TcpListener _listen;
    private System.IO.Stream _radio;                   // the radio's CI-V serial (or a TCP link to it)
    private System.IO.Ports.SerialPort _port;          // closed with the proxy (null when from a TCP broker)
    private TcpClient _radioTcp;
    private TcpClient _client;                         // H.A.M.'s CI-V connection
    private System.Threading.CancellationTokenSource _cts;
    private int _live;
    private readonly CivPassthrough _tap = new CivPassthrough();

    private CivSerialProxy(CivScopeSource sink, byte civTo)
    {
        _sink = sink;
        _civTo = civTo;
        // Port 0 lets the OS pick a free loopback port, so two proxies never collide and
        // ListenPort is only known after Start.
        _listen = new TcpListener(IPAddress.Loopback, 0);   // ephemeral port — H.A.M. has no port field
        _listen.Start();
        ListenPort = ((IPEndPoint)_listen.LocalEndpoint).Port;
    }

    /// <summary>The loopback port H.A.M. should treat as the radio's CI-V network port.</summary>
    public int ListenPort { get; }

    /// <summary>Open the radio's serial port and proxy it. The rig's scope and its output are switched on
    /// for the proxied session; the output is switched off again on close.</summary>
    public static bool TryStartSerial(string portName, int baud, byte civTo, CivScopeSource sink,
        out CivSerialProxy proxy, out string error)
    {
        proxy = null; error = "";
        System.IO.Ports.SerialPort port = null;
        try
        {
            // A baud outside 1200..115200 falls back to 19200 rather than failing the open; 8N1
            // with no flow control.
            port = new System.IO.Ports.SerialPort(portName, baud >= 1200 && baud <= 115200 ? baud : 19200)
            {
                DataBits = 8, Parity = System.IO.Ports.Parity.None, StopBits = System.IO.Ports.StopBits.One,
                Handshake = System.IO.Ports.Handshake.None, ReadTimeout = 200, WriteTimeout = 200,
            };
            port.Open();
            // The serial path keeps _port so Dispose can close it; _radioTcp stays null here.
            var p = new CivSerialProxy(sink, civTo) { _port = port, _radio = port.BaseStream };
            p.Begin();
            proxy = p;
            return true;
        }
        catch (System.Exception e) { try { port?.Dispose(); } catch { } error = e.Message; return false; }
    }

    /// <summary>Proxy a TCP CI-V link — a serial-to-TCP broker already bound to the radio (ser2net, …);
    /// same rig-spectrum tap and verbatim pass-through as the serial path.</summary>
    public static bool TryStartTcpRadio(string host, int port, byte civTo, CivScopeSource sink,
        out CivSerialProxy proxy, out string error)
    {
        proxy = null; error = "";
        try
        {
            var tcp = new TcpClient();
            tcp.Connect(host, port);
            var p = new CivSerialProxy(sink, civTo) { _radioTcp = tcp, _radio = tcp.GetStream() };
            p.Begin();
            proxy = p;
            return true;
        }
        catch (System.Exception e) { error = e.Message; return false; }
    }

    private void Begin()
    {
        // Both commands are written before the loops start, so they reach the radio ahead of any
        // forwarded client traffic; write failures are swallowed.
        WriteRadio(CivScopeFrame.ScopeOn(_civTo, 0xE0));          // ask the iron to send the spectrum
        WriteRadio(CivScopeFrame.OutputOn(_civTo, 0xE0));         // and to output it
        // _live is set to 1 only here; the loops exit once Dispose swaps it back to 0.
        _cts = new System.Threading.CancellationTokenSource(); System.Threading.Interlocked.Exchange(ref _live, 1);
        var ct = _cts.Token;
        Spawn("civ-accept", () => AcceptLoop(ct));
        Spawn("civ-radio", () => RadioToClient(ct));
    }

    private static void Spawn(string name, System.Action loop) => new System.Threading.Thread(() => loop()) { IsBackground = true, Name = name }.Start();

    private void AcceptLoop(System.Threading.CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && System.Threading.Volatile.Read(in _live) == 1)
        {
            try
            {
                // NoDelay keeps short CI-V frames from being held back by Nagle batching.
                var c = _listen.AcceptTcpClient(); c.NoDelay = true;
                // Only one client is live: a new connection replaces the old one, and the old
                // ClientToRadio loop ends because _client no longer points at it.
                var prev = System.Threading.Interlocked.Exchange(ref _client, c);
                try { prev?.Close(); } catch { }
                Spawn("civ-client", () => ClientToRadio(c, ct));      // each connection feeds the radio
            }
            catch (SocketException) { if (ct.IsCancellationRequested) break; }
            catch (System.ObjectDisposedException) { break; }
        }
    }

    // ── radio → client: the splice's read side, teed through the CI-V tap on the way ──
    private void RadioToClient(System.Threading.CancellationToken ct)
    {
        var buf = new byte[4096]; var scratch = new byte[4096];
        while (!ct.IsCancellationRequested && System.Threading.Volatile.Read(in _live) == 1)
        {
            int n;
            // An IOException is handled like an empty read, so a dropped link spins with a 5 ms
            // sleep until Dispose rather than ending the thread.
            try { n = _radio?.Read(buf, 0, buf.Length) ?? 0; }
            catch (System.IO.IOException) { n = 0; }
            catch (System.TimeoutException) { continue; }     // a quiet bus, not the end
            if (n <= 0) { System.Threading.Thread.Sleep(5); continue; }
            // Record the RIG's spectrum as H.A.M. deals it, then pass the bytes on UNALTERED.
            _tap.FromRadio(buf.AsSpan(0, n), scratch.AsSpan(0, n), out _, f =>
            {
                // Byte 4 is the command and byte 5 the sub-command after the FE FE to from
                // preamble; only 0x27 with sub-command 00 is pushed to the sink.
                if (f.Length >= 8 && f[4] == 0x27 && f[5] == 0)
                    _sink.PushCiv(f);                          // scope data, mode 00
            });
            // Bytes are forwarded whether or not the tap found a frame; with no client the write
            // throws and the data is dropped.
            try { _client?.GetStream().Write(buf, 0, n); } catch { /* no H.A.M. connected */ }
        }
    }

    // ── client → radio: H.A.M.'s commands, forwarded verbatim ──
    private void ClientToRadio(TcpClient client, System.Threading.CancellationToken ct)
    {
        var buf = new byte[4096]; var scratch = new byte[4096];
        System.IO.Stream s;
        try { s = client.GetStream(); } catch { return; }
        // The loop stops as soon as another connection has replaced this client in _client.
        while (!ct.IsCancellationRequested && ReferenceEquals(System.Threading.Volatile.Read(ref _client), client))
        {
            int n;
            try { n = s.Read(buf, 0, buf.Length); }
            catch { break; }
            if (n <= 0) break;
            // The tap sees client traffic too, but its output and frame callback are ignored; buf
            // goes to the radio unchanged.
            _tap.FromClient(buf.AsSpan(0, n), scratch.AsSpan(0, n), out _, null);
            try { _radio?.Write(buf, 0, n); } catch { break; }
        }
    }

    private void WriteRadio(byte[] bytes) { try { _radio?.Write(bytes, 0, bytes.Length); } catch { } }

    public void Dispose()
    {
        // The exchange makes Dispose run once, and not at all if Begin never set _live.
        if (System.Threading.Interlocked.Exchange(ref _live, 0) != 1) return;
        // OutputOff is sent before the streams close, since it cannot be written afterwards.
        try { WriteRadio(CivScopeFrame.OutputOff(_civTo, 0xE0)); } catch { }     // restore the rig
        try { _cts?.Cancel(); } catch { }
        try { _listen.Stop(); } catch { }
        try { _client?.Close(); } catch { }
        try { _radioTcp?.Close(); } catch { }
        try { _port?.Close(); } catch { }
        try { _port?.Dispose(); } catch { }
        _cts?.Dispose();
    }
}
