using System.Globalization;

namespace HamCommandCenter.Core;

/// <summary>
/// Automatic backup of the book, made by the program itself.
///
/// <para>
/// It runs at start, once per version: when the recorded version differs from the
/// running one, the files are copied into a new timestamped folder under
/// <see cref="FolderName"/>, so there is one copy before each update.
/// </para>
///
/// <para>
/// <b>What it copies:</b> using a shared-mode read (the engine can keep the database open),
/// the main book and its <c>-wal</c>, and from <c>sentinel/data/runtime</c> the
/// <c>*.db</c>, <c>*.db-wal</c> and <c>settings.json</c> files.
/// </para>
/// </summary>
public static class BookBackup
{
    /// <summary>Copies kept.</summary>
    public const int Keep = 5;
    /// <summary>Folder under the data root.</summary>
    public const string FolderName = "backups";
    /// <summary>Marker of the version already backed up.</summary>
    private const string Marker = "last-version.txt";

    /// <summary>Run at start. Never throws: a failed backup doesn't stop the application.</summary>
    public static string? RunAtStart()
    {
        try
        {
            var made = Run(AppInfo.DataRoot(), AppInfo.Version, DateTime.UtcNow);
            if (made is not null)
                new Radio.EngineLog().Write("book: version change, book copied to " + made);
            return made;
        }
        catch (Exception ex)
        {
            try { new Radio.EngineLog().Write("book: the backup before this version failed: " + ex.Message); }
            catch { }
            return null;
        }
    }

    /// <summary>The testable core, with the version and the date as parameters.</summary>
    public static string? Run(string dataRoot, string version, DateTime utcNow)
    {
        var backups = Path.Combine(dataRoot, FolderName);
        var marker = Path.Combine(backups, Marker);
        var done = "";
        // An unreadable marker counts as no previous version, so a copy is made.
        try { if (File.Exists(marker)) done = File.ReadAllText(marker).Trim(); } catch { }

        if (string.Equals(done, version, StringComparison.Ordinal)) return null;   // already backed up

        // Folder name: UTC stamp, "Z-", previous version (or "previa" when none was recorded),
        // "-a-", new version. For example, 3.0.44 to 3.0.45 ends in "Z-3.0.44-a-3.0.45".
        var dest = Path.Combine(backups, utcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                                         + "Z-" + Safe(done.Length > 0 ? done : "previa") + "-a-" + Safe(version));

        int copied = 0;
        // 1. the main book and, if it exists, its WAL, both read in shared mode.
        foreach (var name in new[] { AppInfo.DatabaseFile, AppInfo.DatabaseFile + "-wal" })
            copied += CopyShared(Path.Combine(dataRoot, name), Path.Combine(dest, name));
        // 2. Sentinel runtime state: DBs (with -wal included) and settings.
        var sentinelRoot = Path.Combine(dataRoot, "sentinel", "data", "runtime");
        if (Directory.Exists(sentinelRoot))
            foreach (var f in Directory.EnumerateFiles(sentinelRoot, "*", SearchOption.AllDirectories))
            {
                var n = Path.GetFileName(f);
                if (n.EndsWith(".db", StringComparison.OrdinalIgnoreCase)
                    || n.EndsWith(".db-wal", StringComparison.OrdinalIgnoreCase)
                    || n.Equals("settings.json", StringComparison.OrdinalIgnoreCase))
                    copied += CopyShared(f, Path.Combine(dest, "sentinel", Path.GetRelativePath(sentinelRoot, f)));
            }

        Directory.CreateDirectory(backups);
        // The marker is written only after the copies. If a copy throws, the marker keeps the old
        // version and the backup is retried at the next start.
        File.WriteAllText(marker, version);

        if (copied == 0)
        {
            // Version change without a book yet (a fresh installation): the version is recorded,
            // but no empty copy is kept.
            try { if (Directory.Exists(dest)) Directory.Delete(dest, recursive: true); } catch { }
            return null;
        }
        // Pruning runs only after a real copy, so runs that copy nothing never remove older
        // backups.
        Prune(backups);
        return dest;
    }

    private static string Safe(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }

    /// <summary>Shared-mode copy: open the original with <c>FileShare.ReadWrite</c> and
    /// duplicate the stream, overwriting any existing destination. Missing source is a quiet
    /// zero.</summary>
    private static int CopyShared(string from, string to)
    {
        if (!File.Exists(from)) return 0;
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        // Sharing read, write and delete lets the file open while the engine holds it for writing.
        // The copy reflects whatever is on disk at that moment.
        using var src = new FileStream(from, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // FileMode.Create truncates an existing destination, so a rerun into the same folder
        // replaces earlier files.
        using var dst = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None);
        src.CopyTo(dst);
        return 1;
    }

    /// <summary>Keeps the newest <see cref="Keep"/> copies. The names start with a timestamp,
    /// so lexicographic order equals chronological order.</summary>
    private static void Prune(string root)
    {
        // Only folders whose names start with a digit and are longer than 16 characters count. The
        // 15-character stamp plus "Z-" passes, while any other folder under backups is never
        // pruned.
        var old = new DirectoryInfo(root).GetDirectories()
            .Where(d => d.Name.Length > 16 && char.IsDigit(d.Name[0]))
            .OrderByDescending(d => d.Name, StringComparer.Ordinal)
            .Skip(Keep);
        foreach (var d in old)
        {
            try { d.Delete(recursive: true); } catch { /* si se escapa, la próxima pasada lo coge */ }
        }
    }
}
