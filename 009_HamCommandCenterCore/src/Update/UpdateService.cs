using System.Diagnostics;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace HamCommandCenter.Core.Update;

/// <summary>
/// Checks one signed release list, downloads the newer installers it names into the updates folder,
/// and hands them to a script that installs them after this process exits.
/// </summary>
public sealed class UpdateService
{
    // All the repositories offered, in order. They are equivalents advertising
    // the same releases: any one downloaded is accepted because its sha256 and
    // its signature are checked, and one that is down is skipped for the next.
    public static readonly string[] DefaultRepos = { "https://updates.example/", "https://192.168.78.214:8580/" };
    public static readonly TimeSpan Every = TimeSpan.FromHours(4);

    private static readonly Lazy<ECDsa> ReleaseKey = new(() =>
    {
        var ec = ECDsa.Create();
        ec.ImportFromPem(Resource("release-public.pem"));
        return ec;
    });
    private static readonly Lazy<X509Certificate2> RepoRoot = new(() =>
        X509Certificate2.CreateFromPem(Resource("repo-root.crt")));

    private readonly Func<IReadOnlyList<(string Id, string Name, string Version)>> _installed;
    private readonly Func<IReadOnlyList<string>> _repos;
    private readonly Action<string> _log;
    private HttpClient? _http;

    private readonly object _gate = new();
    private List<ReadyUpdate> _ready = new();
    private string _status = "";
    private DateTime _lastCheck = DateTime.MinValue;

    public UpdateService(Func<IReadOnlyList<(string, string, string)>> installed,
                         Func<IReadOnlyList<string>> repos, Action<string> log)
    {
        _installed = installed;
        _repos = repos;
        _log = log;
    }

