/*
 * Keeps a list of logbooks, each a SQLite file, plus the slug of the active one, and saves both as
 * indented camelCase JSON at the registry path. Ensure runs first. It loads the file and makes
 * sure a locked "main" entry exists. The Active fallback relies on that entry. Every read and
 * change of the list and active slug happens under one lock. Ensure, SetActive, Create, Attach and
 * Delete can rewrite the whole file, while Add, Remove and Replace change memory only.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SentinelLogBook.Core.Logs;

/// <summary>
/// Path is the entry's SQLite file; a Locked entry can't be deleted, and a locked "main" is what
/// Ensure repoints to the configured database.
/// </summary>
public sealed record LogEntry(string Slug, string Name, string Kind, string Path, bool Locked);

public sealed class LogRegistry
{
    /// <summary>
    /// Create rejects any other kind, while Attach turns it into "general"; both trim and
    /// lower-case first.
    /// </summary>
    public static readonly string[] Kinds = ["general", "contest", "year", "activity"];
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private readonly string _registryPath;
    private readonly string _logsDir;
    private readonly object _gate = new();
    private List<LogEntry> _logs = [];
    private string _active = "main";

    public LogRegistry()
        : this(RuntimePaths.LogsRegistryFile, RuntimePaths.LogsDir)
    {
    }

    public LogRegistry(string registryPath, string logsDir)
    {
        _registryPath = registryPath;
        _logsDir = logsDir;
    }

    public string ActiveSlug
    {
        get { lock (_gate) return _active; }
    }

    public IReadOnlyList<LogEntry> All
    {
        get { lock (_gate) return [.. _logs]; }
    }

    /// <summary>
    /// Falls back to the first entry when the active slug names none, so the list must not be
    /// empty; Ensure guarantees that.
    /// </summary>
    public LogEntry Active => Get(ActiveSlug) ?? _logs[0];

    /// <summary>
    /// Raised by SetActive with the new slug, after the lock is released.
    /// </summary>
    public event Action<string>? ActiveChanged;

    public void Ensure(string databaseUrl)
    {
        RuntimePaths.EnsureRuntime();
        Directory.CreateDirectory(Path.GetDirectoryName(_registryPath)!);
        Directory.CreateDirectory(_logsDir);

        lock (_gate)
        {
            if (File.Exists(_registryPath))
            {
                LoadUnlocked();
            }

            // An empty list can come from a missing or malformed file. A list lacking "main" in
            // any casing gets it at the front, pointing at the URL's SQLite file, or at the
            // default database for a non-SQLite URL.
            if (_logs.Count == 0 || GetUnlocked("main") is null)
            {
                var sqliteDefault = ResolveSqlitePath(databaseUrl) ?? RuntimePaths.DefaultDatabase;
                _logs.Insert(0, new LogEntry(
                    Slug: "main",
                    Name: "Principal",
                    Kind: "general",
                    Path: sqliteDefault,
                    Locked: true));
                _active = "main";
                SaveUnlocked();
            }
            else
            {
                var sqliteDefault = ResolveSqlitePath(databaseUrl);
                if (sqliteDefault is not null)
                {
                    var main = GetUnlocked("main")!;
                    // Only a locked main is repointed, and paths differing only in case or
                    // relative form count as equal, so the file is rewritten only on a real
                    // change.
                    if (main.Locked && !PathsEqual(main.Path, sqliteDefault))
                    {
                        _logs[_logs.FindIndex(l => l.Slug.Equals("main", StringComparison.OrdinalIgnoreCase))] = main with { Path = sqliteDefault };
                        SaveUnlocked();
                    }
                }
            }

            if (GetUnlocked(_active) is null)
            {
                _active = "main";
            }
        }
    }

    public LogEntry? Get(string slug)
    {
        lock (_gate)
        {
            return GetUnlocked(slug);
        }
    }

    /// <summary>
    /// Replaces any entry with the same slug, ignoring case, by appending; nothing is saved until a
    /// later call that persists.
    /// </summary>
    public void Add(LogEntry item)
    {
        lock (_gate)
        {
            _logs.RemoveAll(l => l.Slug.Equals(item.Slug, StringComparison.OrdinalIgnoreCase));
            _logs.Add(item);
        }
    }

    /// <summary>
    /// When the active log is removed, the first remaining entry becomes active; if none remain,
    /// the old slug stays.
    /// </summary>
    public void Remove(string slug)
    {
        lock (_gate)
        {
            _logs = _logs.Where(l => !l.Slug.Equals(slug, StringComparison.OrdinalIgnoreCase)).ToList();
            if (_active.Equals(slug, StringComparison.OrdinalIgnoreCase) && _logs.Count > 0)
            {
                _active = _logs[0].Slug;
            }
        }
    }

    /// <summary>
    /// activeSlug is kept only if it names an entry, in that entry's casing; otherwise the first
    /// entry, or "main" for an empty list.
    /// </summary>
    public void Replace(IReadOnlyList<LogEntry> logs, string activeSlug)
    {
        lock (_gate)
        {
            _logs = [.. logs];
            _active = GetUnlocked(activeSlug)?.Slug ?? (_logs.Count > 0 ? _logs[0].Slug : "main");
        }
    }

    /// <summary>
    /// Stores the entry's own slug casing and saves before notifying; an unknown slug throws and
    /// nothing changes.
    /// </summary>
    public LogEntry SetActive(string slug)
    {
        LogEntry entry;
        lock (_gate)
        {
            entry = GetUnlocked(slug) ?? throw new InvalidOperationException($"log '{slug}' not found");
            _active = entry.Slug;
            SaveUnlocked();
        }
        ActiveChanged?.Invoke(entry.Slug);
        return entry;
    }

    /// <summary>
    /// Blank names and unknown kinds throw before the lock. The unique slug keeps the path apart
    /// from every registered log. Only the folder is created here, not the SQLite file.
    /// </summary>
    public LogEntry Create(string name, string kind = "general")
    {
        var trimmedName = (name ?? "").Trim();
        if (trimmedName.Length == 0)
        {
            throw new InvalidOperationException("log needs a name");
        }

        kind = (kind ?? "general").Trim().ToLowerInvariant();
        if (!Kinds.Contains(kind))
        {
            throw new InvalidOperationException($"invalid log kind '{kind}'");
        }

        lock (_gate)
        {
            var slug = UniqueSlug(Slugify(trimmedName));
            var path = Path.GetFullPath(Path.Combine(_logsDir, slug + ".db"));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var entry = new LogEntry(slug, trimmedName, kind, path, false);
            _logs.Add(entry);
            SaveUnlocked();
            return entry;
        }
    }

    /// <summary>
    /// Unlike Create, a blank name becomes the source file name without extension, and an unknown
    /// kind becomes "general".
    /// </summary>
    public LogEntry Attach(string name, string sourcePath, string kind = "general", string? preferredSlug = null)
    {
        if (!File.Exists(sourcePath))
        {
            throw new InvalidOperationException("backup file not found");
        }

        var trimmedName = (name ?? "").Trim();
        if (trimmedName.Length == 0)
        {
            trimmedName = Path.GetFileNameWithoutExtension(sourcePath);
        }

        kind = (kind ?? "general").Trim().ToLowerInvariant();
        if (!Kinds.Contains(kind))
        {
            kind = "general";
        }

        lock (_gate)
        {
            var existingSlugs = _logs.Select(l => l.Slug).ToHashSet(StringComparer.OrdinalIgnoreCase);
            string slug;
            // The preferred slug is slugified before it is checked against main and duplicates.
            var preferred = Slugify(preferredSlug ?? "");
            // Used only when preferredSlug was non-blank and its slug is free; otherwise the
            // name's slug is made unique.
            if (!string.IsNullOrWhiteSpace(preferredSlug) &&
                !preferred.Equals("main", StringComparison.OrdinalIgnoreCase) &&
                !existingSlugs.Contains(preferred))
            {
                slug = preferred;
            }
            else
            {
                slug = UniqueSlug(Slugify(trimmedName));
            }
            var path = Path.GetFullPath(Path.Combine(_logsDir, slug + ".db"));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.Copy(sourcePath, path, overwrite: true);

            var entry = new LogEntry(slug, trimmedName, kind, path, false);
            _logs.Add(entry);
            SaveUnlocked();
            return entry;
        }
    }

    public void Delete(string slug)
    {
        if (slug == "main")
        {
            throw new InvalidOperationException("cannot delete the main log");
        }

        lock (_gate)
        {
            if (_active.Equals(slug, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("switch to another log before deleting");
            }

            var entry = GetUnlocked(slug) ?? throw new InvalidOperationException($"log '{slug}' not found");
            if (entry.Locked)
            {
                throw new InvalidOperationException("log is locked");
            }

            // The registry is saved before the files go, so the entry stays removed even if file
            // deletion fails.
            _logs = _logs.Where(l => l.Slug != entry.Slug).ToList();
            SaveUnlocked();
            TryDeleteSqlite(entry.Path);
        }
    }

    /// <summary>
    /// Reads Active outside the lock, and creates the folder so SQLite can create the file on first
    /// open.
    /// </summary>
    public string ActiveSqliteConnectionString()
    {
        var path = Active.Path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return $"Data Source={path};Foreign Keys=True;Default Timeout=60";
    }

    public static string? ResolveSqlitePath(string? databaseUrl)
    {
        if (string.IsNullOrWhiteSpace(databaseUrl))
        {
            return RuntimePaths.DefaultDatabase;
        }

        if (!databaseUrl.StartsWith("sqlite", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!databaseUrl.Contains("///", StringComparison.Ordinal))
        {
            return RuntimePaths.DefaultDatabase;
        }

        var rawPath = databaseUrl.Split("///", 2)[1];
        if (string.IsNullOrWhiteSpace(rawPath) || rawPath == "./data/runtime/sentinellogbook.db")
        {
            return RuntimePaths.DefaultDatabase;
        }

        if (!rawPath.StartsWith("./"))
        {
            return Path.GetFullPath(rawPath);
        }

        return Path.GetFullPath(rawPath);
    }

    /// <summary>
    /// Each run of characters outside a-z and 0-9 becomes one dash, and edge dashes are trimmed,
    /// with a cap of 48 characters. For example, "CQ WW / SSB" becomes "cq-ww-ssb", and a name
    /// without letters or digits becomes "log".
    /// </summary>
    public static string Slugify(string name)
    {
        var value = Regex.Replace((name ?? "").ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return string.IsNullOrEmpty(value) ? "log" : value[..Math.Min(48, value.Length)].Trim('-');
    }

    private LogEntry? GetUnlocked(string slug)
    {
        return _logs.FirstOrDefault(l => l.Slug.Equals(slug, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads _logs, so callers hold the lock. With "cq-ww" and "cq-ww-2" taken (case ignored), the
    /// result is "cq-ww-3".
    /// </summary>
    private string UniqueSlug(string baseSlug)
    {
        string candidate = baseSlug;
        var i = 2;
        var existing = _logs.Select(l => l.Slug).ToHashSet(StringComparer.OrdinalIgnoreCase);
        while (existing.Contains(candidate))
        {
            candidate = $"{baseSlug}-{i}";
            i++;
        }
        return candidate;
    }

    /// <summary>
    /// Entries without a non-blank slug are dropped. Otherwise a missing name becomes the slug,
    /// kind becomes "general" and path becomes empty. Locked is set only by a JSON true. Malformed
    /// JSON empties the list so Ensure rebuilds main.
    /// </summary>
    private void LoadUnlocked()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(_registryPath));
            var root = doc.RootElement;
            _active = root.TryGetProperty("active", out var a) ? (a.GetString() ?? "main") : "main";
            _logs = [];
            if (root.TryGetProperty("logs", out var logs) && logs.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in logs.EnumerateArray())
                {
                    var slugValue = entry.TryGetProperty("slug", out var s) ? s.GetString() : null;
                    var slug = slugValue ?? "";
                    if (string.IsNullOrWhiteSpace(slug))
                    {
                        continue;
                    }

                    _logs.Add(new LogEntry(
                        Slug: slug,
                        Name: entry.TryGetProperty("name", out var n) ? (n.GetString() ?? slug) : slug,
                        Kind: entry.TryGetProperty("kind", out var k) ? (k.GetString() ?? "general") : "general",
                        Path: entry.TryGetProperty("path", out var p) ? (p.GetString() ?? "") : "",
                        Locked: entry.TryGetProperty("locked", out var l) && l.ValueKind == JsonValueKind.True));
                }
            }
        }
        catch (JsonException)
        {
            _logs = [];
            _active = "main";
        }
    }

    /// <summary>
    /// The JSON goes to a .tmp file first and is then copied over the registry, so a failed write
    /// leaves the previous registry file in place.
    /// </summary>
    private void SaveUnlocked()
    {
        var payload = new
        {
            active = _active,
            logs = _logs.Select(l => new
            {
                slug = l.Slug,
                name = l.Name,
                kind = l.Kind,
                path = l.Path,
                locked = l.Locked,
            }),
        };
        var tmp = _registryPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(payload, Json));
        File.Copy(tmp, _registryPath, overwrite: true);
        File.Delete(tmp);
    }

    private static bool PathsEqual(string a, string b)
    {
        return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes the database with its -wal and -shm side files; an IOException on one file is
    /// swallowed so the rest are still tried.
    /// </summary>
    private static void TryDeleteSqlite(string path)
    {
        foreach (var candidate in new[] { path, path + "-wal", path + "-shm" })
        {
            try
            {
                if (File.Exists(candidate))
                {
                    File.Delete(candidate);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
