using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace HamCommandCenter.Core;

/// <summary>The daemon refused the station's key or login; the message says why, for the operator.</summary>
public sealed class HamLogKeyException(string message) : Exception(message);

/// <summary>What the daemon's /v1/auth/status says about its accounts.</summary>
public static class HamLogAuth
{
    /// <summary>True while the daemon has no account yet and takes a registration.</summary>
    public static bool NeedsRegister(string? statusBody)
    {
        try
        {
            using var doc = JsonDocument.Parse(statusBody ?? "");
            var root = doc.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("hasUsers", out var users) && users.ValueKind == JsonValueKind.False;
        }
        catch (JsonException) { return false; }
    }
}

/// <summary>Network helpers of the log engine.</summary>
public static class BookNet
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Whether a host name (or a URL's host) is this machine: localhost, 127.0.0.0/8 or ::1.</summary>
    public static bool IsLoopbackHost(string? host)
    {
        var h = (host ?? "").Trim().Trim('[', ']');
        if (Uri.TryCreate(h, UriKind.Absolute, out var uri) && uri.Host.Length > 0) h = uri.Host.Trim('[', ']');
        if (h.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        return IPAddress.TryParse(h, out var ip) && IPAddress.IsLoopback(ip);
    }
}

/// <summary>
/// The logbook daemon that ships with the console: the SentinelLogBook build (its own folder, or the
/// daemon project's build output beside the source tree) run with its state under
/// &lt;data root&gt;/sentinel. On start the daemon writes data/runtime/host.url and host.pid there and
/// holds host.lock; these are what the console reads.
/// </summary>
public static class EmbeddedSentinel
{
    private const string Assembly = "SentinelLogBook";

    private static string Runtime(string dataRoot) => Path.Combine(dataRoot, "data", "runtime");

    public static string DataRoot() => Path.Combine(AppInfo.DataRoot(), "sentinel");

    private static bool Holds(string? dir) => !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, Assembly + ".dll"));

    /// <summary>The folder of the daemon build: a "sentinel" folder beside the console, the console's own
    /// folder, or the daemon project's build output in a source checkout.</summary>
    public static string ProgramDir()
    {
        var baseDir = AppContext.BaseDirectory;
        foreach (var dir in new[] { Path.Combine(baseDir, "sentinel"), baseDir })
            if (Holds(dir)) return dir;
        var config = new DirectoryInfo(baseDir).Parent?.Parent?.Name ?? "Debug";
        for (var up = new DirectoryInfo(baseDir); up != null; up = up.Parent)
        {
            var bin = Path.Combine(up.FullName, "003_SentinelLogBookDaemon", "bin");
            if (!Directory.Exists(bin)) continue;
            var preferred = Directory.GetDirectories(bin, "net*", SearchOption.AllDirectories)
                .OrderByDescending(d => d.Contains(Path.DirectorySeparatorChar + config + Path.DirectorySeparatorChar))
                .FirstOrDefault(Holds);
            if (preferred != null) return preferred;
        }
        return Path.Combine(baseDir, "sentinel");
    }

    public static bool Present(string? programDir) => Holds(programDir ?? ProgramDir());

    public static string? ReadUrl(string dataRoot)
    {
        try
        {
            var text = File.ReadAllText(Path.Combine(Runtime(dataRoot), "host.url")).Trim();
            return Uri.TryCreate(text, UriKind.Absolute, out var u) && u.Scheme is "http" or "https" ? text.TrimEnd('/') : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>The daemon's advertised process id; 0 when none is written.</summary>
    public static int ReadPid(string dataRoot)
    {
        try
        {
            return int.TryParse(File.ReadAllText(Path.Combine(Runtime(dataRoot), "host.pid")).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid) ? pid : 0;
        }
        catch (IOException) { return 0; }
    }

    public static void ForgetUrl(string dataRoot)
    {
        try { File.Delete(Path.Combine(Runtime(dataRoot), "host.url")); }
        catch (IOException) { }
    }

    public static void Prepare(string programDir, string dataRoot) => Directory.CreateDirectory(Runtime(dataRoot));

    /// <summary>Whether a daemon holds this data root's instance lock.</summary>
    public static bool AnotherHostRunning()
    {
        var lockFile = Path.Combine(Runtime(DataRoot()), "host.lock");
        if (!File.Exists(lockFile)) return false;
        try
        {
            using var probe = new FileStream(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException) { return true; }
    }

    /// <summary>The daemon's launch: "" starts it, "--stop" stops the one running on this data root.</summary>
    public static ProcessStartInfo StartInfo(string programDir, string dataRoot, string args)
    {
        var apphost = Path.Combine(programDir, OperatingSystem.IsWindows() ? Assembly + ".exe" : Assembly);
        var psi = File.Exists(apphost)
            ? new ProcessStartInfo(apphost)
            : new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(programDir, Assembly + ".dll") } };
        foreach (var a in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) psi.ArgumentList.Add(a);
        psi.WorkingDirectory = programDir;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.Environment["SENTINEL_LOGBOOK"] = dataRoot;
        psi.Environment["SENTINEL_LOCAL"] = "1";
        return psi;
    }
}

