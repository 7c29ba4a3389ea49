/*
 * Packs account log databases and per-user configuration into passphrase-protected SLB archives
 * and restores them, for one user or for the whole server. Exports copy each live SQLite database
 * into a throwaway work directory, check and hash the copy, and record it in an SlbManifest. The
 * manifest and a map of archive paths to disk files then go to SlbArchive.CreateAsync. User
 * imports extract into a work directory and validate the manifest against the authenticated
 * callsign. They integrity-check every .db file, then attach or replace logs through
 * AccountService and rebuild that user's master data. Master import builds a full replacement
 * SQLite tree beside the live one, applies the archive to it through a fresh service scope, and
 * only then swaps directories, putting the previous tree back if a step throws.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Data.Sqlite;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Logs;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Core.Vault;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Data.Vault;
using SentinelLogBook.Host.Settings;

namespace SentinelLogBook.Host.Services;

/// <summary>
/// Holds no per-operation state of its own beyond the injected services. The master import resolves
/// a second instance from a new DI scope, so that its AccountDbContext and account services are
/// created while the SQLite state is redirected.
/// </summary>
public sealed class PortableBackupService(
    AccountDbContext db,
    AccountService accounts,
    UserSecretsService secrets,
    MasterDbService master,
    SettingsStore settings,
    SystemRestoreGate restore,
    IServiceScopeFactory scopes
)
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. The same options write
    /// settings.json on export and read it back on import, so changing them changes how existing
    /// archives are read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// 64 GiB, which is 68,719,476,736 bytes. The running total is compared after each chunk is
    /// read, so the partial file is removed as soon as the total passes this value.
    /// </summary>
    public const long MaxUploadBytes = 64L * 1024L * 1024L * 1024L;
    /// <summary>
    /// Consumed at most once: ApplyMasterFromExtractAsync swaps it to null with
    /// Interlocked.Exchange before invoking it, right after the first restored user has been saved.
    /// </summary>
    internal static Action? TestCrashAfterFirstMasterMutation;

    /// <summary>
    /// When SENTINEL_BACKUP_DIR is set, RuntimePaths.BackupDir wins outright. Otherwise a
    /// configured BackupDir that is neither blank nor the literal "data/backups" is used, and a
    /// relative value is resolved against RuntimePaths.Root (for example "archive" becomes the full
    /// path of Root/archive). Everything else falls back to RuntimePaths.BackupDir. It is evaluated
    /// on every access, so a settings change applies to the next call.
    /// </summary>
    public string BackupRoot => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SENTINEL_BACKUP_DIR"))
        ? RuntimePaths.BackupDir
        : settings.Current.BackupDir is var configured && !string.IsNullOrWhiteSpace(configured) && configured != "data/backups"
            ? (Path.IsPathRooted(configured) ? configured : Path.GetFullPath(Path.Combine(RuntimePaths.Root, configured)))
            : RuntimePaths.BackupDir;

    /// <summary>
    /// Streams an uploaded archive to disk in 1 MiB chunks and returns the stored path. Nothing is
    /// parsed or decrypted here; only the extension of the supplied name is checked.
    /// </summary>
    public async Task<string> SaveUploadAsync(Stream content, string originalFileName, Guid? targetUserId, CancellationToken ct)
    {
        if (!SlbArchive.IsSlbPath(originalFileName))
        {
            throw new InvalidOperationException("only .SLB files are accepted");
        }

        var backupRoot = RuntimePaths.EnsureBackupStorage(BackupRoot, settings.Current.BackupRequireSeparateDevice);
        // An upload for a user goes to uploads/user-<id as 32 hex digits>, the same folder
        // ListUserPackagesAsync scans. A null target files the upload under uploads/master.
        var ownerScope = targetUserId is null ? "master" : "user-" + targetUserId.Value.ToString("N");
        var directory = Path.Combine(backupRoot, "uploads", ownerScope);
        Directory.CreateDirectory(directory);
        TryRestrictDirectory(directory);
        // The stored name is a UTC stamp with one-second resolution plus the sanitized base name,
        // so "my log.slb" becomes "<stamp>_MY_LOG.SLB". With FileMode.CreateNew, a second upload
        // of the same name in the same second throws instead of overwriting the first.
        var fileName = $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{SafeName(Path.GetFileNameWithoutExtension(originalFileName))}.SLB";
        var destination = Path.Combine(directory, fileName);
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var buffer = new byte[1024 * 1024];
        long total = 0;
        while (true)
        {
            var read = await content.ReadAsync(buffer, ct);
            if (read == 0)
            {
                break;
            }

            total += read;
            // The limit is tested before the chunk that crosses it is written, so the file on disk
            // never grows past MaxUploadBytes.
            if (total > MaxUploadBytes)
            {
                // The stream was opened with FileShare.None, so it is closed before File.Delete.
                // The later await using dispose then finds the stream already closed.
                output.Close();
                File.Delete(destination);
                throw new InvalidOperationException("SLB exceeds the 64 GB upload limit");
            }

            await output.WriteAsync(buffer.AsMemory(0, read), ct);
        }

        // A stream that ends at once leaves a zero-length file. That file is removed so it never
        // shows up in package listings.
        if (total == 0)
        {
            output.Close();
            File.Delete(destination);
            throw new InvalidOperationException("empty SLB upload");
        }

        await output.FlushAsync(ct);
        return destination;
    }

    /// <summary>
    /// Deletes a file only when its full path lies under &lt;BackupRoot&gt;/uploads. A missing file
    /// is ignored and an IOException during deletion is swallowed.
    /// </summary>
    public void DeleteUploadedFile(string path)
    {
        // The trailing separator makes the prefix test match whole directory names, so a sibling
        // such as uploads-old does not count as inside uploads. Case is ignored only on Windows.
        var uploadRoot = Path.GetFullPath(Path.Combine(BackupRoot, "uploads")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        // GetFullPath resolves ".." segments first, so a path such as uploads/../x is judged by
        // where it really points.
        if (!full.StartsWith(uploadRoot, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new InvalidOperationException("refusing to delete a file outside the SLB upload area");
        }

        try { if (File.Exists(full)) File.Delete(full); } catch (IOException) { }
    }

    /// <summary>
    /// Lists up to 100 .SLB files for one user, newest first by creation time. They come from the
    /// user's export folder, named by the sanitized username, and the upload folder, named by the
    /// user id. Throws when the user does not exist.
    /// </summary>
    public async Task<IReadOnlyList<PortableBackupListItem>> ListUserPackagesAsync(Guid userId, CancellationToken ct)
    {
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, ct)
            ?? throw new InvalidOperationException("user not found");
        // Packages written to admin-user-exports by an admin-initiated export are not among these
        // roots.
        var roots = new[] {
            Path.Combine(BackupRoot, "user-exports", SafeName(user.Username)),
            Path.Combine(BackupRoot, "uploads", "user-" + userId.ToString("N"))
        };
        return roots.Where(Directory.Exists)
            .SelectMany(path => Directory.GetFiles(path, "*.SLB", SearchOption.TopDirectoryOnly))
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.CreationTimeUtc)
            .Take(100)
            .Select(file => new PortableBackupListItem(file.Name, file.Length, new DateTimeOffset(file.CreationTimeUtc, TimeSpan.Zero)))
            .ToArray();
    }

    // ---------------------------------------------------------------- EXPORT

    public async Task<PortableBackupResult> ExportUserAsync(
        Guid userId, string passphrase, string? requestedSlug, bool adminInitiated, CancellationToken ct)
    {
        // Runs EnsureBackupStorage with the separate-device setting before any database is read.
        // Its returned path is not used here.
        RuntimePaths.EnsureBackupStorage(BackupRoot, settings.Current.BackupRequireSeparateDevice);

        var user = await db.Users.AsNoTracking().Include(u => u.Org).FirstOrDefaultAsync(u => u.Id == userId, ct)
            ?? throw new InvalidOperationException("user not found");
        // Sorted by CreatedAt in memory after loading, so owned[0] is the oldest log and serves as
        // the fallback active log.
        var owned = (await db.Logs.AsNoTracking().Where(l => l.OwnerUserId == userId).ToListAsync(ct))
            .OrderBy(l => l.CreatedAt).ToList();
        // A slug narrows the export to that one log, matched case-insensitively. An unknown slug
        // throws "owned log not found" before the generic empty check below.
        if (!string.IsNullOrWhiteSpace(requestedSlug))
        {
            owned = owned.Where(l => l.Slug.Equals(requestedSlug, StringComparison.OrdinalIgnoreCase)).ToList();
            if (owned.Count == 0) throw new InvalidOperationException("owned log not found");
        }
        if (owned.Count == 0)
        {
            throw new InvalidOperationException("user has no owned logs");
        }

        var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        var userPart = SafeName(user.Username);
        // user-all carries every owned log plus settings and certificates. user-log carries one
        // database and no configuration, and ImportUserAsync enforces both shapes on the way back
        // in.
        var packageType = string.IsNullOrWhiteSpace(requestedSlug) ? "user-all" : "user-log";
        var logPart = packageType == "user-all" ? "ALL" : SafeName(owned[0].Slug);
        // User "k1abc" exporting everything gets "K1ABC_ALL_<stamp>.SLB"; with slug "main" the
        // name is "K1ABC_MAIN_<stamp>.SLB".
        var file = $"{userPart}_{logPart}_{stamp}.SLB";
        // Admin-initiated exports are kept apart from the user's own folder, and
        // PurgePortableExports prunes each folder separately.
        var outputDirectory = Path.Combine(BackupRoot, adminInitiated ? "admin-user-exports" : "user-exports", userPart);
        Directory.CreateDirectory(outputDirectory);
        var outputPath = Path.Combine(outputDirectory, file);

        var work = NewWorkDirectory();
        try
        {
            var manifest = NewManifest(packageType, userPart);
            // The user's selected log becomes the active log only when it is among the exported
            // logs. Otherwise the oldest exported log is used, which in a single-log package is
            // that log.
            manifest.ActiveLog = owned.FirstOrDefault(l => l.Id == user.SelectedLogId)?.Slug ?? owned[0].Slug;
            // With includeAccountSecurity false, the password hash is blank and the super-admin,
            // disabled and org-disabled flags are written as false, so a user package carries no
            // credentials.
            manifest.Users.Add(ToManifestUser(user, manifest.ActiveLog, includeAccountSecurity: false));
            // Maps archive-relative member paths to files in the work directory. The keys are the
            // same strings stored in the manifest entries.
            var members = new Dictionary<string, string>(StringComparer.Ordinal);
            await AddLogsAsync(manifest, members, owned, user.Username, work, ct);
            if (packageType == "user-all")
            {
                await AddUserSecretsAsync(manifest, members, user.Id, user.Username, work, ct);
            }

            // Every member file must still exist at this point. The work directory is removed only
            // in finally, after the archive has been written.
            await SlbArchive.CreateAsync(outputPath, manifest, members, passphrase, ct);
            // Pruning runs after the new archive is written, so the new file counts among the
            // retained newest ones.
            PurgePortableExports(outputDirectory);
            const string remote = "vault";
            ActivityLog.Write(remote, $"SLB v2 export · {(adminInitiated ? "sysop-user" : packageType)} · user {user.Username} · logs={owned.Count}");
            return Result(outputPath, manifest);
        }
        finally
        {
            DeleteDirectory(work);
        }
    }

    // ---------------------------------------------------------------- IMPORT

    public async Task<PortableBackupResult> ImportUserAsync(
        Guid authenticatedUserId, string slbPath, string passphrase, string mode, Guid? sessionId, CancellationToken ct)
    {
        // Every manifest check, the database integrity pass and the log limit run before the first
        // account change. A rejected archive therefore leaves the account untouched.
        RuntimePaths.EnsureBackupStorage(BackupRoot, settings.Current.BackupRequireSeparateDevice);
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == authenticatedUserId, ct)
            ?? throw new InvalidOperationException("authenticated user not found");
        var extract = NewWorkDirectory();
        try
        {
            var (manifest, _) = await SlbArchive.ExtractAsync(slbPath, extract, passphrase, ct);
            // Only package types that SlbPackageTypes.IsUser accepts may continue; a master
            // package is refused here.
            if (!SlbPackageTypes.IsUser(manifest.PackageType)) throw new InvalidOperationException("a master SLB cannot be imported through a user account");
            // The subject callsign must equal the authenticated username, ignoring case, so one
            // user cannot restore another user's export into their own account.
            if (!manifest.SubjectCallsign.Equals(user.Username, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("this SLB belongs to a different callsign");
            }
            if (manifest.Logs.Count == 0)
            {
                throw new InvalidOperationException("SLB contains no logs");
            }
            if (manifest.PackageType == "user-log" && manifest.Logs.Count != 1) throw new InvalidOperationException("a user-log SLB must contain exactly one database");
            // Every log and artifact must also name the authenticated user as owner. This stops an
            // archive from carrying data credited to other callsigns even when its subject
            // matches.
            if (manifest.Logs.Any(l => !l.OwnerCallsign.Equals(user.Username, StringComparison.OrdinalIgnoreCase)) || manifest.Artifacts.Any(a => !a.OwnerCallsign.Equals(user.Username, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("SLB contains data outside the authenticated user scope");
            if (manifest.PackageType == "user-log" && manifest.Artifacts.Count != 0) throw new InvalidOperationException("a single-database SLB cannot contain user configuration");
            // Integrity-checks every database the archive contains before anything is imported.
            await PreflightDatabasesAsync(manifest, extract, ct);

            // Any mode other than attach, including null or a misspelling, is treated as replace.
            mode = NormalizeMode(mode);
            var existing = await accounts.GetOwnedLogCountAsync(user.Id, ct);
            // Replace swaps the active entry into the currently selected log, so it adds one fewer
            // log. With 3 owned logs and a 3-log archive, replace counts 3 + 2 = 5 and passes,
            // while attach counts 3 + 3 = 6 and throws.
            var added = mode == "replace" ? manifest.Logs.Count - 1 : manifest.Logs.Count;
            if (existing + added > 5)
            {
                throw new InvalidOperationException("maximum 5 logs per user");
            }

            var restored = new List<VaultFile>();
            string? selected = null;
            // Falls back to the first manifest log when ActiveLog names none of them. The match
            // below is by reference, so exactly one entry is treated as active.
            var active = manifest.Logs.FirstOrDefault(l => l.Slug.Equals(manifest.ActiveLog, StringComparison.OrdinalIgnoreCase)) ?? manifest.Logs[0];
            foreach (var entry in manifest.Logs)
            {
                var extracted = SlbArchive.ResolvePackFile(extract, entry.Database)
                    ?? throw new InvalidOperationException("missing " + entry.Database);
                var isActive = ReferenceEquals(entry, active);
                // In replace mode only the active entry replaces the selected database. Every
                // other entry, and every entry in attach mode, is imported as an extra log.
                var log = mode == "replace" && isActive
                    ? await accounts.ReplaceSelectedDatabaseAsync(user.Id, extracted, ct, entry.Name, entry.Kind, entry.Slug)
                    : await accounts.ImportOwnedDatabaseAsync(user.Id, entry.Name, entry.Kind, extracted, entry.Slug, false, ct);
                // With restoreDisabled false, logs come back enabled even if they were disabled
                // when exported; the Locked flag is still carried over.
                await ApplyRestoredLogFlagsAsync(user.Id, log.Slug, entry, restoreDisabled: false, ct);
                if (isActive) selected = log.Slug;
                // Size and hash are taken from the file the account now points to, not from the
                // extracted copy.
                restored.Add(new VaultFile("database", log.Slug, log.Path, new FileInfo(log.Path).Length, SqliteVault.Sha256File(log.Path)));
            }
            await ImportUserSecretsAsync(manifest, extract, user.Id, user.Username, ct);
            // Selection changes only after all logs and secrets are in place.
            if (!string.IsNullOrWhiteSpace(selected)) await accounts.SelectLogAsync(user.Id, sessionId, selected, ct);
            // Runs last so the master rebuild sees every restored log.
            await master.RebuildAsync(user.Id, ct);

            ActivityLog.Write("vault", $"SLB v2 import · user {user.Username} · type={manifest.PackageType} · mode={mode} · logs={restored.Count}");
            return new(true, manifest.Stamp, manifest.PackageType, Path.GetFileName(slbPath), slbPath, restored);
        }
        finally
        {
            DeleteDirectory(extract);
        }
    }

    // ------------------------------------------------------------ MASTER EXPORT

    public async Task<PortableBackupResult> ExportMasterAsync(Guid sysopUserId, string passphrase, CancellationToken ct)
    {
        RuntimePaths.EnsureBackupStorage(BackupRoot, settings.Current.BackupRequireSeparateDevice);
        var sysop = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == sysopUserId, ct);
        // The caller must exist and have IsSuperAdmin set. A missing user fails the same pattern
        // and gets the same exception.
        if (sysop is not { IsSuperAdmin: true }) throw new UnauthorizedAccessException("super-admin required");

        var users = await db.Users.AsNoTracking()
            .Include(u => u.Org)
            .OrderBy(u => u.Username)
            .ToListAsync(ct);
        // Sorted by owner and then creation time, so each user's logs appear in the manifest
        // oldest first.
        var logs = (await db.Logs.AsNoTracking().ToListAsync(ct))
            .OrderBy(l => l.OwnerUserId).ThenBy(l => l.CreatedAt).ToList();
        // Owner and grantee are loaded because grants are written by callsign and slug rather than
        // by database ids.
        var grants = await db.Grants.AsNoTracking()
            .Include(g => g.Log).ThenInclude(l => l.Owner)
            .Include(g => g.Grantee)
            .ToListAsync(ct);

        var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        var file = $"MASTER_{SafeName(Environment.MachineName)}_{stamp}.SLB";
        var outputDirectory = Path.Combine(BackupRoot, "master-exports");
        Directory.CreateDirectory(outputDirectory);
        var outputPath = Path.Combine(outputDirectory, file);

        var work = NewWorkDirectory();
        try
        {
            var manifest = NewManifest("master", "");
            var members = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var user in users)
            {
                // A selected log id that matches no log gives an empty SelectedLog.
                var selected = logs.FirstOrDefault(l => l.Id == user.SelectedLogId)?.Slug ?? "";
                // With includeAccountSecurity true, password hashes and the super-admin, disabled
                // and org-disabled flags are all exported.
                manifest.Users.Add(ToManifestUser(user, selected, includeAccountSecurity: true));
                await AddLogsAsync(manifest, members, logs.Where(l => l.OwnerUserId == user.Id), user.Username, work, ct);
            }
            // Secrets are added in a second pass, after every user's logs have been copied.
            foreach (var user in users) await AddUserSecretsAsync(manifest, members, user.Id, user.Username, work, ct);
            foreach (var grant in grants)
            {
                manifest.Grants.Add(new SlbGrantEntry
                {
                    OwnerCallsign = grant.Log.Owner.Username,
                    LogSlug = grant.Log.Slug,
                    GranteeCallsign = grant.Grantee.Username,
                    CanWrite = grant.CanWrite
                });
            }

            await SlbArchive.CreateAsync(outputPath, manifest, members, passphrase, ct);
            PurgePortableExports(outputDirectory);
            ActivityLog.Write("vault", $"SLB v2 MASTER export · sysop {sysop.Username} · users={users.Count} · logs={logs.Count}");
            return Result(outputPath, manifest);
        }
        finally
        {
            DeleteDirectory(work);
        }
    }

    /// <summary>
    /// Replaces the whole account dataset with a master archive. Only a super-admin may call it,
    /// only on a server holding at most one user, and the lease from SystemRestoreGate.Enter is
    /// held until the method returns.
    /// </summary>
    public async Task<PortableBackupResult> ImportMasterAsync(Guid sysopUserId, string slbPath, string passphrase, CancellationToken ct)
    {
        RuntimePaths.EnsureBackupStorage(BackupRoot, settings.Current.BackupRequireSeparateDevice);
        var sysop = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == sysopUserId, ct);
        if (sysop is not { IsSuperAdmin: true }) throw new UnauthorizedAccessException("super-admin required");
        // More than one user means the destination is not fresh. The only account expected is the
        // calling super-admin, who is mapped onto a source super-admin during apply.
        if (await db.Users.AsNoTracking().CountAsync(ct) > 1)
            throw new InvalidOperationException("master restore requires a clean destination with only the bootstrap sysop");

        using var restoreLease = restore.Enter();
        // Staging lives in the .slb-work folder of backup storage, extraction goes to its extract
        // subfolder, and all of it is deleted in finally.
        var staging = NewStagingRestoreDirectory();
        var extract = Path.Combine(staging, "extract");
        Directory.CreateDirectory(extract);
        // nextRoot is set to null once activated, because it has then become the live state and
        // must not be deleted. oldRoot is set only just before activation.
        string? nextRoot = null, oldRoot = null;
        var activated = false;

        try
        {
            var (manifest, _) = await SlbArchive.ExtractAsync(slbPath, extract, passphrase, ct);
            if (manifest.PackageType != "master") throw new InvalidOperationException("the selected file is not a MASTER SLB");
            // The restored data must contain at least one enabled super-admin, or nobody could
            // administer the restored server.
            if (manifest.Users.Count == 0 || !manifest.Users.Any(u => u.IsSuperAdmin && !u.Disabled)) throw new InvalidOperationException("MASTER SLB has no enabled super-admin");
            ValidateMasterManifest(manifest);
            await PreflightDatabasesAsync(manifest, extract, ct);

            // Build the entire replacement dataset before closing any live
            // connection. A copy failure leaves the current dataset untouched.
            nextRoot = NewNextSqliteStateDirectory();
            // The replacement starts as a copy of the current state, so the bootstrap sysop row
            // exists for ApplyMasterFromExtractAsync to find.
            await CopyLiveSqliteTreeAsync(nextRoot, ct);
            // Pools are cleared inside the redirect so that pooled connections opened against the
            // live files are not reused for the apply step.
            using (RuntimePaths.EnterSqliteState(nextRoot))
            {
                SqliteConnection.ClearAllPools();
                // A new scope supplies a new PortableBackupService with its own AccountDbContext
                // and account services, created after the redirect. This instance's db has already
                // been used against the live state above.
                await using var applyScope = scopes.CreateAsyncScope();
                await applyScope.ServiceProvider.GetRequiredService<PortableBackupService>()
                    .ApplyMasterFromExtractAsync(sysopUserId, extract, manifest, ct);
            }

            // Placed under RuntimeDir beside sqlite-state, so the swap in ActivateSqliteStateAsync
            // is a directory rename within one volume.
            oldRoot = Path.Combine(RuntimePaths.RuntimeDir, ".slb-old-" + Guid.NewGuid().ToString("N"));
            // Detaches tracked entities and closes the live connection, so this context holds no
            // handle on the live files while the directories are moved.
            db.ChangeTracker.Clear();
            await db.Database.CloseConnectionAsync();
            await ActivateSqliteStateAsync(nextRoot, oldRoot, ct);
            activated = true;
            // The directory is now the live state; clearing the variable keeps finally from
            // deleting it.
            nextRoot = null;
            ActivityLog.Write("vault", $"SLB v2 MASTER import · sysop {sysop.Username} · users={manifest.Users.Count} · logs={manifest.Logs.Count}");
            return new(true, manifest.Stamp, manifest.PackageType, Path.GetFileName(slbPath), slbPath,
                [], "master restored; all previous sessions were invalidated");
        }
        catch
        {
            // Runs for any failure, including one before activation, when oldRoot is still null
            // and only the generic swap recovery applies.
            RecoverLiveSqliteState(oldRoot);
            throw;
        }
        finally
        {
            if (!activated && nextRoot is not null) DeleteDirectory(nextRoot);
            // After a successful swap the previous dataset is discarded. On failure it is kept,
            // since recovery above may have moved it back.
            if (activated && oldRoot is not null) DeleteDirectory(oldRoot);
            DeleteDirectory(staging);
        }
    }

    /// <summary>
    /// Runs inside the redirected scope. It writes the manifest's users, logs, secrets and grants
    /// into the replacement dataset, then removes every session.
    /// </summary>
    private async Task ApplyMasterFromExtractAsync(Guid sysopUserId, string extract, SlbManifest manifest, CancellationToken ct)
    {
        var destinationSysop = await db.Users.Include(u => u.Org).FirstAsync(u => u.Id == sysopUserId, ct);
        // The calling sysop is matched to the source user with the same callsign, or else to the
        // first enabled super-admin in the archive. That source user's data is then written onto
        // the existing sysop row, including its callsign and password hash.
        var sourceSysop = manifest.Users.FirstOrDefault(u => u.Callsign.Equals(destinationSysop.Username, StringComparison.OrdinalIgnoreCase))
            ?? manifest.Users.First(u => u.IsSuperAdmin && !u.Disabled);
        var byCallsign = new Dictionary<string, AccountUser>(StringComparer.OrdinalIgnoreCase)
        {
            [sourceSysop.Callsign] = destinationSysop
        };

        // Users are processed in manifest order. Since the destination holds only the sysop, every
        // other source user creates a new account row.
        foreach (var sourceUser in manifest.Users)
        {
            ct.ThrowIfCancellationRequested();
            if (!byCallsign.TryGetValue(sourceUser.Callsign, out var target))
            {
                // Orgs are resolved by slug and shared across users, and the name and disabled
                // flag of the last user processed for an org win.
                var targetOrg = await GetOrCreateOrgAsync(sourceUser.OrgSlug, sourceUser.OrgName, sourceUser.OrgDisabled, ct);
                target = new AccountUser
                {
                    Username = sourceUser.Callsign,
                    DisplayName = sourceUser.DisplayName,
                    PasswordHash = sourceUser.PasswordHash,
                    OrgId = targetOrg.Id,
                    Role = sourceUser.Role,
                    IsSuperAdmin = sourceUser.IsSuperAdmin,
                    Disabled = sourceUser.Disabled
                };
                db.Users.Add(target);
                // Saved at once so that target.Id is assigned before logs and secrets are attached
                // to it.
                await db.SaveChangesAsync(ct);
                byCallsign[sourceUser.Callsign] = target;
            }
            else
            {
                var targetOrg = await GetOrCreateOrgAsync(sourceUser.OrgSlug, sourceUser.OrgName, sourceUser.OrgDisabled, ct);
                target.Username = sourceUser.Callsign;
                target.DisplayName = sourceUser.DisplayName;
                target.PasswordHash = sourceUser.PasswordHash;
                target.OrgId = targetOrg.Id;
                target.Role = sourceUser.Role;
                target.IsSuperAdmin = sourceUser.IsSuperAdmin;
                target.Disabled = sourceUser.Disabled;
                await db.SaveChangesAsync(ct);
            }

            // Test-only crash point after a user has been mutated but before
            // the transactional entity writes finish, used by the failure regression.
            Interlocked.Exchange(ref TestCrashAfterFirstMasterMutation, null)?.Invoke();

            var sourceLogs = manifest.Logs.Where(l => l.OwnerCallsign.Equals(sourceUser.Callsign, StringComparison.OrdinalIgnoreCase)).ToList();
            // Only the mapped sysop can already own logs here, since new rows start empty. So only
            // its first archive log replaces a database.
            var existing = await accounts.GetOwnedLogCountAsync(target.Id, ct);
            string? selected = null;
            var replaced = false;
            foreach (var entry in sourceLogs)
            {
                var extracted = SlbArchive.ResolvePackFile(extract, entry.Database) ?? throw new InvalidOperationException("missing " + entry.Database);
                // For a target that already has logs, the first entry replaces its selected
                // database. Every later entry, and every entry for a target without logs, is
                // imported, with the last argument true only until a log has been chosen as
                // selected.
                var log = existing > 0 && !replaced
                    ? await accounts.ReplaceSelectedDatabaseAsync(target.Id, extracted, ct, entry.Name, entry.Kind, entry.Slug)
                    : await accounts.ImportOwnedDatabaseAsync(target.Id, entry.Name, entry.Kind, extracted, entry.Slug, selected is null, ct);
                replaced = true;
                // With restoreDisabled true, a master restore keeps both the Locked and the
                // Disabled flags from the archive.
                await ApplyRestoredLogFlagsAsync(target.Id, log.Slug, entry, restoreDisabled: true, ct);
                // Example: source logs A (disabled), B and C with SelectedLog C. A is imported but
                // not selected, B is selected because nothing is yet, and then C matches
                // SelectedLog and takes over.
                if (!entry.Disabled && (entry.Slug.Equals(sourceUser.SelectedLog, StringComparison.OrdinalIgnoreCase) || selected is null))
                {
                    selected = log.Slug;
                }
            }
            await ImportUserSecretsAsync(manifest, extract, target.Id, sourceUser.Callsign, ct);
            if (!string.IsNullOrWhiteSpace(selected)) await accounts.SelectLogAsync(target.Id, null, selected, ct);
            // Rebuilt per user once that user's logs and secrets are in place.
            await master.RebuildAsync(target.Id, ct);
        }

        // Grants come after the loop because both owner and grantee accounts must exist first.
        await RestoreGrantsAsync(manifest, byCallsign, ct);
        // A restored dataset is a new authority boundary. Force every
        // restored browser to authenticate from its own local origin.
        db.Sessions.RemoveRange(db.Sessions);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Copies each log's database into the work tree with an online SQLite copy, checks the copy,
    /// and records its size and SHA-256 in the manifest. For example, callsign "K1ABC" and slug
    /// "Main Log" give the member path "users/k1abc/logs/main_log.db".
    /// </summary>
    private static async Task AddLogsAsync(
        SlbManifest manifest, IDictionary<string, string> members, IEnumerable<AccountLog> logs,
        string callsign, string work, CancellationToken ct)
    {
        foreach (var log in logs)
        {
            ct.ThrowIfCancellationRequested();
            // A log row whose file is gone fails the whole export rather than producing an archive
            // without it.
            if (!File.Exists(log.Path))
            {
                throw new InvalidOperationException("database missing for " + callsign + "/" + log.Slug);
            }

            var relative = $"users/{SafeSegment(callsign)}/logs/{SafeSegment(log.Slug)}.db";
            var disk = Path.Combine(work, relative.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(disk)!);
            // The online copy means the live database does not have to be idle during export.
            await SqliteVault.CopyOnlineAsync(log.Path, disk, ct);
            TryRestrictFile(disk);
            // The check runs on the copy, so the size and hash recorded below describe exactly the
            // bytes placed in the archive.
            var integrity = await SqliteVault.IntegrityCheckAsync(disk, ct);
            if (!integrity.Equals("ok", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"integrity_check failed for {callsign}/{log.Slug}: {integrity}");
            }

            var info = new FileInfo(disk);
            manifest.Logs.Add(new SlbLogEntry
            {
                OwnerCallsign = callsign,
                Slug = log.Slug,
                Name = log.Name,
                Kind = log.Kind,
                Locked = log.Locked,
                Disabled = log.Disabled,
                Database = relative,
                Bytes = info.Length,
                Sha256 = SqliteVault.Sha256File(disk)
            });
            members[relative] = disk;
        }

        // Windows can keep just-released SQLite handles visible to enumeration
        // long enough for a following extract to observe an in-use file.
        // This is deterministic and scoped to this exporter.
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// Writes the user's portable settings as indented JSON and each certificate as its own file
    /// under users/&lt;callsign&gt;/config, and registers each file as a manifest artifact.
    /// </summary>
    private async Task AddUserSecretsAsync(
        SlbManifest manifest, IDictionary<string, string> members, Guid userId, string callsign,
        string work, CancellationToken ct)
    {
        var portable = await secrets.ExportPortableAsync(userId, ct);
        var prefix = "users/" + SafeSegment(callsign) + "/config";
        // Settings are optional; a user with none gets no settings.json artifact.
        if (portable.Settings is not null)
        {
            var relative = prefix + "/settings.json";
            var disk = Path.Combine(work, relative.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(disk)!);
            await File.WriteAllTextAsync(disk, JsonSerializer.Serialize(portable.Settings, Json), ct);
            TryRestrictFile(disk);
            AddArtifact(manifest, members, "user-settings", callsign, relative, disk);
        }
        foreach (var certificate in portable.Certificates)
        {
            var relative = prefix + "/certificates/" + SafeSegment(certificate.FileName);
            var disk = Path.Combine(work, relative.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(disk)!);
            await File.WriteAllBytesAsync(disk, certificate.P12Bytes, ct);
            TryRestrictFile(disk);
            AddArtifact(manifest, members, "user-certificate", callsign, relative, disk);
            // The certificate bytes are cleared once written, so the buffer returned by
            // ExportPortableAsync holds zeros afterwards.
            CryptographicOperations.ZeroMemory(certificate.P12Bytes);
        }
    }

    /// <summary>
    /// Gathers only artifacts owned by the given callsign. Each listed artifact must resolve in the
    /// extract tree or the import throws; kinds other than user-settings and user-certificate are
    /// resolved and then ignored.
    /// </summary>
    private async Task ImportUserSecretsAsync(SlbManifest manifest, string extract, Guid targetUserId, string callsign, CancellationToken ct)
    {
        var artifacts = manifest.Artifacts.Where(a => a.OwnerCallsign.Equals(callsign, StringComparison.OrdinalIgnoreCase)).ToList();
        UserPlatformSettings? userSettings = null;
        var certificates = new List<PortableUserCertificate>();
        foreach (var artifact in artifacts)
        {
            var extracted = SlbArchive.ResolvePackFile(extract, artifact.Path)
                ?? throw new InvalidOperationException("missing " + artifact.Path);
            if (artifact.Kind == "user-settings")
            {
                // If several settings artifacts are listed, the last one read wins.
                userSettings = JsonSerializer.Deserialize<UserPlatformSettings>(await File.ReadAllTextAsync(extracted, ct), Json)
                    ?? throw new InvalidOperationException("invalid user settings in SLB");
            }
            else if (artifact.Kind == "user-certificate")
            {
                // Each certificate keeps the file name it had inside the archive.
                certificates.Add(new(Path.GetFileName(extracted), await File.ReadAllBytesAsync(extracted, ct)));
            }
        }

        // UserSecretsService is not called when the archive holds no configuration for this user,
        // as with a user-log package.
        if (userSettings is not null || certificates.Count > 0)
        {
            await secrets.ImportPortableAsync(targetUserId, new PortableUserSecrets(userSettings, certificates), ct);
        }

        // Clears the certificate bytes after import; an exception before this point skips the
        // clearing.
        foreach (var certificate in certificates) CryptographicOperations.ZeroMemory(certificate.P12Bytes);
    }

    /// <summary>
    /// Throws on any grant whose owner, grantee or log is missing from the restored data. A grant
    /// that already exists in the database for the same log and grantee is not added again, and all
    /// additions are saved together at the end.
    /// </summary>
    private async Task RestoreGrantsAsync(SlbManifest manifest, IReadOnlyDictionary<string, AccountUser> users, CancellationToken ct)
    {
        // Import rewrites storage IDs when it creates or attaches logs. The
        // manifest identifies grants by stable callsign+slug, so resolve the
        // destination account objects immediately before attaching each grant.
        foreach (var grant in manifest.Grants)
        {
            if (!users.TryGetValue(grant.OwnerCallsign, out var owner) || !users.TryGetValue(grant.GranteeCallsign, out var grantee))
                throw new InvalidOperationException("MASTER SLB grant references an unknown user");
            var log = await db.Logs.FirstOrDefaultAsync(l => l.OwnerUserId == owner.Id && l.Slug == grant.LogSlug, ct)
                ?? throw new InvalidOperationException("MASTER SLB grant references an unknown log");
            if (!await db.Grants.AnyAsync(g => g.LogId == log.Id && g.GranteeUserId == grantee.Id, ct))
                db.Grants.Add(new AccountLogGrant { LogId = log.Id, GranteeUserId = grantee.Id, CanWrite = grant.CanWrite });
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Runs SQLite integrity checks on every database the manifest names and on any other .db file
    /// under the extract directory. It throws on the first one that does not report ok.
    /// </summary>
    private static async Task PreflightDatabasesAsync(SlbManifest manifest, string extract, CancellationToken ct)
    {
        // Referential manifest paths are checked while resolving files. Also
        // prove the database bytes are structurally usable before replacement.
        var checked_ = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in manifest.Logs)
        {
            var path = SlbArchive.ResolvePackFile(extract, entry.Database) ?? throw new InvalidOperationException("missing " + entry.Database);
            checked_.Add(Path.GetFullPath(path));
            var integrity = await SqliteVault.IntegrityCheckAsync(path, ct);
            if (!integrity.Equals("ok", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"integrity_check failed for {entry.OwnerCallsign}/{entry.Slug}: {integrity}");
        }
        // This pass catches database files present in the archive but not listed in the manifest.
        // Files already checked above are skipped through the case-insensitive set of full paths.
        foreach (var dbFile in Directory.GetFiles(extract, "*.db", SearchOption.AllDirectories))
        {
            if (!checked_.Add(Path.GetFullPath(dbFile))) continue;
            var integrity = await SqliteVault.IntegrityCheckAsync(dbFile, ct);
            if (!integrity.Equals("ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("integrity_check failed for " + Path.GetRelativePath(extract, dbFile) + ": " + integrity);
        }
    }

    /// <summary>
    /// The slug passed in is the one returned by the import call, not the manifest's, and the row
    /// is found by owner and that slug.
    /// </summary>
    private async Task ApplyRestoredLogFlagsAsync(Guid userId, string slug, SlbLogEntry source, bool restoreDisabled, CancellationToken ct)
    {
        var restored = await db.Logs.FirstAsync(l => l.OwnerUserId == userId && l.Slug == slug, ct);
        restored.Locked = source.Locked;
        // Disabled is copied only when asked for; otherwise it is forced to false.
        restored.Disabled = restoreDisabled && source.Disabled;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Finds an org by slug and updates its name and disabled flag, or creates it. A blank slug
    /// becomes "restored-" plus 8 random hex digits, so each such call makes a distinct org, and a
    /// blank name falls back to the slug.
    /// </summary>
    private async Task<AccountOrg> GetOrCreateOrgAsync(string slug, string name, bool disabled, CancellationToken ct)
    {
        var safeSlug = string.IsNullOrWhiteSpace(slug) ? "restored-" + Guid.NewGuid().ToString("N")[..8] : slug;
        var existing = await db.Orgs.FirstOrDefaultAsync(o => o.Slug == safeSlug, ct);
        if (existing is not null)
        {
            existing.Name = string.IsNullOrWhiteSpace(name) ? safeSlug : name;
            existing.Disabled = disabled;
            await db.SaveChangesAsync(ct);
            return existing;
        }
        var org = new AccountOrg { Slug = safeSlug, Name = string.IsNullOrWhiteSpace(name) ? safeSlug : name, Disabled = disabled };
        db.Orgs.Add(org);
        await db.SaveChangesAsync(ct);
        return org;
    }

    /// <summary>
    /// CreatedUtc uses the round-trip "O" format, and Stamp uses the same one-second pattern as the
    /// file names.
    /// </summary>
    private static SlbManifest NewManifest(string packageType, string subjectCallsign) => new()
    {
        PackageType = packageType,
        CreatedUtc = DateTimeOffset.UtcNow.ToString("O"),
        Stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss"),
        SourceServer = Environment.MachineName,
        SubjectCallsign = subjectCallsign
    };

    /// <summary>
    /// Checks the whole master manifest before any data is written. Usernames must be unique after
    /// normalizing, password hashes well formed, and roles only op, org_admin or sysop. Logs may
    /// belong only to known users, at most 5 each with no repeated slug, and artifacts only to
    /// known users.
    /// </summary>
    private static void ValidateMasterManifest(SlbManifest manifest)
    {
        var users = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var user in manifest.Users)
        {
            var key = PasswordHash.NormalizeUsername(user.Callsign);
            if (!users.Add(key)) throw new InvalidOperationException("MASTER SLB contains duplicate user " + key);
            if (!IsPasswordHashWellFormed(user.PasswordHash)) throw new InvalidOperationException("MASTER SLB contains an invalid password hash for " + key);
            if (user.Role is not ("op" or "org_admin" or "sysop")) throw new InvalidOperationException("MASTER SLB contains an invalid role for " + key);
        }

        foreach (var group in manifest.Logs.GroupBy(l => l.OwnerCallsign, StringComparer.OrdinalIgnoreCase))
        {
            if (!users.Contains(group.Key)) throw new InvalidOperationException("MASTER SLB contains a log for an unknown user");
            // This is the same per-user limit of 5 that ImportUserAsync applies.
            if (group.Count() > 5) throw new InvalidOperationException("MASTER SLB exceeds the log limit for " + group.Key);
            if (group.Select(l => l.Slug).Distinct(StringComparer.OrdinalIgnoreCase).Count() != group.Count())
                throw new InvalidOperationException("MASTER SLB contains duplicate log slugs for " + group.Key);
        }
        if (manifest.Artifacts.Any(a => !users.Contains(a.OwnerCallsign)))
            throw new InvalidOperationException("MASTER SLB contains configuration for an unknown user");
    }

    /// <summary>
    /// Accepts only "pbkdf2$&lt;iterations&gt;$&lt;salt&gt;$&lt;hash&gt;" with at least 210000
    /// iterations, a Base64 salt of 16 bytes and a Base64 hash of 32 bytes. An iteration count of
    /// 100000 returns false. So does null, which becomes "" and splits into a single part.
    /// </summary>
    private static bool IsPasswordHashWellFormed(string value)
    {
        var parts = (value ?? "").Split('$');
        if (parts.Length != 4 || parts[0] != "pbkdf2" || !int.TryParse(parts[1], out var iterations) || iterations < 210000) return false;
        try { return Convert.FromBase64String(parts[2]).Length == 16 && Convert.FromBase64String(parts[3]).Length == 32; }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Org slug and name are always written, so user.Org must be loaded; both callers load it with
    /// Include.
    /// </summary>
    private static SlbUserEntry ToManifestUser(AccountUser user, string selected, bool includeAccountSecurity) => new()
    {
        Callsign = user.Username,
        DisplayName = user.DisplayName,
        Role = user.Role,
        OrgSlug = user.Org.Slug,
        OrgName = user.Org.Name,
        OrgDisabled = includeAccountSecurity && user.Org.Disabled,
        SelectedLog = selected,
        PasswordHash = includeAccountSecurity ? user.PasswordHash : "",
        IsSuperAdmin = includeAccountSecurity && user.IsSuperAdmin,
        Disabled = includeAccountSecurity && user.Disabled
    };

    /// <summary>
    /// Records an artifact's size and SHA-256 and registers its disk file as an archive member
    /// under the same relative path.
    /// </summary>
    private static void AddArtifact(SlbManifest manifest, IDictionary<string, string> members, string kind, string owner, string relative, string disk)
    {
        var info = new FileInfo(disk);
        manifest.Artifacts.Add(new SlbArtifactEntry
        {
            Kind = kind,
            OwnerCallsign = owner,
            Path = relative,
            Bytes = info.Length,
            Sha256 = SqliteVault.Sha256File(disk)
        });
        members[relative] = disk;
    }

    /// <summary>
    /// Builds the starting copy of the replacement dataset: accounts.db copied online and the users
    /// tree copied file by file. Each source comes from the sqlite-state directory when present,
    /// otherwise from the default RuntimePaths locations, and a missing source is skipped.
    /// </summary>
    private static async Task CopyLiveSqliteTreeAsync(string destination, CancellationToken ct)
    {
        Directory.CreateDirectory(destination);
        var liveState = Path.Combine(RuntimePaths.RuntimeDir, "sqlite-state");
        var accountsSource = File.Exists(Path.Combine(liveState, "accounts.db"))
            ? Path.Combine(liveState, "accounts.db")
            : RuntimePaths.AccountsDatabase;
        if (File.Exists(accountsSource))
        {
            await SqliteVault.CopyOnlineAsync(accountsSource, Path.Combine(destination, "accounts.db"), ct);
        }

        var usersSource = Directory.Exists(Path.Combine(liveState, "users"))
            ? Path.Combine(liveState, "users")
            : RuntimePaths.UserDataRoot;
        if (Directory.Exists(usersSource))
        {
            // A plain file copy with overwrite, unlike the online copy used for accounts.db.
            CopyDirectory(usersSource, Path.Combine(destination, "users"));
        }
    }

    /// <summary>
    /// Moves the live sqlite-state to oldRoot and nextRoot into its place, clearing pools before
    /// and after so no pooled connection refers to a moved file. It then rebases every log path
    /// into the new state and saves only if a path changed.
    /// </summary>
    private static async Task ActivateSqliteStateAsync(string nextRoot, string oldRoot, CancellationToken ct)
    {
        SqliteConnection.ClearAllPools();
        var liveState = Path.Combine(RuntimePaths.RuntimeDir, "sqlite-state");
        // When no live state directory exists, nothing is moved aside and oldRoot is never
        // created.
        if (Directory.Exists(liveState)) Directory.Move(liveState, oldRoot);
        Directory.Move(nextRoot, liveState);
        SqliteConnection.ClearAllPools();

        // Imported per-user databases retain their source machine path. Resolve
        // them inside the newly activated SQLite root rather than making tenant
        // data depend on the old runtime directory or its ownership boundary.
        await using var fix = AccountContextFactory.Open();
        var changed = false;
        foreach (var log in await fix.Logs.ToListAsync(ct))
        {
            var rebased = RuntimePaths.RebasePathIntoSqliteState(log.Path);
            if (!string.Equals(log.Path, rebased, StringComparison.Ordinal))
            {
                log.Path = rebased;
                changed = true;
            }
        }
        if (changed) await fix.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Clears pools and calls RuntimePaths.RecoverInterruptedSqliteSwap. Then, if sqlite-state is
    /// missing but oldRoot exists, it moves oldRoot back into place.
    /// </summary>
    private static void RecoverLiveSqliteState(string? oldRoot)
    {
        SqliteConnection.ClearAllPools();
        RuntimePaths.RecoverInterruptedSqliteSwap();
        // If activation moved the live state away without completing,
        // put back the dataset that existed immediately before this import.
        var liveState = Path.Combine(RuntimePaths.RuntimeDir, "sqlite-state");
        if (!Directory.Exists(liveState) && oldRoot is not null && Directory.Exists(oldRoot))
            Directory.Move(oldRoot, liveState);
    }

    /// <summary>
    /// Created under RuntimeDir rather than in backup storage, so it can later be renamed to
    /// sqlite-state.
    /// </summary>
    private string NewNextSqliteStateDirectory()
    {
        RuntimePaths.EnsureRuntime();
        var next = Path.Combine(RuntimePaths.RuntimeDir, ".slb-next-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(next);
        TryRestrictDirectory(next);
        return next;
    }

    /// <summary>
    /// Creates every subdirectory first so that empty folders are reproduced, then copies each
    /// file, overwriting any file already at the target.
    /// </summary>
    private static void CopyDirectory(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(dest, Path.GetRelativePath(source, directory)));
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(dest, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    /// <summary>
    /// Shares its root with NewWorkDirectory, but this sweep touches only staging_restore_* folders
    /// older than one hour.
    /// </summary>
    private string NewStagingRestoreDirectory()
    {
        var root = Path.Combine(RuntimePaths.EnsureBackupStorage(BackupRoot, settings.Current.BackupRequireSeparateDevice), ".slb-work");
        Directory.CreateDirectory(root);
        TryRestrictDirectory(root);
        foreach (var stale in Directory.GetDirectories(root, "staging_restore_*"))
        {
            try { if (Directory.GetCreationTimeUtc(stale) < DateTime.UtcNow.AddHours(-1)) Directory.Delete(stale, true); }
            catch (IOException) { }
        }
        var work = Path.Combine(root, "staging_restore_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        TryRestrictDirectory(work);
        return work;
    }

    /// <summary>
    /// Returns a fresh randomly named folder under .slb-work. Its sweep deletes any folder in that
    /// root older than one hour, staging_restore_* folders included.
    /// </summary>
    private string NewWorkDirectory()
    {
        var root = Path.Combine(RuntimePaths.EnsureBackupStorage(BackupRoot, settings.Current.BackupRequireSeparateDevice), ".slb-work");
        Directory.CreateDirectory(root);
        TryRestrictDirectory(root);
        // Remove work directories orphaned by a hard shutdown. One hour
        // comfortably covers validation/copy of an encrypted export.
        foreach (var stale in Directory.GetDirectories(root))
        {
            try
            {
                if (Directory.GetCreationTimeUtc(stale) < DateTime.UtcNow.AddHours(-1))
                {
                    Directory.Delete(stale, true);
                }
            }
            catch (IOException)
            {
                // Another instance may still own the directory.
            }
        }

        var work = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        TryRestrictDirectory(work);
        return work;
    }

    /// <summary>
    /// Describes a finished export as a single VaultFile of kind slb for the archive, with its size
    /// and SHA-256. It is tagged with the subject callsign, which is empty for master packages.
    /// </summary>
    private static PortableBackupResult Result(string path, SlbManifest manifest)
        => new(
            true,
            manifest.Stamp,
            manifest.PackageType,
            Path.GetFileName(path),
            path,
            [new VaultFile("slb", manifest.SubjectCallsign, path, new FileInfo(path).Length, SqliteVault.Sha256File(path))]);

    /// <summary>
    /// Case-insensitive: "ATTACH" gives attach, and null or any other value gives replace.
    /// </summary>
    private static string NormalizeMode(string mode) =>
        string.Equals(mode, "attach", StringComparison.OrdinalIgnoreCase)
            ? "attach"
            : "replace";

    /// <summary>
    /// Uppercases the value and keeps only ASCII letters, digits, '-' and '_', turning every other
    /// character into '_'. For example "k1abc/p" becomes "K1ABC_P". Null or empty input returns
    /// "UNKNOWN", but whitespace-only input becomes underscores.
    /// </summary>
    private static string SafeName(string value)
    {
        var safe = new string((value ?? "")
            .ToUpperInvariant()
            .Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_')
            .ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "UNKNOWN" : safe;
    }

    /// <summary>
    /// Lowercase form used for paths inside the archive, e.g. "Main Log" becomes "main_log".
    /// </summary>
    private static string SafeSegment(string value) => SafeName(value).ToLowerInvariant();

    /// <summary>
    /// Sets owner-only read, write and execute on non-Windows systems and ignores any failure.
    /// </summary>
    private static void TryRestrictDirectory(string path)
    {
        try { if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); }
        catch (Exception) { }
    }

    /// <summary>
    /// Owner-only read and write for files; Windows is skipped and errors are ignored.
    /// </summary>
    private static void TryRestrictFile(string path)
    {
        try { if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
        catch (Exception) { }
    }

    /// <summary>
    /// Recursive delete that does nothing for a missing directory. Only IOException is swallowed,
    /// so other exceptions still reach the caller.
    /// </summary>
    private static void DeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch (IOException)
        {
            // The caller already has a result; cleanup failure must not
            // turn a successful operation into an error.
        }
    }

    /// <summary>
    /// Keeps the newest BackupRetentionCount archives in the folder by creation time and deletes
    /// the rest; a count below 1 still keeps one. With a count of 3 and 5 archives, the 2 oldest
    /// are deleted.
    /// </summary>
    private void PurgePortableExports(string directory)
    {
        var keep = Math.Max(1, settings.Current.BackupRetentionCount);
        foreach (var stale in Directory.GetFiles(directory, "*.SLB", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.CreationTimeUtc)
            .ToArray()
            .Skip(keep))
        {
            try
            {
                stale.Delete();
            }
            catch (IOException)
            {
                // A concurrent reader/transfer owns it; the next export will
                // reach it after activity settles.
            }
        }
    }
}
