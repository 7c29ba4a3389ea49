namespace HamCommandCenter.Core;

/// Constant identity of Ham Console: name, version, data folders and default endpoints.
/// The program used to be called DX Cockpit; the legacy folder and database names are kept for migration.
public static class AppInfo
{
    public const string Name = "Ham Console";
    public const string Organization = "HamCommandCenter";
    /// Legacy data folder (previous program name). The state protector and any other
    /// surface still pinned to the folder name check both roots.
    public const string LegacyOrganization = "DxCockpit";
    public const string Version = "3.0.45";

    /// User-Agent sent to external services. It identifies the application, not the
    /// individual operator, and is the same for every user of this version.
    public const string UserAgent = $"HamConsole/{Version} (amateur-radio; retrieve-query)";
    public const string Publisher = "Lakeside Radio Works";
    public const string Byline = "by Lakeside Radio Works";

    /// Contact address given to external registries queried on the user's behalf.
    public const string PskAppContact = "contact@lakeside-radio.example";

    public const string DatabaseFile = "hamcommandcenter.sqlite";
    public const string LegacyDatabaseFile = "dxcockpit.sqlite";

    /// Official spot source and its API endpoint.
    public const string OfficialSpotSource = "DX Summit (OH8X)";
    public const string OfficialSpotUrl = "https://dxsummit.fi/api/v1/spots";

    public const int WsjtxUdpPort = 2237;
    public const string DefaultClusterHost = "dxc.w4mya.us";
    public const int DefaultClusterPort = 7373;
    public const string DefaultRbnHost = "telnet.reversebeacon.net";
    public const int DefaultRbnPort = 7000;
    public const int MaxSpots = 240;
    public const int SpotTtlMinutes = 45;

    public const string DefaultHamLogUrl = "http://127.0.0.1:8000";
    public const string DefaultHamLogKey = "dev-key-change-me";
    public const string DefaultCatHost = "127.0.0.1";
    public const int DefaultHamlibPort = 4532;
    public const string DefaultPowerUri = "tcp://127.0.0.1:8123";

