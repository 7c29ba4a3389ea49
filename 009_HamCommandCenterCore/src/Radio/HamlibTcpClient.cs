/*
 * Talks to rigctld over TCP, one connection per client. Execute writes a command prefixed with
 * '+', reads lines until one starts with "RPRT ", and HamlibReply.Parse splits that status code
 * from the data lines; the indexer and GetInt64 then pick "label: value" lines out of the data.
 * Connect must succeed before Execute. Every use of the connection fields goes through one lock,
 * so commands are serialized and Disconnect waits for a running Execute. Any failure while reading
 * a reply disconnects, and the caller must Connect again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace HamCommandCenter.Core.Radio;

/// <summary>Parsed <c>rigctld</c> command reply.</summary>
public sealed class HamlibReply
{
    public int Code { get; init; }
    public IReadOnlyList<string> Lines { get; init; } = Array.Empty<string>();
    public bool Ok => Code == 0;

    /// <summary>Value after <c>label:</c> in multi-line <c>+m</c>-style replies (exact match).</summary>
    public string? this[string label]
    {
        get
        {
            // Trimming a trailing colon first makes "Frequency" and "Frequency:" the same prefix.
            // Matching is a case-insensitive prefix test on the trimmed line, and the first match
            // wins; e.g. "  Frequency: 14074000 " yields "14074000".
            var prefix = label.TrimEnd(':') + ":";
            foreach (var raw in Lines)
            {
                var line = raw.Trim();
                if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    var v = line;
                    v = v[prefix.Length..].Trim();
                    return v;
                }
            }
            return null;
        }
    }

    public long? GetInt64(string label)
    {
        var s = this[label];
        if (s == null)
        {
            return null;
        }
        // Text that doesn't parse yields null, the same as a missing label.
        return long.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    public static HamlibReply Parse(IEnumerable<string> lines)
    {
        var data = new List<string>();
        // Code stays 0 when no RPRT line is present, and TryParse also leaves 0 on an unparsable
        // number, so both cases read as Ok; "RPRT -1" gives Code -1. With several RPRT lines, the
        // last one wins, and none of them go into Lines.
        var code = 0;
        foreach (var line in lines)
        {
            if (line.StartsWith("RPRT ", StringComparison.Ordinal))
            {
                _ = int.TryParse(line.AsSpan(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out code);
            }
            else
            {
                data.Add(line);
            }
        }
        return new HamlibReply { Code = code, Lines = data };
    }
}

/// <summary>
/// <c>rigctld</c> TCP link. One instance = one rigctld (control port and PTT port each get their own).
/// Commands are plain text terminated with <c>\n</c>; the reply ends with a <c>RPRT n</c> line.
/// </summary>
public sealed class HamlibTcpClient : IDisposable
{
    /// <summary>
    /// Guards _tcp, _reader and _writer.
    /// </summary>
    private readonly object _gate = new();
    private TcpClient? _tcp;
    private StreamReader? _reader;
    private StreamWriter? _writer;

    public bool Connected
    {
        get { lock (_gate) return _tcp is { Connected: true }; }
    }

    public void Connect(string host, int port, int timeoutMs)
    {
        // Drops any earlier connection, so calling Connect again replaces it.
        Disconnect();
        var tcp = new TcpClient();
        if (!ObservedTcpConnect.Try(tcp, host, port, timeoutMs))
        {
            // Plain .Connect() blocks up to ~21s on an unrouted host; never let that wedge startup.
            tcp.Dispose();
            throw new TimeoutException($"Hamlib TCP {host}:{port} did not accept a connection.");
        }
        var stream = tcp.GetStream();
        // Timeouts have a 200 ms floor; a timeoutMs of 50 becomes 200.
        stream.ReadTimeout = Math.Max(200, timeoutMs);
        stream.WriteTimeout = Math.Max(200, timeoutMs);
        lock (_gate)
        {
            _tcp = tcp;
            // leaveOpen keeps reader and writer disposal from closing the stream; disposing the
            // TcpClient in Disconnect closes it. AutoFlush sends each command line at once.
            _reader = new StreamReader(stream, Encoding.ASCII, detectEncodingFromByteOrderMarks: false, bufferSize: -1, leaveOpen: true);
            _writer = new StreamWriter(stream, Encoding.ASCII, bufferSize: -1, leaveOpen: true) { NewLine = "\n", AutoFlush = true };
        }
    }

    public bool TryConnect(string host, int port, int timeoutMs)
    {
        try
        {
            Connect(host, port, timeoutMs);
            return true;
        }
        catch
        {
            // Any exception, including the connect timeout, becomes false with no connection left.
            Disconnect();
            return false;
        }
    }

    /// <summary>
    /// Sends <paramref name="command"/> and reads until the <c>RPRT</c> terminator. <paramref name="timeoutMs"/> is the per-read
    /// deadline.
    /// </summary>
    public HamlibReply Execute(string command, int timeoutMs)
    {
        lock (_gate)
        {
            if (_writer == null || _reader == null)
            {
                throw new InvalidOperationException("Hamlib TCP is not connected.");
            }
            // Timeouts are reset on every call because each command may pass its own deadline.
            if (_tcp?.Client is { } && _tcp.GetStream() is { } stream)
            {
                stream.ReadTimeout = Math.Max(200, timeoutMs);
                stream.WriteTimeout = Math.Max(200, timeoutMs);
            }
            // The '+' prefix asks rigctld for its extended reply, which ends with the RPRT line
            // the loop waits for.
            var line = command.StartsWith('+') ? command : "+" + command;
            _writer.WriteLine(line);
            var got = new List<string>();
            try
            {
                while (true)
                {
                    // A null line means the peer closed the stream; a read that times out throws
                    // from ReadLine instead.
                    var reply = _reader.ReadLine()
                        ?? throw new IOException("Hamlib closed the TCP connection.");
                    if (reply.StartsWith("RPRT ", StringComparison.Ordinal))
                    {
                        got.Add(reply);
                        return HamlibReply.Parse(got);
                    }
                    got.Add(reply);
                    // Caps a reply at 400 non-RPRT lines so a stream with no terminator can't grow
                    // the list without bound.
                    if (got.Count > 400)
                    {
                        throw new InvalidOperationException("Hamlib reply was too long.");
                    }
                }
            }
            catch
            {
                // An unfinished reply leaves unread data on the link; drop it so no later
                // command reads it.
                Disconnect();
                // Rethrows the original exception after disconnecting.
                throw;
            }
        }
    }

    public void Disconnect()
    {
        lock (_gate)
        {
            try { _writer?.Dispose(); } catch { /* ignored */ }
            try { _reader?.Dispose(); } catch { /* ignored */ }
            try { _tcp?.Dispose(); } catch { /* ignored */ }
            _writer = null;
            _reader = null;
            _tcp = null;
        }
    }

    public void Dispose() => Disconnect();
}
