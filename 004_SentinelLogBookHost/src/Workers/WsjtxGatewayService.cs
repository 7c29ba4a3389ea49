/*
 * Runs a background UDP listener for WSJT-X style traffic. Each bind uses the current station
 * settings. Each datagram is checked for size and sender, heartbeats are answered on the same
 * socket, and the raw buffer is queued in a bounded channel. A single consumer decodes each buffer
 * as a binary message or as plain ADIF, records client status for Snapshot, and offers logged QSO
 * fields to a coalescer, whose sink IngestFieldsAsync removes duplicates, resolves an operator
 * session and upserts the QSO. RequestRebind closes the live socket so the loop binds again with
 * fresh settings. Nothing binds until at least one user account exists.
 */
using System.Text;
using System.Threading.Channels;
using SentinelLogBook.Core.Net;
using SentinelLogBook.Core.Settings;
using SentinelLogBook.Core.Wsjtx;
using SentinelLogBook.Data;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Services;
using SentinelLogBook.Host.Settings;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Data.HotPath;
using static SentinelLogBook.Data.OrganizationQuery;
using Microsoft.EntityFrameworkCore;
using System.Net;
using System.Net.Sockets;

namespace SentinelLogBook.Host.Workers;

public sealed class WsjtxGatewayService : BackgroundService
{
    /// <summary>
    /// Both the receive loop and HandleAsync count buffers above this size, or empty ones, as
    /// dropped.
    /// </summary>
    public const int MaxDatagramBytes = 60_000;

    private readonly IServiceScopeFactory _scopes;
    private readonly SettingsStore _settings;
    private readonly SystemRestoreGate _restore;
    private readonly ILogger<WsjtxGatewayService> _log;
    /// <summary>
    /// _stateGate guards the status fields that Snapshot reads. _sockGate guards _udp between
    /// RequestRebind and the receive loop's teardown.
    /// </summary>
    private readonly object _stateGate = new();
    private readonly object _sockGate = new();

    /// <summary>
    /// The coalescer uses this wait when the constructor gets no override.
    /// </summary>
    private static readonly TimeSpan CoalesceWait = TimeSpan.FromMilliseconds(700);

    private readonly QsoCoalescer _coalesce;
    private readonly QsoDeduper _dedupe = new();

    private UdpClient? _udp;
    /// <summary>
    /// RequestRebind sets this to 1 and each successful bind clears it. It is an int so Interlocked
    /// can swap it, and the receive loop exits while it is nonzero.
    /// </summary>
    private int _rebind;
    /// <summary>
    /// The receive loop and the consumer update these counters with Interlocked, and Snapshot reads
    /// them with Interlocked.Read.
    /// </summary>
    private long _accepted;
    private long _dropped;
    private bool _listening;
    private string _endpoint = "";
    private DateTimeOffset? _lastHeartbeat;
    private DateTimeOffset? _lastQsoAt;
    private string _clientId = "";
    private string _mode = "";
    private string _dxCall = "";
    private ulong _dialHz;
    private string _lastQso = "";

    public WsjtxGatewayService(
        IServiceScopeFactory scopes,
        SettingsStore settings,
        SystemRestoreGate restore,
        ILogger<WsjtxGatewayService> log,
        TimeSpan? coalesceWait = null)
    {
        _scopes = scopes;
        _settings = settings;
        _restore = restore;
        _log = log;
        // The coalescer's sink is IngestFieldsAsync, so every QSO it releases goes through dedupe
        // and ingest.
        _coalesce = new QsoCoalescer(IngestFieldsAsync, coalesceWait ?? CoalesceWait);
    }

    /// <summary>
    /// Builds the snapshot under _stateGate. The enabled flag comes live from settings, not from
    /// the loop's last state.
    /// </summary>
    public WsjtxSnapshot Snapshot()
    {
        lock (_stateGate)
            return new WsjtxSnapshot(
                _settings.Current.WsjtxUdpEnabled,
                _listening,
                _endpoint,
                Interlocked.Read(ref _accepted),
                Interlocked.Read(ref _dropped),
                _lastHeartbeat,
                _clientId,
                _mode,
                _dxCall,
                _dialHz,
                _lastQso,
                _lastQsoAt);
    }

