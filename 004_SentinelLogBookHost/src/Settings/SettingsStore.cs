/*
 * Loads and saves station settings as an indented snake_case JSON file and keeps the last loaded
 * or saved copy behind a lock, handing callers clones of it. Load reads the file as raw key/value
 * pairs, decrypts secret entries and maps each key onto a fresh StationSettings through Apply. It
 * then fills defaults, resolves the TQSL data, promotes sync flags once, and forces station-mode
 * limits. Save and SaveAsync take the reverse path: they convert property names to snake_case,
 * encrypt non-empty secrets and write the file. Masked and ReadBodyAsync serve the settings
 * endpoint, and a secret sent back in its masked form keeps its stored value.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Core.Settings;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Core.Tqsl;

namespace SentinelLogBook.Host.Settings;

public sealed class SettingsStore
{
    /// <summary>
    /// These options are shared by the file format and by Clone's round trip, and properties that
    /// are null are left out of both.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// _gate guards every read and write of _current, which holds plain default settings until Load
    /// or Save replaces it.
    /// </summary>
    private readonly object _gate = new();
    private StationSettings _current = new();

    /// <summary>
    /// Returns a copy, so a caller's edits reach the stored settings only through Save.
    /// </summary>
    public StationSettings Current { get { lock (_gate) return Clone(_current); } }

    public StationSettings Load()
    {
        RuntimePaths.EnsureRuntime();
        // The master key is ensured before any secret is decrypted below.
        LocalCrypto.EnsureMasterKey();
        if (!File.Exists(RuntimePaths.SettingsFile))
        {
            // When there is no file, defaults are kept in memory only and nothing is written to
            // disk.
            var created = new StationSettings();
            NormalizeTqsl(created);
            ApplyStationMode(created);
            lock (_gate) _current = created;
            return Current;
        }

        // The file is read as raw pairs so that unknown keys drop out and the presence of
        // sync_flags_honored can be tested later. A file holding JSON null yields an empty set.
        var raw = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(RuntimePaths.SettingsFile), Json)
                  ?? new Dictionary<string, JsonElement>();
        var s = new StationSettings();
        var upgradeEncryption = false;
        foreach (var (key, el) in raw)
        {
            if (key.Equals("bootstrap_api_key", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("hamlog_api_key", StringComparison.OrdinalIgnoreCase))
                continue; // ignore removed bootstrap/legacy key entries

            // Numbers and booleans also reach Apply as raw text, so Truth and Int can fall back to
            // parsing it.
            var text = el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : el.ToString();
            if (StationSettings.SecretKeys.Contains(key) && !string.IsNullOrEmpty(text))
            {
                if (LocalCrypto.IsEncrypted(text))
                {
                    // A secret that fails to decrypt becomes empty instead of stopping the load.
                    try { text = LocalCrypto.DecryptText(text); } catch (Exception) { text = ""; }
                }
                else
                {
                    // A secret stored as plain text marks the file for rewriting, so the Save at
                    // the end stores it encrypted.
                    upgradeEncryption = true;
                }
            }
            // Apply's switch matches keys exactly and is case-sensitive, unlike the skip test
            // above.
            Apply(s, key, text, el);
        }
        if (string.IsNullOrWhiteSpace(s.DatabaseUrl))
            s.DatabaseUrl = "sqlite:///" + RuntimePaths.DefaultDatabase.Replace('\\', '/');
        ApplyStorageRoots(s);
        NormalizeTqsl(s);

        var portableSyncFlags = false;
        // This promotion runs only for a file written without the flag. Setting the flag and
        // saving makes later loads skip it.
        if (!raw.ContainsKey("sync_flags_honored"))
        {
            PromoteIgnoredSyncFlags(s);
            s.SyncFlagsHonored = true;
            portableSyncFlags = true;
        }

        ApplyStationMode(s);

        lock (_gate) _current = s;
        // Save both re-encrypts secrets and persists the promoted flags, and it also replaces
        // _current with a clone.
        if (upgradeEncryption || portableSyncFlags) Save(s);
        return Current;
    }

    /// <summary>
    /// Station mode overrides the stored values on every load (a first start without a file too) and on
    /// every save, so the file cannot loosen these limits.
    /// </summary>
    private static void ApplyStationMode(StationSettings s)
    {
        if (!StationMode.Enabled) return;
        s.ApiListen = "local";
        s.ApiHost = "127.0.0.1";
        s.BackupRequireSeparateDevice = false;
        s.BackupAutoEnabled = true;
        s.BackupAutoHours = 24;
        s.BackupRetentionCount = 7;
    }

    /// <summary>
    /// Turns on eQSL pull and push only when both a user and a password are set, and ClubLog only
    /// when the email passes LooksLikeEmail and a password is set. HamQTH push is always cleared.
    /// </summary>
    private static void PromoteIgnoredSyncFlags(StationSettings s)
    {
        if (!string.IsNullOrWhiteSpace(s.EqslUser) && !string.IsNullOrWhiteSpace(s.EqslPassword))
        {
            s.PullEqsl = true;
            s.PushEqsl = true;
        }

        if (ClubLogLogin.LooksLikeEmail(s.ClublogEmail) && !string.IsNullOrWhiteSpace(s.ClublogPassword))
        {
            s.PullClublog = true;
            s.PushClublog = true;
        }

        s.PushHamqth = false;
    }

    /// <summary>
    /// Matches the stored location case-insensitively and replaces it with the list's own spelling;
    /// for example, "home" against ["Home","Portable"] becomes "Home". A blank or unknown name
    /// falls back to the first entry, and an empty list blanks the location.
    /// </summary>
    private static void NormalizeTqsl(StationSettings s)
    {
        s.TqslPath = TqslStationData.ResolveExecutable() ?? "";
        var names = TqslStationData.ReadLocations();
        if (names.Count == 0)
        {
            s.TqslLocation = "";
            return;
        }

        if (string.IsNullOrWhiteSpace(s.TqslLocation) ||
            !names.Any(n => string.Equals(n, s.TqslLocation, StringComparison.OrdinalIgnoreCase)))
            s.TqslLocation = names[0];
        else
            s.TqslLocation = names.First(n => string.Equals(n, s.TqslLocation, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Keys not listed are ignored. Three URL keys feed ApiUrl, and numeric keys take the fallback
    /// shown when their value does not parse.
    /// </summary>
    private static void Apply(StationSettings s, string key, string text, JsonElement el)
    {
        switch (key)
        {
            case "ui_language": s.UiLanguage = text; break;
            case "bootstrap_callsign": s.BootstrapCallsign = text.ToUpperInvariant(); break;
            case "lookup_enabled": s.LookupEnabled = Truth(el, text); break;
            case "lotw_username": s.LotwUsername = text; break;
            case "lotw_password": s.LotwPassword = text; break;
            case "tqsl_location": {
                // The location is resolved here as it is read, and NormalizeTqsl checks it again
                // after all keys are applied.
                var names = TqslStationData.ReadLocations();
                if (names.Count == 0) { s.TqslLocation = ""; break; }
                var exact = names.FirstOrDefault(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
                s.TqslLocation = exact ?? names[0];
                break;
            }
            case "tqsl_password": s.TqslPassword = text; break;
            case "clublog_email": s.ClublogEmail = text; break;
            case "clublog_password": s.ClublogPassword = text; break;
            case "clublog_callsign": s.ClublogCallsign = text; break;
            case "clublog_api_key": s.ClublogApiKey = text; break;
            case "qrz_username": s.QrzUsername = text; break;
            case "qrz_password": s.QrzPassword = text; break;
            case "qrz_logbook_key": s.QrzLogbookKey = text; break;
            case "hamqth_username": s.HamqthUsername = text; break;
            case "hamqth_password": s.HamqthPassword = text; break;
            case "eqsl_user": s.EqslUser = text; break;
            case "eqsl_password": s.EqslPassword = text; break;
            case "eqsl_qth_nickname": s.EqslQthNickname = text; break;
            case "hrdlog_callsign": s.HrdlogCallsign = text.Trim().ToUpperInvariant(); break;
            case "hrdlog_code": s.HrdlogCode = text; break;
            case "sync_pull_minutes": s.SyncPullMinutes = Int(el, text, 10); break;
            case "sync_push_minutes": s.SyncPushMinutes = Int(el, text, 60); break;
            case "pull_lotw": s.PullLotw = Truth(el, text); break;
            case "pull_qrz": s.PullQrz = Truth(el, text); break;
            case "pull_eqsl": s.PullEqsl = Truth(el, text); break;
            case "pull_clublog": s.PullClublog = Truth(el, text); break;
            case "push_lotw": s.PushLotw = Truth(el, text); break;
            case "push_qrz": s.PushQrz = Truth(el, text); break;
            case "push_clublog": s.PushClublog = Truth(el, text); break;
            case "push_eqsl": s.PushEqsl = Truth(el, text); break;
            case "push_hamqth": s.PushHamqth = Truth(el, text); break;
            case "sync_flags_honored": s.SyncFlagsHonored = Truth(el, text); break;
            case "backup_auto_enabled": s.BackupAutoEnabled = Truth(el, text); break;
            case "backup_auto_hours": s.BackupAutoHours = Int(el, text, 6); break;
            case "backup_retention_count": s.BackupRetentionCount = Int(el, text, 14); break;
            case "api_url": case "sentinel_api_url": case "hamlog_api_url": s.ApiUrl = text; break;
            case "udp_listen_host": s.UdpListenHost = text; break;
            case "udp_listen_port": s.UdpListenPort = Int(el, text, 2333); break;
            case "udp_lan_cidr": s.UdpLanCidr = text; break;
            case "udp_allow_delete": s.UdpAllowDelete = Truth(el, text); break;
            case "udp_hmac_secret": s.UdpHmacSecret = text; break;
            case "wsjtx_udp_enabled": s.WsjtxUdpEnabled = Truth(el, text, true); break;
            // A blank host falls back to 127.0.0.1.
            case "wsjtx_udp_host": s.WsjtxUdpHost = string.IsNullOrWhiteSpace(text) ? "127.0.0.1" : text.Trim(); break;
            case "wsjtx_udp_port": s.WsjtxUdpPort = Int(el, text, 2237); break;
            case "wsjtx_multicast_group": s.WsjtxMulticastGroup = text.Trim(); break;
            case "backup_dir": s.BackupDir = text; break;
            case "backup_require_separate_device": s.BackupRequireSeparateDevice = Truth(el, text); break;
            case "database_root": s.DatabaseRoot = text; break;
            case "api_listen": s.ApiListen = text.Trim().ToLowerInvariant(); break;
            case "api_host": s.ApiHost = text; break;
            case "api_port": s.ApiPort = Int(el, text, 8000); break;
            case "strict_port_binding": s.StrictPortBinding = Truth(el, text, true); break;
            case "database_url": s.DatabaseUrl = text; break;
            case "mail_public_origin": s.MailPublicOrigin = text.Trim(); break;
            case "mail_from": s.MailFrom = text.Trim(); break;
            case "mail_admin_to": s.MailAdminTo = text.Trim(); break;
            case "mail_smtp_host": s.MailSmtpHost = text.Trim(); break;
            case "mail_smtp_port": s.MailSmtpPort = Int(el, text, 587); break;
            case "mail_smtp_user": s.MailSmtpUser = text.Trim(); break;
            case "mail_smtp_password": s.MailSmtpPassword = text; break;
            case "mail_docker_container": s.MailDockerContainer = text.Trim(); break;
            case "contest_operator_name": s.ContestOperatorName = text; break;
            case "contest_address": s.ContestAddress = text; break;
            case "contest_club": s.ContestClub = text; break;
        }
    }

    private static bool Truth(JsonElement el, string text) => Truth(el, text, false);

    /// <summary>
    /// JSON booleans decide directly and blank text gives the fallback. Otherwise only the exact
    /// lowercase texts "true", "1" and "yes" count, so "True" or "on" yields false.
    /// </summary>
    private static bool Truth(JsonElement el, string text, bool fallback)
    {
        if (el.ValueKind == JsonValueKind.True) return true;
        if (el.ValueKind == JsonValueKind.False) return false;
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        return text is "true" or "1" or "yes";
    }

    private static int Int(JsonElement el, string text, int fallback)
    {
        // A JSON number that fits an int is used as is. Any other value is parsed from its text;
        // for example, 2.5 fails both steps and yields the fallback.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var n)) return n;
        return int.TryParse(text, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Save changes the passed object itself, setting its TQSL data and station-mode values before
    /// it is written.
    /// </summary>
    public void Save(StationSettings incoming)
    {
        RuntimePaths.EnsureRuntime();
        NormalizeTqsl(incoming);

        ApplyStationMode(incoming);

        var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Every public property of StationSettings becomes a key through ToSnake, except the
        // bootstrap key below.
        foreach (var prop in typeof(StationSettings).GetProperties())
        {
            var key = ToSnake(prop.Name);
            if (key == "bootstrap_api_key") continue; // never persist bootstrap key in settings.json
            var value = prop.GetValue(incoming);
            // Only non-empty strings are encrypted, so an unset secret stays an empty string in
            // the file.
            if (StationSettings.SecretKeys.Contains(key) && value is string sv && sv.Length > 0)
                value = LocalCrypto.EncryptText(sv); // encrypted payload; masked on read
            dict[key] = value;
        }
        var tmp = RuntimePaths.SettingsFile + ".tmp";
        // The full JSON is written to a .tmp sibling first, and the settings file is replaced only
        // after that write completes.
        File.WriteAllText(tmp, JsonSerializer.Serialize(dict, Json));
        File.Copy(tmp, RuntimePaths.SettingsFile, overwrite: true);
        File.Delete(tmp);
        // The environment variable is updated only after the file has been written.
        ApplyStorageRoots(incoming);
        // A clone is stored so that later edits to the caller's object do not leak into Current.
        lock (_gate) _current = Clone(incoming);
    }

    public StationSettings Masked()
    {
        var s = Current;
        // TqslPath is resolved again on each call instead of using the stored value.
        s.TqslPath = TqslStationData.ResolveExecutable() ?? "";
        foreach (var prop in typeof(StationSettings).GetProperties())
        {
            var key = ToSnake(prop.Name);
            // Empty secrets stay empty, so a client can tell an unset secret from a set, masked
            // one.
            if (StationSettings.SecretKeys.Contains(key) && prop.GetValue(s) is string value && value.Length > 0)
                prop.SetValue(s, Mask);
        }
        return s;
    }

    /// <summary>What Masked shows in place of a set secret.</summary>
    private const string Mask = "********";

    /// <summary>A PUT /settings body as its keys and values; null when it is no JSON object.</summary>
    public static async Task<Dictionary<string, JsonElement>?> ReadBodyAsync(HttpRequest request, CancellationToken ct)
    {
        // This call uses the default options, so keys arrive exactly as sent. Malformed JSON or a
        // non-object body throws JsonException and yields null.
        try { return await JsonSerializer.DeserializeAsync<Dictionary<string, JsonElement>>(request.Body, cancellationToken: ct); }
        catch (JsonException) { return null; }
    }

    /// <summary>Applies the keys a body names (snake_case or camelCase) over the current settings and saves
    /// them. A secret sent back masked, as GET shows it, keeps its stored value.</summary>
    public Task SaveAsync(IReadOnlyDictionary<string, JsonElement> changes, CancellationToken ct)
    {
        var s = Current;
        foreach (var (name, el) in changes)
        {
            // camelCase names convert to snake_case, so apiPort becomes api_port, while snake_case
            // names pass through unchanged because they contain no capitals.
            var key = ToSnake(name);
            var text = el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : el.ToString();
            // A secret that comes back equal to the mask is skipped and keeps its stored value.
            if (StationSettings.SecretKeys.Contains(key) && text == Mask) continue;
            Apply(s, key, text, el);
        }
        // Save applies station mode again, so a request body cannot override those limits.
        Save(s);
        return Task.CompletedTask;
    }

    private static void ApplyStorageRoots(StationSettings settings)
    {
        // A blank root removes the variable, and a relative root is made absolute against the
        // process's current directory.
        Environment.SetEnvironmentVariable("SENTINEL_DATABASE_ROOT",
            string.IsNullOrWhiteSpace(settings.DatabaseRoot) ? null : Path.GetFullPath(settings.DatabaseRoot));
    }

    private static string ToSnake(string name)
    {
        // Each character adds at most one underscore, so twice the length always fits. For
        // example, ApiPort becomes api_port, and the first capital gets no underscore.
        Span<char> span = stackalloc char[name.Length * 2];
        int j = 0;
        for (int i = 0; i < name.Length; i++)
        {
            var ch = name[i];
            if (char.IsUpper(ch) && i > 0) span[j++] = '_';
            span[j++] = char.ToLowerInvariant(ch);
        }
        return new string(span[..j]);
    }

    private static StationSettings Clone(StationSettings s) =>
        JsonSerializer.Deserialize<StationSettings>(JsonSerializer.Serialize(s, Json), Json) ?? new StationSettings();
}
