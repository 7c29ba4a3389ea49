using System.Net;
using System.Net.Sockets;
using SentinelLogBook.Core.N1mm;
using SentinelLogBook.Core.Net;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Services;
using SentinelLogBook.Host.Settings;
using Microsoft.EntityFrameworkCore;

namespace SentinelLogBook.Host.Workers;

/// <summary>UDP gateway for N1MM+ and compatibles. This worker is transport only: bind an
/// IPv4 socket on the configured port (default 2333), gate non-loopback senders through the
/// station LAN CIDR allowlist, unwrap the optional HMAC envelope, hand each record to the
/// shared ingest pipeline. Receive runs through an explicit bounded concurrency gate: when
/// every in-flight slot is busy the newest datagram is dropped and counted rather than
/// queued, so a burst can never grow memory without limit.</summary>
public sealed class UdpGatewayService : BackgroundService
{
    /// <summary>
    /// Used whenever UdpListenPort is outside 1..65535.
    /// </summary>
    public const int DefaultPort = 2333;

    /// <summary>HMAC-SHA256 over the timestamp+payload; appended to a wrapped datagram.</summary>
    public const int HmacSha256Length = 32;

    /// <summary>Unix-seconds timestamp prepended (big-endian) inside the HMAC envelope.</summary>
    public const int TimestampLength = 8;

    /// <summary>Maximum accepted age of a wrapped datagram's timestamp, in seconds (replay window).</summary>
    public const int ReplayWindowSeconds = 10;

    /// <summary>Largest datagram accepted off the socket.</summary>
    public const int MaxDatagramBytes = 60000;

    /// <summary>Maximum concurrently-running datagram handlers.</summary>
    private const int MaxInFlight = 8;

    private readonly IServiceScopeFactory _scopes;
    private readonly SettingsStore _settings;
    private readonly SystemRestoreGate _restore;
    private readonly ILogger<UdpGatewayService> _log;
    /// <summary>
    /// Holds MaxInFlight permits. Each is taken with a non-blocking Wait(0) and released in the
    /// handler's finally block, so at most 8 handlers run at once.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(MaxInFlight);
    /// <summary>
    /// Guards _udp so RequestRebind can close the socket while the receive loop swaps or disposes
    /// it.
    /// </summary>
    private readonly object _sockGate = new();
    private UdpClient? _udp;
    private int _rebind;
    private long _accepted;
    private long _dropped;
    private string _endpoint = "";
    private bool _listening;

    public UdpGatewayService(IServiceScopeFactory scopes, SettingsStore settings, SystemRestoreGate restore, ILogger<UdpGatewayService> log)
    {
        _scopes = scopes;
        _settings = settings;
        _restore = restore;
        _log = log;
    }

    public UdpListenerSnapshot Snapshot()
        => new(true, _listening, _endpoint, Interlocked.Read(ref _accepted), Interlocked.Read(ref _dropped), null, "");

    /// <summary>Ask the running service to drop and re-bind the socket so a new port /
    /// host / LAN-CIDR applies.</summary>
    public void RequestRebind()
    {
        // Set the flag before closing: the receive loop sees the resulting ObjectDisposedException
        // or SocketException, checks the flag and re-binds instead of treating it as an error.
        Interlocked.Exchange(ref _rebind, 1);
        // Closing can race with disposal in the receive loop's finally block; any exception here
        // is ignored.
        lock (_sockGate) { try { _udp?.Close(); } catch (Exception) { } }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!await WaitForInstallationAsync(stoppingToken))
            return;

