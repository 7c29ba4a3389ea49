/*
 * Turns heard stations into PSK Reporter reception-report UDP datagrams and sends them in
 * throttled batches. PskReporterUpload.Note normalizes and deduplicates each spot into a pending
 * list under one lock. Flush takes up to 50 of those spots and hands them, with the station's call
 * and grid, to PskReporterDatagram.Build; it is called by the background loop from Start, by Note
 * when 50 spots pile up, and by Dispose. Build lays out a 16-byte header, the two fixed template
 * sets, a station info set and one record set of spots. SetStation must supply a call of at least
 * three characters and a grid of at least four before anything is sent, and a failed send puts the
 * batch back.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace HamCommandCenter.Core;

/// <summary>One decoded station, as reported to PSK Reporter.</summary>
public readonly record struct PskHeard(string Call, long FreqHz, int Snr, string Mode,
                                       string Grid, uint Unix);

/// <summary>Builds the binary reception-report datagrams PSK Reporter expects.</summary>
public static class PskReporterDatagram
{
    // The two template sets sent with every packet (enterprise number 30351).
    public static readonly byte[] ReceiverTemplate =
    {
        0x00, 0x03,
        0x00, 0x24,
        0x99, 0x92, 0x00, 0x03, 0x00, 0x01, 0x80, 0x02, 0xFF, 0xFF, 0x00, 0x00,
        0x76, 0x8F,
        0x80, 0x04, 0xFF, 0xFF, 0x00, 0x00, 0x76, 0x8F,
        0x80, 0x08, 0xFF, 0xFF, 0x00, 0x00, 0x76, 0x8F,
        0x00, 0x00
    };

    /// <summary>
    /// Like ReceiverTemplate, this array is copied byte for byte into every packet by Build, ahead
    /// of the info and record sets.
    /// </summary>
    public static readonly byte[] SenderTemplate =
    {
        0x00, 0x02,
        0x00, 0x44,
        0x99, 0x93, 0x00, 0x08,
        0x80, 0x01, 0xFF, 0xFF, 0x00, 0x00, 0x76, 0x8F,
        0x80, 0x05, 0x00, 0x04, 0x00, 0x00, 0x76, 0x8F,
        0x80, 0x06, 0x00, 0x01, 0x00, 0x00, 0x76, 0x8F,
        0x80, 0x07, 0x00, 0x01, 0x00, 0x00, 0x76, 0x8F,
        0x80, 0x0A, 0xFF, 0xFF, 0x00, 0x00, 0x76, 0x8F,
        0x80, 0x0B, 0x00, 0x01, 0x00, 0x00, 0x76, 0x8F,
        0x80, 0x03, 0xFF, 0xFF, 0x00, 0x00, 0x76, 0x8F,
        0x00, 0x96, 0x00, 0x04
    };

    /// <summary>
    /// Returns one complete datagram: a 16-byte header holding the total length, the send time, the
    /// sequence number and the session id, followed by the concatenated sets.
    /// </summary>
    public static byte[] Build(string myCall, string myGrid, string software,
                               IReadOnlyList<PskHeard> heard, uint sequence,
                               uint sessionId, uint unixNow)
    {
        // The info set holds three length-prefixed ASCII strings, zero-padded to a multiple of
        // four bytes.
        var info = Pad(Concat(Prefixed(myCall), Prefixed(myGrid), Prefixed(software)));
        // The set length counts its own two-byte id and two-byte length field, so 12 bytes of info
        // give a length of 16.
        var infoSet = Concat(new byte[] { 0x99, 0x92 }, U16((ushort)(info.Length + 4)), info);

        var spots = new List<byte>(heard.Count * 24);
        foreach (var s in heard)
        {
            // Spots outside 100 kHz to uint.MaxValue are dropped so the cast to uint below cannot
            // wrap.
            if (s.FreqHz < 100_000 || s.FreqHz > uint.MaxValue)
                continue;

            spots.AddRange(Prefixed(s.Call));
            spots.AddRange(U32((uint)s.FreqHz));
            spots.Add(ClampSnr(s.Snr));
            spots.Add(0);                                  // Information Source: automatically extracted
            // A blank mode is sent as FT8, and a null grid is sent as an empty string.
            spots.AddRange(Prefixed(string.IsNullOrWhiteSpace(s.Mode) ? "FT8" : s.Mode));
            spots.Add(1);
            spots.AddRange(Prefixed(s.Grid ?? ""));
            spots.AddRange(U32(s.Unix));
        }
        // All spots share one record set, padded as a whole rather than per spot.
        var record = Pad(spots.ToArray());
        var recordSet = Concat(new byte[] { 0x99, 0x93 }, U16((ushort)(record.Length + 4)), record);

        var body = Concat(ReceiverTemplate, SenderTemplate, infoSet, recordSet);
        // The header length written below counts the whole packet, header included.
        var packet = new byte[16 + body.Length];
        packet[0] = 0x00; packet[1] = 0x0A;                                 // version
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), unixNow);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), sequence);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(12), sessionId);
        body.CopyTo(packet, 16);
        return packet;
    }

    /// <summary>
    /// Clamps to -50..49 and stores the two's-complement byte, so -60 becomes -50, which is 206,
    /// and 60 becomes 49.
    /// </summary>
    public static byte ClampSnr(int snr) => (byte)(sbyte)Math.Clamp(snr, -50, 49);

    /// <summary>
    /// Writes a one-byte length and then the ASCII bytes, so "K1ABC" becomes 6 bytes starting with
    /// 5; text longer than 254 bytes is cut to 254 and null becomes a lone zero byte.
    /// </summary>
    private static byte[] Prefixed(string text)
    {
        var b = Encoding.ASCII.GetBytes(text ?? "");
        if (b.Length > 254) b = b[..254];
        var r = new byte[1 + b.Length];
        r[0] = (byte)b.Length;
        b.CopyTo(r, 1);
        return r;
    }

    private static byte[] Pad(byte[] data)
    {
        // A 9-byte input gets (4 - 1) % 4 = 3 zero bytes and becomes 12 bytes; an 8-byte input is
        // returned as the same array.
        int extra = (4 - data.Length % 4) % 4;
        if (extra == 0) return data;
        var r = new byte[data.Length + extra];
        data.CopyTo(r, 0);
        return r;
    }

    private static byte[] U16(ushort n) { var b = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, n); return b; }
    private static byte[] U32(uint n) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, n); return b; }

    private static byte[] Concat(params byte[][] parts)
    {
        int total = 0;
        foreach (var p in parts) total += p.Length;
        var r = new byte[total];
        int at = 0;
        foreach (var p in parts) { p.CopyTo(r, at); at += p.Length; }
        return r;
    }
}

/// <summary>Batches verified FT8 receptions and hands them to PSK Reporter.</summary>
public sealed class PskReporterUpload : IDisposable
{
    public const string Host = "report.pskreporter.info";
    public const int Port = 4739;

    /// <summary>PSK Reporter asks for one submission every five minutes at most.</summary>
    public static readonly TimeSpan SendEvery = TimeSpan.FromMinutes(5);

    /// <summary>
    /// This is both the pending count at which Note forces a Flush and the largest batch one packet
    /// carries.
    /// </summary>
    private const int FlushAfter = 50;

    private readonly object _gate = new();
    private readonly List<PskHeard> _pending = new();
    /// <summary>
    /// Maps call plus kHz to the last Unix second that pair was queued, ignoring case.
    /// </summary>
    private readonly Dictionary<string, uint> _seen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sequence starts at 0 and the session id is a random nonzero value fixed for this instance's
    /// life.
    /// </summary>
    private uint _sequence, _session = (uint)Random.Shared.Next(1, int.MaxValue);
    /// <summary>
    /// MinValue means no send is on record, which lets the next Flush go out at once.
    /// </summary>
    private DateTimeOffset _lastSend = DateTimeOffset.MinValue;
    private string _call = "", _grid = "";
    private CancellationTokenSource? _loop;
    private UdpClient? _udp;

    /// <summary>Where the datagrams go: PSK Reporter's own host and port unless the settings say otherwise.</summary>
    public string TargetHost { get; set; } = Host;
    public int TargetPort { get; set; } = Port;

    /// <summary>Sends a packet. Injectable so the wire format is testable without a socket.</summary>
    public Func<byte[], bool>? Transmit { get; set; }

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Calling Start again cancels the earlier loop before a new one begins.
    /// </summary>
    public void Start()
    {
        _loop?.Cancel();
        _loop = new CancellationTokenSource();
        var ct = _loop.Token;
        _ = Task.Run(async () =>
        {
            // Stagger from other users, then guarantee the five-minute floor.
            try { await Task.Delay(TimeSpan.FromSeconds(45 + Random.Shared.Next(30)), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            // The first flush comes after 45 to 74 seconds, since Next(30) yields 0 to 29.
            Flush();

            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(SendEvery, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                Flush();
            }
        }, ct);
    }

    /// <summary>Sets our own call and locator.</summary>
    public void SetStation(string call, string grid)
    {
        lock (_gate)
        {
            // Both values are trimmed and upper-cased, and the grid keeps at most six characters.
            _call = (call ?? "").Trim().ToUpperInvariant();
            _grid = (grid ?? "").Trim().ToUpperInvariant();
            if (_grid.Length > 6) _grid = _grid[..6];
        }
    }

    public void Note(string call, long freqHz, int snr, string mode, string grid)
    {
        if (!Enabled) return;
        call = (call ?? "").Trim().ToUpperInvariant();
        // Calls shorter than three characters and frequencies that Build would skip are rejected
        // here.
        if (call.Length < 3 || freqHz is < 100_000 or > uint.MaxValue) return;
        grid = (grid ?? "").Trim().ToUpperInvariant();
        if (grid.Length > 6) grid = grid[..6];

        var now = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // 14 074 000 Hz heard from K1ABC gives the key "K1ABC|14074", so spots within the same kHz
        // collapse.
        var key = call + "|" + (freqHz / 1000);

        bool full;
        lock (_gate)
        {
            if (call.Equals(_call, StringComparison.OrdinalIgnoreCase)) return; // a self-spot is not a spot
            // A repeat of the same key within 300 seconds is dropped.
            if (_seen.TryGetValue(key, out var prior) && now - prior < 300) return;
            _seen[key] = now;
            _pending.Add(new PskHeard(call, freqHz, snr, mode, grid, now));
            full = _pending.Count >= FlushAfter;
        }
        // Flush runs outside the lock because it takes the lock itself and may block on the
        // network.
        if (full) Flush();
    }

    public int Pending { get { lock (_gate) return _pending.Count; } }

    public void Flush()
    {
        string call, grid;
        PskHeard[] batch;
        uint seq;
        uint session;

        lock (_gate)
        {
            // Nothing is sent until SetStation has given a usable call and grid, so spots wait in
            // the pending list.
            if (!Enabled || _pending.Count == 0 || _call.Length < 3 || _grid.Length < 4) return;
            // The floor is two seconds under five minutes, so the loop's five-minute waits are not
            // refused over small timing drift.
            if (_lastSend != DateTimeOffset.MinValue &&
                DateTimeOffset.UtcNow - _lastSend < SendEvery - TimeSpan.FromSeconds(2)) return;

            call = _call; grid = _grid;
            int take = Math.Min(FlushAfter, _pending.Count);
            batch = _pending.GetRange(0, take).ToArray();
            _pending.RemoveRange(0, take);
            // The sequence advances by the number of spots sent, not by packets.
            seq = _sequence; _sequence += (uint)batch.Length;
            session = _session;
            _lastSend = DateTimeOffset.UtcNow;          // claim the slot before blocking on network
        }

        try
        {
            var packet = PskReporterDatagram.Build(call, grid, "HamCommandCenter 3.0.45",
                                                   batch, seq, session,
                                                   (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // A false result from Send is turned into an exception so the catch below restores the
            // batch.
            if (!Send(packet)) throw new IOException("psk send failed");
        }
        catch
        {
            // Best-effort and silent: a lost spot is never worth a crash or a
            // busy-loop. Put the batch back rather than lose it.
            lock (_gate) { _pending.InsertRange(0, batch); if (_sequence >= (uint)batch.Length) _sequence -= (uint)batch.Length; _lastSend = DateTimeOffset.MinValue; }
        }
    }

    private bool Send(byte[] packet)
    {
        // When Transmit is set, it replaces the socket completely and its result decides success.
        if (Transmit != null) return Transmit(packet);
        (_udp ??= new UdpClient(0)).Send(packet, packet.Length, TargetHost, TargetPort);
        return true;
    }

    public void Dispose()
    {
        // Dispose tries one last Flush, which the five-minute floor or a missing call or grid can
        // still skip, then stops the loop and closes the socket.
        try { Flush(); } catch { /* best effort at exit */ }
        try { _loop?.Cancel(); } catch { }
        _loop?.Dispose();
        try { _udp?.Dispose(); } catch { }
        _udp = null;
    }
}
