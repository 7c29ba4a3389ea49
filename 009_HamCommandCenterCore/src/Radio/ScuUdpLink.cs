/*
 * Keeps one UDP session with the radio over four sockets on consecutive ports, used for control,
 * CAT, audio and scope. Open logs in on the control socket, sets up each channel, then starts five
 * background threads that share one cancellation token, which Drop cancels to end them all.
 * Hamlib-style commands are turned into CAT lines by ToCat and its helpers and sent by
 * SendCatLine. Replies come back through the queue that ReadCat fills, and FromCat or FromModeCat
 * turn them back into Hamlib answer lines. RX audio is expanded into a bounded sample queue that
 * ReadRx drains, while TX audio is cut into 10 ms frames that WriteAudio paces out. _gate guards
 * session state and every socket send, _cat serializes CAT request and reply exchanges, and _open
 * serializes reconnects; Configure must run before EnsureConnected will open anything.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace HamCommandCenter.Core.Radio;

/// <summary>OpenSCU LAN link over UDP: control, CAT, audio and scope each on their own socket.</summary>
public sealed class ScuUdpLink : IScuDoor, IDisposable, IRfScopeSource
{
    /// <summary>
    /// Base port: Open connects socket i to this port plus i, so a session uses four ports in a
    /// row, and Configure turns a requested 8765 into this value.
    /// </summary>
    public const int Port = 50000;
    /// <summary>
    /// Default credentials, used by Configure whenever the caller passes a blank user or password.
    /// </summary>
    public const string LanUser = "hccdesk";
    public const string LanPass = "<lan-password>";
    /// <summary>
    /// Status text is written by Configure (only when empty), by a failed open, by a successful
    /// Open, once a second by the audio reader and by MarkDown.
    /// </summary>
    public string Status { get { lock (_gate) return _status; } }
    /// <summary>
    /// _alive is set by Open and by each keep-alive answer, and cleared by MarkDown and Drop.
    /// </summary>
    public bool Connected { get { lock (_gate) return _alive; } }
    public string Host { get { lock (_gate) return _host; } }
    public int TcpPort { get { lock (_gate) return _port; } }

    /// <summary>
    /// The link is its own scope source; frames come from the ReadScope thread.
    /// </summary>
    public IRfScopeSource Scope => this;

    public bool CanSplit => true;

    /// <summary>
    /// Raised on the scope reader thread after Latest has been updated.
    /// </summary>
    public event Action<RfScopeFrame>? Frame;
    RfScopeFrame? _latestScope;
    public RfScopeFrame? Latest { get { lock (_gate) return _latestScope; } }

    /// <summary>
    /// Last frequency seen from the radio (an FA or IF sentence, or a scope frame's centre) or last
    /// sent by TryFastFreq; _streamHzAt is its tick, and TryCachedFreq trusts it for 500 ms.
    /// </summary>
    uint _streamHz;
    long _streamHzAt;
    /// <summary>
    /// _gate guards session fields and socket sends, _open keeps connection attempts one at a time,
    /// and _cat keeps one CAT drain, send and collect cycle from interleaving with another.
    /// </summary>
    readonly object _gate = new();
    readonly object _open = new();
    readonly object _cat = new();
    /// <summary>
    /// Filled by ReadCat with raw CAT bodies and drained by CollectCat; _catPulse wakes a waiting
    /// collector whenever a body is queued.
    /// </summary>
    readonly ConcurrentQueue<byte[]> _catRx = new();
    readonly AutoResetEvent _catPulse = new(false);
    /// <summary>
    /// Received audio at 48 kHz, written by the audio reader and read by ReadRx, each side holding
    /// the queue's own lock and trimming it with TrimLiveRx.
    /// </summary>
    readonly Queue<short> _rx = new();
    /// <summary>
    /// Channel ids written into every packet header; Channel maps a socket index to its id.
    /// </summary>
    const byte ChanCtrl = 252, ChanCat = 253, ChanAudio = 254, ChanScope = 250;
    const byte TypeLogout = 0;
    const byte TypeSetup = 1, TypeAuth = 3, TypeKeep = 5, TypePort = 6, TypeData = 7;
    /// <summary>
    /// In these constants each answer type is its request type plus 128 (3 to 131, 5 to 133, 7 to
    /// 135), and Step waits for 129 and 134 in the same way.
    /// </summary>
    const byte TypeAuthAck = 131, TypeKeepAck = 133, TypeDataAck = 135;
    /// <summary>
    /// Asked along with every mode read so the passband can be reported from the selected filter
    /// index.
    /// </summary>
    const string WidthRead = "SH0;";

    /// <summary>The four client sockets, in port order.</summary>
    UdpClient[] _sock = new UdpClient[4];
    /// <summary>
    /// Per-socket sequence counters that Send advances under _gate and that wrap at 256. Open
    /// resets them, starting the control counter at 6; the five Hello datagrams before the login
    /// are sent raw and take no number from it.
    /// </summary>
    byte[] _seq = new byte[4];
    /// <summary>
    /// _sid is the session id from the login answer. _lastSid outlives Drop, so SendLogout and the
    /// second login attempt in Open can still log the previous session out.
    /// </summary>
    byte _sid, _lastSid;
    /// <summary>
    /// Counter written into byte 4 of every CAT body; as a byte it wraps from 255 to 0.
    /// </summary>
    byte _cmdSeq;
    bool _alive, _disposed;
    /// <summary>
    /// Earliest tick for another open attempt: 2000 ms after a failed open, at least 1500 ms after
    /// MarkDown, and 0 after success or Configure.
    /// </summary>
    long _nextOpenMs;
    /// <summary>
    /// _rxFrames counts audio packets since _rxPpsAt; once a second ReadAudio copies it into _rxPps
    /// and shows it in Status.
    /// </summary>
    int _rxPps;
    int _rxFrames;
    long _rxPpsAt;
    /// <summary>
    /// Running number handed to the scope decoder; it advances for every data packet, including
    /// ones that fail to decode.
    /// </summary>
    int _scopeGen;
    string _status = "";
    string _host = "";
    int _port = Port;
    string _user = LanUser;
    string _pass = LanPass;
    CancellationTokenSource? _read;
    Thread? _keep;
    /// <summary>
    /// Tracks the first byte of each audio body. Note returns a negative value for a body to drop
    /// and a positive count of missing frames to fill with silence.
    /// </summary>
    readonly IcomLanLink.RxSeqTrack _rxSeq = new(256);

    /// <summary>Missed keep-alive answers in a row before the session is declared down.</summary>
    public const int KeepMisses = 8;

    /// <summary>
    /// Five fixed datagrams sent in this order on the control socket before the login.
    /// </summary>
    static readonly byte[][] Hello =
    [
        Convert.FromHexString("5a5a0e00000101a0a15e585d595a5b585956"),
        Convert.FromHexString("5a5a0e000001024042bdbbbebab9b8bbbab5"),
        Convert.FromHexString("5a5a0e00000103e0e31c1a1f1b18191a1b14"),
        Convert.FromHexString("5a5a0e0000010480847b7d787c7f7e7d7c73"),
        Convert.FromHexString("5a5a0e000001052025dadcd9dddedfdcddd2"),
    ];

    /// <summary>
    /// TX bodies tagged with the epoch current when queued; CancelTx bumps the epoch, so WriteAudio
    /// skips frames it already holds from before a cancel.
    /// </summary>
    readonly Queue<(int Epoch, byte[] Body)> _txFrames = new();
    /// <summary>
    /// Samples at 12 kHz left over after cutting whole 120-sample frames, kept until the next
    /// WriteTx call.
    /// </summary>
    readonly List<short> _tx12 = new();
    /// <summary>
    /// Wakes WriteAudio from its idle wait when a frame is queued or TX is cancelled.
    /// </summary>
    readonly AutoResetEvent _txReady = new(false);
    int _txEpoch;
    /// <summary>
    /// 1 while a PumpFastFa task is running; TryFastFreq uses it to start at most one pump at a
    /// time.
    /// </summary>
    int _fastPend;
    /// <summary>
    /// 120 samples at 12 kHz is 10 ms; four frames prime the stream; the queue holds at most 128
    /// frames (1.28 s), dropping the oldest beyond that.
    /// </summary>
    const int TxFrameSamples12 = 120, TxFrameMillis = 10, TxPrimeFrames = 4, TxQueueMax = 128;

    /// <summary>
    /// Newest requested frequency; each pump pass reads it, so values replaced during a send are
    /// never sent.
    /// </summary>
    long _fastHz;

    public ScuUdpLink()
    {
    }

    /// <summary>
    /// Only records the endpoint and credentials; nothing connects until EnsureConnected. It clears
    /// _disposed, so a disposed link can be configured and used again, and clears the backoff so
    /// the next attempt runs at once.
    /// </summary>
    public void Configure(string host, int port = 0, string? user = null, string? pass = null)
    {
        // A port of 0 or below selects Port as the default.
        var (h, p) = ScuLink.ParseEndpoint(host, port > 0 ? port : Port);
        if (p == 8765) p = Port;
        if (h.Length == 0) throw new IOException("SCU host is empty");
        lock (_gate)
        {
            _disposed = false;
            _host = h;
            _port = p;
            _user = string.IsNullOrWhiteSpace(user) ? LanUser : user.Trim();
            _pass = string.IsNullOrWhiteSpace(pass) ? LanPass : pass.Trim();
            // Status is filled only when empty, so an earlier failure reason stays visible after
            // reconfiguring.
            if (_status.Length == 0) _status = _host + ":" + _port.ToString(CultureInfo.InvariantCulture) + " udp";
            _nextOpenMs = 0;
        }
    }

    /// <summary>
    /// Returns true at once while the session is alive; otherwise tries Open unless the link is
    /// disposed, has no host or is still inside its backoff. Holding _open for the whole attempt
    /// makes concurrent callers wait and then see the first caller's result through _alive.
    /// </summary>
    public bool EnsureConnected()
    {
        lock (_open)
        {
            lock (_gate)
            {
                if (_disposed) return false;
                if (_alive) return true;
                if (_host.Length == 0) return false;
                if (Environment.TickCount64 < _nextOpenMs) return false;
            }
            try
            {
                // Open runs outside _gate because it blocks on the network for up to several
                // seconds, and the reader threads it starts need _gate.
                Open();
                return true;
            }
            catch (Exception ex)
            {
                string where;
                lock (_gate) where = _host + ":" + _port.ToString(CultureInfo.InvariantCulture);
                string reason = DoorText.Of(ex, "OpenSCU", where);
                lock (_gate)
                {
                    _status = reason;
                    // A failed open blocks further attempts for two seconds, so callers polling
                    // EnsureConnected do not hammer the radio.
                    _nextOpenMs = Environment.TickCount64 + 2000;
                }
                return false;
            }
        }
    }

    public async Task<List<string>> CommandAsync(string command, CancellationToken ct)
    {
        // Answers come back as Hamlib reply lines: RPRT -9 when the link is down or the exchange
        // fails, RPRT -11 when the command has no CAT form.
        if (!EnsureConnected()) return ["RPRT -9"];
        command ??= "";
        var head = command.TrimStart('+').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Both reading and setting RIT or XIT go through ClarifierCommand, since setting one of
        // them needs a read of the shared CF000 state first.
        if (head.Length > 1 && (head[0] == "u" || head[0] == "U")
            && (head[1].Equals("RIT", StringComparison.OrdinalIgnoreCase) || head[1].Equals("XIT", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                // The blocking exchange runs on the thread pool; ct only stops it from starting,
                // and any failure becomes RPRT -9.
                return await Task.Run(() => ClarifierCommand(command, head), ct).ConfigureAwait(false);
            }
            catch
            {
                return ["RPRT -9"];
            }
        }
        string? cat = ToCat(command);
        if (cat is null) return ["RPRT -11"];
        // A frequency read is answered from the stream cache when it is fresh, formatted like a
        // nine-digit FA reply so FromCat parses it the same way; 14074000 Hz becomes
        // "FA014074000;".
        if (head.Length != 0 && head[0] == "f" && TryCachedFreq(out uint hz))
            return FromCat(command, "FA" + hz.ToString("000000000", CultureInfo.InvariantCulture) + ";");
        try
        {
            // RoundTrip blocks on the socket, so it runs on the thread pool; a write returns its
            // own line and a read returns the paired reply.
            string reply = await Task.Run(() => RoundTrip(cat), ct).ConfigureAwait(false);
            // A mode set with a passband also selects the nearest filter width.
            if (head.Length > 2 && head[0] == "M" && int.TryParse(head[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int width) && width > 0)
            {
                // For example "M USB 2300" sends the mode line first and then the SH line that
                // selects the nearest USB filter width.
                string? pb = PassbandCommand(head[1], width);
                if (pb is not null && (await Task.Run(() => RoundTrip(pb), ct).ConfigureAwait(false)).StartsWith("?;", StringComparison.Ordinal))
                    return ["RPRT -9"];
            }
            // A mode read is paired with a width read so the passband can be reported.
            if (head.Length != 0 && head[0] == "m")
            {
                // The width read is a second exchange after the mode read, not part of the same
                // CAT line.
                string width_ = await Task.Run(() => RoundTrip(WidthRead), ct).ConfigureAwait(false);
                return FromModeCat(reply, width_);
            }
            return FromCat(command, reply);
        }
        catch (IOException ex) when (ex.Message.Contains("did not answer", StringComparison.Ordinal))
        {
            return ["RPRT -9"];
        }
        catch { return ["RPRT -9"]; }
    }

    /// <summary>
    /// Reads CF000, where the sixth character is the RIT flag and the seventh the XIT flag, then
    /// for a set writes both flags back with only the named one changed. The whole
    /// read-modify-write runs under one _cat hold.
    /// </summary>
    List<string> ClarifierCommand(string command, string[] head)
    {
        lock (_cat)
        {
            var reply = RoundTripLocked("CF000;").Trim();
            // A reply of at least ten characters guarantees that positions 5 and 6 exist.
            if (reply.Length < 10 || !reply.StartsWith("CF000", StringComparison.OrdinalIgnoreCase))
                return ["RPRT -9"];
            if (head[0] == "u")
                return FromCat(command, reply);
            // A missing value counts as off; any value other than "0" counts as on.
            bool value = head.Length > 2 && head[2] != "0";
            bool rx = reply[5] == '1';
            bool tx = reply[6] == '1';
            if (head[1].Equals("RIT", StringComparison.OrdinalIgnoreCase))
                rx = value;
            else
                tx = value;
            // From the reply "CF00010000;", the command "U XIT 1" keeps RIT on and writes
            // "CF00011000;".
            string set = "CF000" + (rx ? "1" : "0") + (tx ? "1" : "0") + "000;";
            // This line is not in CatIsWrite's list, so RoundTripLocked waits for a reply and
            // throws when none pairs with it; CommandAsync turns that into RPRT -9.
            return RoundTripLocked(set).StartsWith("?;", StringComparison.Ordinal)
                ? ["RPRT -9"]
                : ["RPRT 0"];
        }
    }

    /// <summary>
    /// The tap is read with Volatile.Read on the audio thread, which passes it each received block
    /// and each silence fill at 48 kHz; null removes it.
    /// </summary>
    public void SetRxHearTap(Ft8RxMonitor? tap)
    {
        Volatile.Write(ref _hearTap, tap);
    }

    Ft8RxMonitor? _hearTap;

    /// <summary>
    /// Fills dest from the RX queue and returns early with fewer samples once the deadline passes.
    /// It also calls EnsureConnected, so it can block for the length of an open attempt.
    /// </summary>
    public int ReadRx(Span<short> dest, CancellationToken ct)
    {
        EnsureConnected();
        int got = 0;
        // The wait is the buffer's duration at 48 kHz plus 25 ms, clamped to 40 to 250 ms: 960
        // samples give 20 + 25 = 45 ms, and 4800 samples give 125 ms.
        int wait = dest.Length * 1000 / Math.Max(1, 48000) + 25;
        long deadline = Environment.TickCount64 + System.Math.Clamp(wait, 40, 250);
        while (got < dest.Length && !ct.IsCancellationRequested && Environment.TickCount64 < deadline)
        {
            lock (_rx)
            {
                // Trimming first means the reader gets the newest 120 ms (5760 samples) rather
                // than a backlog.
                TrimLiveRx(_rx);
                while (got < dest.Length && _rx.Count > 0) dest[got++] = _rx.Dequeue();
            }
            if (got == dest.Length) break;
            // Samples arrive about every 10 ms, so a 5 ms poll keeps the added delay small.
            Thread.Sleep(5);
        }
        return got;
    }

    /// <summary>
    /// Samples must be 12 kHz. Whole 120-sample frames are converted and queued at once, and the
    /// remainder waits in _tx12 for the next call.
    /// </summary>
    public void WriteTx(ReadOnlySpan<short> pcm12k)
    {
        if (pcm12k.Length == 0) return;
        // While the link is down, samples are dropped rather than buffered for later.
        lock (_gate) if (!_alive) return;
        lock (_tx12)
        {
            foreach (short s in pcm12k) _tx12.Add(s);
            // 10 ms at twelve kHz is one 120 sample frame.
            while (_tx12.Count >= TxFrameSamples12)
            {
                // CollectionsMarshal.AsSpan views the list's backing store without copying, so the
                // span has to be used before RemoveRange shifts the list.
                byte[] body = BuildTxBody(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_tx12)[..TxFrameSamples12]);
                _tx12.RemoveRange(0, TxFrameSamples12);
                // A full queue drops its oldest frames, so the newest audio is kept.
                lock (_txFrames)
                {
                    while (_txFrames.Count >= TxQueueMax) _txFrames.Dequeue();
                    _txFrames.Enqueue((_txEpoch, body));
                }
                _txReady.Set();
            }
        }
    }

    /// <summary>
    /// Clears buffered samples and queued frames. The epoch bump also covers frames WriteAudio has
    /// already taken out of the queue, and the Set wakes it to notice.
    /// </summary>
    public void CancelTx()
    {
        lock (_tx12) _tx12.Clear();
        lock (_txFrames)
        {
            _txEpoch++;
            _txFrames.Clear();
        }
        _txReady.Set();
    }

    public void Dispose()
    {
        // Setting _disposed first stops EnsureConnected from reopening; the logout has to go out
        // before Drop closes the sockets it is sent on.
        lock (_gate) _disposed = true;
        SendLogout();
        Drop();
    }

    void SendLogout()
    {
        byte sid;
        // The current session id, or the last one after a Drop; with neither, nothing is sent.
        // Send failures are ignored.
        lock (_gate) sid = _sid != 0 ? _sid : _lastSid;
        if (sid == 0) return;
        try { Send(0, ChanCtrl, TypeLogout, [sid, 0, 0, 0]); } catch { }
    }

    /// <summary>
    /// Builds a fresh session: it drops any old one, snapshots the settings, connects four sockets
    /// to ports p to p+3, sends the Hello datagrams and logs in, sets up each channel, then marks
    /// the link alive and starts the worker threads. On any failure the new sockets are closed,
    /// _sock is emptied and the exception propagates to EnsureConnected.
    /// </summary>
    void Open()
    {
        Drop();
        string h;
        int p;
        string u, k;
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(ScuUdpLink));
            h = _host;
            p = _port;
            u = _user;
            k = _pass;
        }
        // Sockets are built in a local array so the catch can close exactly the ones this attempt
        // created.
        var socks = new UdpClient[4];
        try
        {
            for (int i = 0; i < 4; i++)
            {
                var x = new UdpClient(AddressFamily.InterNetwork);
                // 1 MiB receive buffer (set through both APIs), 64 KiB send buffer and a 1.5 s
                // receive timeout for each socket.
                x.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 1 << 20);
                x.Client.ReceiveBufferSize = 1 << 20;
                x.Client.SendBufferSize = 1 << 16;
                x.Client.ReceiveTimeout = 1500;
                // Ignore ICMP port-unreachable resets on the UDP socket.
                try { x.Client.IOControl(unchecked((int)0x9800000C), new byte[4], null); }
                catch (SocketException) { }
                // Connect on UDP only fixes the remote endpoint, so socket i sends to and accepts
                // from port p + i only.
                x.Connect(h, p + i);
                socks[i] = x;
            }
            foreach (byte[] hi in Hello) socks[0].Send(hi);
            // Login body of 68 bytes: byte 0 is 1, the ASCII user starts at offset 2 and the
            // password at offset 35. A password longer than 33 bytes makes CopyTo throw, and the
            // open fails.
            var auth = new byte[68];
            auth[0] = 1;
            Encoding.ASCII.GetBytes(u).CopyTo(auth.AsSpan(2));
            Encoding.ASCII.GetBytes(k).CopyTo(auth.AsSpan(35));
            // Sockets are published before the login because Send and Recv read _sock.
            _sock = socks;
            _seq = [6, 1, 1, 1];
            Send(0, ChanCtrl, TypeAuth, auth);
            // RecvUntil skips keep-alive answers; the login counts only with the right type, a
            // body of at least 14 bytes and a nonzero first byte, which becomes the session id.
            var r = RecvUntil(0, TypeAuthAck, 4000);
            if (r.Type != TypeAuthAck || r.Body.Length < 14 || r.Body[0] == 0)
            {
                // Log the previous session out and try the login once more.
                if (_lastSid != 0)
                {
                    // Only a session logged in earlier by this instance can be logged out here;
                    // the second login waits 2.5 s instead of 4 s.
                    Send(0, ChanCtrl, TypeLogout, [_lastSid, 0, 0, 0]);
                    System.Threading.Thread.Sleep(150);
                    Send(0, ChanCtrl, TypeAuth, auth);
                    var r2 = RecvUntil(0, TypeAuthAck, 2500);
                    (r.Type, r.Body) = (r2.Type, r2.Body);
                }
                if (r.Type != TypeAuthAck || r.Body.Length < 14 || r.Body[0] == 0)
                    throw new IOException("SCU UDP " + h + ":" + p + " session is busy or the login was refused");
            }
            _sid = r.Body[0];
            _lastSid = _sid;
            // For each of the CAT, audio and scope channels, a setup goes out on the control
            // socket and then a port message on that channel's own socket. Each step waits for its
            // answer, so the order matters.
            Step(0, ChanCat, TypeSetup, Setup(81, true));
            Step(1, ChanCat, TypePort, Sid());
            Step(0, ChanAudio, TypeSetup, Setup(82, false));
            Step(2, ChanAudio, TypePort, Sid());
            Step(0, ChanScope, TypeSetup, Setup(83, false));
            Step(3, ChanScope, TypePort, Sid());
            // One keep-alive per socket, then one datagram must arrive on the control socket
            // within 1.5 s, or Recv throws a timeout and the open fails.
            for (int i = 0; i < 4; i++) Send(i, Channel(i), TypeKeep, Sid());
            Recv(0, 1500);
            // Sent before the reader threads start, so any reply the radio sends to it arrives
            // before ReadCat runs.
            SendCatLine("AI1;");
        }
        catch
        {
            foreach (var x in socks) try { x.Close(); } catch { }
            _sock = new UdpClient[4];
            throw;
        }
        // The session counts as alive only after every step succeeded; the packet-rate counters
        // restart with it.
        lock (_gate)
        {
            _alive = true;
            _status = "SCU UDP " + h + ":" + p.ToString(CultureInfo.InvariantCulture);
            _rxPps = 0;
            _rxFrames = 0;
            _rxPpsAt = Environment.TickCount64;
            _nextOpenMs = 0;
        }
        // Each session gets its own token; Drop cancels it, and every worker started below exits
        // on its next check.
        _read = new CancellationTokenSource();
        var ct = _read.Token;
        // All five workers are background threads, so they do not keep the process alive.
        new Thread(() => ReadCat(ct)) { IsBackground = true, Name = "scu-udp-cat", Priority = ThreadPriority.AboveNormal }.Start();
        _keep = new Thread(() => KeepAlive(ct)) { IsBackground = true, Name = "scu-udp" };
        _keep.Start();
        new Thread(() => ReadAudio(ct)) { IsBackground = true, Name = "scu-udp-rx", Priority = ThreadPriority.AboveNormal }.Start();
        new Thread(() => ReadScope(ct)) { IsBackground = true, Name = "scu-udp-scope", Priority = ThreadPriority.AboveNormal }.Start();
        new Thread(() => WriteAudio(ct)) { IsBackground = true, Name = "scu-udp-tx", Priority = ThreadPriority.AboveNormal }.Start();
    }

    byte[] Setup(byte kind, bool cat)
    {
        // CAT setup bodies are ten bytes (the TxFrameMillis value) so the 115200 written
        // little-endian at offset 6 fits; other setup bodies are six bytes. Byte 0 is the session
        // id, byte 4 the kind, and byte 5 is 195.
        var body = new byte[cat ? TxFrameMillis : 6];
        body[0] = _sid;
        body[4] = kind;
        body[5] = 195;
        if (cat) BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(6), 115200u);
        return body;
    }

    /// <summary>
    /// Four-byte body carrying the session id; it reads _sid without taking _gate.
    /// </summary>
    byte[] Sid() => [_sid, 0, 0, 0];

    void Step(int idx, byte channel, byte kind, byte[] plain)
    {
        Send(idx, channel, kind, plain);
        // Port messages expect 134 and setups expect 129. Any other non-keep-alive answer fails
        // the open with this message, while a timeout fails it with RecvUntil's own message.
        byte want = kind == TypePort ? (byte)134 : (byte)129;
        if (RecvUntil(idx, want, 1500).Type != want)
            throw new IOException("SCU UDP setup was not acknowledged");
    }

    /// <summary>
    /// Taking _cat keeps this drain, send and collect from overlapping a batch or another round
    /// trip.
    /// </summary>
    string RoundTrip(string line)
    {
        lock (_cat) return RoundTripLocked(line);
    }

    /// <summary>Sends several Hamlib commands as one CAT line and pairs each with its answer.</summary>
    public async Task<IReadOnlyList<List<string>>> CommandBatchAsync(IReadOnlyList<string> commands, CancellationToken ct)
    {
        // An empty batch returns at once without connecting. If the link is down or the exchange
        // throws, every command gets RPRT -9.
        if (commands.Count == 0) return Array.Empty<List<string>>();
        if (!EnsureConnected()) return commands.Select(_ => new List<string> { "RPRT -9" }).ToList();
        try
        {
            return await Task.Run(() => ExchangeHamlib(commands), ct).ConfigureAwait(false);
        }
        catch
        {
            return commands.Select(_ => new List<string> { "RPRT -9" }).ToList();
        }
    }

    /// <summary>
    /// True when the first word after any leading '+' is "m", the mode read.
    /// </summary>
    static bool IsModeRead(string hamlib) =>
        hamlib.TrimStart('+').Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() == "m";

    internal List<List<string>> ExchangeHamlib(IReadOnlyList<string> commands)
    {
        // Planning touches no shared state, so it runs before _cat is taken; only the exchange and
        // the pairing need the lock.
        var (cats, payload, asks) = BatchPlan(commands);
        lock (_cat)
        {
            // With no translatable command nothing is sent, and every entry becomes RPRT -11.
            List<string> replies = payload.Length == 0 ? new List<string>() : CollectCat(payload, asks);
            return BatchAnswers(cats, asks, replies);
        }
    }

    /// <summary>Translates the commands, joins them into one CAT line and lists the questions asked; a mode read brings a width read along.</summary>
    internal static (List<(string Hamlib, string Cat)> Cats, string Payload, List<string> Asks) BatchPlan(IReadOnlyList<string> commands)
    {
        // For ["f", "m", "T 1"] this gives cats FA;, MD0; and TX1;, the payload "FA;MD0;TX1;SH0;"
        // and four questions. A command with no CAT form keeps an empty line and adds nothing to
        // the payload.
        var cats = new List<(string Hamlib, string Cat)>(commands.Count);
        foreach (string hamlib in commands)
            cats.Add((hamlib, ToCat(hamlib) ?? ""));
        string payload = string.Concat(cats.Select(c =>
            c.Cat.Length == 0 ? "" : c.Cat.EndsWith(';') ? c.Cat : c.Cat + ";"));
        var asks = cats.Select(c => c.Cat).Where(c => c.Length > 0).ToList();
        // The width read is appended once, however many mode reads the batch holds, and not at all
        // when the batch already asks it.
        if (cats.Any(c => IsModeRead(c.Hamlib)) && !asks.Contains(WidthRead))
        {
            payload += WidthRead;
            asks.Add(WidthRead);
        }
        return (cats, payload, asks);
    }

    /// <summary>How each Hamlib command's answer is found among the replies, and how a mode read's answer is paired with the width read.</summary>
    internal static List<List<string>> BatchAnswers(List<(string Hamlib, string Cat)> cats, IReadOnlyList<string> asks, IReadOnlyList<string> replies)
    {
        // CatBatch.Pair maps each question to the reply it matched. A command with no CAT form
        // gets RPRT -11, and a missing reply is passed on as an empty string for FromCat to judge.
        var answers = CatBatch.Pair(asks, replies);
        var results = new List<List<string>>(cats.Count);
        foreach (var (hamlib, cat) in cats)
        {
            if (cat.Length == 0)
            {
                results.Add(["RPRT -11"]);
                continue;
            }
            answers.TryGetValue(cat, out var reply);
            if (IsModeRead(hamlib))
            {
                // Every mode read in the batch shares the single width reply.
                answers.TryGetValue(WidthRead, out string? width);
                results.Add(FromModeCat(reply ?? "", width ?? ""));
            }
            else results.Add(FromCat(hamlib, reply ?? ""));
        }
        return results;
    }

    string RoundTripLocked(string line)
    {
        // Callers must already hold _cat; the line gets its terminating ';' here if it lacks one.
        if (!line.EndsWith(';')) line += ";";
        var replies = CollectCat(line, new[] { line });
        // Writes expect no answer: CollectCat returns as soon as the line is sent, and the line
        // itself is returned as the result.
        if (CatIsWrite(line)) return line;
        // A read succeeds only when Pair finds a non-empty reply for it; otherwise the IOException
        // carries the "did not answer" text that CommandAsync filters on.
        if (CatBatch.Pair([line], replies).TryGetValue(line, out string? reply) && reply.Length > 0) return reply;
        throw new IOException("SCU UDP did not answer " + CatBatch.Prefix(line));
    }

    /// <summary>Drain before sending, then collect the replies until every question is answered or the wait runs out.</summary>
    List<string> CollectCat(string payload, IReadOnlyList<string> asks)
    {
        // Only reads are waited for; writes in the same payload are sent but need no reply.
        var needed = asks.Where(a => a.Length > 0 && !CatIsWrite(a)).ToArray();
        // Draining first keeps late answers and unsolicited lines from an earlier exchange from
        // being taken as replies to this one.
        while (_catRx.TryDequeue(out _)) { }
        SendCatLine(payload);
        if (needed.Length == 0) return [];
        var answer = new List<string>();
        // The whole collection shares one 200 ms deadline.
        long deadline = Environment.TickCount64 + 200;
        // A cap on collected items ends the wait early when the radio floods lines: three reads
        // give max(12, 18) = 18 items.
        int expect = Math.Max(12, needed.Length * 6);
        while (Environment.TickCount64 < deadline && answer.Count < expect && !CatBatch.ReadsSatisfied(needed, answer))
        {
            int span = (int)(deadline - Environment.TickCount64);
            if (span < 1) break;
            // AutoResetEvent may already be set by a body drained on an earlier pass, so the loop
            // always drains the queue rather than trusting the wake-up.
            _catPulse.WaitOne(span);
            while (_catRx.TryDequeue(out byte[]? body))
            {
                // The first four bytes of a body are header; a body needs at least two bytes of
                // text to be used.
                if (body.Length < 6) continue;
                foreach (string item in CatBatch.Split(Encoding.ASCII.GetString(body, 4, body.Length - 4)))
                    answer.Add(item);
            }
        }
        return answer;
    }

    void SendCatLine(string line)
    {
        if (!line.EndsWith(';')) line += ";";
        byte cseq;
        // The counter is taken under _gate because fast writes, PTT and locked exchanges can all
        // send CAT lines from different threads.
        lock (_gate) cseq = ++_cmdSeq;
        // CAT body layout: session id at byte 0, counter at byte 4, the ASCII line from byte 8.
        var body = new byte[8 + line.Length];
        body[0] = _sid;
        body[4] = cseq;
        Encoding.ASCII.GetBytes(line).CopyTo(body.AsSpan(8));
        Send(1, ChanCat, TypeData, body);
        // Every CAT line is sent twice.
        Send(1, ChanCat, TypeData, body);
    }

    /// <summary>True when the command only writes and expects no answer.</summary>
    internal static bool CatIsWrite(string line)
    {
        // A line holding several commands is a write only if every part is: "ST1;FT1;" and
        // "AB;FB014074000;" are writes, while "FA;" is a read.
        var parts = line.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length > 1) return parts.All(x => CatIsWrite(x + ";"));
        string x = line.Trim().TrimEnd(';');
        if (x.Equals("TX0", StringComparison.OrdinalIgnoreCase) || x.Equals("TX1", StringComparison.OrdinalIgnoreCase) || x.Equals("TX2", StringComparison.OrdinalIgnoreCase)
            || x.Equals("AI0", StringComparison.OrdinalIgnoreCase) || x.Equals("AI1", StringComparison.OrdinalIgnoreCase) || x.Equals("AI2", StringComparison.OrdinalIgnoreCase)
            || x.Equals("AB", StringComparison.OrdinalIgnoreCase) || x.Equals("BA", StringComparison.OrdinalIgnoreCase) || x.Equals("SV", StringComparison.OrdinalIgnoreCase)
            || x.Equals("VS0", StringComparison.OrdinalIgnoreCase) || x.Equals("VS1", StringComparison.OrdinalIgnoreCase)
            || x.Equals("ST0", StringComparison.OrdinalIgnoreCase) || x.Equals("ST1", StringComparison.OrdinalIgnoreCase) || x.Equals("FT0", StringComparison.OrdinalIgnoreCase) || x.Equals("FT1", StringComparison.OrdinalIgnoreCase))
            return true;
        // "SS0" followed by at least one more character sets the scope span.
        if (x.StartsWith("SS0", StringComparison.OrdinalIgnoreCase) && x.Length >= 4) return true;
        if (Regex.IsMatch(x, "^(KS[0-9]{3}|BI[01]|KP[0-9]{2}|CF001[+-][0-9]{4})$", RegexOptions.IgnoreCase)) return true;
        if (Regex.IsMatch(x, "^(MD0[0-9A-Z]|SH0[0-9]{3}|NA0[01])$", RegexOptions.IgnoreCase)) return true;
        if (x.StartsWith("KM1", StringComparison.OrdinalIgnoreCase) && x.Length > 3) return true;
        if (x.StartsWith("KY0", StringComparison.OrdinalIgnoreCase) && x.Length == 4) return true;
        // FA or FB with nine digits (eleven characters) sets a frequency; the bare "FA" or "FB"
        // reads it.
        if (x.Length >= 11 && (x.StartsWith("FA", StringComparison.OrdinalIgnoreCase) || x.StartsWith("FB", StringComparison.OrdinalIgnoreCase))) return true;
        // PS with anything after it sets power; "PS" alone reads it.
        if (x.Length >= 2 && x.StartsWith("PS", StringComparison.OrdinalIgnoreCase) && x.Length > 2) return true;
        return false;
    }

    /// <summary>A recent streamed frequency (a scope frame's centre notes one too) answers a frequency read without a round trip.</summary>
    bool TryCachedFreq(out uint hz)
    {
        // The cache counts only for 30 kHz to 75 MHz and for 500 ms after it was written.
        lock (_gate)
        {
            hz = _streamHz;
            return hz is >= 30000 and <= 75000000 && Environment.TickCount64 - _streamHzAt < 500;
        }
    }

    /// <summary>Sends a frequency write without waiting; only the latest pending frequency is sent.</summary>
    public bool TryFastFreq(long hz)
    {
        // Below 1000 Hz, or with the link down, nothing is sent and false is returned.
        if (hz < 1000) return false;
        lock (_gate)
        {
            if (!_alive) return false;
            // Updating the cache first lets frequency reads in the next 500 ms return the new
            // value without a round trip.
            _streamHz = (uint)hz;
            _streamHzAt = Environment.TickCount64;
        }
        Interlocked.Exchange(ref _fastHz, hz);
        // A previous value of 1 means a pump is already running and will pick up the stored
        // frequency, so no new task is started.
        if (Interlocked.Exchange(ref _fastPend, 1) != 0) return true;
        _ = Task.Run(PumpFastFa);
        return true;
    }

    /// <summary>
    /// Sends the newest wanted frequency, then clears the pending flag and loops again if it was
    /// still set, so a value stored by TryFastFreq during a send is not lost. Send errors are
    /// swallowed.
    /// </summary>
    void PumpFastFa()
    {
        try
        {
            do
            {
                long want = Interlocked.Read(ref _fastHz);
                string fa = "FA" + want.ToString("000000000", CultureInfo.InvariantCulture) + ";";
                try
                {
                    // Holding _cat keeps this write from landing between another exchange's drain
                    // and its collection.
                    lock (_cat) SendCatLine(fa);
                }
                catch { }
            }
            while (Interlocked.Exchange(ref _fastPend, 0) != 0);
        }
        catch { Interlocked.Exchange(ref _fastPend, 0); }
    }

    /// <summary>PTT on the CAT socket; false when the link is down or the send fails.</summary>
    public bool TryFastPtt(bool on)
    {
        // Sends without taking _cat, so PTT does not wait behind a CAT exchange in progress; TX0
        // and TX1 count as writes, so no reply is expected.
        lock (_gate) if (!_alive) return false;
        try
        {
            SendCatLine(on ? "TX1;" : "TX0;");
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Arrival statistics are static, so every instance adds to the same counters; TakeArrivalDiag
    /// reads and resets them.
    /// </summary>
    static long _arrLast;
    static long _arrN;
    static long _arr25;
    static long _arr60;
    static long _arrMaxMs;
    // Sequence byte of the last audio packet, and the count of packets stepped over.
    static int _arrSeq = -1;
    static long _arrSeqGap;
    /// <summary>
    /// Each counter is read and zeroed in one Interlocked.Exchange, so every call reports only the
    /// packets since the previous call.
    /// </summary>
    public static string TakeArrivalDiag() => $"pk={Interlocked.Exchange(ref _arrN, 0)} gap>25ms={Interlocked.Exchange(ref _arr25, 0)} " +
        $"gap>60ms={Interlocked.Exchange(ref _arr60, 0)} maxGap={Interlocked.Exchange(ref _arrMaxMs, 0)}ms " +
        $"seqLost={Interlocked.Exchange(ref _arrSeqGap, 0)}";

    public string TakeRxDiag() => _rxSeq.Take();

    public (long Late, long Lost, long Filled, long Spoofed, int Kind) RxTotals => _rxSeq.Totals;

    /// <summary>Stands in silence for frames that never arrived.</summary>
    void FillSilence(int frames, int samples)
    {
        // Each missing frame is assumed to hold as many samples as the frame that just arrived;
        // the zeros go to the tap and the queue exactly as real audio does.
        Span<short> pcm = stackalloc short[samples];  // zeros
        for (int i = 0; i < frames; i++)
        {
            Ft8RxMonitor? tap = Volatile.Read(ref _hearTap);
            tap?.Write(pcm, 48000);
            lock (_rx)
            {
                for (int j = 0; j < samples; j++) _rx.Enqueue(0);
                TrimLiveRx(_rx);
            }
        }
    }

    /// <summary>Decode-path check for one captured payload. Returns the frames repaired.</summary>
    internal int OnAudioBodyForTests(byte[] body)
    {
        // Runs the same sequence check, expansion and silence fill as ReadAudio, without the level
        // scaling, tap, meter, trimming or statistics; -1 means the body was dropped.
        int skip = body.Length > 0 ? _rxSeq.Note(body[0], Stopwatch.GetTimestamp()) : 0;
        if (skip < 0) return -1;
        Span<short> pcm = stackalloc short[480];
        int n = ExpandRx(body, pcm);
        if (n == 0) return 0;
        if (skip > 0) FillSilence(skip, n);
        lock (_rx)
        {
            for (int i = 0; i < n; i++) _rx.Enqueue(pcm[i]);
        }
        return skip;
    }

    /// <summary>
    /// Drains whatever is queued, without waiting or trimming.
    /// </summary>
    internal int ReadQueuedForTests(Span<short> dest)
    {
        int got = 0;
        lock (_rx)
            while (got < dest.Length && _rx.Count > 0) dest[got++] = _rx.Dequeue();
        return got;
    }

    static void NoteArrival(byte[] body)
    {
        // Gaps are measured between consecutive audio packets with Stopwatch ticks converted to
        // milliseconds.
        long now = Stopwatch.GetTimestamp();
        if (_arrLast != 0)
        {
            long gap = (now - _arrLast) * 1000 / Stopwatch.Frequency;
            if (gap > 25) Interlocked.Increment(ref _arr25);
            if (gap > 60) Interlocked.Increment(ref _arr60);
            if (gap > Interlocked.Read(ref _arrMaxMs)) Interlocked.Exchange(ref _arrMaxMs, gap);
        }
        _arrLast = now;
        Interlocked.Increment(ref _arrN);
        if (body.Length > 0)
        {
            byte seq = body[0];
            // The gap count wraps with the byte: after 254 a packet numbered 1 adds (1 - 254 - 1)
            // & 255 = 2, for packets 255 and 0.
            if (_arrSeq >= 0 && seq != ((_arrSeq + 1) & 255)) Interlocked.Add(ref _arrSeqGap, (seq - _arrSeq - 1) & 255);
            _arrSeq = seq;
        }
    }

    /// <summary>
    /// Per packet: wait for data, keep only data answers, record arrival statistics, check the
    /// sequence, expand to 48 kHz, fill gaps with silence, scale, hand to the tap and level meter,
    /// queue with trimming, and once a second update the rate in Status.
    /// </summary>
    void ReadAudio(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A 1 ms poll when data is already waiting, otherwise 200 ms; a timeout throws and
                // is caught below, so cancellation is checked at least five times a second.
                int block = _sock[2]?.Available > 0 ? 1 : 200;
                var (type, body) = Recv(2, block);
                if (type != TypeDataAck) continue;
                NoteArrival(body);

                int skip = body.Length > 0 ? _rxSeq.Note(body[0], Stopwatch.GetTimestamp()) : 0;
                // A negative result means the tracker rejects this body, so it is skipped.
                if (skip < 0) continue;

                // 480 samples hold one full expanded body (160 samples times three).
                Span<short> pcm = new short[480];
                int n = ExpandRx(body, pcm);
                if (n == 0) continue;
                if (skip > 0) FillSilence(skip, n);
                // Scaling happens in place before the tap, meter and queue, so all three see the
                // same samples.
                Ft8AudioLevel.Scale(pcm[..n], KeyerMax);
                Ft8RxMonitor? tap = Volatile.Read(ref _hearTap);
                tap?.Write(pcm[..n], 48000);
                RadioRxLevel.Process(pcm[..n], 48000);
                lock (_rx)
                {
                    for (int i = 0; i < n; i++) _rx.Enqueue(pcm[i]);
                    TrimLiveRx(_rx);
                }
                long now = Environment.TickCount64;
                int got = Interlocked.Increment(ref _rxFrames);
                // About 100 packets a second are expected, since each body expands to 480 samples,
                // or 10 ms at 48 kHz.
                if (now - _rxPpsAt >= 1000)
                {
                    _rxPps = got;
                    Interlocked.Exchange(ref _rxFrames, 0);
                    _rxPpsAt = now;
                    lock (_gate) _status = "SCU UDP " + _host + ":" + _port.ToString(CultureInfo.InvariantCulture) + " " + _rxPps.ToString(CultureInfo.InvariantCulture) + "/s";
                }
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut) { }
            catch (IOException) when (!ct.IsCancellationRequested) { }
            catch (Exception) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { MarkDown(ex.Message); break; }
        }
    }

    /// <summary>Reads and decodes spectrum-scope frames from their own socket.</summary>
    void ReadScope(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Same polling pattern as the audio reader, with an 80 ms idle wait.
                int block = _sock[3]?.Available > 0 ? 1 : 80;
                var (type, body) = Recv(3, block);
                if (type != TypeDataAck) continue;
                // The number advances for every data packet, so frame numbers show a gap when a
                // packet fails to decode.
                int frame = Interlocked.Increment(ref _scopeGen);
                if (!ScuScopeFrame.TryDecode(body, frame, out var scope)) continue;
                lock (_gate)
                {
                    _latestScope = scope;
                    // A scope frame with a centre refreshes the cached frequency that
                    // TryCachedFreq serves.
                    if (scope.HasCenter)
                    {
                        _streamHz = scope.CenterHz;
                        _streamHzAt = Environment.TickCount64;
                    }
                }
                // Raised outside _gate, so handlers may read Latest or Status without blocking on
                // this thread's lock.
                Frame?.Invoke(scope);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut) { }
            catch (Exception) when (ct.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) { break; }
            catch (IOException) when (!ct.IsCancellationRequested) { }
            catch { }
        }
    }

    /// <summary>Sends queued TX frames: a burst of four to prime, then one every ten milliseconds.</summary>
    void WriteAudio(CancellationToken ct)
    {
        // Runs in two modes. Idle mode waits until four frames are queued and sends them back to
        // back; paced mode then sends one frame every 10 ms until the queue runs dry, which
        // returns the loop to idle mode and a new priming burst.
        bool aggressive = false;
        long next = 0;
        while (!ct.IsCancellationRequested)
        {
            if (!aggressive)
            {
                (int Epoch, byte[] Body)[] prime;
                lock (_txFrames)
                {
                    // Fewer than four queued frames stay queued; nothing is sent until the priming
                    // burst is complete.
                    if (_txFrames.Count < TxPrimeFrames)
                        prime = [];
                    else
                    {
                        prime = new (int Epoch, byte[] Body)[TxPrimeFrames];
                        for (int i = 0; i < prime.Length; i++) prime[i] = _txFrames.Dequeue();
                    }
                }
                // The idle wait lasts at most KeyerMax milliseconds before the queue is checked
                // again, even without a wake-up.
                if (prime.Length == 0)
                {
                    // Idle: block until a frame is queued rather than spinning.
                    WaitHandle.WaitAny(new WaitHandle[] { ct.WaitHandle, _txReady }, KeyerMax);
                }
                else
                {
                    foreach (var (epoch, body) in prime)
                    {
                        // Frames queued before a CancelTx are skipped without being sent.
                        if (epoch != Volatile.Read(ref _txEpoch)) continue;
                        try { Send(2, ChanAudio, TypeData, body); }
                        catch (Exception ex) { MarkDown(ex.Message); return; }
                    }
                    // The first paced frame is due 10 ms after the burst.
                    aggressive = true;
                    next = Environment.TickCount64 + TxFrameMillis;
                }
            }
            else
            {
                (int Epoch, byte[] Body) frame;
                lock (_txFrames)
                {
                    // An empty queue leaves paced mode, so the next frames must prime again with
                    // four.
                    if (_txFrames.Count == 0) { aggressive = false; continue; }
                    frame = _txFrames.Dequeue();
                }
                long wait = next - Environment.TickCount64;
                // Each wait is capped at 10 ms; cancellation during the wait ends the loop.
                if (wait > 0 && ct.WaitHandle.WaitOne((int)Math.Min(wait, TxFrameMillis))) break;

                if (frame.Epoch == Volatile.Read(ref _txEpoch))
                {
                    try { Send(2, ChanAudio, TypeData, frame.Body); }
                    catch (Exception ex) { MarkDown(ex.Message); break; }
                    next += TxFrameMillis;
                    long now = Environment.TickCount64;
                    // After a stall the schedule restarts instead of catching up in a burst: with
                    // next advanced to 1010 and the clock at 1060, the 50 ms lag exceeds 40 ms, so
                    // next becomes 1070.
                    if (now - next > TxFrameMillis * TxPrimeFrames) next = now + TxFrameMillis;
                }
            }
        }
    }

    /// <summary>Every second, until the radio stops answering.</summary>
    void KeepAlive(CancellationToken ct)
    {
        // Every second it sends a keep-alive on all four sockets and waits 200 ms for an answer on
        // the control socket, which only this thread reads once Open has returned. Only timeouts
        // count as misses; other answer types neither count nor reset the count. With 1.2 s per
        // round, KeepMisses misses in a row take about 9.6 s before MarkDown.
        int miss = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                byte[] sid = Sid();
                for (int i = 0; i < 4; i++) Send(i, Channel(i), TypeKeep, sid);
                // A keep-alive answer also puts _alive back to true.
                if (Recv(0, 200).Type == TypeKeepAck)
                {
                    miss = 0;
                    lock (_gate) _alive = true;
                }
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                if (++miss >= KeepMisses) { MarkDown("SCU UDP session is busy"); break; }
            }
            catch (Exception) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { MarkDown(ex.Message); break; }
            // The one-second pause doubles as the cancellation check.
            if (ct.WaitHandle.WaitOne(1000)) return;
        }
    }

    /// <summary>Drains the CAT socket into the reply queue and notes streamed frequencies.</summary>
    void ReadCat(CancellationToken ct)
    {
        // Only data answers of at least six bytes are kept; each one first updates the frequency
        // cache, then is queued for CollectCat.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var (type, body) = Recv(1, 200);
                if (type != TypeDataAck || body.Length < 6) continue;
                NoteCat(body);
                _catRx.Enqueue(body);
                // The pulse is set for every body, so a collector waiting in CollectCat wakes as
                // soon as any line arrives.
                _catPulse.Set();
                // Keep the queue shallow.
                while (_catRx.Count > 64) _catRx.TryDequeue(out _);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut) { }
            catch (Exception) when (ct.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) { break; }
            catch (IOException) when (!ct.IsCancellationRequested) { }
            catch (Exception ex) { MarkDown(ex.Message); break; }
        }
    }

    void NoteCat(ReadOnlySpan<byte> body)
    {
        if (body.Length < 6) return;
        // Text starts after the four-byte header and is cut at each ';'; trailing text without a
        // ';' is ignored.
        string payload = Encoding.ASCII.GetString(body[4..]);
        int start = 0;
        for (int i = 0; i < payload.Length; i++)
        {
            if (payload[i] != ';') continue;
            if (i > start) NoteSentence(payload.AsSpan(start, i - start));
            start = i + 1;
        }
    }

    void NoteSentence(ReadOnlySpan<char> s)
    {
        s = s.Trim();
        // An FA sentence carries nine digits after the prefix, e.g. "FA014074000" gives 14074000;
        // values outside 30 kHz to 75 MHz are ignored.
        if (s.Length >= 11 && s.StartsWith("FA", StringComparison.OrdinalIgnoreCase)
            && uint.TryParse(s.Slice(2, 9), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint fa)
            && fa >= 30000 && fa <= 75000000)
        {
            lock (_gate) { _streamHz = fa; _streamHzAt = Environment.TickCount64; }
            return;
        }
        if (!s.StartsWith("IF", StringComparison.OrdinalIgnoreCase) || s.Length < 11) return;
        // The eleven-digit form is tried first: "IF00014074000" gives 14074000. "IF014074000" is
        // too short for it and falls back to the nine-digit field.
        uint hz = 0;
        // IF carries either an eleven digit or a nine digit frequency.
        if (s.Length >= 13 && uint.TryParse(s.Slice(2, 11), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint h9) && h9 >= 30000 && h9 <= 75000000)
            hz = h9;
        else if (uint.TryParse(s.Slice(2, 9), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint a) && a >= 30000 && a <= 75000000)
            hz = a;
        if (hz == 0) return;
        lock (_gate) { _streamHz = hz; _streamHzAt = Environment.TickCount64; }
    }

    void Send(int idx, byte channel, byte kind, byte[] plain)
    {
        lock (_gate)
        {
            // Sequence increment and send happen together under _gate, so packets on each socket
            // leave in numbering order even when several threads send.
            var x = _sock[idx] ?? throw new IOException("SCU UDP is down");
            byte seq = _seq[idx]++;
            // ScuUdpCodec builds the datagram from the sequence number, channel, type and body.
            x.Send(ScuUdpCodec.Encode(seq, channel, kind, 58, plain));
        }
    }

    /// <summary>Skips keep-alive answers until the wanted type, or any other type, arrives.</summary>
    (byte Type, byte[] Body) RecvUntil(int idx, byte want, int ms)
    {
        // Keep-alive answers are skipped until the wanted type arrives; any other type is returned
        // too, so callers must check it. Running out of time throws with the login message,
        // whichever step was waiting.
        long deadline = Environment.TickCount64 + ms;
        while (true)
        {
            int left = (int)(deadline - Environment.TickCount64);
            if (left < 1) throw new IOException("SCU UDP session is busy or the login was refused");
            var r = Recv(idx, left);
            if (r.Type == want || r.Type != TypeKeepAck) return r;
        }
    }

    (byte Type, byte[] Body) Recv(int idx, int ms)
    {
        // Reads _sock without _gate; after Drop the slot is null and this throws the "is down"
        // IOException.
        var x = _sock[idx] ?? throw new IOException("SCU UDP is down");
        var sock = x.Client;
        // Poll takes microseconds, so the millisecond wait is multiplied by 1000 and floored at 1
        // ms.
        if (ms < 1) ms = 1;
        // 10060 is SocketError.TimedOut, the code the callers' timeout filters look for.
        if (sock.Available <= 0 && !sock.Poll(ms * 1000, SelectMode.SelectRead))
            throw new SocketException(10060);
        var remote = new IPEndPoint(IPAddress.Any, 0);
        var (h, body) = ScuUdpCodec.Decode(x.Receive(ref remote));
        return (h.Type, body);
    }

    /// <summary>
    /// Logs the session out, marks it down, keeps the reason as Status and sets a backoff of at
    /// least 1.5 s, then Drop cancels every worker, including the one that called this.
    /// </summary>
    void MarkDown(string reason)
    {
        SendLogout();
        lock (_gate)
        {
            _alive = false;
            if (!string.IsNullOrWhiteSpace(reason)) _status = reason;
            // A later backoff already in place is kept rather than shortened.
            if (_nextOpenMs < Environment.TickCount64) _nextOpenMs = Environment.TickCount64 + 1500;
        }
        Drop();
    }

    void Drop()
    {
        // Cancelling first lets the workers treat the errors from the closing sockets as
        // cancellation and exit quietly.
        try { _read?.Cancel(); }
        catch { }
        _read = null;
        // A CAT request left in flight must not be answered by the next session's traffic.
        while (_catRx.TryDequeue(out _)) { }
        // Pending TX audio belongs to the old session and is discarded.
        CancelTx();
        lock (_gate) _alive = false;
        // Closing the sockets ends blocked polls, and the empty array makes further Send and Recv
        // calls fail as down.
        foreach (var x in _sock)
            try { x?.Close(); }
            catch { }
        _sock = new UdpClient[4];
    }

    /// <summary>
    /// Index 0 and anything unknown map to the control channel.
    /// </summary>
    static byte Channel(int idx) => idx switch { 1 => ChanCat, 2 => ChanAudio, 3 => ChanScope, _ => ChanCtrl };

    /// <summary>Turns 120 samples of twelve kHz PCM into the 668-byte channel 254 body used for TX.</summary>
    internal static byte[] BuildTxBody(ReadOnlySpan<short> pcm12k)
    {
        // Resamples 120 samples at 12 kHz to 160 by linear interpolation in quarter steps: output
        // i sits at input position 3i/4. Each result is written as a little-endian 16-bit value at
        // the start of a four-byte slot from offset 28; every other byte stays zero.
        if (pcm12k.Length < TxFrameSamples12) throw new ArgumentException("SCU TX needs 10 ms of 12 kHz PCM", nameof(pcm12k));
        var body = new byte[668];
        for (int i = 0; i < 160; i++)
        {
            // For i = 5 the position is 15/4, so the output is (x3 * 1 + x4 * 3) / 4.
            int preBeat = i * 3;
            int midSample = preBeat / 4;
            int frac = preBeat % 4;
            // The last output (i = 159, position 119.25) has no sample after it, so it repeats the
            // last input sample.
            int next = Math.Min(midSample + 1, 119);
            ushort value = (ushort)(short)((pcm12k[midSample] * (4 - frac) + pcm12k[next] * frac) / 4);
            body[28 + i * 4] = (byte)value;
            body[29 + i * 4] = (byte)(value >> 8);
        }
        return body;
    }

    public const int KeyerMax = 50;

    /// <summary>Most samples the live RX queue holds.</summary>
    internal const int LiveRxSamples = 5760;

    /// <summary>Trims a live queue back to its limit in whole 1920 sample slices where possible.</summary>
    internal static void TrimLiveRx(Queue<short> rx)
    {
        // Drops whole 1920-sample slices (40 ms at 48 kHz) where possible, then the remainder
        // exactly. With 9000 queued, the excess of 3240 rounds down to one slice, leaving 7080;
        // the next pass drops the 1320 that is left, ending at 5760.
        while (rx.Count > LiveRxSamples)
        {
            int x = rx.Count - LiveRxSamples;
            x -= x % 1920;
            if (x <= 0) x = rx.Count - LiveRxSamples;
            for (int i = 0; i < x; i++) rx.Dequeue();
        }
    }

    /// <summary>Expands a received audio body to three times its sample count by linear interpolation.</summary>
    internal static int ExpandRx(ReadOnlySpan<byte> body, Span<short> dest)
    {
        // Needs at least 664 bytes. Samples are little-endian 16-bit values in four-byte slots
        // from offset 24, capped at 160, so 664 bytes give 160 input and 480 output samples.
        if (body.Length < 664 || dest.IsEmpty) return 0;
        int n = Math.Min(TxFrameSamples12 * 4 / 3, (body.Length - 24) / 4);
        if (n < 2) return 0;
        int outN = Math.Min(dest.Length, n * 3);
        for (int i = 0; i < outN; i++)
        {
            // Output i reads input position i/3: its integer part picks two neighbouring samples
            // and its fraction weights them.
            double x = i / 3.0;
            int a = (int)x;
            double f = x - a;
            short alo = (short)(body[24 + a * 4] | (body[25 + a * 4] << 8));
            // The final input sample has no neighbour, so it is paired with itself.
            int bi = a + 1 < n ? a + 1 : a;
            short blo = (short)(body[24 + bi * 4] | (body[25 + bi * 4] << 8));
            dest[i] = (short)(alo + (blo - alo) * f);
        }
        return outN;
    }

    internal static string? ToCat(string command)
    {
        var line = (command ?? "").Trim();
        // A leading '+' is dropped; the command word is case-sensitive, so "f" reads and "F" sets.
        if (line.StartsWith('+')) line = line[1..];
        var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 0) return null;
        switch (p[0])
        {
            case "f": return "FA;";
            // A frequency set must parse as 0 to 999,999,999 Hz to fit nine digits; "F 14074000"
            // gives "FA014074000;". Anything else falls through to null.
            case "F" when p.Length > 1 && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int fa) && fa >= 0 && fa <= 999999999:
                return "FA" + fa.ToString("000000000", CultureInfo.InvariantCulture) + ";";
            case "i": return "FB;";
            case "I" when p.Length > 1 && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int fb) && fb >= 0 && fb <= 999999999:
                return "FB" + fb.ToString("000000000", CultureInfo.InvariantCulture) + ";";
            case "v": return "VS;";
            case "V" when p.Length > 1:
                // Any VFO name containing a B selects VS1, any other VS0; "swap" and "equal" or
                // their CAT forms map to SV and AB.
                string v = p[1].ToUpperInvariant();
                if (v is "SWAP" or "SV") return "SV;";
                if (v is "EQUAL" or "AB") return "AB;";
                return v.Contains('B') ? "VS1;" : "VS0;";
            // "0" turns split off; any other value turns both ST and FT on.
            case "\\set_split_vfo" when p.Length > 1: return p[1] == "0" ? "ST0;FT0;" : "ST1;FT1;";
            case "\\get_split_vfo": return "ST;";
            // Copies VFO A to B and then writes B; only 30 kHz to 75 MHz is accepted.
            case "\\set_split_freq" when p.Length > 1 && long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long split) && split is >= 30000 and <= 75000000:
                return "AB;FB" + split.ToString("000000000", CultureInfo.InvariantCulture) + ";";
            case "\\get_split_freq": return "FB;";
            case "m": return "MD0;";
            // A mode with no code in ModeCode falls through to null, and so to RPRT -11.
            case "M" when p.Length > 1 && ModeCode(p[1]) is char mode: return "MD0" + mode + ";";
            case "t": return "TX;";
            case "T" when p.Length > 1: return p[1] == "0" ? "TX0;" : "TX1;";
            case "\\set_powerstat" when p.Length > 1: return p[1] == "1" ? "PS1;" : "PS0;";
            case "\\get_powerstat": return "PS;";
            case "l" when p.Length > 1:
                return LevelGet(p[1]);
            case "L" when p.Length > 2 && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double level):
                return LevelSet(p[1], level);
            case "u" when p.Length > 1:
                return FuncGet(p[1]);
            case "U" when p.Length > 2:
                return FuncSet(p[1], p[2] != "0");
            case "b" when p.Length > 1:
                // "b CQ TEST" becomes "KM1CQ TEST;KY01;"; a message KeyerText rejects gives null.
                string? keyed = KeyerText(string.Join(' ', p[1..]));
                return keyed is null ? null : "KM1" + keyed + ";KY01;";
            case "\\stop_morse": return "KY00;";
            case "J" when p.Length > 1 && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int offset):
                // Offsets are clamped to four digits with a sign: -25 becomes "CF001-0025;".
                offset = Math.Clamp(offset, -9999, 9999);
                return "CF001" + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("0000", CultureInfo.InvariantCulture) + ";";
            case "z":
            case "Z":
                // These two are never translated, so they always answer RPRT -11.
                return null;
            case "y": return "AN0;";
            // Only "2" selects the second antenna choice; every other value selects 1.
            case "Y" when p.Length > 1: return "AN0" + (p[1] == "2" ? "2" : "1") + ";";
            case "G" when p.Length > 1 && p[1].Equals("TUNE", StringComparison.OrdinalIgnoreCase): return "AC003;";
            case "\\set_mode" when p.Length > 2 && int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int passband):
                // Only the passband matters here; the mode word is not used, and a passband of
                // zero or less selects NA00.
                return passband <= 0 ? "NA00;" : "NA01;";
        }
        return null;
    }

    /// <summary>
    /// Values from 0 to 1 are treated as fractions of the full scale and larger values as raw
    /// units. AF 0.5 rounds 127.5 to 128 and gives "AG0128;"; RFPOWER 0.5 and 50 both give
    /// "PC050;".
    /// </summary>
    internal static string? LevelSet(string name, double value)
    {
        switch (name.ToUpperInvariant())
        {
            case "AF": return "AG0" + Unit(value, 255).ToString("000", CultureInfo.InvariantCulture) + ";";
            case "RF": return "RG0" + Unit(value, 255).ToString("000", CultureInfo.InvariantCulture) + ";";
            case "SQL": return "SQ0" + Unit(value, 100).ToString("000", CultureInfo.InvariantCulture) + ";";
            case "RFPOWER":
                int power = value >= 0 && value <= 1.0001 ? (int)Math.Round(value * 100) : (int)Math.Round(value);
                // Power is kept between 5 and 100, so RFPOWER 2 becomes "PC005;".
                power = Math.Clamp(power, 5, 100);
                return "PC" + power.ToString("000", CultureInfo.InvariantCulture) + ";";
            case "MICGAIN": return "MG" + Scaled(value, 100).ToString("000", CultureInfo.InvariantCulture) + ";";
            case "NR":
                int nr = Math.Clamp((int)Math.Round(value), 1, 15);
                return "RL0" + nr.ToString("00", CultureInfo.InvariantCulture) + ";";
            case "NB": return "NL0" + Scaled(value, 10).ToString("000", CultureInfo.InvariantCulture) + ";";
            case "PREAMP":
                int pre = (int)Math.Round(value);
                // Preamp values of 10 and 20 map to 1 and 2; 1 and 2 are taken as they are.
                if (pre >= 10) pre /= 10;
                pre = Math.Clamp(pre, 0, 2);
                return "PA0" + pre.ToString(CultureInfo.InvariantCulture) + ";";
            case "ATT":
                int att = (int)Math.Round(value);
                // Attenuation values of 6, 12 and 18 map to 1, 2 and 3; 0 to 3 are taken as they
                // are.
                if (att > 3) att /= 6;
                att = Math.Clamp(att, 0, 3);
                return "RA0" + att.ToString(CultureInfo.InvariantCulture) + ";";
            case "AGC":
                // Levels 2, 5, 3 and 6 map to codes 1, 2, 3 and 4; any other value gives 0.
                // TryLevelValue maps them back.
                int agc = (int)Math.Round(value) switch { 2 => 1, 5 => 2, 3 => 3, 6 => 4, _ => 0 };
                return "GT0" + agc.ToString(CultureInfo.InvariantCulture) + ";";
            case "KEYSPD":
                // A speed of 1 or less is a fraction of 60 wpm; the result is kept between 4 and
                // 60.
                double wpm = value <= 1 ? value * 60 : value;
                int speed = Math.Clamp((int)Math.Round(wpm), 4, 60);
                return "KS" + speed.ToString("000", CultureInfo.InvariantCulture) + ";";
            case "IF":
                int shift = Math.Clamp((int)Math.Round(value), -1200, 1200);
                return "IS00" + (shift < 0 ? "-" : "+") + Math.Abs(shift).ToString("0000", CultureInfo.InvariantCulture) + ";";
            case "CWPITCH":
                // The pitch code counts 10 Hz steps above 300 Hz: 600 Hz gives "KP30;".
                int pitch = Math.Clamp((int)Math.Round((value - 300) / 10), 0, 75);
                return "KP" + pitch.ToString("00", CultureInfo.InvariantCulture) + ";";
            case "NOTCHF":
                // The notch code is in 10 Hz units from 1 to 320: 1500 Hz gives "BP01150;".
                int notch = Math.Clamp((int)Math.Round(value / 10), 1, 320);
                return "BP01" + notch.ToString("000", CultureInfo.InvariantCulture) + ";";
            case "COMP": return "PL" + Scaled(value, 100).ToString("000", CultureInfo.InvariantCulture) + ";";
            case "BKINDL": return "SD" + DelayCode((int)Math.Round(value)).ToString("00", CultureInfo.InvariantCulture) + ";";
            case "VOXGAIN": return "VG" + Scaled(value, 100).ToString("000", CultureInfo.InvariantCulture) + ";";
            case "VOXDELAY": return "VD" + VoxDelayCode(value).ToString("00", CultureInfo.InvariantCulture) + ";";
            case "MONITOR_GAIN": return "ML1" + Scaled(value, 100).ToString("000", CultureInfo.InvariantCulture) + ";";
            case "ANTIVOX": return "AV" + Scaled(value, 100).ToString("000", CultureInfo.InvariantCulture) + ";";
            case "SCOPE_SPAN":
                int span = Math.Clamp((int)Math.Round(value), 0, 9);
                return "SS0" + span.ToString(CultureInfo.InvariantCulture) + ";";
            default: return null;
        }
    }

    /// <summary>
    /// Read lines for each level name; the meter names map to RM readings, which TryLevelValue
    /// scales.
    /// </summary>
    internal static string? LevelGet(string name) => name.ToUpperInvariant() switch
    {
        "AF" => "AG0;",
        "RF" => "RG0;",
        "SQL" => "SQ0;",
        "RFPOWER" => "PC;",
        "MICGAIN" => "MG;",
        "NR" => "RL0;",
        "NB" => "NL0;",
        "PREAMP" => "PA0;",
        "ATT" => "RA0;",
        "AGC" => "GT0;",
        "KEYSPD" => "KS;",
        "IF" => "IS0;",
        "CWPITCH" => "KP;",
        "NOTCHF" => "BP01;",
        "COMP" => "PL;",
        "BKINDL" => "SD;",
        "VOXGAIN" => "VG;",
        "VOXDELAY" => "VD;",
        "MONITOR_GAIN" => "ML1;",
        "ANTIVOX" => "AV;",
        "STRENGTH" => "SM0;",
        "SWR" => "RM6;",
        "ALC" => "RM4;",
        "COMP_METER" => "RM3;",
        "RFPOWER_METER_WATTS" or "RFPOWER_METER" => "RM5;",
        _ => null,
    };

    internal static string? FuncSet(string name, bool on)
    {
        // RIT and XIT write their flag at the sixth or seventh character of CF000 with the other
        // flags zero; CommandAsync sends those names through ClarifierCommand, so these forms are
        // used only on the batch path.
        string bit = on ? "1" : "0";
        return name.ToUpperInvariant() switch
        {
            "NB" => "NB0" + bit + ";",
            "NR" => "NR0" + bit + ";",
            "ANF" => "BC0" + bit + ";",
            "MN" => "BP0000" + bit + ";",
            "COMP" => "PR0" + bit + ";",
            "VOX" => "VX" + bit + ";",
            "TONE" => "CT0" + (on ? "2" : "0") + ";",
            "TSQL" => "CT0" + (on ? "1" : "0") + ";",
            "FBKIN" => "BI" + bit + ";",
            "APF" => "CO02" + (on ? "0001" : "0000") + ";",
            "MON" => "ML000" + bit + ";",
            "RIT" => "CF000" + bit + "0000;",
            "XIT" => "CF0000" + bit + "000;",
            "LOCK" => "LK" + bit + ";",
            "TUNER" => "AC00" + bit + ";",
            "BC" or "BC2" => "BC0" + bit + ";",
            _ => null,
        };
    }

    /// <summary>
    /// TONE and TSQL read the same CT0 line, and RIT and XIT the same CF000 line; TryFuncValue
    /// tells them apart by its contents.
    /// </summary>
    internal static string? FuncGet(string name) => name.ToUpperInvariant() switch
    {
        "NB" => "NB0;",
        "NR" => "NR0;",
        "ANF" => "BC0;",
        "MN" => "BP00;",
        "COMP" => "PR0;",
        "VOX" => "VX;",
        "TONE" or "TSQL" => "CT0;",
        "FBKIN" => "BI;",
        "APF" => "CO02;",
        "MON" => "ML0;",
        "RIT" or "XIT" => "CF000;",
        "LOCK" => "LK;",
        "TUNER" => "AC;",
        "BC" or "BC2" => "BC0;",
        _ => null,
    };

    static int DelayCode(int ms)
    {
        // Codes 0 to 5 cover 30 to 250 ms, then one code per 100 ms from 300 ms: 700 ms gives 6 +
        // 4 = 10, and 3000 ms or more gives 33.
        if (ms <= 30) return 0;
        if (ms <= 50) return 1;
        if (ms <= 100) return 2;
        if (ms <= 150) return 3;
        if (ms <= 200) return 4;
        if (ms <= 250) return 5;
        if (ms >= 3000) return 33;
        return Math.Clamp(6 + (ms - 300) / 100, 6, 32);
    }

    /// <summary>
    /// The inverse of DelayCode: code 10 gives 700 ms, and 33 or above gives 3000 ms.
    /// </summary>
    static int DelayMilliseconds(int code) => code switch
    {
        <= 0 => 30,
        1 => 50,
        2 => 100,
        3 => 150,
        4 => 200,
        5 => 250,
        _ => Math.Min(3000, (code - 6) * 100 + 300),
    };

    static int VoxDelayCode(double tenths)
    {
        // The input is in tenths of a second: 5 means 500 ms and gives (500 - 300) / 100 + 6 = 8,
        // which TryLevelValue maps back to 8 - 3 = 5.
        int ms = Math.Max(0, (int)Math.Round(tenths * 100));
        if (ms == 0) return 0;
        if (ms <= 100) return 2;
        if (ms <= 200) return 4;
        if (ms >= 3000) return 33;
        return Math.Clamp((ms - 300) / 100 + 6, 6, 32);
    }

    static int Unit(double value, int max) => Scaled(value, max, 0);

    /// <summary>
    /// A value from 0 to 1.0001 is a fraction of max, anything else is taken as raw; either way the
    /// result is rounded and clamped to min..max, so 1 gives max and -3 gives min.
    /// </summary>
    static int Scaled(double value, int max, int min = 0) =>
        Math.Clamp(value >= 0 && value <= 1.0001 ? (int)Math.Round(value * max) : (int)Math.Round(value), min, max);

    /// <summary>Upper-cases a keyer message, keeps the characters the keyer sends and collapses white space; null when empty or longer than KeyerMax.</summary>
    internal static string? KeyerText(string? text)
    {
        // "cq  de#x" becomes "CQ DEX": letters are upper-cased, '#' is dropped and the double
        // space collapses to one.
        var sb = new StringBuilder();
        foreach (char ch in (text ?? "").ToUpperInvariant())
        {
            bool keep = ch is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '=' or '?' or '@' or '+' or ',' or '-' or '.' or '/';
            if (keep) sb.Append(ch);
            else if (char.IsWhiteSpace(ch) && sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
        }
        string result = sb.ToString().Trim();
        // Returns null for an empty result or one over KeyerMax characters, which makes ToCat
        // reject the command.
        return result.Length > KeyerMax || result.Length == 0 ? null : result;
    }

    internal static List<string> FromCat(string command, string reply)
    {
        // Checks run in order: keyer and clarifier offset commands, split and mode sets, split
        // reads, empty replies, rejections, levels, functions, antenna, then the generic answer.
        string line = (reply ?? "").Trim();
        string head = command.TrimStart('+').Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        string[] parts = command.TrimStart('+').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // These keyer and offset commands fail on an empty reply or a "?;" rejection.
        if (head is "b" or "\\stop_morse" or "J")
            return line.Length <= 0 || line.StartsWith("?;", StringComparison.Ordinal) ? ["RPRT -9"] : ["RPRT 0"];
        // These sets fail only on a "?;" rejection; an empty reply counts as success.
        if (head is "\\set_split_vfo" or "\\set_split_freq" or "\\set_mode")
            return line.StartsWith("?;", StringComparison.Ordinal) ? ["RPRT -9"] : ["RPRT 0"];
        if (head == "\\get_split_vfo")
        {
            if (!line.StartsWith("ST", StringComparison.OrdinalIgnoreCase) || line.Length < 3 || !char.IsDigit(line[2]))
                return ["RPRT -9"];
            bool split = line[2] != '0';
            return ["Split: " + (split ? "1" : "0"), "TX VFO: " + (split ? "VFOB" : "VFOA"), "RPRT 0"];
        }
        if (head == "\\get_split_freq")
        {
            // Only the digits right after FB count; a missing, non-numeric or zero value fails.
            string digits = line.StartsWith("FB", StringComparison.OrdinalIgnoreCase) ? new string(line.Skip(2).TakeWhile(char.IsDigit).ToArray()) : "";
            if (!long.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out long txHz) || txHz <= 0)
                return ["RPRT -9"];
            return ["TX Frequency: " + txHz.ToString(CultureInfo.InvariantCulture), "RPRT 0"];
        }
        // An empty reply is success only for \set_powerstat and T, whose lines are writes and get
        // no answer.
        if (line.Length == 0)
            return head is "\\set_powerstat" or "T" ? ["RPRT 0"] : ["RPRT -9"];
        if (line.StartsWith("?;", StringComparison.Ordinal))
            return ["RPRT -9"];
        if (parts.Length > 1 && parts[0] == "l")
            return TryLevelValue(parts[1], line, out double level)
                ? [level.ToString("0.######", CultureInfo.InvariantCulture), "RPRT 0"]
                : ["RPRT -9"];
        if (parts.Length > 1 && parts[0] == "u")
            return TryFuncValue(parts[1], line, out bool on)
                ? [on ? "1" : "0", "RPRT 0"]
                : ["RPRT -9"];
        // The antenna read reports the digit after AN0 on its own line.
        if (parts.Length != 0 && parts[0] == "y" && line.StartsWith("AN0", StringComparison.OrdinalIgnoreCase) && line.Length >= 4 && char.IsDigit(line[3]))
            return [line[3].ToString(), "RPRT 0"];
        var answer = new ScuAnswer { Ok = true, Line = line };
        // FA and FB give a frequency, MD a mode and default width, and TX, VS, ST and PS an on
        // flag (TX1 and TX2 both mean on); other replies go to FillMeasured. ScuLink.ToHamlib then
        // shapes the answer lines for the command.
        if (line.StartsWith("FA", StringComparison.OrdinalIgnoreCase) || line.StartsWith("FB", StringComparison.OrdinalIgnoreCase))
        {
            if (int.TryParse(new string(line.Skip(2).TakeWhile(char.IsDigit).ToArray()), NumberStyles.Integer, CultureInfo.InvariantCulture, out int hz))
                answer.Hz = hz;
        }
        else if (line.StartsWith("MD", StringComparison.OrdinalIgnoreCase) && line.Length >= 4)
        {
            var (mode, width) = ModeName(line[3]);
            answer.Mode = mode;
            answer.Width = width;
        }
        else if (line.StartsWith("TX", StringComparison.OrdinalIgnoreCase))
            answer.On = line.Length > 2 && line[2] is '1' or '2';
        else if (line.StartsWith("VS", StringComparison.OrdinalIgnoreCase) && line.Length >= 3)
            answer.On = line[2] == '1';
        else if (line.StartsWith("ST", StringComparison.OrdinalIgnoreCase) && line.Length >= 3)
            answer.On = line[2] == '1';
        else if (line.StartsWith("PS", StringComparison.OrdinalIgnoreCase) && line.Length >= 3)
            answer.On = line[2] == '1';
        else
            FillMeasured(answer, line);
        return ScuLink.ToHamlib(command, answer);
    }

    static bool TryLevelValue(string name, string text, out double value)
    {
        value = 0;
        name = name.ToUpperInvariant();
        // Meter names are tried on an RM reply first; if that does not parse, the name falls
        // through to the switch, where meter names match no case and fail.
        if (IsMeterLevel(name) && TryMeterRaw(text, out int meter))
        {
            value = MeterValue(name, meter);
            return true;
        }
        int raw;
        switch (name)
        {
            case "AF":
                // Field reads fixed digit positions: "AG0128;" gives 128 / 255, about 0.502.
                if (!Field("AG0", 3, 3, out raw)) return false;
                value = raw / 255d;
                return true;
            case "RF":
                if (!Field("RG0", 3, 3, out raw)) return false;
                value = raw / 255d;
                return true;
            case "SQL":
                if (!Field("SQ0", 3, 3, out raw)) return false;
                value = raw / 100d;
                return true;
            case "MICGAIN":
                if (!Field("MG", 2, 3, out raw)) return false;
                value = raw / 100d;
                return true;
            case "COMP":
                if (!Field("PL", 2, 3, out raw)) return false;
                value = raw / 100d;
                return true;
            case "VOXGAIN":
                if (!Field("VG", 2, 3, out raw)) return false;
                value = raw / 100d;
                return true;
            case "MONITOR_GAIN":
                if (!Field("ML1", 3, 3, out raw)) return false;
                value = raw / 100d;
                return true;
            case "ANTIVOX":
                if (!Field("AV", 2, 3, out raw)) return false;
                value = raw / 100d;
                return true;
            case "RFPOWER":
                if (!Field("PC", 2, 3, out raw)) return false;
                value = raw / 100d;
                return true;
            case "NR":
                if (!Field("RL0", 3, 2, out raw)) return false;
                value = raw;
                return true;
            case "NB":
                if (!Field("NL0", 3, 3, out raw)) return false;
                value = raw / 10d;
                return true;
            case "PREAMP":
                if (!Field("PA0", 3, 1, out raw)) return false;
                value = raw * 10;
                return true;
            case "ATT":
                if (!Field("RA0", 3, 1, out raw)) return false;
                value = raw * 6;
                return true;
            case "AGC":
                if (!Field("GT0", 3, 1, out raw)) return false;
                // The inverse of LevelSet's AGC mapping; every code of 4 or more reads back as 6.
                value = raw switch { 1 => 2, 2 => 5, 3 => 3, >= 4 => 6, _ => 0 };
                return true;
            case "KEYSPD":
                if (!Field("KS", 2, 3, out raw)) return false;
                value = raw;
                return true;
            case "CWPITCH":
                if (!Field("KP", 2, 2, out raw)) return false;
                value = 300 + raw * 10;
                return true;
            case "NOTCHF":
                if (!Field("BP01", 4, 3, out raw)) return false;
                value = raw * 10;
                return true;
            case "BKINDL":
                if (!Field("SD", 2, 2, out raw)) return false;
                value = DelayMilliseconds(raw);
                return true;
            case "VOXDELAY":
                if (!Field("VD", 2, 2, out raw)) return false;
                // VD codes 0 and 1 read as 0, 2 and 3 as 1, 4 and 5 as 2, and from 6 up as the
                // code minus 3.
                value = raw <= 1 ? 0 : raw <= 3 ? 1 : raw <= 5 ? 2 : raw - 3;
                return true;
            case "STRENGTH":
                if (!Tail("SM0", 3, out raw)) return false;
                // The last three digits are interpolated onto a dB scale: 120 lies between (112,
                // -6) and (130, 0), giving -6 + 6 * 8 / 18, about -3.33.
                value = Interpolate(raw, new (int, double)[]
                {
                    (0, -54d), (12, -48d), (27, -42d), (40, -36d), (55, -30d), (65, -24d), (80, -18d), (95, -12d),
                    (112, -6d), (130, 0d), (150, 10d), (172, 20d), (190, 30d), (220, 40d), (240, 50d), (255, 60d),
                });
                return true;
            case "IF":
                // "IS00+0120;" gives 120 and "IS00-0120;" gives -120.
                if (!text.StartsWith("IS00", StringComparison.OrdinalIgnoreCase) || text.Length < 9 || (text[4] != '+' && text[4] != '-')
                    || !int.TryParse(text.AsSpan(5, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out raw))
                    return false;
                value = text[4] == '-' ? -raw : raw;
                return true;
            default:
                return false;
        }

        // Parses length digits at index start, provided the text begins with prefix and is long
        // enough.
        bool Field(string prefix, int start, int length, out int parsed)
        {
            parsed = 0;
            return text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && text.Length >= start + length
                && int.TryParse(text.AsSpan(start, length), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed);
        }

        // Parses the last length digits before any trailing ';', so the number is found however
        // many characters sit between the prefix and it.
        bool Tail(string prefix, int length, out int parsed)
        {
            parsed = 0;
            string trimmed = text.TrimEnd(';');
            return trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && trimmed.Length >= length
                && int.TryParse(trimmed.AsSpan(trimmed.Length - length, length), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed);
        }
    }

    static bool TryFuncValue(string name, string text, out bool on)
    {
        on = false;
        name = name.ToUpperInvariant();
        string line = text.TrimEnd(';');
        if (line.Length < 3) return false;
        switch (name)
        {
            case "TONE" when line.StartsWith("CT0", StringComparison.OrdinalIgnoreCase):
                // TONE and TSQL share CT0: 2 at the end means tone and 1 means tone squelch, so
                // each reads on only for its own digit.
                on = line[line.Length - 1] == '2';
                return true;
            case "TSQL" when line.StartsWith("CT0", StringComparison.OrdinalIgnoreCase):
                on = line[line.Length - 1] == '1';
                return true;
            // In CF000 the sixth character is the RIT flag and the seventh the XIT flag.
            case "RIT" or "XIT" when line.StartsWith("CF000", StringComparison.OrdinalIgnoreCase) && line.Length >= 7:
                on = name == "RIT" ? line[5] == '1' : line[6] == '1';
                return true;
        }
        string prefix = name switch
        {
            "NB" => "NB0",
            "NR" => "NR0",
            "ANF" => "BC0",
            "MN" => "BP00",
            "COMP" => "PR0",
            "VOX" => "VX",
            "FBKIN" => "BI",
            "APF" => "CO02",
            "MON" => "ML0",
            "LOCK" => "LK",
            "TUNER" => "AC",
            "BC" or "BC2" => "BC0",
            _ => "",
        };
        if (prefix.Length == 0 || !line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        // Any final character other than '0' counts as on.
        on = line[line.Length - 1] != '0';
        return true;
    }

    internal static double MeterValue(string name, int raw)
    {
        // Readings are clamped to 0..255 first. SWR 77 lies between (65, 1.5) and (89, 2), giving
        // 1.75; ALC and compression are raw / 64 capped at 1, and unknown names return the raw
        // number.
        raw = Math.Clamp(raw, 0, 255);
        return name.ToUpperInvariant() switch
        {
            "SWR" => Interpolate(raw, new (int, double)[] { (12, 1d), (39, 1.35), (65, 1.5), (89, 2d), (242, 5d) }),
            "ALC" or "COMP_METER" => Math.Clamp(raw / 64d, 0d, 1d),
            "RFPOWER_METER_WATTS" => Math.Min(100d, Interpolate(raw, new (int, double)[] { (0, 0d), (10, 0.5), (50, 8d), (100, 25d), (150, 50d), (200, 75d), (255, 100d) })),
            "RFPOWER_METER" => Math.Min(1d, Interpolate(raw, new (int, double)[] { (0, 0d), (10, 0.005), (50, 0.08), (100, 0.25), (150, 0.5), (200, 0.75), (255, 1d) })),
            _ => raw,
        };
    }

    static bool IsMeterLevel(string name) =>
        name is "SWR" or "ALC" or "COMP_METER" or "RFPOWER_METER_WATTS" or "RFPOWER_METER";

    static bool TryMeterRaw(string text, out int raw)
    {
        raw = 0;
        // The reply must be "RM", one meter digit, then three digits: "RM6077;" gives 77.
        return text.Length >= 6 && text.StartsWith("RM", StringComparison.OrdinalIgnoreCase) && char.IsDigit(text[2])
            && int.TryParse(text.AsSpan(3, 3), NumberStyles.Integer, CultureInfo.InvariantCulture, out raw);
    }

    static double Interpolate(int raw, (int Raw, double Value)[] points)
    {
        // Points must be in ascending raw order; values below the first point or above the last
        // are held at the end values.
        if (raw <= points[0].Raw) return points[0].Value;
        for (int i = 1; i < points.Length; i++)
        {
            if (raw <= points[i].Raw)
            {
                var lo = points[i - 1];
                var hi = points[i];
                // Linear between the two points that bracket the reading.
                return lo.Value + (hi.Value - lo.Value) * (raw - lo.Raw) / (hi.Raw - lo.Raw);
            }
        }
        return points[points.Length - 1].Value;
    }

    static void FillMeasured(ScuAnswer ask, string text)
    {
        string head = text.Length >= 2 ? text.Substring(0, 2).ToUpperInvariant() : "";
        // Every digit in the reply is joined into one number, prefix digits included. When that
        // fails to parse (no digits, or too many for an int) the on flag falls back to whether the
        // text contains a '1'.
        if (!int.TryParse(new string(text.Where(char.IsDigit).ToArray()), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
        {
            ask.On = text.Contains('1');
            return;
        }
        // The last digit decides the on flag, and the prefix picks the scaling: "AG0128;" gives
        // 128 / 255 = 0.502, and "RA01;" gives 1 * 6 = 6.
        ask.On = n % 10 == 1;
        ask.Value = head switch
        {
            "AG" or "RG" => (n / 255d).ToString("0.###", CultureInfo.InvariantCulture),
            "SQ" or "PC" or "MG" => (n / 100d).ToString("0.###", CultureInfo.InvariantCulture),
            "RA" => (n * 6).ToString(CultureInfo.InvariantCulture),
            _ => n.ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Several Hamlib names share one code, e.g. DIGL, LSB-D and PKTLSB all give '8'; unknown names
    /// give null.
    /// </summary>
    static char? ModeCode(string name) => name.ToUpperInvariant() switch
    {
        "LSB" => '1',
        "USB" => '2',
        "CW" => '3',
        "CWR" or "CW-R" => '7',
        "FM" => '4',
        "FM-N" => 'B',
        "AM" => '5',
        "AM-N" => 'D',
        "RTTY" => '6',
        "RTTYR" => '9',
        "DIGL" or "LSB-D" or "PKTLSB" => '8',
        "PKT" or "DIGU" or "DATA" or "USB-D" or "PKTUSB" => 'C',
        "PKTFM" => 'A',
        "PKTFM-N" => 'F',
        "PSK" => 'E',
        _ => null,
    };

    /// <summary>The SH command selecting the filter width nearest the requested passband.</summary>
    internal static string? PassbandCommand(string mode, int width)
    {
        // Picks the choice nearest the requested width, keeping the lower one on a tie, and sends
        // its 1-based index as two digits: USB 2300 is 50 from 2250 (index 12) and 100 from 2400,
        // so the result is "SH0012;".
        if (width <= 0) return null;
        int[] choices = WidthChoices(mode);
        // Modes without a width list, such as AM and FM, send no width command.
        if (choices.Length == 0) return null;
        int best = 0;
        for (int i = 1; i < choices.Length; i++)
            if (Math.Abs(choices[i] - width) < Math.Abs(choices[best] - width)) best = i;
        return "SH00" + (best + 1).ToString("00", CultureInfo.InvariantCulture) + ";";
    }

    /// <summary>
    /// The same tables map SH indexes back to widths in FromModeCat, so their order must match the
    /// radio's index order.
    /// </summary>
    static int[] WidthChoices(string mode) => mode.ToUpperInvariant() switch
    {
        "LSB" or "USB" => [300, 400, 600, 850, 1100, 1200, 1500, 1650, 1800, 1950, 2100, 2250, 2400, 2450, 2500, 2600, 2700, 2800, 2900, 3000, 3200, 3500, 4000],
        "CWR" or "PSK" or "CW" or "CW-R" or "RTTY" or "DIGU" or "DIGL" or "DATA" or "RTTYR" or "USB-D" or "LSB-D" or "PKTUSB" or "PKTLSB" =>
            [50, 100, 150, 200, 250, 300, 350, 400, 450, 500, 600, 800, 1200, 1400, 1700, 2000, 2400, 3000, 3200, 3500, 4000],
        _ => Array.Empty<int>(),
    };

    internal static List<string> FromModeCat(string modeReply, string widthReply)
    {
        // The mode reply must be at least "MD0" plus a code character, or the read fails.
        if (modeReply.Length < 4 || !modeReply.StartsWith("MD0", StringComparison.OrdinalIgnoreCase))
            return ["RPRT -9"];
        var (mode, width) = ModeName(modeReply[3]);
        // The default width from ModeName is replaced only when the SH reply holds an index inside
        // the mode's list: "MD02;" with "SH0013;" gives USB and 2400.
        string sh = widthReply.Trim().TrimEnd(';');
        if (sh.StartsWith("SH00", StringComparison.OrdinalIgnoreCase) && sh.Length >= 6
            && int.TryParse(sh.AsSpan(4, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
        {
            int[] choices = WidthChoices(mode);
            if (index >= 1 && index <= choices.Length) width = choices[index - 1];
        }
        return ["Mode: " + mode, "Passband: " + width.ToString(CultureInfo.InvariantCulture), "RPRT 0"];
    }

    /// <summary>
    /// Codes 'C' and 'E' both read back as PKTUSB, 'A' and 'F' both as PKTFM with different widths,
    /// and any unknown code as USB at 2400.
    /// </summary>
    static (string Mode, int Width) ModeName(char code) => code switch
    {
        '1' => ("LSB", 2400),
        '2' => ("USB", 2400),
        '3' => ("CW", 500),
        '7' => ("CWR", 500),
        '4' => ("FM", 15000),
        'B' => ("FM-N", 9000),
        '5' => ("AM", 6000),
        'D' => ("AM-N", 6000),
        '6' => ("RTTY", 300),
        '9' => ("RTTYR", 300),
        '8' => ("PKTLSB", 2400),
        'C' or 'E' => ("PKTUSB", 2400),
        'A' => ("PKTFM", 15000),
        'F' => ("PKTFM", 9000),
        _ => ("USB", 2400),
    };
}