    public void RequestRebind()
    {
        // The flag is set before the close because the close makes ReceiveAsync throw, and the
        // SocketException filter reads the flag to break instead of retrying. With no socket
        // bound, only the flag is set, and the next bind clears it.
        Interlocked.Exchange(ref _rebind, 1);
        lock (_sockGate)
        {
            try { _udp?.Close(); }
            catch (Exception) { }
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!await WaitForInstallationAsync(stoppingToken))
            return;

        // Holds up to 64 buffers. When the consumer lags, TryWrite fails instead of blocking the
        // receive loop, and the buffer is counted as dropped.
        var channel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(64)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true,
            SingleWriter = true
        });

        // The consumer starts now and is awaited only after the outer loop ends.
        var consumer = ConsumeAsync(channel.Reader, stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Settings are read again on each pass, so a changed host, port or group takes effect
            // at the next bind.
            var station = _settings.Current;
            if (!station.WsjtxUdpEnabled)
            {
                _listening = false;
                _endpoint = "";
                try { await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            // An empty host falls back to loopback. A port outside 1..65535 falls back to 2237,
            // and the other listen port to 2333. For example, WsjtxUdpPort 0 with UdpListenPort
            // 2237 resolves to a collision.
            var host = string.IsNullOrWhiteSpace(station.WsjtxUdpHost)
                ? "127.0.0.1" : station.WsjtxUdpHost.Trim();
            var port = station.WsjtxUdpPort is > 0 and <= 65535
                ? station.WsjtxUdpPort : 2237;
            var n1 = station.UdpListenPort is > 0 and <= 65535
                ? station.UdpListenPort : 2333;

            // Binding waits until the two ports differ, logging a warning every 2 seconds.
            if (port == n1)
            {
                _listening = false;
                _endpoint = "";
                _log.LogWarning("WSJT-X UDP port {Port} is the same as N1MM; not binding until they differ", port);
                try { await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            var mcast = station.WsjtxMulticastGroup?.Trim() ?? "";
            IPAddress? multicast = null;
            IPAddress listenAddr;

            if (!string.IsNullOrEmpty(mcast) &&
                IPAddress.TryParse(mcast, out var maddr) &&
                maddr.AddressFamily == AddressFamily.InterNetwork)
            {
                multicast = maddr;
                listenAddr = IPAddress.Any;
            }
            else if (host is "*" or "0.0.0.0")
                listenAddr = IPAddress.Any;
            else if (!IPAddress.TryParse(host, out listenAddr!))
                listenAddr = IPAddress.Loopback;

            UdpClient client;
            try
            {
                client = new UdpClient(AddressFamily.InterNetwork);
                // ReuseAddress lets other sockets bind the same port as well.
                client.Client.SetSocketOption(
                    SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                client.Client.Bind(new IPEndPoint(listenAddr, port));
                if (multicast != null)
                    client.JoinMulticastGroup(multicast);
            }
            catch (SocketException ex)
            {
                // A failed bind or multicast join is retried after 5 seconds, and _udp is not set.
                _listening = false;
                _log.LogWarning(ex, "WSJT-X UDP unavailable on {Host}:{Port}; retrying", listenAddr, port);
                try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            // The socket is published under _sockGate so RequestRebind can close it.
            lock (_sockGate) _udp = client;
            _endpoint = $"{listenAddr}:{port}";
            _listening = true;
            // Clears any pending rebind so the receive loop below runs.
            Interlocked.Exchange(ref _rebind, 0);
            _log.LogInformation(
                "WSJT-X/JTDX UDP listening on {Endpoint}{Multicast}",
                _endpoint,
                multicast is null ? "" : $" multicast {multicast}");

            try
            {
                // The loop ends on shutdown or on a rebind request, and the outer loop then binds
                // again.
                while (!stoppingToken.IsCancellationRequested
                       && Volatile.Read(ref _rebind) == 0)
                {
                    UdpReceiveResult received;
                    try
                    {
                        received = await client.ReceiveAsync(stoppingToken);
                    }
                    catch (OperationCanceledException) { break; }
                    catch (ObjectDisposedException) { break; }
                    catch (SocketException ex) when (
                        Volatile.Read(ref _rebind) == 0
                        && !stoppingToken.IsCancellationRequested)
                    {
                        // A receive error is logged and retried only while no rebind or stop is
                        // pending. Otherwise the next catch breaks out.
                        _log.LogWarning(ex, "WSJT-X UDP receive failed");
                        continue;
                    }
                    catch (SocketException) { break; }

                    var len = received.Buffer.Length;
                    if (len > MaxDatagramBytes || len == 0)
                    {
                        Interlocked.Increment(ref _dropped);
                        continue;
                    }

                    // The peer check reads the API listen scope and the LAN CIDR from current
                    // settings for each datagram.
                    if (!LanAcl.IsAllowedPeer(received.RemoteEndPoint.Address,
                            LanAcl.ParseScope(_settings.Current.ApiListen), _settings.Current.UdpLanCidr))
                    {
                        Interlocked.Increment(ref _dropped);
                        _log.LogWarning("dropped WSJT-X UDP from {Peer}", received.RemoteEndPoint);
                        continue;
                    }

                    // Heartbeats are answered here because only this loop holds the socket. The
                    // reply echoes the client id and schema, and the datagram still goes to the
                    // channel so Note can record it.
                    if (WsjtxCodec.TryRead(received.Buffer, out var decoded)
                        && decoded is not null
                        && decoded.Type == WsjtxMessageType.Heartbeat)
                    {
                        try
                        {
                            var reply = WsjtxCodec.HeartbeatReply(
                                decoded.Id, decoded.Schema, "Sentinel LogBook", "1.5.74");
                            await client.SendAsync(reply, received.RemoteEndPoint, stoppingToken);
                        }
                        catch (Exception ex)
                        {
                            // A failed reply is logged at debug level and does not stop the buffer
                            // from being queued.
                            _log.LogDebug(ex, "WSJT-X heartbeat reply failed");
                        }
                    }

                    if (!channel.Writer.TryWrite(received.Buffer))
                        Interlocked.Increment(ref _dropped);
                }
            }
            finally
            {
                // The reference is cleared under _sockGate, so a later RequestRebind sees null
                // instead of this client.
                _listening = false;
                lock (_sockGate)
                {
                    _udp = null;
                    client.Dispose();
                }
            }
        }

        // Completing the writer ends ReadAllAsync in the consumer, and cancellation of
        // stoppingToken ends it as well.
        channel.Writer.TryComplete();
        try { await consumer; } catch (OperationCanceledException) { }
    }

    private async Task ConsumeAsync(ChannelReader<byte[]> reader, CancellationToken ct)
    {
        await foreach (var buffer in reader.ReadAllAsync(ct))
        {
            // A failing buffer is logged and skipped. Only cancellation of ct stops consumption.
            try { await HandleAsync(buffer, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogError(ex, "WSJT-X UDP ingest failed"); }
        }
    }

    /// <summary>
    /// Being public, this method repeats the size check. During a system restore it returns without
    /// counting. A buffer is tried first as a binary message, then as plain ADIF, and is otherwise
    /// counted as dropped.
    /// </summary>
    public async Task HandleAsync(byte[] buffer, CancellationToken ct)
    {
        if (_restore.IsSystemRestoring)
            return;

        var total = buffer.Length;
        if (total > MaxDatagramBytes || total == 0)
        {
            Interlocked.Increment(ref _dropped);
            return;
        }

        if (WsjtxCodec.TryRead(buffer, out var msg) && msg is not null)
        {
            Note(msg);

            // QsoLogged and LoggedAdif use separate coalescer entry points. Any other decoded
            // type, such as status or heartbeat, still counts as accepted after Note.
            if (msg.Type == WsjtxMessageType.QsoLogged
                && msg.Qso is { Count: > 0 } qso)
            {
                await _coalesce.OfferLogged(qso);
            }
            else if (msg.Type == WsjtxMessageType.LoggedAdif
                     && msg.Qso is { Count: > 0 } adifLogged)
            {
                await _coalesce.OfferAdif(adifLogged);
            }

            Interlocked.Increment(ref _accepted);
            return;
        }

        if (WsjtxCodec.IsPlainAdif(buffer))
        {
            // Plain ADIF is decoded as UTF-8. Text that yields no fields still counts as accepted.
            var text = Encoding.UTF8.GetString(buffer);
            var fields = WsjtxQsoMapper.FromAdif(text);
            if (fields.Count > 0)
                await _coalesce.OfferAdif(fields);
            Interlocked.Increment(ref _accepted);
            return;
        }

        Interlocked.Increment(ref _dropped);
        _log.LogWarning("unrecognized WSJT-X UDP payload ({Bytes} bytes)", buffer.Length);
    }

    /// <summary>
    /// Exposes the coalescer's Flush for QSOs still held by it.
    /// </summary>
    public Task FlushPendingAsync() => _coalesce.Flush();

    private void Note(WsjtxMessage msg)
    {
        lock (_stateGate)
        {
            // An empty id keeps the previous client id.
            if (!string.IsNullOrEmpty(msg.Id))
                _clientId = msg.Id;

            if (msg.Type == WsjtxMessageType.Heartbeat)
                _lastHeartbeat = DateTimeOffset.UtcNow;

            // Status messages also refresh the heartbeat time, so a client that sends only status
            // still shows as alive.
            if (msg.Status is { } st)
            {
                _mode = st.Mode;
                _dxCall = st.DxCall;
                _dialHz = st.DialHz;
                _lastHeartbeat = DateTimeOffset.UtcNow;
            }
        }
    }

    private async Task IngestFieldsAsync(IReadOnlyDictionary<string, string> fields)
    {
        // Duplicates rejected by the deduper stop here, before any database work.
        if (!_dedupe.Accept(fields))
            return;

        // The router and ingest both work on this case-insensitive copy, so field lookups ignore
        // key case.
        var fields2 = new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase);
        var router = new UdpOperatorRouter(_scopes, _settings, _log);
        // When the router returns no session, the QSO is skipped without a log entry.
        var session = await router.ResolveAsync(fields2, CancellationToken.None);
        if (session is null)
            return;
        router.FillLocalStationCallsign(fields2, session);
        // The operator scope stays active until the method returns, which covers the upsert.
        using var operatorScope = BackgroundOperator.Use(session);

        // Each QSO gets its own DI scope, so DbContext instances are not shared between calls.
        await using var scope = _scopes.CreateAsyncScope();
        var ingest = scope.ServiceProvider.GetRequiredService<QsoIngestService>();
        var db = scope.ServiceProvider.GetRequiredService<LogbookDbContext>();
        var org = await db.Organizations.RequireAsync(CancellationToken.None);

        // The upsert is tagged with source "wsjtx". result.Action and result.QsoId are used only
        // for the log line below.
        var result = await ingest.UpsertAsync(org.Id, fields2, "wsjtx", CancellationToken.None);
        var label = WsjtxQsoMapper.Describe(fields2);
        lock (_stateGate)
        {
            _lastQso = label;
            _lastQsoAt = DateTimeOffset.UtcNow;
        }

        _log.LogInformation("wsjtx ingest {Action} {Call} -> {Id}",
            result.Action, result.Call, result.QsoId);
    }

    /// <summary>
    /// Polls every 2 seconds until the account store has a user. It returns false only on
    /// cancellation, which ExecuteAsync treats as a stop.
    /// </summary>
    private async Task<bool> WaitForInstallationAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await using var scope = _scopes.CreateAsyncScope();
            var accounts = scope.ServiceProvider.GetRequiredService<AccountDbContext>();
            if (await accounts.Users.AnyAsync(ct))
                return true;
            try { await Task.Delay(TimeSpan.FromSeconds(2), ct); }
            catch (OperationCanceledException) { return false; }
        }

        return false;
    }
}