/// <summary>
/// The HTTP side of the log engine's link to the logbook daemon: the clients, the URL, and the
/// session. A daemon on this machine in station mode needs no login; a remote one takes the operator's
/// callsign and password and answers with a session token.
/// </summary>
public sealed class SentinelPeer : IDisposable
{
    private readonly object _gate;
    private readonly Func<string> _slug;
    private readonly Action<string, bool> _setSlug;
    private string _url = LogEngineHost.DefaultUrl;
    private string _user = "";
    private string _password = "";
    private string _session = "";
    private bool _enabled;

    public SentinelPeer(object gate, Func<string> slug, Action<string, bool> setSlug)
    {
        _gate = gate;
        _slug = slug;
        _setSlug = setSlug;
        Http = NewClient(TimeSpan.FromSeconds(10));
        Slow = NewClient(TimeSpan.FromMinutes(5));
        Sync = NewClient(TimeSpan.FromMinutes(15));
    }

    private static HttpClient NewClient(TimeSpan timeout)
    {
        var c = new HttpClient { Timeout = timeout };
        c.DefaultRequestHeaders.UserAgent.ParseAdd(LogEngineHost.UserAgent.Split(' ')[0]);
        return c;
    }

    public HttpClient Http { get; }
    public HttpClient Slow { get; }
    public HttpClient Sync { get; }

    public string Url { get { lock (_gate) return _url; } }
    public string Session { get { lock (_gate) return _session; } }
    public bool Enabled { get { lock (_gate) return _enabled; } }

    /// <summary>Points the link at a daemon; returns the key requests carry until a login replaces it.</summary>
    public string Configure(string url, string? user, string? password, bool peer)
    {
        lock (_gate)
        {
            var next = string.IsNullOrWhiteSpace(url) ? LogEngineHost.DefaultUrl : url.Trim().TrimEnd('/');
            var loginChanged = next != _url || (user ?? "") != _user || (password ?? "") != _password;
            _url = next;
            _user = (user ?? "").Trim();
            _password = password ?? "";
            _enabled = peer;
            if (loginChanged) _session = "";
            return _session;
        }
    }

    public (string url, string key) Endpoint()
    {
        lock (_gate) return (_url, _session);
    }

    public bool HasAccount()
    {
        lock (_gate) return _user.Length > 0 && _password.Length > 0;
    }

    /// <summary>A daemon on another machine takes no request without a login.</summary>
    public bool NeedsRemoteLogin(string url) => !BookNet.IsLoopbackHost(url) && !HasAccount();

    public HttpRequestMessage Request(HttpMethod method, string url, string session, string? slug = null)
    {
        var req = new HttpRequestMessage(method, url);
        if (!string.IsNullOrWhiteSpace(session)) req.Headers.Add("X-Sentinel-Session", session);
        if (!string.IsNullOrWhiteSpace(slug)) req.Headers.Add("X-Sentinel-Log", slug);
        return req;
    }

    /// <summary>Logs in with the station's callsign and password when there is no session yet; returns
    /// the session ("" for a daemon that needs none).</summary>
    public async Task<string> EnsureSessionAsync()
    {
        string url, user, password, session;
        lock (_gate) { url = _url; user = _user; password = _password; session = _session; }
        if (session.Length > 0 || user.Length == 0 || password.Length == 0) return session;
        var body = JsonSerializer.Serialize(new { username = user, password });
        using var resp = await Http.PostAsync(url + "/v1/auth/login", new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false);
        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw new HamLogKeyException(LogText.T("core.hamKeyRejected"));
        using var doc = JsonDocument.Parse(text);
        var token = doc.RootElement.TryGetProperty("token", out var t) ? t.GetString() ?? "" : "";
        if (token.Length == 0) throw new HamLogKeyException(LogText.T("core.hamKeyRejected"));
        lock (_gate) _session = token;
        if (doc.RootElement.TryGetProperty("selectedLog", out var log) && log.GetString() is { Length: > 0 } slug && slug != _slug())
            _setSlug(slug, true);
        return token;
    }

    /// <summary>Sends a request with the session (logging in first where a login is due); a refused
    /// session is renewed once.</summary>
    public async Task<HttpResponseMessage> SendAsync(HttpClient http, HttpMethod method, string requestUrl, string key, string? slug, Action<HttpRequestMessage>? extra)
    {
        if (NeedsRemoteLogin(Url)) throw new HamLogKeyException(LogText.T("core.hamKeyRejected"));
        var session = HasAccount() ? await EnsureSessionAsync().ConfigureAwait(false) : key;
        var req = Request(method, requestUrl, session, slug ?? _slug());
        extra?.Invoke(req);
        var resp = await http.SendAsync(req).ConfigureAwait(false);
        if (resp.StatusCode != HttpStatusCode.Unauthorized || !HasAccount()) return resp;
        resp.Dispose();
        lock (_gate) _session = "";
        session = await EnsureSessionAsync().ConfigureAwait(false);
        var again = Request(method, requestUrl, session, slug ?? _slug());
        extra?.Invoke(again);
        return await http.SendAsync(again).ConfigureAwait(false);
    }

    public void Dispose()
    {
        Http.Dispose();
        Slow.Dispose();
        Sync.Dispose();
    }
}
