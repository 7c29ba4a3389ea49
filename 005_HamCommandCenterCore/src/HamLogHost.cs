/*
 * Supervises a logbook HTTP API that runs either on this machine or on another host. It keeps a
 * current base URL and key, and judges liveness by a GET /health whose JSON body has "ok": true.
 * It publishes Status, Alive, WeStarted and Root under one lock. Wake and Ensure check once, while
 * StartWatchdog cancels any earlier loop and starts a background poll that reattaches on loopback
 * or re-pings a network address, raising Changed and UrlChanged. On loopback, the embedded runtime
 * path may start a child launcher, throttled to one attempt per 30 seconds; otherwise the
 * 8000–8029 band is scanned for another host. The static helpers search the disk for install
 * roots, interpreters and executables and build ProcessStartInfo values from them.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace HamCommandCenter.Core;

/// <summary>
/// Sentinel LogBook: the control UI starts <c>SentinelLogBook.exe</c> (or Python <c>app.client</c>).
/// Scan band 8000–8029 — loopback or a shared network address.
/// </summary>
public sealed class HamLogHost : IDisposable
{
    /// <summary>
    /// The band is inclusive at both ends, so DiscoverLocal probes 30 ports in ascending order.
    /// </summary>
    public const int ScanPortFirst = 8000;
    public const int ScanPortLast = 8029;
    /// <summary>
    /// Used for single /health checks; a request that gets no answer blocks its caller for up to 3
    /// seconds.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Short timeout for the band scan: a band where nothing answers costs at most about 30 × 0.4 =
    /// 12 seconds instead of 90 with the 3-second client.
    /// </summary>
    private readonly HttpClient _scanHttp;
    /// <summary>
    /// Handle to a launcher started by AttachEmbedded or Spawn; AttachEmbedded clears it when the
    /// child dies without answering, and StopEmbedded clears it when stopping.
    /// </summary>
    private Process? _child;
    /// <summary>
    /// Each StartWatchdog call replaces this; Detach and Dispose cancel it, which ends whichever
    /// poll loop holds its token.
    /// </summary>
    private CancellationTokenSource? _watch;
    /// <summary>
    /// StopEmbedded sends the stop command only when this is true, so a host found already running
    /// elsewhere is not shut down unless the embedded path marked it as owned.
    /// </summary>
    private bool _weStarted;
    private bool _alive;

    /// <summary>
    /// Guards _url, _key, _root, _status, _alive, _weStarted and _child; LastError, _spawnedAt and
    /// _nextSpawn are written outside it.
    /// </summary>
    private readonly object _gate = new();
    private string _url = LogEngineHost.DefaultUrl;
    private string _key = "";
    private string _root = "";
    /// <summary>
    /// Starts as the idle text until a Wake, Ensure or watchdog pass sets a running, starting or
    /// error status.
    /// </summary>
    private string _status = LogText.T("host.idle");

    /// <summary>When the API does not answer, try running the launcher again (bounded retries).</summary>
    private DateTimeOffset _nextSpawn = DateTimeOffset.MinValue;

    public string Root { get { lock (_gate) return _root; } }
    /// <summary>
    /// An empty string means the last check succeeded; error paths put the same text into Status as
    /// well.
    /// </summary>
    public string LastError { get; private set; } = "";
    public string Status { get { lock (_gate) return _status; } }
    public string Url { get { lock (_gate) return _url; } }

    public bool WeStarted { get { lock (_gate) return _weStarted; } }
    public bool Alive { get { lock (_gate) return _alive; } }

    /// <summary>
    /// Raised only from the StartWatchdog loops, after each loopback reattach and on network state
    /// changes.
    /// </summary>
    public event Action? Changed;

    /// <summary>Raised when the API is found at a different URL than the one held.</summary>
    public event Action<string>? UrlChanged;

    /// <summary>
    /// Time of the last embedded launch; AttachEmbedded uses a 20-second window after it to tell a
    /// busy runtime from an unreachable one.
    /// </summary>
    private DateTimeOffset _spawnedAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Private so that Shared is the only instance; both clients send the same User-Agent and ask
    /// for JSON.
    /// </summary>
    private HamLogHost()
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        _scanHttp = new HttpClient { Timeout = TimeSpan.FromMilliseconds(400) };
        foreach (var c in new[] { _http, _scanHttp })
        {
            c.DefaultRequestHeaders.UserAgent.ParseAdd(LogEngineHost.UserAgent);
            c.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }
    }

    /// <summary>
    /// Attach to <paramref name="url"/>: locally through the embedded or loopback host,
    /// otherwise by a single /health check on the network address.
    /// </summary>
    public void Wake(string url, string key)
    {
        // The URL is copied under the lock so the checks below use one consistent value even if a
        // watchdog thread rewrites _url meanwhile.
        string effective;
        lock (_gate)
        {
            _url = Normalize(url);
            _key = (key ?? "").Trim();
            effective = _url;
        }
        // A loopback URL takes the embedded path when the bundled runtime is present, and the scan
        // path otherwise; Wake returns without the network ping.
        if (IsLoopback(effective))
        {
            if (Embedded)
                AttachEmbedded();
            else
                AttachLocal(effective);
            return;
        }
        // Network Sentinel — another machine hosts the API; this is a thin client.
        if (Ping())
        {
            lock (_gate) _status = LogText.T("host.running");
            LastError = "";
            return;
        }
        // Offline is recorded both as LastError and as Status so the UI shows the same message.
        LastError = LogText.T("core.hamOffline");
        lock (_gate) { _alive = false; _status = LastError; }
    }

    /// <summary>Stop owning the child without killing it — Cancel on StartUp, so a
    /// later Continue on that same screen still has something to wake.</summary>
    public void Detach()
    {
        // Cancels the watch loop without disposing it. StopEmbedded then runs the stop command
        // only when this instance marked the host as its own and the embedded runtime is present.
        try { _watch?.Cancel(); } catch { }
        StopEmbedded();
        lock (_gate)
        {
            _alive = false;
            _weStarted = false;
            // Detach always leaves the "local ready" status and a blank error, whatever state it
            // was in before.
            _status = LogText.T("log.localReady");
        }
        LastError = "";
    }

    /// <summary>
    /// Records URL and key, then only probes; nothing is started here, so Boot.Spawned is false on
    /// both returns.
    /// </summary>
    public Boot Ensure(string url, string key, TimeSpan wait)
    {
        lock (_gate)
        {
            _url = Normalize(url);
            _key = (key ?? "").Trim();
        }
        // Always confirm on the real /health endpoint.
        if (Ping())
        {
            lock (_gate) _status = LogText.T("host.running");
            LastError = "";
            return new Boot(true, "already running", false);
        }
        LastError = LogText.T("core.hamOffline");
        lock (_gate) { _alive = false; _status = LastError; }
        return new Boot(false, LastError, false);
    }

    /// <summary>Heartbeat: ping the API every few seconds and mark the host dead when it goes away.</summary>
    public void StartWatchdog(string url, string key)
    {
        string effective;
        lock (_gate) { _url = Normalize(url); _key = (key ?? "").Trim(); effective = _url; }

        // ObjectDisposedException is tolerated in case the previous source was already disposed,
        // so a restart after Dispose does not throw.
        try { _watch?.Cancel(); } catch (ObjectDisposedException) { }
        _watch = new CancellationTokenSource();
        var ct = _watch.Token;

        if (IsLoopback(effective))
        {
            // The embedded flag is captured once, so the loop keeps this mode until StartWatchdog
            // is called again.
            var embedded = Embedded;
            if (embedded)
                AttachEmbedded();      // settle state synchronously, before the first Status read
            else
                AttachLocal(effective);
            // Re-attach periodically so a host that comes up later is picked up.
            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    // Polls faster while an embedded host is still coming up: embedded and not
                    // alive waits 2 seconds, any other case waits 6.
                    var pollSeconds = embedded && !Alive ? 2 : 6;
                    try { await Task.Delay(TimeSpan.FromSeconds(pollSeconds), ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                    if (embedded)
                        AttachEmbedded();
                    else
                    {
                        string u;
                        // Reads the latest URL each pass, because AttachLocal may have moved it to
                        // a port found in the scan band.
                        lock (_gate) u = _url;
                        AttachLocal(u);
                    }
                    // On loopback Changed fires after every pass, whether or not anything changed.
                    Changed?.Invoke();
                }
            }, ct);
            return;
        }
        // External cluster: the saved shared address is the source of truth. Ping it and
        // report plainly — there is no local directory to bind.
        _ = Task.Run(async () =>
        {
            // The network loop sleeps first, so its first probe comes 6 seconds after
            // StartWatchdog returns.
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(6), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                // The network loop marks the host dead when Ping fails, and running again once
                // Ping answers after an outage.
                if (!Ping())
                {
                    lock (_gate)
                    {
                        _alive = false;
                        _status = LogText.T("core.hamOffline");
                    }
                    Changed?.Invoke();
                }
                else
                {
                    bool recovered;
                    lock (_gate)
                    {
                        // Recovery is detected by comparing the status text: the first successful
                        // ping after any other status raises Changed once, and later successes
                        // stay silent.
                        recovered = _status != LogText.T("host.running");
                        _status = LogText.T("host.running");
                    }
                    if (recovered) { LastError = ""; Changed?.Invoke(); }
                }
            }
        }, ct);
    }
    /// <summary>
    /// Liveness check: a loopback URL goes through <see cref="PingLocal"/>, a network
    /// address is probed on /health. Never drives a spawn.
    /// </summary>
    public bool Ping()
    {
        // Loopback URLs go through PingLocal, which can also normalize and rewrite _url; network
        // URLs only update _alive.
        string url;
        lock (_gate) url = _url;
        if (IsLoopback(url))
            return PingLocal(url);
        if (TryHealth(url, _http))
        {
            lock (_gate) _alive = true;
            return true;
        }
        lock (_gate) _alive = false;
        return false;
    }

    /// <summary>
    /// Evaluated on every read rather than cached, so the runtime's presence is checked again at
    /// each attach.
    /// </summary>
    public bool Embedded => EmbeddedSentinel.Present(null);

    /// <summary>
    /// Returns null both when the runtime is absent and when ReadUrl finds no URL for its data
    /// root.
    /// </summary>
    public string? EmbeddedUrl()
    {
        if (!Embedded) return null;
        return EmbeddedSentinel.ReadUrl(EmbeddedSentinel.DataRoot());
    }

    /// <summary>
    /// Embedded path, decided in order: use an owned host that answers, wait for an owned host
    /// still booting, report a dead child, defer to another launcher, then start one at most every
    /// 30 seconds.
    /// </summary>
    private void AttachEmbedded()
    {
        var programDir = EmbeddedSentinel.ProgramDir();
        var dataRoot = EmbeddedSentinel.DataRoot();
        Process? child;
        // Root is published as soon as the data directory is known, even if no host answers.
        lock (_gate) { _root = dataRoot; child = _child; }

        // A host we started (or one left running from an earlier session) owns the API;
        // wait for it instead of respawning a redundant launcher.
        var owned = (child is not null && !child.HasExited) || OwnHostLeftRunning(dataRoot);
        if (owned)
        {
            var url = EmbeddedSentinel.ReadUrl(dataRoot);
            if (url is not null && TryHealth(url, _http))
            {
                bool urlChanged;
                lock (_gate)
                {
                    // Compared case-insensitively, so UrlChanged fires only when the address
                    // really differs.
                    urlChanged = !string.Equals(_url, url, StringComparison.OrdinalIgnoreCase);
                    _url = url;
                    _alive = true;
                    _weStarted = true;
                _status = LogText.T("host.running");
                }
                LastError = "";
                if (urlChanged) UrlChanged?.Invoke(url);
                return;
            }
            // Owned but not answering yet: mark it as starting and return without spawning.
            lock (_gate) { _alive = false; _status = LogText.T("host.starting"); }
            return;                                            // child still booting; the next beat decides
        }
        lock (_gate) _alive = false;

        // Child ended without answering: report it and release the handle.
        if (child is not null)
        {
            // Example: a child that exits 10 seconds after launch with no URL file gives the
            // "busy" message; one that exits after 25 seconds gives "unreachable".
            var recent = DateTimeOffset.UtcNow - _spawnedAt < TimeSpan.FromSeconds(20);
            LastError = recent && EmbeddedSentinel.ReadUrl(dataRoot) is null
                ? LogText.T("host.embeddedBusy")
                : LogText.T("log.unreachable");
            lock (_gate) { _child = null; _status = LastError; }
            try { child.Dispose(); } catch { }
        }

        // Another launcher still holds the runtime — never clobber it.
        if (EmbeddedSentinel.AnotherHostRunning())
        {
            LastError = LogText.T("host.embeddedBusy");
            lock (_gate) _status = LastError;
            return;
        }

        // The throttle is armed before the launch is attempted, so a launch that throws also waits
        // 30 seconds before the next try.
        if (DateTimeOffset.UtcNow < _nextSpawn) return;
        _nextSpawn = DateTimeOffset.UtcNow.AddSeconds(30);
        try
        {
            EmbeddedSentinel.Prepare(programDir, dataRoot);
            EmbeddedSentinel.ForgetUrl(dataRoot);          // prove readiness from /health, not a stale file
            var p = Process.Start(EmbeddedSentinel.StartInfo(programDir, dataRoot, ""));
            if (p is null) throw new InvalidOperationException("no process");
            _spawnedAt = DateTimeOffset.UtcNow;
            lock (_gate)
            {
                _child = p;
                _weStarted = true;
                // Keeps an error set earlier in this pass, such as a dead child, visible instead
                // of replacing it with "starting".
                if (LastError.Length == 0) _status = LogText.T("host.starting");
            }
        }
        catch (Exception ex)
        {
            LastError = "Sentinel LogBook: " + ex.Message;
            lock (_gate) _status = LastError;
        }
    }

    /// <summary>
    /// Returns false for a missing or non-positive PID, for this process's own PID, for a process
    /// that has exited or cannot be found, and for any process whose name lacks "SentinelLogBook".
    /// </summary>
    private static bool OwnHostLeftRunning(string dataRoot)
    {
        var pid = EmbeddedSentinel.ReadPid(dataRoot);
        if (pid <= 0 || pid == Environment.ProcessId) return false;
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited
                && p.ProcessName.Contains("SentinelLogBook", StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    public void StopEmbedded()
    {
        Process? child;
        bool owned;
        // Child and ownership are taken and cleared in one locked step, so a concurrent attach
        // sees neither after this point.
        lock (_gate) { child = _child; _child = null; owned = _weStarted; _weStarted = false; }
        // Without ownership or the embedded runtime nothing is stopped; the cleared fields stay
        // cleared.
        if (!owned || !Embedded) return;
        lock (_gate) _alive = false;
        var dataRoot = EmbeddedSentinel.DataRoot();
        try
        {
            using var stop = Process.Start(
                EmbeddedSentinel.StartInfo(EmbeddedSentinel.ProgramDir(), dataRoot, "--stop"));
            // The stop command gets up to 8 seconds, then the child gets another 3 to exit before
            // its whole process tree is killed.
            stop?.WaitForExit(8000);
        }
        catch { }
        try
        {
            if (child is { HasExited: false } && !child.WaitForExit(3000))
                child.Kill(entireProcessTree: true);
        }
        catch { }
        try
        {
            child?.Dispose();
        }
        catch
        {
        }
        // Forgetting the URL file makes the next attach prove readiness again, and resetting the
        // throttle lets that attach spawn at once.
        EmbeddedSentinel.ForgetUrl(dataRoot);
        _nextSpawn = DateTimeOffset.MinValue;
    }

    private void AttachLocal(string url)
    {
        // Normalizes and stores the URL first, so even a failed attach leaves _url in canonical
        // form.
        url = Normalize(url);
        lock (_gate) _url = url;

        // Only a confirmed /health response counts as running.
        if (PingLocal(url)) { lock (_gate) _status = LogText.T("host.running"); LastError = ""; return; }

        // The held URL is dead: adopt the first host answering in the scan band.
        var found = DiscoverLocal();
        if (found is not null)
        {
            lock (_gate)
            {
                _url = found;
                _alive = true;
                _status = LogText.T("host.running");
            }
            UrlChanged?.Invoke(found);
            LastError = "";
            return;
        }

        // Nothing answers on loopback — genuinely offline.
        LastError = LogText.T("log.unreachable");
        lock (_gate) { _alive = false; _status = LastError; }
    }

    /// <summary>HTTP confirmation on a loopback URL: only a real /health answer counts.</summary>
    private bool PingLocal(string url)
    {
        // A non-loopback URL never counts as locally alive here.
        if (!IsLoopback(url)) { lock (_gate) _alive = false; return false; }
        if (TryHealth(url, _http))
        {
            // The stored URL is rewritten in normalized form, e.g. a trailing slash is dropped.
            lock (_gate) { _url = Normalize(url); _alive = true; }
            return true;
        }
        lock (_gate) _alive = false;
        return false;
    }

    /// <summary>
    /// The held URL has died. Walk the band (throttled) and, if a cluster answers,
    /// rebind — a persisted URL is never the only truth. Returns whether we moved.
    /// </summary>
    private bool TryAdoptDiscovered(ref DateTime nextScan, string url)
    {
        // The caller owns nextScan; each call that does scan pushes it 2 seconds ahead, so
        // repeated calls inside that window return false without probing.
        if (!IsLoopback(url) || DateTime.UtcNow < nextScan) return false;
        nextScan = DateTime.UtcNow.AddSeconds(2);
        var found = DiscoverLocal();
        if (found is null) return false;

        bool changed;
        lock (_gate)
        {
            changed = !string.Equals(_url, found, StringComparison.OrdinalIgnoreCase);
            _url = found;
            _alive = true;
        }
        if (changed) UrlChanged?.Invoke(found);
        return true;
    }

    /// <summary>First answering /health in the loopback scan band, or null.</summary>
    public string? DiscoverLocal()
    {
        // Stops at the first port that answers, so a lower port always wins over a higher one.
        for (int port = ScanPortFirst; port <= ScanPortLast; port++)
        {
            var url = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
            if (TryHealth(url, _scanHttp)) return url;
        }
        return null;
    }

    /// <summary>True when a /health body is JSON with <c>"ok": true</c>.</summary>
    public static bool HealthBodyOk(string? body)
    {
        // Examples: {"ok":true} passes, {"ok":"true"} and {"ok":1} fail, and a non-object root
        // such as [] makes TryGetProperty throw, which is caught as false.
        if (string.IsNullOrWhiteSpace(body)) return false;
        try
        {
            using var j = JsonDocument.Parse(body);
            return j.RootElement.TryGetProperty("ok", out var ok)
                && ok.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the synchronous Send, so the calling thread blocks up to the client's timeout.
    /// Timeouts, refused connections and bad URLs all return false.
    /// </summary>
    private bool TryHealth(string url, HttpClient client)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url.TrimEnd('/') + "/health");
            using var resp = client.Send(req);
            if (!resp.IsSuccessStatusCode) return false;
            // Real Sentinel JSON with "ok": true only — not localhost/"Simple HTTP server" or a random JSON body.
            return HealthBodyOk(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A null or blank URL counts as loopback. Text without a scheme is passed as-is to the host
    /// check, and if Uri parsing throws, the raw text is checked instead.
    /// </summary>
    public static bool IsLoopback(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return true;
        url = url.Trim();
        try
        {
            if (!url.Contains("://", StringComparison.Ordinal))
                return BookNet.IsLoopbackHost(url);
            return BookNet.IsLoopbackHost(new Uri(url).Host);
        }
        catch
        {
            return BookNet.IsLoopbackHost(url);
        }
    }

    /// <summary>
    /// Candidates come from the environment variables first, then fixed install folders, then up to
    /// 8 levels of parent folders above each start directory. The first candidate that carries a
    /// root marker is returned as a full path.
    /// </summary>
    public static string? Locate()
    {
        var cands = new List<string>();
        foreach (var env in new[] { "SENTINEL_LOGBOOK", "HAMLOG_CENTRAL" })
        {
            var e = Environment.GetEnvironmentVariable(env);
            if (!string.IsNullOrWhiteSpace(e)) cands.Add(e!);
        }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        cands.Add(Path.Combine(local, "Programs", "Sentinel LogBook"));
        cands.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Sentinel LogBook"));
        cands.Add(Path.Combine(home, "Projects", "SentinelLogBook"));
        cands.Add(Path.Combine(home, "Documents", "Software", "Radios", "SentinelLogBook"));
        cands.Add(Path.Combine(home, "Projects", "hamlog_central"));
        cands.Add(Path.Combine(home, "Documents", "Software", "Radios", "hamlog_central"));
        cands.Add(Path.Combine(home, "hamlog_central"));
        foreach (var start in new[]
                 {
                     AppContext.BaseDirectory,
                     Directory.GetCurrentDirectory(),
                     Path.Combine(home, "Documents", "Software", "Radios"),
                     "/opt/hamlog_central",
                     "/usr/local/share/hamlog_central",
                 })
        {
            var cur = start;
            // The walk ends after 8 levels or when GetParent returns null at a drive root, which
            // turns cur into "" and fails the condition.
            for (int i = 0; i < 8 && !string.IsNullOrWhiteSpace(cur); i++, cur = Directory.GetParent(cur)?.FullName ?? "")
            {
                cands.Add(Path.Combine(cur, "hamlog_central"));
                cands.Add(Path.Combine(cur, "SentinelLogBook"));
                cands.Add(cur);
            }
        }
        // Duplicates from overlapping walks are removed case-insensitively, so each folder is
        // tested once.
        foreach (var c in cands.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (IsLogBookRoot(c)) return Path.GetFullPath(c);
        }
        return null;
    }

    /// <summary>
    /// Any one marker is enough: the Python client module, the install marker file, a runtime API
    /// key, the app project file, or the desktop executable next to a data folder.
    /// </summary>
    private static bool IsLogBookRoot(string? cand)
    {
        if (string.IsNullOrWhiteSpace(cand) || !Directory.Exists(cand)) return false;
        return File.Exists(Path.Combine(cand, "app", "client.py"))
            || File.Exists(Path.Combine(cand, "sentinel.install"))                    // Sentinel LogBook marker
            || File.Exists(Path.Combine(cand, "data", "runtime", "api.key"))
            || File.Exists(Path.Combine(cand, "src", "SentinelLogBook", "SentinelLogBook.App", "SentinelLogBook.App.csproj"))
            || (File.Exists(Path.Combine(cand, "SentinelLogBook.exe")) && Directory.Exists(Path.Combine(cand, "data")));
    }

    private bool Spawn(string root, out string error)
    {
        error = "";
        lock (_gate)
        {
            // A child that is still running counts as started, so no second process is launched.
            if (_child is { HasExited: false }) return true;
        }
        // A quick TCP connect runs before the /health probe, so a closed port fails without the
        // 3-second HTTP timeout.
        if (PortOpen(_url) && Ping()) return true;

        var psi = ResolveApiLaunch(root);
        if (psi is null)
        {
            error = "Sentinel LogBook runtime not found. Install Sentinel LogBook (bundled) or keep app/client.py next to a Python 3.";
            return false;
        }

        try
        {
            var p = Process.Start(psi);
            if (p is null) { error = "Failed to start Sentinel LogBook API"; return false; }
            lock (_gate)
            {
                _child = p;
                _weStarted = true;
                _status = LogText.T("host.starting") + " · " + root;
            }
            return true;
        }
        catch (Exception ex)
        {
            error = "Sentinel LogBook spawn: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Launch order: the bundled runtime folder (SentinelApi.exe before python.exe, each run with
    /// "-m app.client"), then the desktop executable with --host, then a Python found on PATH.
    /// </summary>
    private static ProcessStartInfo? ResolveApiLaunch(string root)
    {
        var py = Path.Combine(root, "runtime", "python");
        foreach (var candidate in new[]
                 {
                     Path.Combine(py, "SentinelApi.exe"),
                     Path.Combine(py, "python.exe"),
                 })
        {
            if (File.Exists(candidate)) return ApiStartInfo(candidate, "-m app.client", root, py);
        }
        var sentinel = FindSentinelExe(root);
        if (sentinel is not null)
            return new ProcessStartInfo
            {
                FileName = sentinel,
                Arguments = "--host",
                WorkingDirectory = Path.GetDirectoryName(sentinel) ?? root,
                UseShellExecute = false,
                CreateNoWindow = true,
                Environment =
                {
                    ["SENTINEL_LOGBOOK"] = root,
                    ["HAMLOG_CENTRAL"] = root,
                },
            };
        var py3 = FindPython("app.client");
        if (py3 is not null)
            return ApiStartInfo(py3.Value.File, py3.Value.Prefix, root, null);
        return null;
    }

    /// <summary>
    /// PYTHONPATH points at the root so "-m app.client" resolves from there; a bundled interpreter
    /// folder also becomes PYTHONHOME and is prepended to PATH.
    /// </summary>
    private static ProcessStartInfo ApiStartInfo(string file, string args, string root, string? pyDir)
    {
        var psi = new ProcessStartInfo
        {
            FileName = file,
            Arguments = args,
            WorkingDirectory = root,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.Environment["SENTINEL_LOGBOOK"] = root;
        psi.Environment["HAMLOG_CENTRAL"] = root;
        psi.Environment["PYTHONPATH"] = root;
        if (!string.IsNullOrWhiteSpace(pyDir))
        {
            psi.Environment["PYTHONHOME"] = pyDir;
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            psi.Environment["PATH"] = pyDir + Path.PathSeparator + path;
        }
        return psi;
    }

    /// <summary>Local: returns a note that setup is on this machine. Network Sentinel: open the
    /// shared address's setup page; returns "" on success or an error message.</summary>
    public string OpenSetup(string? section = null)
    {
        string url;
        // An empty held URL falls back to the default before the loopback test, so that case
        // counts as local.
        lock (_gate) url = string.IsNullOrWhiteSpace(_url) ? LogEngineHost.DefaultUrl : _url;
        url = Normalize(url);
        if (IsLoopback(url))
            return LogText.T("setup.ham.localReady");
        if (!string.IsNullOrWhiteSpace(section))
        {
            // The section becomes a URL fragment only if it passes the character check; otherwise
            // the base address opens without one.
            var frag = SanitizeSection(section);
            if (frag is not null)
                url = url.TrimEnd('/') + "/#" + frag;
        }
        // Returns an empty string on success; a failed open returns the offline text.
        return LogEngineHost.OpenUri(url) ? "" : LogText.T("core.hamOffline");
    }

    /// <summary>Sentinel LogBook desktop executable.</summary>
    public static string? FindSetupExe(string root) => FindSentinelExe(root);

    /// <summary>
    /// Returns the first existing path: executables under the root come first, then builds under
    /// fixed project folders in the user profile.
    /// </summary>
    internal static string? FindSentinelExe(string root)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var inRootX64 = Path.Combine(root, "SentinelLogBook.exe");
        foreach (var c in new[] {
            inRootX64,
            Path.Combine(root, "dist", "desk", "SentinelLogBook.exe"),           // portable bundle
            Path.Combine(root, "src", "SentinelLogBook", "SentinelLogBook.App", "bin", "Release",
                "net8.0", "win-x64", "SentinelLogBook.exe"),
            Path.Combine(root, "src", "SentinelLogBook", "SentinelLogBook.App", "bin", "Release",
                "net8.0", "SentinelLogBook.exe"),
            Path.Combine(root, "src", "SentinelLogBook", "SentinelLogBook.App", "bin", "Debug",
                "net8.0", "SentinelLogBook.exe"),
            Path.Combine(home, "Projects", "SentinelOfficial", "src", "SentinelLogBook", "SentinelLogBook.App",
                "bin", "Release", "net8.0", "win-x64", "SentinelLogBook.exe"),
            Path.Combine(home, "Projects", "SentinelOfficial", "src", "SentinelLogBook", "SentinelLogBook.App",
                "bin", "Release", "net8.0", "SentinelLogBook.exe"),
            Path.Combine(home, "Projects", "SentinelLogBook", "dist", "desk", "SentinelLogBook.exe"),
            Path.Combine(home, "Projects", "SentinelLogBook", "src", "SentinelLogBook", "SentinelLogBook.App",
                "bin", "Release", "net8.0", "win-x64", "SentinelLogBook.exe"),
            Path.Combine(home, "Projects", "SentinelLogBook", "src", "SentinelLogBook", "SentinelLogBook.App",
                "bin", "Release", "net8.0", "SentinelLogBook.exe"),
        })
            if (File.Exists(c)) return c;
        return null;
    }

    /// <summary>
    /// Example: " Radio-Setup " becomes "radio-setup", while "a b" or "x/y" returns null because of
    /// the space or slash.
    /// </summary>
    private static string? SanitizeSection(string? section)
    {
        if (string.IsNullOrWhiteSpace(section)) return null;
        section = section.Trim().ToLowerInvariant();
        return section.All(c => char.IsLetterOrDigit(c) || c is '-' or '_') ? section : null;
    }

    /// <summary>Hand a section request to an already running local launcher as a small JSON line.</summary>
    private static bool TryHandoff(string? section, bool setupOnly)
    {
        // Gives up if the loopback connect takes longer than 350 ms; success means the bytes were
        // written, and no reply is read.
        try
        {
            using var c = new TcpClient();
            var iar = c.BeginConnect(IPAddress.Loopback, 18733, null, null);
            if (!iar.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(350))) return false;
            c.EndConnect(iar);
            var line = "{\"section\":\"" + section + "\",\"setup\":"
                + (setupOnly ? "true" : "false") + "}\n";
            var bytes = Encoding.UTF8.GetBytes(line);
            c.GetStream().Write(bytes, 0, bytes.Length);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads a "command" array from data/runtime/invoke.json. Empty entries are dropped, the first
    /// entry must be an existing file, and the rest plus extra become the arguments. Example:
    /// ["/bin/x","-m","app.setup"] with extra "--a" gives arguments "-m app.setup --a".
    /// </summary>
    private static ProcessStartInfo? FromInvokeManifest(string root, string extra)
    {
        var manifest = Path.Combine(root, "data", "runtime", "invoke.json");
        if (!File.Exists(manifest)) return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
            if (!doc.RootElement.TryGetProperty("command", out var cmd) || cmd.ValueKind != JsonValueKind.Array)
                return null;
            var argv = cmd.EnumerateArray().Select(x => x.GetString() ?? "").Where(s => s.Length > 0).ToList();
            if (argv.Count == 0 || !File.Exists(argv[0])) return null;
            var rest = string.Join(" ", argv.Skip(1));
            if (!string.IsNullOrWhiteSpace(extra)) rest = (rest + " " + extra).Trim();
            return new ProcessStartInfo
            {
                FileName = argv[0],
                Arguments = rest,
                WorkingDirectory = root,
                UseShellExecute = false,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null when no desktop executable is found; otherwise that executable runs with the extra
    /// arguments and both root variables set.
    /// </summary>
    private static ProcessStartInfo? FromSetupExe(string root, string extra)
    {
        var exe = FindSetupExe(root);
        return exe is null
            ? null
            : new ProcessStartInfo
            {
                FileName = exe,
                Arguments = extra,
                WorkingDirectory = root,
                UseShellExecute = false,
                Environment =
                {
                    ["SENTINEL_LOGBOOK"] = root,
                    ["HAMLOG_CENTRAL"] = root,
                },
            };
    }

    /// <summary>
    /// Asks for the GUI loader order; CreateNoWindow is false, so a console loader can still show a
    /// window.
    /// </summary>
    private static ProcessStartInfo? FromPythonSetup(string root, string extra)
    {
        var py = FindPython("app.setup", extra, windowsGui: true);
        return py is null
            ? null
            : new ProcessStartInfo
            {
                FileName = py.Value.File,
                Arguments = py.Value.Prefix,
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = false,
            };
    }

    /// <summary>
    /// Example: module "app.client" with no extra gives ("py", "-3 -m app.client") if py is on
    /// PATH, else python, then python3. GUI mode tries pyw and pythonw first.
    /// </summary>
    private static (string File, string Prefix)? FindPython(string module, string extraArgs = "", bool windowsGui = false)
    {
        var tail = string.IsNullOrWhiteSpace(extraArgs) ? "" : " " + extraArgs.Trim();
        var loaders = windowsGui
            ? new[] { ("pyw", "-3 -m " + module + tail), ("pythonw", "-m " + module + tail),
                      ("py", "-3 -m " + module + tail), ("python", "-m " + module + tail) }
            : new[] { ("py", "-3 -m " + module + tail), ("python", "-m " + module + tail),
                      ("python3", "-m " + module + tail) };
        foreach (var (exe, args) in loaders)
        {
            var path = Which(exe);
            if (path is not null) return (path, args);
        }
        return null;
    }

    /// <summary>
    /// Standard output is read to the end before the 2.5-second wait. The first listed line that
    /// names an existing file wins, and any failure returns null.
    /// </summary>
    private static string? Which(string name)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = OperatingSystem.IsWindows() ? "where.exe" : "which",
                Arguments = name,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (p is null) return null;
            var o = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(2500))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return null;
            }
            foreach (var line in o.Replace("\r", "").Split('\n'))
            {
                var t = line.Trim();
                if (t.Length > 0 && File.Exists(t)) return t;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Uri.Port is -1 for schemes without a default port, so such URLs fall back to port 80; http
    /// and https keep 80 and 443.
    /// </summary>
    private static bool PortOpen(string url)
    {
        try
        {
            var u = new Uri(url);
            var port = u.Port > 0 ? u.Port : 80;
            using var c = new TcpClient();
            var iar = c.BeginConnect(u.Host, port, null, null);
            // A cluster from another machine may be slow to SYN — don't declare it
            // dead at 400 ms. Loopback stays fast: nothing local needs the wait.
            var wait = IsLoopback(url) ? 400 : 2000;
            if (!iar.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(wait))) return false;
            c.EndConnect(iar);
            return c.Connected;
        }
        catch { return false; }
    }

    private static string Normalize(string url)
    {
        url = string.IsNullOrWhiteSpace(url) ? LogEngineHost.DefaultUrl : url.Trim().TrimEnd('/');
        return url;
    }

    /// <summary>
    /// The watch is cancelled and disposed first, then both HTTP clients, and finally any owned
    /// embedded host is stopped.
    /// </summary>
    public void Dispose()
    {
        try { _watch?.Cancel(); } catch { }
        _watch?.Dispose();
        _watch = null;
        _http.Dispose();
        _scanHttp.Dispose();
        StopEmbedded();
    }

    /// <summary>
    /// Single process-wide instance, built by the private constructor.
    /// </summary>
    public static HamLogHost Shared { get; } = new();

    /// <summary>
    /// Ok reports whether /health answered; Detail is a short reason or the error text.
    /// </summary>
    public record Boot(bool Ok, string Detail, bool Spawned);
}