        while (!stoppingToken.IsCancellationRequested)
        {
            var settings = _settings.Current;
            var scope = LanAcl.ParseScope(settings.ApiListen);
            // The UDP listener follows the panel listener's reachability exactly.
            var host = LanAcl.BindHost(settings.UdpListenHost, scope);
            // Out-of-range or zero ports fall back to DefaultPort.
            var port = settings.UdpListenPort is > 0 and <= 65535 ? settings.UdpListenPort : DefaultPort;

            UdpClient? udp = null;
            Exception? failure = null;
            try
            {
                udp = new UdpClient(AddressFamily.InterNetwork);
                // ReuseAddress lets a re-bind take the same port right after the previous socket
                // closes.
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(
                    IPAddress.Parse(host == "*" ? "0.0.0.0" : host), port));
            }
            catch (SocketException ex)
            {
                failure = ex;
            }
            // Bind failures retry every 5 seconds until the port is free or the service stops.
            if (failure is SocketException ex2)
            {
                _listening = false;
                _log.LogWarning(ex2, "UDP gateway unavailable on {Host}:{Port}; retrying", host, port);
                try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); }
                catch (OperationCanceledException) { return; }
                continue;
            }

            lock (_sockGate) _udp = udp;
            _endpoint = $"{host}:{port}";
            _listening = true;
            // Cleared only after the new socket is published, so a rebind requested during binding
            // still applies to the old socket. A request arriving after this point closes the new
            // one.
            Interlocked.Exchange(ref _rebind, 0);
            _log.LogInformation("UDP gateway listening on {Host}:{Port} (localhost or {Lan})", host, port, string.IsNullOrWhiteSpace(settings.UdpLanCidr) ? "no LAN CIDR" : settings.UdpLanCidr);
            try
            {
                while (!stoppingToken.IsCancellationRequested && Volatile.Read(ref _rebind) == 0)
                {
                    UdpReceiveResult result;
                    try
                    {
                        result = await udp!.ReceiveAsync(stoppingToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                    catch (SocketException ex)
                    {
                        // A socket error caused by a rebind or by shutdown leaves the inner loop;
                        // any other error is logged and receiving continues.
                        if (Volatile.Read(ref _rebind) != 0 || stoppingToken.IsCancellationRequested)
                            break;
                        _log.LogWarning(ex, "UDP receive failed");
                        continue;
                    }
                    // Oversized datagrams count as dropped, not accepted.
                    if (result.Buffer.Length > MaxDatagramBytes)
                    {
                        Interlocked.Increment(ref _dropped);
                        _log.LogWarning("dropped oversized UDP datagram ({Bytes} bytes)", result.Buffer.Length);
                        continue;
                    }
                    var current = _settings.Current;
                    // Settings are re-read for each datagram, so allowlist changes take effect
                    // without a rebind.
                    if (!LanAcl.IsAllowedPeer(result.RemoteEndPoint.Address, LanAcl.ParseScope(current.ApiListen), current.UdpLanCidr))
                    {
                        Interlocked.Increment(ref _dropped);
                        _log.LogWarning("dropped UDP from non-local {Peer}", result.RemoteEndPoint);
                        continue;
                    }
                    // During a restore, datagrams are discarded without being counted.
                    if (_restore.IsSystemRestoring)
                        continue;
                    if (!_slots.Wait(0))
                    {
                        // Concurrency gate: every in-flight slot is busy. Drop the newest
                        // datagram and count it rather than queueing without bound — a burst
                        // can never grow memory, and the drop is visible on the panel.
                        Interlocked.Increment(ref _dropped);
                        continue;
                    }
                    // The buffer is captured in a local so the background task keeps this datagram
                    // after the loop moves on.
                    var buf = result.Buffer;
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await HandleAsync(buf, stoppingToken);
                            // Counts datagrams whose handler finished without throwing, including
                            // ones later rejected by HMAC or the parser. An exception skips the
                            // count, but the finally block still returns the slot.
                            Interlocked.Increment(ref _accepted);
                        }
                        finally
                        {
                            _slots.Release();
                        }
                    }, stoppingToken);
                }
            }
            finally
            {
                _listening = false;
                // udp is non-null here because a bind failure continues before the try block.
                lock (_sockGate) { _udp = null; udp!.Dispose(); }
            }
        }
    }

    /// <summary>Until the first account exists there is no operator to log as, so early
    /// datagrams would be unroutable; hold off until the initial installation has completed.</summary>
    private async Task<bool> WaitForInstallationAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await using var scope = _scopes.CreateAsyncScope();
            if (await scope.ServiceProvider.GetRequiredService<AccountDbContext>().Users.AnyAsync(ct))
                return true;
            _log.LogInformation("UDP gateway waiting for initial installation");
            try { await Task.Delay(TimeSpan.FromSeconds(2), ct); }
            catch (OperationCanceledException) { return false; }
        }
        return false;
    }

    /// <summary>Wrap a datagram payload in the HMAC-SHA256 envelope: a big-endian unix-seconds
    /// timestamp, then the payload, then <c>HMAC-SHA256(timestamp || payload, secret)</c>.
    /// <paramref name="utcNow"/> is injectable so tests (and replay scenarios) can pin "now".</summary>
    public static byte[] WrapAuthenticatedPayload(ReadOnlySpan<byte> payload, string secret, DateTimeOffset? utcNow = null)
    {
        // Envelope layout: [8-byte big-endian timestamp][payload][32-byte MAC]. For a 100-byte
        // payload the packet is 140 bytes, and the MAC covers the first 108.
        var timestamp = (utcNow ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();
        var signedLength = TimestampLength + payload.Length;
        var packet = new byte[signedLength + HmacSha256Length];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(packet.AsSpan(0, TimestampLength), timestamp);
        payload.CopyTo(packet.AsSpan(TimestampLength));
        var key = System.Text.Encoding.UTF8.GetBytes(secret);
        var tag = System.Security.Cryptography.HMACSHA256.HashData(key, packet.AsSpan(0, signedLength));
        tag.CopyTo(packet.AsSpan(signedLength));
        return packet;
    }

    /// <summary>Unwrap/authenticate a datagram. With an empty secret the buffer is returned as
    /// the plain payload verbatim (back-compat with plain N1MM+ senders). With a secret the
    /// buffer must carry the HMAC envelope: the constant-time MAC is checked over the whole
    /// signed region first, so a packet with a valid MAC but a forged/stale timestamp is
    /// refused by the ±10s replay window. Returns false on any reject.
    /// <paramref name="utcNow"/> is injectable so tests can exercise the replay window.</summary>
    public static bool TryUnwrapAuthenticatedPayload(byte[] buffer, string? secret, out byte[]? payload, DateTimeOffset? utcNow = null)
        => TryUnwrapAuthenticatedPayload(buffer, secret, utcNow ?? DateTimeOffset.UtcNow, out payload, out _);

    /// <summary>Same envelope check as <see cref="TryUnwrapAuthenticatedPayload(byte[], string?, out byte[]?, DateTimeOffset?)"/>,
    /// but reports the reject reason.</summary>
    public static bool TryUnwrapAuthenticatedPayload(byte[] buffer, string? secret, DateTimeOffset utcNow, out byte[]? payload, out string? rejectReason)
    {
        payload = buffer;
        rejectReason = null;
        // Whitespace-only counts as no secret; the buffer is accepted unchanged.
        if (string.IsNullOrWhiteSpace(secret))
            return true;
        // Envelope = 8-byte timestamp + payload + MAC.
        if (buffer.Length < TimestampLength + HmacSha256Length)
        {
            rejectReason = "HMAC-SHA256 missing or invalid";
            return false;
        }
        var signedLength = buffer.Length - HmacSha256Length;
        var expected = buffer.AsSpan(signedLength);
        var key = System.Text.Encoding.UTF8.GetBytes(secret);
        var actual = System.Security.Cryptography.HMACSHA256.HashData(key, buffer.AsSpan(0, signedLength));
        // The MAC is verified before the timestamp is read, so an unauthenticated packet gets no
        // timestamp check and does not reveal the replay window.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expected, actual))
        {
            rejectReason = "HMAC-SHA256 missing or invalid";
            return false;
        }
        var timestamp = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(buffer.AsSpan(0, TimestampLength));
        // The window is symmetric: a timestamp 10 seconds ahead passes, 11 seconds behind fails.
        if (Math.Abs(utcNow.ToUnixTimeSeconds() - timestamp) > ReplayWindowSeconds)
        {
            rejectReason = "HMAC timestamp outside 10s replay window";
            return false;
        }
        // The payload excludes both the timestamp and the MAC; on rejection, payload stays as the
        // raw buffer.
        payload = buffer[TimestampLength..signedLength];
        return true;
    }

    public async Task HandleAsync(byte[] buffer, CancellationToken ct)
    {
        // Checked again because a restore may have begun after the datagram was queued.
        if (_restore.IsSystemRestoring)
            return;
        if (!TryUnwrapAuthenticatedPayload(buffer, _settings.Current.UdpHmacSecret, DateTimeOffset.UtcNow, out var payload, out var rejectReason))
        {
            _log.LogWarning("dropped UDP datagram: {Reason}", rejectReason);
            return;
        }
        var records = N1mmParser.ParseUdp(payload!);
        if (records.Count == 0)
        {
            _log.LogWarning("unrecognized UDP payload ({Bytes} bytes)", buffer.Length);
            return;
        }
        // One router per datagram is shared by all records in it. Records with no matching
        // operator are skipped silently.
        var router = new UdpOperatorRouter(_scopes, _settings, _log);
        foreach (var rec in records)
        {
            var op = await router.ResolveAsync(rec, ct);
            if (op is null)
                continue;
            router.FillLocalStationCallsign(rec, op);
            // Sets the operator context for this record only; it is disposed at the end of each
            // iteration.
            using var opUse = BackgroundOperator.Use(op);
            await using var scope = _scopes.CreateAsyncScope();
            var ingest = scope.ServiceProvider.GetRequiredService<QsoIngestService>();
            var org = await OrganizationQuery.RequireAsync(scope.ServiceProvider.GetRequiredService<LogbookDbContext>().Organizations, ct);
            // remove the N1MM routing metadata keys before upsert so they never land in
            // the QSO's extra payload.
            rec.Remove("_N1MM_ID");
            rec.Remove("_N1MM_OLD_TIMESTAMP");
            // Read the action before removing its key, because removal would otherwise lose it.
            rec.TryGetValue("_N1MM_ACTION", out var action);
            rec.Remove("_N1MM_ACTION");
            rec.Remove("_N1MM_OLD_CALL");
            try
            {
                if (string.Equals(action, "delete", StringComparison.OrdinalIgnoreCase))
                {
                    // Deletes are ignored unless explicitly enabled; the record is neither deleted
                    // nor upserted.
                    if (!_settings.Current.UdpAllowDelete)
                    {
                        _log.LogWarning("UDP contactdelete ignored for {Call}: udp_allow_delete is disabled (set udp_allow_delete=true to enable)", rec.GetValueOrDefault("CALL"));
                        continue;
                    }
                    var deleted = await ingest.DeleteMatchAsync(org.Id, rec, ct);
                    _log.LogInformation("ingest delete {Call} -> {Count}", rec.GetValueOrDefault("CALL"), deleted);
                    continue;
                }
                var result = await ingest.UpsertAsync(org.Id, rec, "n1mm", ct);
                _log.LogInformation("ingest {Action} {Call} -> {Id}", result.Action, result.Call, result.QsoId);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "UDP ingest failed for {Call}", rec.GetValueOrDefault("CALL"));
            }
        }
    }
}