    /// <summary>
    /// Returns the current data root, creating it and its fixed subfolders on every call. The
    /// legacy folder is moved into place only while the current root is missing, so the move is
    /// attempted until one succeeds or a current root appears.
    /// </summary>
    public static string DataRoot()
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var root = Path.Combine(programData, Organization);
        var legacyRoot = Path.Combine(programData, LegacyOrganization);
        if (!Directory.Exists(root) && Directory.Exists(legacyRoot))
        {
            // Migration aid: reuse the previous app's installation data if it exists.
            // If the move fails, the legacy folder remains as it was.
            try { Directory.Move(legacyRoot, root); }
            catch { /* no es fatal: se usará la nueva ruta vacía */ }
        }
        // Runs whether or not the move succeeded, so callers always get an existing folder, which
        // may be empty if the move failed.
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(Path.Combine(root, "maps"));
        Directory.CreateDirectory(Path.Combine(root, "tiles"));
        Directory.CreateDirectory(Path.Combine(root, "log"));
        // Folder for the bundled CAT server (Hamlib) binaries.
        Directory.CreateDirectory(Path.Combine(root, "hamlib", "bin"));
        return root;
    }

    /// <summary>
    /// Prefers the database under the current name in the current root. When it is absent, a legacy
    /// database is copied into place, or used in place if the copy fails.
    /// </summary>
    public static string DatabasePath()
    {
        var path = Path.Combine(DataRoot(), DatabaseFile);
        if (File.Exists(path)) return path;
        // No database under the current name: move orphaned -wal/-shm files aside first,
        // then try to copy a legacy database into place.
        SetAsideOrphans(path);
        // Candidates are tried in order and the first existing file wins; later candidates are not
        // looked at.
        foreach (var candidate in LegacyDatabaseCandidates())
        {
            if (!File.Exists(candidate)) continue;
            var walCopied = false;
            try
            {
                var wal = candidate + "-wal";
                // The -wal is copied before the main file so that changes not yet checkpointed
                // travel with it. Overwrite is off so that a -wal belonging to a database created
                // meanwhile is never replaced.
                if (File.Exists(wal)) { File.Copy(wal, path + "-wal", overwrite: false); walCopied = true; }
                // Overwrite is off: if the main file has appeared meanwhile, this throws and the
                // legacy file is used instead of replacing the existing one.
                File.Copy(candidate, path, overwrite: false);
                return path;
            }
            catch
            {
                // Best-effort cleanup of the -wal copied here, if any; the legacy file stays intact
                // and is used in place.
                if (walCopied) { try { File.Delete(path + "-wal"); } catch { } }
                // The current name stays absent here, so the next call tries the migration again.
                return candidate;
            }
        }
        return path;
    }

    /// <summary>
    /// When the main database file is missing, renames any orphaned <c>-wal</c>/<c>-shm</c>
    /// files next to it aside (or deletes them if the rename fails), so a fresh open
    /// doesn't replay them.
    /// </summary>
    internal static void SetAsideOrphans(string mainFile)
    {
        // With a main file present, its -wal and -shm belong to it and must stay where they are.
        if (File.Exists(mainFile)) return;
        // A UTC stamp with invariant culture, so the suffix does not depend on locale or time
        // zone.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        foreach (var suffix in new[] { "-wal", "-shm" })
        {
            var src = mainFile + suffix;
            if (!File.Exists(src)) continue;
            // Overwrite is allowed so that a second set-aside within the same second replaces the
            // earlier one instead of failing.
            try { File.Move(src, src + ".orphan-" + stamp, overwrite: true); }
            catch
            {
                try { File.Delete(src); } catch { }
            }
        }
    }

    /// <summary>
    /// Installation roots that carry the program's state (books, settings, identity).
    /// Both the current <see cref="Organization"/> root and the
    /// <see cref="LegacyOrganization"/> root are returned.
    /// </summary>
    public static IEnumerable<string> ProtectorRoots()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return Path.Combine(appData, Organization);
        yield return Path.Combine(appData, LegacyOrganization);
    }

    /// <summary>
    /// Order: the legacy file name in the current root, then the legacy root with the legacy name,
    /// then the legacy root with the current name.
    /// </summary>
    private static IEnumerable<string> LegacyDatabaseCandidates()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var root = Path.Combine(appData, Organization);
        var legacy = Path.Combine(appData, LegacyOrganization);
        yield return Path.Combine(root, LegacyDatabaseFile);
        yield return Path.Combine(legacy, LegacyDatabaseFile);
        yield return Path.Combine(legacy, DatabaseFile);
    }

    /// Opens a URI through the shell, falling back to the desktop's opener
    /// (xdg-open on Linux, open on macOS).
    public static bool TryOpenUri(string uri)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            { FileName = uri, UseShellExecute = true });
            return true;
        }
        catch { return TryOpenWithDesktop(uri); }
    }

    /// Selects the file in the file manager (Windows: explorer /select).
    public static bool TryReveal(string path)
    {
        try
        {
            // Only Windows has the select form. Elsewhere, or when explorer fails, the containing
            // folder is opened instead.
            if (OperatingSystem.IsWindows())
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                { FileName = "explorer.exe", Arguments = $"/select,\"{path}\"", UseShellExecute = true });
                return true;
            }
        }
        catch { }
        // GetDirectoryName returns null for a root path; in that case the path itself is opened.
        return TryOpenFile(Path.GetDirectoryName(path) ?? path);
    }

    /// Opens a FILE with its associated application (a PDF with the PDF viewer),
    /// same chain as <see cref="TryOpenUri"/>.
    public static bool TryOpenFile(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            { FileName = path, UseShellExecute = true });
            return true;
        }
        catch { return TryOpenWithDesktop(path); }
    }

    /// Fallback: asks the desktop to open the target directly
    /// (Linux via xdg-open, macOS via open). Best-effort; returns false elsewhere.
    private static bool TryOpenWithDesktop(string target)
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                { FileName = "xdg-open", ArgumentList = { target }, UseShellExecute = false });
                return true;
            }
            if (OperatingSystem.IsMacOS())
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                { FileName = "open", ArgumentList = { target }, UseShellExecute = false });
                return true;
            }
        }
        catch { }
        return false;
    }
}
