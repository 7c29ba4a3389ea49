/*
 * Backs up, lists, purges, restores and optimises logbook databases under one backup root.
 * BackupAsync picks target logs from the caller's operator session, the account store or the
 * registry. It writes ADIF exports into <root>/<slug>/<stamp> folders and SQLite copies into
 * <root>/db/<slug>-<stamp>.db, then runs the retention purge after an "all" run. Stamps are either
 * a sortable UTC timestamp or, in station mode, a weekday name, so each weekday slot is cleared
 * and rewritten every week. RestoreAsync accepts only paths under the backup root, and
 * RestoreUploadAsync saves an upload into the uploads folder before passing it to RestoreAsync.
 */
using System.Data;
using System.Text.Json;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Adif;
using SentinelLogBook.Core.Logs;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Core.Vault;
using SentinelLogBook.Data;
using SentinelLogBook.Data.HotPath;
using SentinelLogBook.Data.Vault;
using SentinelLogBook.Host.Settings;
using System.Security.Cryptography;
using SentinelLogBook.Data.Entities;
using Microsoft.EntityFrameworkCore;
using System.IO.Compression;
using Microsoft.AspNetCore.Http;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Data.Seed;

namespace SentinelLogBook.Host.Services;

/// <summary>
/// Station Vault — multi-log backup, retention purge, restore and optimisation.
/// SQLite logs are copied online and integrity-checked; PostgreSQL is dumped
/// with pg_dump.
/// </summary>
public sealed class VaultService(
    LogbookDbContext db,
    LogRegistry registry,
    SettingsStore settings,
    QsoIngestService ingest,
    AccountService accounts,
    StationDesk desk,
    IHttpContextAccessor http)
{
    /// <summary>Resolved backup destination (absolute).</summary>
    public string BackupRoot
    {
        get
        {
            // When SENTINEL_BACKUP_DIR holds any non-blank value, the settings value is ignored
            // and RuntimePaths.BackupDir is used.
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SENTINEL_BACKUP_DIR")))
                return RuntimePaths.BackupDir;
            var configured = settings.Current.BackupDir;
            // A blank setting, or the literal "data/backups", also falls back to
            // RuntimePaths.BackupDir instead of being resolved against the root.
            if (string.IsNullOrWhiteSpace(configured) || configured == "data/backups")
                return RuntimePaths.BackupDir;
            // A relative setting such as "nas/backups" resolves to <Root>/nas/backups, normalised
            // by GetFullPath, while an absolute setting is returned unchanged.
            if (!Path.IsPathRooted(configured))
                return Path.GetFullPath(Path.Combine(RuntimePaths.Root, configured));
            return configured;
        }
    }

    /// <summary>Back up the current operator's logbooks; anonymous callers on a
    /// multi-user host back up every owned logbook, otherwise the registry's logs.</summary>
    public async Task<VaultResult> BackupAsync(string scope, string kind, CancellationToken ct)
    {
        // A blank scope means "all" and a blank kind means "both"; values are trimmed and
        // lower-cased so the exact comparisons below match, and an unrecognised kind writes
        // nothing for any log.
        scope = string.IsNullOrWhiteSpace(scope) ? "all" : scope.Trim().ToLowerInvariant();
        kind = string.IsNullOrWhiteSpace(kind) ? "both" : kind.Trim().ToLowerInvariant();

        // In station mode a Wednesday run gets the stamp "wednesday"; otherwise the
        // yyyyMMddTHHmmssZ form sorts lexically in time order, which the non-station purge depends
        // on.
        string stamp = StationMode.Enabled
            ? WeekdayStamp(DateTime.UtcNow)
            : DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ");
        var files = new List<VaultFile>();
        var errors = new List<string>();

        // Storage is prepared once per run, with the setting that asks for backups to sit on a
        // separate device.
        RuntimePaths.EnsureBackupStorage(BackupRoot, settings.Current.BackupRequireSeparateDevice);
        /* Prefer the authenticated user session from the ambient HttpContext,
           then the station desk. */
        var op = CurrentOperator();
        // Targets come from one of three sources: the operator's accessible logs, every owned log
        // when users exist but nobody is signed in, or the registry.
        List<LogEntry> targets;
        if (op is not null)
        {
            // With scope "one", the list is narrowed to the log whose slug matches the session
            // slug, ignoring case. If none matches, the list is empty and the run writes nothing
            // but still reports success.
            var accessible = (await accounts.ListAccessibleAsync(op.UserId, ct)).ToList();
            targets = scope == "one"
                ? accessible.Where(l => l.Slug.Equals(op.Slug, StringComparison.OrdinalIgnoreCase)).ToList()
                : accessible;
        }
        else if (await accounts.HasUsersAsync(ct))
        {
            /* Anonymous → every owned logbook (all users). */
            var all = (await accounts.ListAllOwnedLogEntriesAsync(ct)).ToList();
            // Anonymous callers on a multi-user host narrow scope "one" by the registry's active
            // slug, matched against all owned logs.
            targets = scope == "one"
                ? all.Where(l => l.Slug.Equals(registry.ActiveSlug, StringComparison.OrdinalIgnoreCase)).ToList()
                : all;
        }
        else
            targets = scope == "one" ? new List<LogEntry> { registry.Active } : registry.All.ToList();

        // Each log and each kind is handled on its own. A failure is added to errors and the
        // activity log and the loop continues, while cancellation is rethrown only when this token
        // was actually cancelled.
        foreach (var log in targets)
        {
            // The weekday folder and db copy for this slug are deleted first, so this week's run
            // replaces last week's same-day files instead of mixing with them.
            if (StationMode.Enabled)
                ClearWeekdaySlot(log.Slug, stamp);
            if (kind is "adif" or "both")
            {
                try { files.AddRange(await BackupAdifAsync(log, stamp, ct)); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    errors.Add($"{log.Slug} adif: {ex.Message}");
                    ActivityLog.Write("vault", $"backup warning · {log.Slug} adif · {ex.Message}");
                }
            }
            if (kind is "database" or "both")
            {
                try
                {
                    // A null result means the log has no SQLite file and no PostgreSQL dump
                    // applies, so nothing is added and no error is recorded.
                    var dbf = await BackupDatabaseAsync(log, stamp, ct);
                    if (dbf is not null) files.Add(dbf);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    errors.Add($"{log.Slug} database: {ex.Message}");
                    ActivityLog.Write("vault", $"backup warning · {log.Slug} database · {ex.Message}");
                }
            }
        }

        // Auto-purge old cycles after a full safety pass (never on a single-log run).
        if (scope == "all")
            await PurgeOldBackupsAsync(ct);

        var note = errors.Count == 0 ? null : string.Join(" | ", errors);
        // Success is true when at least one file was written or there were no targets. With two
        // logs where only one ADIF export fails, the result is still ok, and the note reads
        // "<slug> adif: <message>".
        return new VaultResult(files.Count > 0 || targets.Count == 0, stamp, scope, files, note);
    }

    /// <summary>Restore from an ADIF/DB backup path inside the backup directory.</summary>
    public async Task<VaultResult> RestoreAsync(RestoreRequest request, CancellationToken ct)
    {
        var path = Path.GetFullPath(request.Path ?? "");
        // GetFullPath collapses ".." segments before the check, so "<root>/../x" is rejected.
        // Requiring a separator after the root stops a sibling such as "<root>-old/x" from passing
        // on a plain prefix match, and the match ignores case.
        if (!path.Equals(Path.GetFullPath(BackupRoot), StringComparison.OrdinalIgnoreCase)
            && !path.StartsWith(Path.GetFullPath(BackupRoot) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)
            && !path.StartsWith(Path.GetFullPath(BackupRoot) + Path.AltDirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            return new VaultResult(false, "", "restore", Array.Empty<VaultFile>(),
                "path must be inside the backup directory");
        if (!File.Exists(path)) return new VaultResult(false, "", "restore", Array.Empty<VaultFile>(), "file not found");

        // SLB archives are refused here even though they sit inside the backup root.
        if (SlbArchive.IsSlbPath(path))
            return new VaultResult(false, "", "restore", Array.Empty<VaultFile>(),
                "SLB v2 files must be imported through the authenticated user or sysop migration endpoint");

        // The extension alone decides the route: .adi/.adif files are imported as records, and
        // every other file is treated as a SQLite database.
        if (path.EndsWith(".adi", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".adif", StringComparison.OrdinalIgnoreCase))
        {
            /* ADIF imports into the organization of the active log database. */
            var text = await File.ReadAllTextAsync(path, ct);
            // Records go into the organisation required from the injected context, not into the
            // log named by the file; n is the count returned by the import.
            var org = await db.Organizations.AsNoTracking().RequireAsync(ct);
            var n = await ingest.ImportAdifAsync(org.Id, text, "restore", ct);
            return new VaultResult(true, DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ"), "adif",
                new[] { new VaultFile("adif", registry.ActiveSlug, path, new FileInfo(path).Length, "") },
                $"imported {n} records into {registry.ActiveSlug}");
        }

        // A database file must report exactly "ok" (any case) before it is attached anywhere; any
        // other integrity text is returned in the message.
        var integrity = await SqliteVault.IntegrityCheckAsync(path, ct);
        if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
            return new VaultResult(false, "", "restore", Array.Empty<VaultFile>(), $"integrity_check: {integrity}");

        // Mode defaults to "attach"; only "replace" is special-cased, and any other value behaves
        // like attach.
        var mode = (request.Mode ?? "attach").Trim().ToLowerInvariant();
        // When neither the request session nor the station desk supplies an operator, the account
        // service's default operator is tried before falling back to the registry path.
        var op = CurrentOperator() ?? await accounts.ResolveDefaultOperatorAsync(ct);
        if (op is not null)
        {
            /* With an operator, the restored database becomes an account-owned log. */
            try
            {
                // Replace swaps the user's selected database for this file. Attach imports it as a
                // new owned log named by request.Name or the file stem, with the requested slug.
                var owned = mode == "replace"
                    ? await accounts.ReplaceSelectedDatabaseAsync(op.UserId, path, ct, null, null, null)
                    : await accounts.ImportOwnedDatabaseAsync(op.UserId, request.Name ?? Path.GetFileNameWithoutExtension(path), "general", path, request.Slug, false, ct);
                // When a request is in progress, the new log path is left in HttpContext.Items
                // under "sentinel.logPath" for later code in that request.
                if (http.HttpContext is { } ctx) ctx.Items["sentinel.logPath"] = owned.Path;
                ActivityLog.Write("vault", $"restore db · {mode} · {owned.Slug} · user {op.Username}");
                return new VaultResult(true, DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ"), mode,
                    new[] { new VaultFile("database", owned.Slug, owned.Path, new FileInfo(owned.Path).Length, SqliteVault.Sha256File(owned.Path)) },
                    mode == "replace"
                        ? $"replaced account log '{owned.Slug}' with imported database"
                        : $"attached as account log '{owned.Slug}' (select it in DATABASE)");
            }
            catch (Exception ex) { return new VaultResult(false, "", mode, Array.Empty<VaultFile>(), ex.Message); }
        }

        if (mode == "replace")
        {
            // Without an operator, replace first copies the active log's database with scope
            // "one", which skips the purge. Its result is not inspected before the switch.
            await BackupAsync("one", "database", ct);
        }
        var name = string.IsNullOrWhiteSpace(request.Name)
            ? $"{registry.Active.Name} restored {DateTime.UtcNow:yyyy-MM-dd HH:mm}"
            : request.Name.Trim();
        // This variable holds a kind, not a slug. It is the active log's kind when no slug is
        // requested, else the kind of the registry entry with that slug, or "general" when no
        // entry exists.
        var slug = string.IsNullOrWhiteSpace(request.Slug)
            ? registry.Active.Kind   // same kind as the active log
            : registry.Get(request.Slug)?.Kind ?? "general";
        var entry = registry.Attach(name, path, slug, request.Slug);
        // The attached file is opened and seeded before it can become active, so even a database
        // with missing seed data is brought up to the expected baseline.
        await using (var probe = LogbookContextFactory.OpenSqlite(entry.Path))
            await DatabaseSeeder.EnsureAsync(probe, ct);
        // Only replace changes the active log; attach leaves it as it was, which the message
        // reports.
        if (mode == "replace") registry.SetActive(entry.Slug);

        return new VaultResult(true, DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ"), mode,
            new[] { new VaultFile("database", entry.Slug, entry.Path, new FileInfo(entry.Path).Length, SqliteVault.Sha256File(entry.Path)) },
            mode == "replace"
                ? $"current log preserved as a backup; active is now {entry.Slug}"
                : $"attached as {entry.Slug} (active unchanged: {registry.ActiveSlug})");
    }

    /// <summary>Backup files may live in NAS, USB, etc. Save an upload to the
    /// backup uploads folder, then reuse the normal restore handler.</summary>
    public async Task<VaultResult> RestoreUploadAsync(
        Stream content,
        string? fileName,
        string mode,
        string? name,
        CancellationToken ct)
    {
        // A null stream or a blank file name is rejected before any storage is touched.
        if (content is null || string.IsNullOrWhiteSpace(fileName))
            return new VaultResult(false, "", "restore", Array.Empty<VaultFile>(), "file required");
        // A name without an extension is rejected because the extension later decides between the
        // ADIF and database routes.
        var ext = Path.GetExtension(fileName);
        if (string.IsNullOrWhiteSpace(ext))
            return new VaultResult(false, "", "restore", Array.Empty<VaultFile>(), "unknown file type");
        RuntimePaths.EnsureBackupStorage(BackupRoot, settings.Current.BackupRequireSeparateDevice);

        // Keep the original filename stem (sanitized) and its lower-cased extension.
        var stem = Sanitize(Path.GetFileNameWithoutExtension(fileName));
        // Uploads go under <root>/uploads, which keeps them inside the restore containment check
        // and outside the purge scan.
        var dir = Path.Combine(BackupRoot, "uploads");
        Directory.CreateDirectory(dir);
        // "My Log.ADI" becomes "<UTC stamp>-My_Log.adi". The lower-cased extension still matches
        // the ADIF check, and FileMode.Create overwrites an upload with the same name in the same
        // second.
        var dest = Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMddTHHmmssZ}-{stem}{ext.ToLowerInvariant()}");
        await using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
            await content.CopyToAsync(fs, ct);

        // The restore is called with the upload's mode and name and no requested slug.
        return await RestoreAsync(new RestoreRequest(dest, mode, name, null), ct);
    }

    private OperatorSession? CurrentOperator()
    {
        // An authenticated request session wins over the station desk, which is the fallback for
        // non-HTTP or anonymous calls.
        if (http.HttpContext is { } ctx && AccountAuth.Current(ctx) is { } s) return s;
        return desk.Current;
    }

    /// <summary>Ask pg_dump, if present, for a logical dump of the PG database.</summary>
    public async Task<object> PgDumpAsync(CancellationToken ct)
    {
        var stamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ");
        // This public overload stamps the dump with the current UTC time and turns the private
        // overload's null result into an ok=false message.
        var result = await PgDumpAsync(stamp, ct);
        return result is null
            ? new { ok = false, message = "pg_dump failed or DATABASE_URL is not PostgreSQL" }
            : new { ok = true, file = result };
    }

    /// <summary>Checkpoint + VACUUM the active log.</summary>
    public async Task<object> OptimizeActiveAsync(CancellationToken ct)
    {
        var op = CurrentOperator();
        // An operator session's own SQLite file is optimised when present; otherwise the
        // registry's active log is used.
        var path = op?.SqlitePath ?? registry.Active.Path;
        var slug = op?.Slug ?? registry.ActiveSlug;
        if (!File.Exists(path))
            return new { ok = false, message = "no sqlite file" };
        var notes = await SqliteVault.OptimizeAsync(path, ct);
        return new { ok = true, notes, log = slug };
    }

    /// <summary>Remove oldest backup cycles beyond retention.</summary>
    public Task<VaultPurgeResult> PurgeOldBackupsAsync(CancellationToken ct)
    {
        // Retention is at least one cycle, so a setting of 0 or less keeps the newest cycle.
        // Station mode caps it at 7 because only seven weekday slots exist.
        var retain = Math.Max(1, settings.Current.BackupRetentionCount);
        if (StationMode.Enabled)
            retain = Math.Min(retain, 7);           // weekday-only rotation
        var root = BackupRoot;
        if (!Directory.Exists(root))
            return Task.FromResult(new VaultPurgeResult(true, 0, 0));

        // Each timestamp group: all files under that stamp in any slug + db/ blobs.
        var byStamp = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // Paths are grouped by stamp, so one cycle is deleted as a unit across every slug folder
        // and the db folder.
        void Track(string stamp, string path)
        {
            if (!byStamp.TryGetValue(stamp, out var list)) byStamp[stamp] = list = new List<string>();
            list.Add(path);
        }

        // Only <root>/<slug>/<stamp> folders are scanned. The db, uploads and exports folders are
        // skipped at the top level, so uploads and exports are never purged here.
        foreach (var slugDir in Directory.GetDirectories(root))
        {
            ct.ThrowIfCancellationRequested();
            var name = Path.GetFileName(slugDir);
            if (name.Equals("db", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("uploads", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("exports", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var stampDir in Directory.GetDirectories(slugDir))
            {
                var stamp = Path.GetFileName(stampDir);
                if (LooksLikeStamp(stamp)) Track(stamp, stampDir);
            }
        }
        var dbDir = Path.Combine(root, "db");
        if (Directory.Exists(dbDir))
            foreach (var f in Directory.GetFiles(dbDir, "*.db"))
            {
                var stem = Path.GetFileNameWithoutExtension(f);   // <slug>-<stamp>
                var dash = stem.LastIndexOf('-');
                // The stamp is the text after the last dash, so a slug containing dashes still
                // parses: "my-log-wednesday" gives "wednesday". A name with no dash uses the whole
                // stem.
                var stamp = dash < 0 ? stem : stem[(dash + 1)..];
                if (LooksLikeStamp(stamp)) Track(stamp, f);
            }

        List<string> purge;
        if (StationMode.Enabled)
        {
            // Keep at most `retain` weekday slots; purge every dated cycle.
            var weekday = byStamp.Keys.Where(LooksLikeWeekdayStamp).ToList();
            var dated = byStamp.Keys.Where(s => !LooksLikeWeekdayStamp(s)).ToList();
            // In station mode every dated (non-weekday) cycle is purged whatever the retention
            // count. The purge list starts as that dated list.
            purge = dated;
            if (weekday.Count > retain)
            {
                var now = DateTime.UtcNow;
                var today = WeekdayStamp(now);
                // Today's slot is always kept, and the other slots are then added in order of days
                // ago. With retain 3 on a Wednesday and all seven slots present, the keep set is
                // wednesday, tuesday and monday, and the other four are purged.
                var keepSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { today };
                foreach (var w in weekday.OrderBy(s => Enumerable.Range(0, 7).First(i =>
                             WeekdayStamp(now.AddDays(-i)).Equals(s, StringComparison.OrdinalIgnoreCase))))
                {
                    if (keepSet.Count >= retain) break;
                    keepSet.Add(w);
                }
                purge.AddRange(weekday.Where(d => !keepSet.Contains(d)));
            }
        }
        else
        {
            // Ordinal sorting of the timestamp stamps is chronological, so the oldest Count −
            // retain are purged; 12 cycles with retain 10 purge the first two. Weekday names sort
            // after digits, so they count as newest.
            if (byStamp.Count <= retain) return Task.FromResult(new VaultPurgeResult(true, 0, 0));
            var sortedStamps = byStamp.Keys.OrderBy(s => s, StringComparer.Ordinal).ToList();
            purge = sortedStamps.Take(sortedStamps.Count - retain).ToList();
        }
        if (purge.Count == 0) return Task.FromResult(new VaultPurgeResult(true, 0, 0));

        int purged = 0;
        long freed = 0;
        foreach (var stamp in purge)
        {
            // Each path of the stamp is measured and then deleted, recursively for folders. An
            // IOException leaves that path for a later run.
            if (!byStamp.TryGetValue(stamp, out var paths)) continue;
            foreach (var p in paths)
            {
                try
                {
                    if (Directory.Exists(p))
                    {
                        freed += Directory.GetFiles(p, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
                        Directory.Delete(p, true);
                    }
                    else if (File.Exists(p))
                    {
                        freed += new FileInfo(p).Length;
                        File.Delete(p);
                    }
                }
                catch (IOException) { /* file in use; try next run */ }
            }
            // The count is per stamp, so it rises even when some of that stamp's paths could not
            // be deleted.
            purged++;
        }

        if (purged > 0)
            ActivityLog.Write("vault", $"purge backups · retention={retain} cycle(s) · " +
                                       $"purged {purged} · freed {freed / (1024 * 1024)} MB");
        return Task.FromResult(new VaultPurgeResult(true, purged, freed));
    }

    /// <summary>
    /// Weekday stamps are lower-case English names taken from the UTC date, with Sunday as the
    /// default arm.
    /// </summary>
    internal static string WeekdayStamp(DateTime utc) => utc.DayOfWeek switch
    {
        DayOfWeek.Monday => "monday",
        DayOfWeek.Tuesday => "tuesday",
        DayOfWeek.Wednesday => "wednesday",
        DayOfWeek.Thursday => "thursday",
        DayOfWeek.Friday => "friday",
        DayOfWeek.Saturday => "saturday",
        _ => "sunday",
    };

    private static bool LooksLikeWeekdayStamp(string s) =>
        s.Equals("monday", StringComparison.OrdinalIgnoreCase) ||
        s.Equals("tuesday", StringComparison.OrdinalIgnoreCase) ||
        s.Equals("wednesday", StringComparison.OrdinalIgnoreCase) ||
        s.Equals("thursday", StringComparison.OrdinalIgnoreCase) ||
        s.Equals("friday", StringComparison.OrdinalIgnoreCase) ||
        s.Equals("saturday", StringComparison.OrdinalIgnoreCase) ||
        s.Equals("sunday", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Besides weekday names, any name whose first eight characters are digits counts as a stamp,
    /// so "12345678x" qualifies and "backup" does not.
    /// </summary>
    private static bool LooksLikeStamp(string s) =>
        LooksLikeWeekdayStamp(s) || (s.Length >= 8 && s[..8].All(char.IsDigit));

    private void ClearWeekdaySlot(string slug, string stamp)
    {
        // Timestamp stamps are never cleared; only weekday slots are reused.
        if (!LooksLikeWeekdayStamp(stamp)) return;
        var dir = Path.Combine(BackupRoot, slug, stamp);
        if (Directory.Exists(dir))
        {
            // IOExceptions are ignored so a locked file does not stop the backup; leftover files
            // are then overwritten or mixed with the new run.
            try { Directory.Delete(dir, true); }
            catch (IOException) { }
        }
        var blob = Path.Combine(BackupRoot, "db", slug + "-" + stamp + ".db");
        if (File.Exists(blob))
        {
            try { File.Delete(blob); }
            catch (IOException) { }
        }
    }

    /// <summary>Newest-first list (at most 200) of backup folders holding files, plus
    /// the ".db" copies in the db folder.</summary>
    public IReadOnlyList<BackupListItem> ListBackups()
    {
        var root = BackupRoot;
        if (!Directory.Exists(root)) return Array.Empty<BackupListItem>();
        var entries = new List<BackupListItem>();
        // Every folder at any depth that directly holds files is listed when its name is at least
        // eight characters or a weekday. "uploads" and "exports" have seven characters and are
        // skipped.
        foreach (var dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories))
        {
            var files = Directory.GetFiles(dir);
            if (files.Length == 0) continue;
            var stamp = Path.GetFileName(dir);
            if (stamp.Length < 8 && !LooksLikeWeekdayStamp(stamp)) continue;
            entries.Add(new BackupListItem(stamp, dir,
                files.Select(f => Path.GetFileName(f) ?? f).ToArray(),
                files.Sum(f => new FileInfo(f).Length)));
        }
        // Database copies stored in the db folder
        foreach (var dbFile in Directory.Exists(Path.Combine(root, "db"))
                     ? Directory.GetFiles(Path.Combine(root, "db"), "*.db")
                     : Array.Empty<string>())
        {
            // Db copies use their whole stem "<slug>-<stamp>" as the Stamp.
            entries.Add(new BackupListItem(Path.GetFileNameWithoutExtension(dbFile),
                dbFile, new[] { Path.GetFileName(dbFile) }, new FileInfo(dbFile).Length));
        }
        // Sorting uses the default string comparer on Stamp, so db copies order by slug text among
        // the folder stamps. Only the first 200 entries are returned.
        return entries.OrderByDescending(i => i.Stamp).Take(200).ToArray();
    }

    /// <summary>Write one log's QSO ledger as ADIF.</summary>
    private async Task WriteLogAdifAsync(LogEntry log, string destPath, CancellationToken ct)
    {
        // The active log is exported through the ingest service on the injected context. Other
        // logs are opened from their own SQLite files.
        if (string.Equals(log.Slug, registry.ActiveSlug, StringComparison.OrdinalIgnoreCase))
        {
            var org = await db.Organizations.AsNoTracking().RequireAsync(ct);
            var text = await ingest.ExportAdifAsync(org.Id, new QsoSearchQuery { Take = 0 }, ct);
            await File.WriteAllTextAsync(destPath, text, ct);
            return;
        }
        // A missing file or a database with no single organisation still produces an ADIF file,
        // just an empty one.
        if (!File.Exists(log.Path)) { await File.WriteAllTextAsync(destPath, "", ct); return; }
        await using var other = LogbookContextFactory.OpenSqlite(log.Path);
        // The connection is opened explicitly so the raw connection handed to QsoHotPath is
        // already open.
        await other.Database.OpenConnectionAsync(ct);
        var solo = await other.Organizations.AsNoTracking().FindSoloAsync(ct);
        if (solo is null) { await File.WriteAllTextAsync(destPath, "", ct); return; }
        var hotPath = new QsoHotPath(other.Database.GetDbConnection(), "sqlite");
        var snaps = await hotPath.LoadExportAsync(solo.Id, new QsoSearchQuery { Take = 0 }, ct);
        await using var stream = File.Create(destPath);
        await AdifLedger.WriteAsync(stream, snaps, ct);
    }

    private async Task<List<VaultFile>> BackupAdifAsync(LogEntry log, string stamp, CancellationToken ct)
    {
        var written = new List<VaultFile>();
        var outDir = Path.Combine(BackupRoot, log.Slug, stamp);
        Directory.CreateDirectory(outDir);

        // The active log gets one file per logbook, named from the sanitised logbook name, plus
        // the all.adi aggregate.
        if (string.Equals(log.Slug, registry.ActiveSlug, StringComparison.OrdinalIgnoreCase))
        {
            var org = await db.Organizations.AsNoTracking().RequireAsync(ct);
            var books = await db.Logbooks.AsNoTracking()
                .Where(l => l.OrganizationId == org.Id).ToListAsync(ct);
            foreach (var book in books)
            {
                var text = await ingest.ExportAdifAsync(org.Id, new QsoSearchQuery
                {
                    LogbookId = book.Id, Take = 0,
                }, ct);
                var path = Path.Combine(outDir, Sanitize(book.Name) + ".adi");
                await File.WriteAllTextAsync(path, text, ct);
                written.Add(FileEntry("adif", log.Slug, path));
            }
            // Always keep an "all.adi" aggregate too — easy single-file migration.
            var allText = await ingest.ExportAdifAsync(org.Id,
                new QsoSearchQuery { Take = 0 }, ct);
            var allPath = Path.Combine(outDir, "all.adi");
            await File.WriteAllTextAsync(allPath, allText, ct);
            written.Add(FileEntry("adif", log.Slug, allPath));
            return written;
        }
        // A non-active log whose file is missing, or which has no single organisation, yields no
        // files and no error.
        if (!File.Exists(log.Path)) return written;
        await using var other = LogbookContextFactory.OpenSqlite(log.Path);
        await other.Database.OpenConnectionAsync(ct);
        var solo = await other.Organizations.AsNoTracking().FindSoloAsync(ct);
        if (solo is null) return written;
        var hotPath = new QsoHotPath(other.Database.GetDbConnection(), "sqlite");
        var snaps = await hotPath.LoadExportAsync(solo.Id, new QsoSearchQuery { Take = 0 }, ct);
        var dest = Path.Combine(outDir, "all.adi");
        await using (var stream = File.Create(dest))
            await AdifLedger.WriteAsync(stream, snaps, ct);
        written.Add(FileEntry("adif", log.Slug, dest));
        return written;
    }

    private async Task<VaultFile?> BackupDatabaseAsync(LogEntry log, string stamp, CancellationToken ct)
    {
        // A SQLite log is copied online and the copy is integrity-checked. A failed check throws,
        // so BackupAsync records it as a database error for this slug.
        if (File.Exists(log.Path))
        {
            var root = Path.Combine(BackupRoot, "db");
            Directory.CreateDirectory(root);
            var dest = Path.Combine(root, $"{log.Slug}-{stamp}.db");
            await SqliteVault.CopyOnlineAsync(log.Path, dest, ct);
            var check = await SqliteVault.IntegrityCheckAsync(dest, ct);
            if (!string.Equals(check, "ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("backup integrity failed for " + log.Slug + ": " + check);
            return FileEntry("database", log.Slug, dest);
        }
        // PG path is server-wide.
        var url = settings.Current.DatabaseUrl;
        // Without a SQLite file, only the "main" log under a postgres-scheme URL is dumped;
        // pg_dump failure throws so it is reported as an error.
        if (!string.IsNullOrWhiteSpace(url)
            && url.StartsWith("postgres", StringComparison.OrdinalIgnoreCase)
            && log.Slug == "main")
        {
            return await PgDumpAsync(stamp, ct)
                   ?? throw new InvalidOperationException("pg_dump failed for " + log.Slug);
        }
        return null;
    }

    private async Task<VaultFile?> PgDumpAsync(string stamp, CancellationToken ct)
    {
        var root = BackupRoot;
        // The dump is written at the top of the backup root, outside the slug and db folders that
        // the purge and the db listing scan.
        var dest = Path.Combine(root, $"sentinel-{stamp}.sql");
        var url = settings.Current.DatabaseUrl.Replace("postgresql+psycopg://",
                                                      "postgresql://", StringComparison.OrdinalIgnoreCase);
        try
        {
            // ArgumentList passes the URL and output path as separate arguments without a shell.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "pg_dump",
                ArgumentList = { url, "-f", dest },
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc is null) return null;
            // Cancellation throws here and is caught below, so the caller sees null rather than an
            // exception.
            await proc.WaitForExitAsync(ct);
            // A non-zero exit code or a missing output file both count as failure and return null.
            if (proc.ExitCode != 0 || !File.Exists(dest)) return null;
            return FileEntry("pg-dump", "main", dest);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Each entry records the kind, slug, path, size and a SHA-256 hash from
    /// SqliteVault.Sha256File.
    /// </summary>
    private static VaultFile FileEntry(string kind, string slug, string path) =>
        new(kind, slug, path, new FileInfo(path).Length, File.Exists(path) ? SqliteVault.Sha256File(path) : "");

    private static string Sanitize(string name)
    {
        // Each invalid file-name character becomes '_', and spaces become '_' too. On Linux,
        // "Field Day/2" gives "Field_Day_2", and a null or blank name yields "log".
        var chars = (name ?? "log").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c);
        var s = new string(chars.ToArray());
        return string.IsNullOrWhiteSpace(s) ? "log" : s.Replace(' ', '_');
    }
}
