/*
 * Keeps a background loop connected to a telnet spot node, answers the node's call prompt, and
 * raises SpotReceived for each line Parse turns into a spot. Start launches RunAsync once, guarded
 * by _gate. Configure and SetCallsign change the target under the same lock; when something
 * changed, Restart cancels the running loop, disposes its socket and starts a new loop. RunAsync
 * rereads host, port and call on every attempt, so a restart picks up the new values. Status lines
 * and connection changes reach listeners through StatusText and ConnectedChanged, raised outside
 * the lock.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace HamCommandCenter.Core;

/// <summary>
/// A DX cluster or Reverse Beacon Network telnet client: logs in with the station's call, turns
/// "DX de" lines into spots, and reconnects with a growing pause (5 s up to 5 min) when the link drops.
/// </summary>
public sealed partial class TelnetClusterClient : IDisposable
{
    /// <summary>
    /// Guards _host, _port, _call, _loop, _tcp and _connected, which both the loop task and callers
    /// on other threads read and write.
    /// </summary>
    private readonly object _gate = new();
    private string _host;
    private int _port;
    private string _call = "";
    /// <summary>
    /// Null while stopped. Start uses it as the running flag, so a second Start while a loop runs
    /// does nothing.
    /// </summary>
    private CancellationTokenSource? _loop;
    /// <summary>
    /// The socket of the current attempt, held here so Drop, called from Restart or Dispose, can
    /// dispose it from outside the loop.
    /// </summary>
    private TcpClient? _tcp;
    private bool _connected;

    public TelnetClusterClient(string name, string host, int port)
    {
        Name = name;
        _host = host;
        _port = port;
    }

    /// <summary>The feed's name; spots carry it as their source (DX or RBN).</summary>
    public string Name { get; }
    public string Host { get { lock (_gate) return _host; } }
    public int Port { get { lock (_gate) return _port; } }
    public bool Connected { get { lock (_gate) return _connected; } }

    public event Action<Spot>? SpotReceived;
    public event Action<string>? StatusText;
    public event Action<bool>? ConnectedChanged;

    /// <summary>Points the client at another node; a running client reconnects there.</summary>
    public void Configure(string host, int port)
    {
        bool changed;
        lock (_gate)
        {
            // The host is compared case-insensitively, so a change of case alone stores the new
            // text without reconnecting.
            changed = !string.Equals(_host, host, StringComparison.OrdinalIgnoreCase) || _port != port;
            _host = host;
            _port = port;
        }
        if (changed) Restart();
    }

    public void SetCallsign(string call)
    {
        bool changed;
        lock (_gate)
        {
            // Trimmed and upper-cased before the comparison, so " ea4abc " and "EA4ABC" count as
            // the same call; null becomes empty, which the loop treats as no callsign.
            var c = (call ?? "").Trim().ToUpperInvariant();
            changed = c != _call;
            _call = c;
        }
        // Restart returns at once when no loop is running, so setting the call before Start only
        // stores it.
        if (changed) Restart();
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_loop != null) return;
            _loop = new CancellationTokenSource();
            var ct = _loop.Token;
            // The token is captured before Task.Run so the new loop watches its own source rather
            // than whatever _loop holds later.
            _ = Task.Run(() => RunAsync(ct));
        }
    }

    private void Restart()
    {
        CancellationTokenSource? old;
        // Taking _loop out under the lock and nulling it is what lets the Start below create a
        // fresh loop; with no loop running, nothing restarts.
        lock (_gate) { old = _loop; _loop = null; }
        if (old == null) return;
        old.Cancel();
        Drop();
        Start();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // The wait after a failed or dropped attempt: 5 s, doubled after each wait and capped at
        // 300 s (5, 10, 20, 40, 80, 160, 300), and reset to 5 s once a connect succeeds.
        var pause = TimeSpan.FromSeconds(5);
        while (!ct.IsCancellationRequested)
        {
            string host, call;
            int port;
            lock (_gate) { host = _host; port = _port; call = _call; }
            // Without a call there is nothing to log in with, so the loop polls every 5 s until
            // SetCallsign or Configure supplies one.
            if (call.Length == 0 || host.Length == 0)
            {
                StatusText?.Invoke(Name + ": no callsign set");
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
                continue;
            }
            // A cancellation from ct ends the loop quietly; any other failure, including the node
            // closing the link, goes out through StatusText and leads to another attempt after the
            // pause.
            try
            {
                StatusText?.Invoke($"{Name}: connecting {host}:{port}");
                var tcp = new TcpClient();
                // Published before connecting so Drop can dispose the socket while ConnectAsync is
                // still pending.
                lock (_gate) _tcp = tcp;
                await tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
                SetConnected(true);
                pause = TimeSpan.FromSeconds(5);
                await ReadAsync(tcp.GetStream(), call, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex) { StatusText?.Invoke($"{Name}: {ex.Message}"); }
            finally
            {
                // Runs after every attempt, so the socket is released each time and
                // ConnectedChanged(false) fires only if the link had come up.
                Drop();
                SetConnected(false);
            }
            try { await Task.Delay(pause, ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
            pause = TimeSpan.FromSeconds(Math.Min(300, pause.TotalSeconds * 2));
        }
    }

    private async Task ReadAsync(NetworkStream stream, string call, CancellationToken ct)
    {
        // Latin-1 maps each byte to one character, so a line split across two reads decodes
        // correctly; line keeps the unfinished tail between reads.
        var buffer = new byte[4096];
        var line = new StringBuilder();
        var loggedIn = false;
        while (!ct.IsCancellationRequested)
        {
            var n = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
            // A zero-byte read means the node closed the stream; throwing turns that into a retry
            // through RunAsync's catch.
            if (n == 0) throw new IOException("the node closed the connection");
            foreach (var ch in Encoding.Latin1.GetString(buffer, 0, n))
            {
                // CR and LF both end a line and empty lines are skipped, so CRLF yields one line,
                // not two.
                if (ch is '\n' or '\r')
                {
                    if (line.Length > 0) Handle(line.ToString());
                    line.Clear();
                    continue;
                }
                line.Append(ch);
            }
            // A login prompt arrives without a line end.
            var pending = line.ToString();
            // Checked only on the unterminated tail and only until the first login. Clearing the
            // tail afterwards keeps the prompt text from being handled as a line later.
            if (!loggedIn && LoginPrompt().IsMatch(pending))
            {
                var login = Encoding.ASCII.GetBytes(call + "\r\n");
                await stream.WriteAsync(login, ct).ConfigureAwait(false);
                loggedIn = true;
                line.Clear();
                StatusText?.Invoke($"{Name}: logged in as {call}");
            }
        }
    }

    private void Handle(string text)
    {
        if (Parse(text, Name) is { } spot) SpotReceived?.Invoke(spot);
    }

    /// <summary>A spot from a "DX de SPOTTER: freq CALL comment HHMMZ" line; null for any other line.</summary>
    public static Spot? Parse(string line, string source)
    {
        // Example: "DX de EA4XYZ: 14025.0 K1ABC CQ 599 1234Z" gives spotter EA4XYZ, 14025.0 kHz,
        // call K1ABC, comment "CQ 599" and time 1234. Matching ignores case, hence the
        // upper-casing below.
        var m = DxLine().Match(line);
        if (!m.Success || !double.TryParse(m.Groups["khz"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var khz)) return null;
        var call = m.Groups["call"].Value.ToUpperInvariant();
        // The same rule as the DX Summit feed: a call of fewer than three characters or no dial is no spot.
        if (call.Length < 3 || khz <= 0) return null;
        var comment = m.Groups["comment"].Value.Trim();
        var spotter = m.Groups["de"].Value.TrimEnd(':').ToUpperInvariant();
        var band = Geo.BandName(khz);
        var mode = Geo.InferSpotMode(comment, null, source, khz, spotter);
        // The first "N dB" in the comment becomes the SNR, so "CW 23 dB 25 WPM" gives 23; with
        // none it is 0.
        var snr = SnrText().Match(comment) is { Success: true } s ? int.Parse(s.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        var now = DateTimeOffset.UtcNow;
        // Without an HHMMZ field the spot is stamped with the time it was parsed.
        var utc = now;
        if (m.Groups["hhmm"].Success && int.TryParse(m.Groups["hhmm"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hhmm))
        {
            // HHMM carries no date, so today's UTC date is used. Hours wrap by 24 and minutes by
            // 60, so 2575 becomes 01:15.
            utc = new DateTimeOffset(now.Year, now.Month, now.Day, hhmm / 100 % 24, hhmm % 100 % 60, 0, TimeSpan.Zero);
            // A time more than 5 minutes ahead is taken as yesterday's, so a 2358Z spot read at
            // 00:01 UTC becomes 23:58 the day before.
            if (utc > now.AddMinutes(5)) utc = utc.AddDays(-1);
        }
        return new Spot
        {
            Key = SpotMerge.CanonicalKey(call, band, mode),
            Callsign = call,
            AsSpotted = call,
            FrequencyKhz = khz,
            Spotter = spotter,
            Band = band,
            Mode = mode,
            Snr = snr,
            Utc = utc,
            Comment = comment,
            Source = source,
        };
    }

    private void SetConnected(bool on)
    {
        bool changed;
        // Only a real change raises ConnectedChanged, so the false set after an attempt that never
        // connected stays silent.
        lock (_gate) { changed = _connected != on; _connected = on; }
        if (changed) ConnectedChanged?.Invoke(on);
    }

    private void Drop()
    {
        TcpClient? tcp;
        lock (_gate) { tcp = _tcp; _tcp = null; }
        // Taking _tcp out under the lock means only one caller disposes a given socket; errors
        // from Dispose are swallowed.
        try { tcp?.Dispose(); } catch { }
    }

    public void Dispose()
    {
        CancellationTokenSource? loop;
        lock (_gate) { loop = _loop; _loop = null; }
        // Cancels and closes without waiting for the loop task; clearing _loop means a later Start
        // would begin a new loop.
        loop?.Cancel();
        Drop();
    }

    [GeneratedRegex(@"^DX de\s+(?<de>[A-Z0-9/#\-]+):?\s+(?<khz>\d+(?:\.\d+)?)\s+(?<call>[A-Z0-9/]+)\s+(?<comment>.*?)\s*(?:(?<hhmm>\d{4})Z)?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex DxLine();

    /// <summary>
    /// Matches text such as "login:" or "Please enter your call:" anywhere in the tail, ignoring
    /// case.
    /// </summary>
    [GeneratedRegex(@"(login|call\s*:|callsign|your call)", RegexOptions.IgnoreCase)]
    private static partial Regex LoginPrompt();

    [GeneratedRegex(@"(-?\d+)\s*dB", RegexOptions.IgnoreCase)]
    private static partial Regex SnrText();
}