    public static string UpdatesDir() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "HamCommandCenter", "updates");

    public IReadOnlyList<ReadyUpdate> Ready { get { lock (_gate) return _ready.ToList(); } }
    public string Status { get { lock (_gate) return _status; } }
    public event Action? Changed;

    private static string Resource(string name)
    {
        using var s = typeof(UpdateService).Assembly.GetManifestResourceStream("HamCommandCenter.Core.Update." + name)
                      ?? throw new InvalidOperationException("missing resource " + name);
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    // Public so the same check can run in tests against a canned manifest.
    public static bool SignatureOk(byte[] manifest, string signatureBase64)
    {
        try
        {
            var sig = Convert.FromBase64String(signatureBase64.Trim());
            return ReleaseKey.Value.VerifyData(manifest, sig, HashAlgorithmName.SHA256,
                                               DSASignatureFormat.Rfc3279DerSequence);
        }
        catch { return false; }
    }

    // Server certificate callback. Accepts when the chain builds to the repository
    // root, revocation aside: the download is signature-checked on its own.
    internal static bool CertificateOk(X509Certificate2? cert, X509Chain? sent, SslPolicyErrors errors)
    {
        // A clean chain passes unchanged; the repository root is tried only for errors that
        // remain.
        if (errors == SslPolicyErrors.None) return true;
        if (cert is null) return false;

        // Only an untrusted chain can be met with our root. A name mismatch
        // must stay a failure, since pinning the CA says nothing about who we
        // reached.
        if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) return false;

        using var chain = new X509Chain
        {
            ChainPolicy =
            {
                TrustMode = X509ChainTrustMode.CustomRootTrust,
                RevocationMode = X509RevocationMode.NoCheck,
            },
        };
        chain.ChainPolicy.CustomTrustStore.Add(RepoRoot.Value);
        // The intermediate is what the server has to send, and it may not.
        if (sent != null)
            foreach (var element in sent.ChainElements)
                if (!element.Certificate.Equals(cert)) chain.ChainPolicy.ExtraStore.Add(element.Certificate);
        return chain.Build(cert);
    }

    private HttpClient Http()
    {
        if (_http != null) return _http;

        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback =
                (_, c, ch, e) => CertificateOk(c, ch, e),
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("HamConsole/3.0.45 (amateur-radio; retrieve-query)");
        return _http;
    }

    internal HttpClient Client => Http();

    public static IReadOnlyList<ReleaseEntry> ParseManifest(byte[] json)
    {
        using var doc = JsonDocument.Parse(json);
        var list = new List<ReleaseEntry>();
        var root = doc.RootElement;
        if (root.TryGetProperty("core", out var core) && core.ValueKind == JsonValueKind.Object)
            list.Add(Entry("core", "core", "Ham Console", core));
        if (root.TryGetProperty("modules", out var mods) && mods.ValueKind == JsonValueKind.Object)
            foreach (var m in mods.EnumerateObject())
                list.Add(Entry("module", m.Name, S(m.Value, "name", m.Name), m.Value));
        return list;
    }

    private static ReleaseEntry Entry(string kind, string id, string name, JsonElement e)
    {
        long size = e.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var n) ? n : 0;
        return new ReleaseEntry(kind, id, name, S(e, "version", "0"), S(e, "file", ""), S(e, "sha256", "").ToLowerInvariant(), size);
    }

    private static string S(JsonElement e, string p, string fallback) =>
        e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;

    // "2.0.0-beta.3" vs "2.0.0-beta.2": numeric parts compare numerically.
    public static int Compare(string a, string b)
    {
        // Build metadata after '+' is dropped and any part that is not a number becomes 0, so
        // "1.2.x" and "1.2.0" compare equal.
        static int[] P(string v) => (v ?? "").Split('+')[0].Split('.', '-')
            .Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
        // A pre-release comes before the release of its number: "2.0.0-beta.3" is older than "2.0.0".
        string ca = (a ?? "").Split('+')[0], cb = (b ?? "").Split('+')[0];
        if (ca.Contains('-') != cb.Contains('-') && Compare(ca.Split('-')[0], cb.Split('-')[0]) == 0)
            return ca.Contains('-') ? -1 : 1;
        var pa = P(a); var pb = P(b);
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            // A missing part counts as 0: "2.0" equals "2.0.0", and "2.0.0-beta.3" against
            // "2.0.0-beta.2" compares 3 with 2.
            int da = i < pa.Length ? pa[i] : 0, db = i < pb.Length ? pb[i] : 0;
            if (da != db) return da.CompareTo(db);
        }
        return 0;
    }

    // Which offered releases should be installed: newer than what is here,
    // and for a module only if it is installed. The core only goes behind a
    // newer core.
    public static IReadOnlyList<(ReleaseEntry Entry, string From)> Plan(
        IReadOnlyList<ReleaseEntry> offered, string coreVersion,
        IReadOnlyList<(string Id, string Name, string Version)> installed)
    {
        var plan = new List<(ReleaseEntry, string)>();
        foreach (var e in offered)
        {
            // An entry with no file or a sha256 that is not 64 hex characters is never planned,
            // since it could not be verified.
            if (e.File.Length == 0 || e.Sha256.Length != 64) continue;
            if (e.Kind == "core")
            {
                if (Compare(e.Version, coreVersion) > 0) plan.Add((e, coreVersion));
            }
            else
            {
                var have = installed.FirstOrDefault(m => string.Equals(m.Id, e.Id, StringComparison.OrdinalIgnoreCase));
                // A default tuple has a null Id, which is how "not installed" shows here.
                if (have.Id == null) continue;          // a module that is not fitted is not installed
                if (Compare(e.Version, have.Version) > 0) plan.Add((e, have.Version));
            }
        }
        return plan;
    }

    public async Task CheckAsync(bool force = false, CancellationToken ct = default)
    {
        // An unforced check within five minutes of the last one does nothing; the time is stamped
        // before any network work, so a check that fails still counts.
        if (force == false && DateTime.UtcNow - _lastCheck < TimeSpan.FromMinutes(5)) return;
        _lastCheck = DateTime.UtcNow;

        SetStatus("checking for updates");
        var installed = _installed();
        byte[]? manifest = null;
        string? manifestSig = null;
        Uri? baseUri = null;

        // Try the repositories one by one and stop at the first that both answers and
        // signs the manifest. The manifest and its signature come off the same
        // repository, so they are never mixed up.
        foreach (var repo in _repos())
        {
            Uri root;
            try { root = new Uri(repo); } catch { continue; }
            try
            {
                var url = new Uri(root, "releases.json");
                // The signature is fetched first; "releases.sig" resolves against the manifest
                // URL, so it sits beside "releases.json" on the same repository.
                var base64 = (await Http().GetStringAsync(new Uri(url, "releases.sig"), ct).ConfigureAwait(false)).Trim();
                var body = await Http().GetByteArrayAsync(url, ct).ConfigureAwait(false);
                manifestSig = base64;
                manifest = body;
                baseUri = root;
                // The first repository that delivers both files ends the loop; a bad signature is
                // judged afterwards and does not move on to the next repository.
                break;
            }
            catch (Exception ex) { _log("update: " + repo + " unreachable (" + ex.Message + ")"); continue; }
        }
        if (manifest == null)
        {
            SetStatus("no update repository reachable");
            return;
        }

        // Nothing in the manifest is parsed or acted on until its signature verifies against the
        // embedded release key.
        if (manifestSig == null || !SignatureOk(manifest, manifestSig))
        {
            SetStatus("update: the release manifest failed its signature check, ignored");
            return;
        }

        IReadOnlyList<ReleaseEntry> offered;
        try { offered = ParseManifest(manifest); }
        catch (Exception ex) { SetStatus("update: manifest unreadable (" + ex.Message + ")"); return; }

        // The running core version is compared as written here, so a build that changes its own
        // version must change this too.
        var plan = Plan(offered, "3.0.45", installed);
        var ready = new List<ReadyUpdate>();
        foreach (var (entry, from) in plan)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // baseUri is set whenever manifest is, and a null manifest has already returned,
                // so the suppression is sound.
                var local = await DownloadAsync(baseUri!, entry, ct).ConfigureAwait(false);
                if (local != null) ready.Add(new ReadyUpdate(entry, from, local));
            }
            catch (Exception ex) { _log("update: " + entry.Name + " download failed (" + ex.Message + ")"); }
        }

        // The whole ready list is replaced, so an update the new manifest no longer plans drops
        // out even if its file is still on disk.
        lock (_gate)
        {
            _ready = ready;
            // An empty plan clears the status; otherwise it either names every ready update or
            // counts the downloads that failed.
            _status = plan.Count == 0 ? "" : ready.Count == plan.Count
                ? "update ready: " + string.Join(", ", ready.Select(r => r.Entry.Name + " " + r.Entry.Version))
                : "update: " + (plan.Count - ready.Count) + " download(s) failed";
        }
        if (plan.Count == 0) _log("update: already current");
        Changed?.Invoke();
    }

    private async Task<string?> DownloadAsync(Uri baseUri, ReleaseEntry e, CancellationToken ct)
    {
        var dir = UpdatesDir();
        Directory.CreateDirectory(dir);
        // Only the file name is kept, so a manifest path with directories still lands directly
        // inside the updates folder.
        var name = Path.GetFileName(e.File);   // core-2.0.0-beta.3-win-x64-setup.exe
        var path = Path.Combine(dir, name);

        // Something already downloaded and still intact needs neither the network
        // nor another go round.
        if (File.Exists(path) && Sha256Of(path) == e.Sha256) return path;

        // Downloading into ".part" and moving it only once it verifies means the final name never
        // holds an unchecked file.
        var part = path + ".part";
        using (var resp = await Http().GetAsync(new Uri(baseUri, e.File), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var dst = File.Create(part);
            await src.CopyToAsync(dst, ct).ConfigureAwait(false);
        }

        // A failed hash returns null instead of throwing, so the caller counts it as a failed
        // download without logging an exception.
        if (Sha256Of(part) != e.Sha256)
        {
            File.Delete(part);
            SetStatus("update: " + name + " does not match its SHA-256, dropped");
            return null;
        }
        File.Move(part, path, overwrite: true);
        _log("update: " + e.Name + " " + e.Version + " downloaded and verified");
        return path;
    }

    public static string Sha256Of(string path)
    {
        using var f = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
    }

    private void SetStatus(string s)
    {
        bool changed;
        // The status is always stored but logged only when it changes, and an empty status is
        // never logged.
        lock (_gate) { changed = _status != s; _status = s; }
        if (changed && s.Length > 0) _log(s);
    }

    // Installing rewrites the files of this app, which are loaded now. So the
    // installer runs after the app closes: a small script waits on our process
    // id, runs each installer silently, and starts the app again.
    public static string InstallScript(IReadOnlyList<ReadyUpdate> ready, int pid, string exe)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("rem Ham Console update (" + DateTime.UtcNow.ToString("u", System.Globalization.CultureInfo.InvariantCulture) + ")");
        sb.AppendLine(":wait");
        // Loops once a second while the given process id still appears in tasklist, so no
        // installer touches files that are in use.
        sb.AppendLine("tasklist /FI \"PID eq " + pid + "\" | find \"" + pid + "\" >nul && (timeout /t 1 /nobreak >nul & goto wait)");
        // the core goes last
        foreach (var r in ready.OrderBy(r => r.Entry.Kind == "core" ? 1 : 0))
            sb.AppendLine("\"" + r.LocalPath + "\" /CURRENTUSER /VERYSILENT /SUPPRESSMSGBOXES /NORESTART");
        sb.AppendLine("start \"\" \"" + exe + "\"");
        return sb.ToString();
    }

    /// <summary>
    /// The same steps through /bin/sh, where a release is a .tar.gz of files laid out as they stand
    /// under the app's folder: wait for the console to exit, unpack each over that folder (the core
    /// last), start the console again.
    /// </summary>
    public static string InstallShellScript(IReadOnlyList<ReadyUpdate> ready, int pid, string exe, string appDir)
    {
        static string Q(string s) => "'" + s.Replace("'", "'\\''") + "'";
        var sb = new System.Text.StringBuilder();
        sb.Append("#!/bin/sh\n");
        sb.Append("# Ham Console update (" + DateTime.UtcNow.ToString("u", System.Globalization.CultureInfo.InvariantCulture) + ")\n");
        sb.Append("while kill -0 " + pid + " 2>/dev/null; do sleep 1; done\n");
        foreach (var r in ready.OrderBy(r => r.Entry.Kind == "core" ? 1 : 0))
            sb.Append("tar -xzf " + Q(r.LocalPath) + " -C " + Q(appDir) + "\n");
        sb.Append("cd " + Q(appDir) + " && nohup " + Q(exe) + " >/dev/null 2>&1 &\n");
        return sb.ToString();
    }

    public bool StartInstall()
    {
        var ready = Ready;
        if (ready.Count == 0) return false;
        var windows = OperatingSystem.IsWindows();
        var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, windows ? "HamCommandCenter.exe" : "HamCommandCenter");
        var script = Path.Combine(UpdatesDir(), "install-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + (windows ? ".cmd" : ".sh"));
        File.WriteAllText(script, windows ? InstallScript(ready, Environment.ProcessId, exe)
            : InstallShellScript(ready, Environment.ProcessId, exe, AppContext.BaseDirectory), System.Text.Encoding.ASCII);
        _log("update: installing " + string.Join(", ", ready.Select(r => r.Entry.Name + " " + r.From + " -> " + r.Entry.Version)));
        // The script outlives this process; the caller is expected to exit so that the wait loop
        // can proceed.
        Process.Start(windows ? new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"") { UseShellExecute = false, CreateNoWindow = true }
            : new ProcessStartInfo("/bin/sh", [script]) { UseShellExecute = false });
        return true;
    }
}
