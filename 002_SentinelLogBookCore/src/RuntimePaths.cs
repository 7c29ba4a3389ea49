namespace SentinelLogBook.Core;

/// <summary>
/// Where the logbook keeps its files. Root is SENTINEL_LOGBOOK (the daemon sets it to its own folder);
/// without it the working directory stands in, as the legacy default ./data/runtime/sentinellogbook.db shows.
/// Layout: Root/data (catalogs, backups) and Root/data/runtime (databases, keys, settings, jobs).
/// The SQLite state (accounts database and per-user logs) lives in runtime/sqlite-state once a master
/// restore has created it, else in runtime itself; EnterSqliteState points it elsewhere for a while.
/// </summary>
public static class RuntimePaths
{
    private const string SqliteStateName = "sqlite-state";
    private static readonly AsyncLocal<string?> StateOverride = new();

    public static string Root => (Environment.GetEnvironmentVariable("SENTINEL_LOGBOOK") ?? "").Trim();

    private static string Base => Root.Length > 0 ? Path.GetFullPath(Root) : Directory.GetCurrentDirectory();

    public static string DataDir => Path.Combine(Base, "data");
    public static string RuntimeDir => Path.Combine(DataDir, "runtime");
    public static string DefaultDatabase => Path.Combine(RuntimeDir, "sentinellogbook.db");
    public static string ApiKeyFile => Path.Combine(RuntimeDir, "api_key.enc");
    public static string LegacyMasterKeyFile => Path.Combine(RuntimeDir, "master.key");
    public static string ProtectedKeyFallbackFile => Path.Combine(RuntimeDir, "master.key.wrapped");
    public static string LogsDir => Path.Combine(RuntimeDir, "logs");
    public static string LogsRegistryFile => Path.Combine(RuntimeDir, "logs.json");
    public static string OfficialCatalogDir => Path.Combine(DataDir, "catalogs", "official");
    /// <summary>SENTINEL_BACKUP_DIR (set by a server's bootstrap) when given, else Root/data/backups.</summary>
    public static string BackupDir => Environment.GetEnvironmentVariable("SENTINEL_BACKUP_DIR") is { } dir && !string.IsNullOrWhiteSpace(dir)
        ? Path.GetFullPath(dir.Trim()) : Path.Combine(DataDir, "backups");
    public static string JobsDir => Path.Combine(RuntimeDir, "jobs");
    public static string SchedulerStateFile => Path.Combine(RuntimeDir, "scheduler.json");
    public static string SettingsFile => Path.Combine(RuntimeDir, "settings.json");

    /// <summary>The folder holding the accounts database and the users' logs.</summary>
    private static string SqliteStateDir
    {
        get
        {
            if (StateOverride.Value is { } over) return over;
            var live = Path.Combine(RuntimeDir, SqliteStateName);
            return Directory.Exists(live) ? live : RuntimeDir;
        }
    }

    public static string AccountsDatabase => Path.Combine(SqliteStateDir, "accounts.db");
    public static string UserDataRoot => Path.Combine(SqliteStateDir, "users");
    public static string UserLogsDir(Guid userId) => Path.Combine(UserDataRoot, userId.ToString("N"), "logs");
    public static string UserMasterDbPath(Guid userId) => Path.Combine(UserDataRoot, userId.ToString("N"), "master.db");
    public static string DeletedLogBackupsDir(Guid userId) => Path.Combine(BackupDir, "deleted-logs", userId.ToString("N"));

    public static void EnsureRuntime()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(RuntimeDir);
    }

    /// <summary>Until the returned scope is disposed, the SQLite state of this flow resolves under root.</summary>
    public static IDisposable EnterSqliteState(string root)
    {
        var previous = StateOverride.Value;
        StateOverride.Value = Path.GetFullPath(root);
        return new Scope(() => StateOverride.Value = previous);
    }

    /// <summary>A path recorded under another SQLite state folder of this runtime (the runtime itself,
    /// sqlite-state, or a restore's staging folder) moved to the same place under the current one.
    /// Paths outside the runtime come back unchanged.</summary>
    public static string RebasePathIntoSqliteState(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;
        var relative = RelativeToState(path);
        if (relative is null) return path;
        var rebased = Path.Combine(SqliteStateDir, relative);
        return string.Equals(Path.GetFullPath(path), rebased, StringComparison.Ordinal) ? path : rebased;
    }

    /// <summary>Moves a user's log file recorded at an older SQLite state location into the current one
    /// when only the old file exists. True when a file moved.</summary>
    public static bool AdoptLegacyUserLogIfNeeded(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var target = RebasePathIntoSqliteState(path);
        if (string.Equals(target, path, StringComparison.Ordinal) || File.Exists(target) || !File.Exists(path)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Move(path, target);
        foreach (var side in new[] { "-wal", "-shm" })
            if (File.Exists(path + side)) File.Move(path + side, target + side, overwrite: true);
        return true;
    }

    /// <summary>After a crash between moving sqlite-state away and putting the new one in place,
    /// moves the newest set-aside state back.</summary>
    public static void RecoverInterruptedSqliteSwap()
    {
        var live = Path.Combine(RuntimeDir, SqliteStateName);
        if (Directory.Exists(live) || !Directory.Exists(RuntimeDir)) return;
        var old = new DirectoryInfo(RuntimeDir).GetDirectories(".slb-old-*")
            .OrderByDescending(d => d.LastWriteTimeUtc).FirstOrDefault();
        old?.MoveTo(live);
    }

    /// <summary>Creates the backup folder and returns its full path; refuses, when a separate device is
    /// required, a folder on the runtime's own device.</summary>
    public static string EnsureBackupStorage(string dir, bool requireSeparateDevice)
    {
        var full = Path.GetFullPath(string.IsNullOrWhiteSpace(dir) ? BackupDir : dir);
        Directory.CreateDirectory(full);
        if (requireSeparateDevice && BackupSharesRuntimeDevice(full))
            throw new InvalidOperationException("backup folder must be on another device than the runtime data: " + full);
        return full;
    }

    /// <summary>Whether a folder sits on the same mounted volume as the runtime data.</summary>
    public static bool BackupSharesRuntimeDevice(string dir) =>
        string.Equals(VolumeOf(Path.GetFullPath(dir)), VolumeOf(Path.GetFullPath(RuntimeDir)), StringComparison.Ordinal);

    private static string VolumeOf(string path)
    {
        var best = "";
        foreach (var drive in DriveInfo.GetDrives())
        {
            var root = drive.RootDirectory.FullName;
            if (path.StartsWith(root, StringComparison.Ordinal) && root.Length > best.Length) best = root;
        }
        return best;
    }

    private static string? RelativeToState(string path)
    {
        var full = Path.GetFullPath(path);
        var runtime = Path.GetFullPath(RuntimeDir) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(runtime, StringComparison.Ordinal)) return null;
        var rest = full[runtime.Length..];
        var first = rest.Split(Path.DirectorySeparatorChar)[0];
        if (rest.Length > first.Length && (first == SqliteStateName
            || first.StartsWith(".slb-next-", StringComparison.Ordinal) || first.StartsWith(".slb-old-", StringComparison.Ordinal)))
            rest = rest[(first.Length + 1)..];
        var top = rest.Split(Path.DirectorySeparatorChar)[0];
        return top is "users" or "accounts.db" ? rest : null;
    }

    private sealed class Scope(Action leave) : IDisposable
    {
        public void Dispose() => leave();
    }
}
