/*
 * Manages operator accounts, login sessions and per-user SQLite logbooks. The rows for users,
 * orgs, logs, grants, sessions and security events live in AccountDbContext, while each logbook is
 * a separate SQLite file on disk. Registration, login, token authentication and log selection all
 * funnel into HydrateAsync, which resolves a user's log (owned, then granted, then the first
 * owned) into an OperatorSession. When a change concerns the operator bound to the StationDesk, or
 * in some paths when the desk is empty, the result is pushed into the shared LogRegistry switcher
 * and the desk itself. File operations such as import, restore, delete and admin backup copy or
 * remove SQLite files and clear the connection pools around the swap. EnsureCreatedAsync and
 * MigrateLegacyInstallationAsync repair stored paths, roles, orgs and DXCC data at boot.
 */
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Logs;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Data.Seed;
using SentinelLogBook.Data.Vault;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Settings;

namespace SentinelLogBook.Host.Services;

public sealed class AccountService
{
    /// <summary>
    /// A single tracked context shared by every method. Saves made in helpers commit any pending
    /// edits from earlier steps too, e.g. the save inside CreateSoloOrgAsync also stores OrgId
    /// changes already made to other tracked users.
    /// </summary>
    private readonly AccountDbContext _db;
    /// <summary>
    /// The switcher the API reads its active log from. BindRegistry replaces its whole contents,
    /// while the create and import paths add single entries.
    /// </summary>
    private readonly LogRegistry _registry;
    private readonly SettingsStore _settings;
    /// <summary>
    /// Holds the operator bound to the station. Its UserId and Current decide whether a change to
    /// some user's logs is also published to the registry and the desk.
    /// </summary>
    private readonly StationDesk _desk;
    /// <summary>
    /// Per-user settings store. This class uses it only to seed one super-admin's settings from the
    /// shared station settings.
    /// </summary>
    private readonly UserSecretsService _secrets;
    /// <summary>
    /// The owned-log ceiling, checked by CreateOwnedLogAsync and ImportOwnedDatabaseAsync against a
    /// count with no Disabled or Locked filter. A user holding 5 logs, even if some are disabled,
    /// is refused a sixth.
    /// </summary>
    public const int MaxLogsPerUser = 5;

    public AccountService(AccountDbContext db, LogRegistry registry, SettingsStore settings, StationDesk desk, UserSecretsService secrets)
    {
        _db = db;
        _registry = registry;
        _settings = settings;
        _desk = desk;
        _secrets = secrets;
    }

    /// <summary>
    /// Counts every log row owned by the user, disabled and locked ones included. The import path
    /// compares this figure with MaxLogsPerUser.
    /// </summary>
    public Task<int> GetOwnedLogCountAsync(Guid userId, CancellationToken ct = default) =>
        _db.Logs.CountAsync(l => l.OwnerUserId == userId, ct);

    public async Task EnsureCreatedAsync(CancellationToken ct = default)
    {
        // Runtime folders are prepared before the account database is touched.
        RuntimePaths.EnsureRuntime();
        // EF Core's EnsureCreatedAsync builds the schema only when the database does not exist
        // yet; it does not migrate an existing one.
        await _db.Database.EnsureCreatedAsync(ct);

        // Rebase recorded log paths into the sqlite state folder.
        var logs = await _db.Logs.ToListAsync(ct);
        // Tracks whether any path moved, so an install whose paths are already rebased causes no
        // write at all.
        var rebased = false;
        foreach (var log in logs)
        {
            var fixedPath = RuntimePaths.RebasePathIntoSqliteState(log.Path);
            // Ordinal comparison, so a path that differs only in letter case counts as changed and
            // is rewritten.
            if (!string.Equals(log.Path, fixedPath, StringComparison.Ordinal))
            {
                log.Path = fixedPath;
                rebased = true;
            }
        }
        if (rebased) await _db.SaveChangesAsync(ct);

        // Drop every pooled sqlite handle once at startup so log files can
        // be moved or adopted afterwards.
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// True as soon as any account row exists, disabled accounts included.
    /// </summary>
    public Task<bool> HasUsersAsync(CancellationToken ct = default) => _db.Users.AnyAsync(ct);

    /// <summary>
    /// Boot-time repair of older installations: every operator gets an org,
    /// every old admin account becomes an ordinary operator, legacy shared
    /// settings are copied to a super-admin, and the DXCC data of every
    /// logbook is reconciled.
    /// </summary>
    public async Task MigrateLegacyInstallationAsync(CancellationToken ct = default)
    {
        // Users inserted before the org migration default to OrgId Guid.Empty.
        var orphans = await _db.Users.Where(u => u.OrgId == Guid.Empty).ToListAsync(ct);
        // Each orphan gets its own org named after its username. CreateSoloOrgAsync saves on every
        // call, so OrgId and Role edits of earlier orphans are persisted along the way. A sysop
        // keeps its role and anything else becomes op.
        foreach (var user in orphans)
        {
            var org = await CreateSoloOrgAsync(user.Username, ct);
            user.OrgId = org.Id;
            if (user.Role != "sysop") user.Role = "op";
        }
        // Legacy admins are demoted whether or not they were orphans. The combined save below
        // commits whatever this pass and the last orphan edit left pending.
        var legacyAdmins = await _db.Users.Where(u => u.Role == "admin").ToListAsync(ct);
        foreach (var admin in legacyAdmins)
        {
            // SYSOP stays reserved for the designated account; every other
            // legacy admin becomes an ordinary operator.
            admin.Role = "op";
        }
        // Saves only when either pass found rows; the settings migration that follows runs in
        // every case.
        if (orphans.Count > 0 || legacyAdmins.Count > 0) await _db.SaveChangesAsync(ct);
        await MigrateLegacySettingsToSuperAdminAsync(ct);

        // Heal the DXCC fields of every logbook file.
        var logPaths = await _db.Logs.AsNoTracking().Select(l => l.Path).ToListAsync(ct);
        var repaired = 0;
        foreach (var path in logPaths)
        {
            // Blank paths are skipped, so a row without a path cannot throw inside the seeder or
            // the reconciler.
            if (string.IsNullOrWhiteSpace(path)) continue;
            // The schema is ensured before DXCC reconciliation. Each step has its own catch, so
            // one bad file, or one failing step, does not stop the remaining logs from being
            // processed.
            try { await DatabaseSeeder.EnsureFileAsync(path, ct); }
            catch (Exception) { /* missing file will surface when opened */ }
            // Repair counts from every logbook and master copy are summed into one total for the
            // single activity entry below.
            try { repaired += await DxccReconcile.ApplyFileAsync(path, ct); }
            catch (Exception) { /* logbook absent right now — next boot retries */ }
        }

        // Also heal the per-user master copies, which are not in the log list.
        var userIds = await _db.Users.AsNoTracking().Select(u => u.Id).ToListAsync(ct);
        foreach (var userId in userIds)
        {
            // Master copies are found by user id alone, not through a log row, so users without
            // such a file are skipped by the File.Exists check.
            var mp = RuntimePaths.UserMasterDbPath(userId);
            if (!File.Exists(mp)) continue;
            try { await DatabaseSeeder.EnsureFileAsync(mp, ct); }
            catch (Exception) { /* unreadable — DxccReconcile below skips */ }
            try { repaired += await DxccReconcile.ApplyFileAsync(mp, ct); }
            catch (Exception) { /* logbook absent right now — next boot retries */ }
        }
        // Logs one line only when something was repaired, e.g. 3 fixes in one log plus 2 in a
        // master copy writes n=5.
        if (repaired > 0) ActivityLog.Write("dxcc", $"boot reconcile n={repaired}");
        // Releases the pooled handles opened by seeding and reconciliation, so the files can be
        // moved or adopted afterwards.
        SqliteConnection.ClearAllPools();
    }

    // Early builds kept service credentials in the shared station settings.
    // The earliest-created super-admin that owns a log adopts them once, if
    // no per-user settings exist for that account yet.
    private async Task MigrateLegacySettingsToSuperAdminAsync(CancellationToken ct)
    {
        // Only super-admins that are not the sysop account qualify, so the designated system admin
        // does not receive the shared credentials.
        var candidates = await _db.Users.AsNoTracking()
            .Where(u => u.IsSuperAdmin && u.Role != "sysop").ToListAsync(ct);
        // Distinct owner ids; the filter below keeps only candidates owning at least one log.
        var ownerIds = await _db.Logs.AsNoTracking()
            .Select(l => l.OwnerUserId)
            .Distinct()
            .ToListAsync(ct);
        // The earliest CreatedAt wins. With two eligible super-admins, the older account adopts
        // the settings and the other receives nothing.
        var superAdmin = candidates
            .Where(u => ownerIds.Contains(u.Id))
            .OrderBy(u => u.CreatedAt)
            .FirstOrDefault();
        if (superAdmin is null) return;
        // Existing per-user settings are never overwritten. After the first successful put, every
        // later boot returns here, which makes the migration one-shot.
        if (await _secrets.GetSettingsAsync(superAdmin.Id, ct) is not null) return;

        var cfg = _settings.Current;
        // Every credential and contest field listed must be blank for the copy to be skipped.
        // UiLanguage, the TQSL fields and EqslQthNickname are not part of this test, so a station
        // with only those set still returns early.
        var empty =
            string.IsNullOrWhiteSpace(cfg.BootstrapCallsign) && string.IsNullOrWhiteSpace(cfg.LotwUsername)
            && string.IsNullOrWhiteSpace(cfg.LotwPassword) && string.IsNullOrWhiteSpace(cfg.ClublogEmail)
            && string.IsNullOrWhiteSpace(cfg.ClublogPassword) && string.IsNullOrWhiteSpace(cfg.ClublogCallsign)
            && string.IsNullOrWhiteSpace(cfg.ClublogApiKey) && string.IsNullOrWhiteSpace(cfg.QrzUsername)
            && string.IsNullOrWhiteSpace(cfg.QrzPassword) && string.IsNullOrWhiteSpace(cfg.QrzLogbookKey)
            && string.IsNullOrWhiteSpace(cfg.HamqthUsername) && string.IsNullOrWhiteSpace(cfg.HamqthPassword)
            && string.IsNullOrWhiteSpace(cfg.EqslUser) && string.IsNullOrWhiteSpace(cfg.EqslPassword)
            && string.IsNullOrWhiteSpace(cfg.ContestOperatorName) && string.IsNullOrWhiteSpace(cfg.ContestAddress)
            && string.IsNullOrWhiteSpace(cfg.ContestClub);
        // Nothing stored in the shared settings: leave the per-user copy
        // absent so the form falls back to the defaults.
        if (empty) return;

        // The arguments are positional, so their order must match the UserPlatformSettings
        // constructor exactly. ContestOperatorName is passed in two positions, and the empty
        // strings and nulls fill the remaining slots with blanks.
        var snapshot = new UserPlatformSettings(
            cfg.UiLanguage,
            cfg.ContestOperatorName,
            "",
            cfg.BootstrapCallsign,
            cfg.LotwUsername,
            cfg.LotwPassword,
            cfg.TqslPath,
            cfg.TqslLocation,
            cfg.TqslPassword,
            cfg.ClublogEmail,
            cfg.ClublogPassword,
            cfg.ClublogCallsign,
            cfg.ClublogApiKey,
            cfg.QrzUsername,
            cfg.QrzPassword,
            cfg.QrzLogbookKey,
            cfg.HamqthUsername,
            cfg.HamqthPassword,
            cfg.EqslUser,
            cfg.EqslPassword,
            cfg.EqslQthNickname,
            "",
            "",
            "",
            null,
            null,
            "",
            "",
            cfg.ContestOperatorName,
            cfg.ContestAddress,
            cfg.ContestClub);
        // Stored under the chosen super-admin's id. On the next boot the settings lookup above
        // finds this copy and ends the migration.
        await _secrets.PutSettingsAsync(superAdmin.Id, snapshot, ct);
    }

    public async Task<OperatorSession> RegisterAsync(string callsign, string password, string firstLogName, CancellationToken ct)
    {
        // Normalizing before the uniqueness check makes two inputs that normalize alike collide on
        // the same account.
        var name = PasswordHash.NormalizeCallsign(callsign);
        // Strength is checked before any database work, so a weak password fails without creating
        // an org or a user.
        PasswordHash.EnsureStrongPassword(password);
        if (await _db.Users.AnyAsync(u => u.Username == name, ct))
            throw new InvalidOperationException("that callsign is already registered");

        // Computed before the insert: it is true only when this call creates the very first
        // account.
        var first = !await _db.Users.AnyAsync(ct);
        // The title of the first log falls back to Principal; otherwise the given name is trimmed.
        var title = string.IsNullOrWhiteSpace(firstLogName) ? "Principal" : firstLogName.Trim();

        // Every registration gets its own org, named after the normalized callsign and saved
        // before the user row is added.
        var org = await CreateSoloOrgAsync(name, ct);

        // New accounts start as plain op without super-admin rights. DisplayName is the
        // upper-cased normalized callsign.
        var user = new AccountUser
        {
            Username = name,
            DisplayName = name.ToUpperInvariant(),
            PasswordHash = PasswordHash.Hash(password),
            OrgId = org.Id,
            Role = "op",
            IsSuperAdmin = false
        };
        _db.Users.Add(user);
        await _db.SaveChangesAsync(ct);

        // First ever account inherits the pre-login station logbook so
        // everything done before accounts existed stays reachable.
        if (first) await ClaimStationLogAsync(user, title, ct);
        // A new log is created only when the claim did not give the user one, e.g. when no station
        // log file exists yet, and for every registration after the first.
        if (!await _db.Logs.AnyAsync(l => l.OwnerUserId == user.Id, ct))
            await CreateOwnedLogAsync(user, title, "general", ct);

        // LastLoginAt is saved in a second round trip, after any log creation.
        user.LastLoginAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
        // SelectedLogId stays null when only CreateOwnedLogAsync ran, because that helper does not
        // set it. HydrateAsync then falls back to the user's first owned log. The session id is a
        // fresh Guid with no AuthSession row behind it.
        var session = await OpenSessionAsync(user, user.SelectedLogId, ct);
        if (_desk.Current is null) _desk.SignIn(session); // an empty desk takes the new operator
        // BindRegistry returns early when another operator holds the desk, so registering a second
        // account leaves the bound operator's switcher untouched.
        BindRegistry(session);
        return session;
    }

    public async Task<Guid> CreateSystemAdminAsync(Guid actorUserId, string username, string password, CancellationToken ct)
    {
        // The actor must exist, be a super-admin and be enabled; a disabled super-admin is refused
        // like anyone else.
        var actor = await _db.Users.AnyAsync(u => u.Id == actorUserId && u.IsSuperAdmin && !u.Disabled, ct);
        if (!actor) throw new InvalidOperationException("super-admin required");

        // Uses the username normalizer rather than the callsign one, but the clash check runs
        // against the same Username column that callsign accounts use.
        var name = PasswordHash.NormalizeUsername(username);
        PasswordHash.EnsureStrongPassword(password);
        if (await _db.Users.AnyAsync(u => u.Username == name, ct))
            throw new InvalidOperationException("username is already registered");

        // The new sysop joins the actor's org.
        var owner = await _db.Users.AsNoTracking().FirstAsync(u => u.Id == actorUserId, ct);
        var user = new AccountUser
        {
            Username = name,
            DisplayName = "SYSOP",
            PasswordHash = PasswordHash.Hash(password),
            OrgId = owner.OrgId,
            Role = "sysop",
            IsSuperAdmin = true
        };
        _db.Users.Add(user);
        // The audit row is added before the single SaveChangesAsync, so the user and its event are
        // committed together.
        _db.SecurityEvents.Add(new AccountSecurityEvent
        {
            EventType = "sysop.created",
            ActorUserId = actorUserId,
            SubjectId = user.Id,
            Detail = $"username={name}"
        });
        await _db.SaveChangesAsync(ct);
        return user.Id;
    }

    // Switches an operator between op and org_admin; the system admin's
    // role is never changed here.
    public async Task SetUserRoleAsync(Guid actorUserId, Guid userId, string role, CancellationToken ct)
    {
        var actor = await _db.Users.AnyAsync(u => u.Id == actorUserId && u.IsSuperAdmin && !u.Disabled, ct);
        if (!actor) throw new InvalidOperationException("super-admin required");

        // Null becomes empty and then fails the check below; " ORG_Admin " normalizes to org_admin
        // and passes.
        role = (role ?? "").Trim().ToLowerInvariant();
        if (role is not ("op" or "org_admin"))
            throw new InvalidOperationException("role must be op or org_admin");

        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct) ?? throw new InvalidOperationException("user not found");
        // A sysop is refused even when the requested value is valid. Its role changes only through
        // paths such as DemoteLocalOperatorsAsync.
        if (user.Role == "sysop")
            throw new InvalidOperationException("system admin role cannot be changed here");
        user.Role = role;
        // The role change and its audit row are committed in one save.
        _db.SecurityEvents.Add(new AccountSecurityEvent
        {
            EventType = "user.role_changed",
            ActorUserId = actorUserId,
            SubjectId = user.Id,
            Detail = $"username={user.Username};role={role}"
        });
        await _db.SaveChangesAsync(ct);
    }

    public async Task<OperatorSession> LoginAsync(string callsign, string password, CancellationToken ct, string? ip = null)
    {
        // Normalized the same way as RegisterAsync, so the lookup matches stored usernames.
        var name = PasswordHash.NormalizeCallsign(callsign);

        // Lockout checked *before* lookup so a locked probe cannot
        // even distinguish a real callsign from a made-up one.
        if (await LoginThrottle.IsLockedAsync(_db, name, ip, ct))
            throw new InvalidOperationException("invalid callsign or password");

        var user = await _db.Users.FirstOrDefaultAsync(u => u.Username == name, ct);
        if (user == null)
        {
            // No user → no verify (no hash to compare) but still count
            // the miss so a probe storm locks the same way regardless.
            await LoginThrottle.RecordFailureAsync(_db, name, ip, ct);
            throw new InvalidOperationException("invalid callsign or password");
        }
        // A disabled account gets its own message. This is checked before the password and records
        // no throttle failure.
        if (user.Disabled) throw new InvalidOperationException("account disabled");
        // A wrong password and an unknown callsign produce the same message, and both count
        // against the throttle.
        if (!PasswordHash.Verify(password, user.PasswordHash))
        {
            await LoginThrottle.RecordFailureAsync(_db, name, ip, ct);
            throw new InvalidOperationException("invalid callsign or password");
        }
        // A successful login is reported to the throttle before the session is built.
        await LoginThrottle.RecordSuccessAsync(_db, name, ip, ct);
        user.LastLoginAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
        // Opens a session on the selected log, or the fallback chosen in HydrateAsync. No
        // AuthSession row is written here; IssueCookieAsync does that separately.
        var session = await OpenSessionAsync(user, user.SelectedLogId, ct);
        // An empty desk takes this operator; the operator already at the desk is refreshed.
        if (_desk.Current is null || _desk.UserId == user.Id) _desk.SignIn(session);
        BindRegistry(session);
        return session;
    }

    public async Task<OperatorSession?> AuthenticateTokenAsync(string token, CancellationToken ct)
    {
        // Blank tokens return null without touching the database.
        if (string.IsNullOrWhiteSpace(token)) return null;
        // Sessions are stored by digest, so the lookup compares digests and the raw token is not
        // used as a query value.
        var digest = PasswordHash.TokenDigest(token);
        var row = await _db.Sessions.Include(s => s.User).FirstOrDefaultAsync(s => s.TokenHash == digest, ct);
        // Expired sessions, and sessions of disabled users, return null but the row is left in
        // place. Expiry is compared with UtcNow on every call.
        if (row is null || row.ExpiresAt < DateTimeOffset.UtcNow || row.User.Disabled) return null;
        // Hydrated with the row's own Id and SelectedLogId, so each cookie remembers its own log
        // independently of the user's default.
        return await HydrateAsync(row.User, row.Id, row.SelectedLogId, ct);
    }

    public async Task LogoutAsync(string token, CancellationToken ct)
    {
        // Logout is idempotent: a blank token or an unknown digest returns quietly.
        if (string.IsNullOrWhiteSpace(token)) return;
        var digest = PasswordHash.TokenDigest(token);
        var row = await _db.Sessions.FirstOrDefaultAsync(s => s.TokenHash == digest, ct);
        if (row is null) return;
        _db.Sessions.Remove(row);
        await _db.SaveChangesAsync(ct);
    }

    // Issues a fresh bearer token for an already-authenticated session and
    // persists its digest; the returned session carries the new SessionId.
    public async Task<(string Token, OperatorSession Session)> IssueCookieAsync(OperatorSession session, CancellationToken ct)
    {
        // The plain token goes back to the caller; only its digest is written to the row.
        var token = PasswordHash.NewSessionToken();
        var row = new AuthSession
        {
            UserId = session.UserId,
            TokenHash = PasswordHash.TokenDigest(token),
            SelectedLogId = session.LogId,
            ExpiresAt = DateTimeOffset.UtcNow.AddDays(7)
        };
        // ExpiresAt is seven days after issue. AuthenticateTokenAsync accepts the token up to that
        // exact moment and refuses it afterwards.
        _db.Sessions.Add(row);
        await _db.SaveChangesAsync(ct);
        // The with-expression yields a copy carrying the new row's Id; the caller's original
        // session object is unchanged.
        return (token, session with { SessionId = row.Id });
    }

    // Active-session roster for the operator's own security page. Deleting a
    // row revokes that token immediately.
    public async Task<IReadOnlyList<object>> ListMySessionsAsync(Guid userId, Guid currentSessionId, CancellationToken ct)
    {
        // Expiry is filtered in memory after loading all of the user's rows. Rows come out newest
        // first, and current flags the caller's own session.
        var now = DateTimeOffset.UtcNow;
        return (await _db.Sessions.AsNoTracking().Where(s => s.UserId == userId).ToListAsync(ct))
            .Where(s => s.ExpiresAt > now)
            .OrderByDescending(s => s.CreatedAt)
            .Select(s => (object)new { id = s.Id, createdAt = s.CreatedAt, expiresAt = s.ExpiresAt, current = s.Id == currentSessionId })
            .ToArray();
    }

    public async Task RevokeSessionAsync(Guid userId, Guid sessionId, CancellationToken ct)
    {
        // Requiring both ids limits revocation to the caller's own sessions; a miss returns
        // without error.
        var row = await _db.Sessions.FirstOrDefaultAsync(s => s.Id == sessionId && s.UserId == userId, ct);
        if (row is null) return;
        _db.Sessions.Remove(row);
        await _db.SaveChangesAsync(ct);
    }

    public async Task ChangePasswordAsync(Guid userId, Guid currentSessionId, string currentPassword, string newPassword, CancellationToken ct)
    {
        // An unknown or disabled user gets the same message as a wrong current password.
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId && !u.Disabled, ct) ?? throw new InvalidOperationException("invalid current password");
        if (!PasswordHash.Verify(currentPassword, user.PasswordHash)) throw new InvalidOperationException("invalid current password");
        // Strength is checked only after the current password verifies, so a wrong current
        // password is reported first.
        PasswordHash.EnsureStrongPassword(newPassword);
        user.PasswordHash = PasswordHash.Hash(newPassword);
        // Every other session of the user is removed. If currentSessionId matches none of them,
        // e.g. Guid.Empty, all of the user's sessions go.
        var others = await _db.Sessions.Where(s => s.UserId == userId && s.Id != currentSessionId).ToListAsync(ct);
        _db.Sessions.RemoveRange(others);
        // The new hash, the session removals and this audit row are committed by the one save
        // below.
        _db.SecurityEvents.Add(new AccountSecurityEvent
        {
            EventType = "account.password_changed",
            ActorUserId = userId,
            SubjectId = userId,
            Detail = $"username={user.Username};other_sessions_revoked={others.Count}"
        });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Read-only list of every owned log row, disabled ones included.
    /// </summary>
    public async Task<IReadOnlyList<AccountLog>> ListOwnedLogsAsync(Guid userId, CancellationToken ct) =>
        await OwnedQuery(userId).AsNoTracking().ToListAsync(ct);


    public async Task<IReadOnlyList<LogEntry>> ListAllOwnedLogEntriesAsync(CancellationToken ct)
    {
        // Every log of every user, grouped by owner and then by creation order, with no disabled
        // filter.
        var all = await _db.Logs.AsNoTracking().ToListAsync(ct);
        return all
            .OrderBy(l => l.OwnerUserId).ThenBy(l => l.CreatedAt)
            .Select(ToEntry)
            .ToArray();
    }

    /// <summary>
    /// The owner must be enabled, but log.Disabled is not filtered, so an owner whose logs are all
    /// disabled is still listed. Distinct leaves one id per owner.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> ListUserIdsWithOwnedLogsAsync(CancellationToken ct) =>
        await _db.Logs.AsNoTracking().Where(l => !l.Owner.Disabled)
            .Select(l => l.OwnerUserId)
            .Distinct()
            .ToListAsync(ct);

    // Background work has no request to bind an operator from: it runs as the
    // owner of an enabled log, locked logs first, then the earliest-created owner.
    public async Task<Guid?> LocalStationUserIdAsync(CancellationToken ct)
    {
        var logs = await _db.Logs.AsNoTracking()
            .Where(l => !l.Owner.Disabled && !l.Disabled)
            .Select(l => new { l.OwnerUserId, l.Locked, Created = l.Owner.CreatedAt })
            .ToListAsync(ct);
        // OrderByDescending on a bool puts true first. If owner A, created earlier, has only
        // unlocked logs and owner B has a locked one, B is chosen. Among locked logs, the owner
        // created first wins.
        return logs
            .OrderByDescending(l => l.Locked)
            .ThenBy(l => l.Created)
            .Select(l => (Guid?)l.OwnerUserId)
            .FirstOrDefault();
    }

    public async Task<OperatorSession?> LocalStationSessionAsync(CancellationToken ct)
    {
        var userId = await LocalStationUserIdAsync(ct);
        // Null when no enabled log of an enabled owner exists.
        return userId is null ? null : await HydrateForBackgroundAsync(userId.Value, ct);
    }

    // Creates the single local operator for a station that has none yet.
    // Operators that already exist are reused as-is and demoted from any
    // privileged role.
    public async Task EnsureLocalStationAsync(string callsign, CancellationToken ct)
    {
        // Any existing row, even a disabled one, means no new account is made; existing accounts
        // are only demoted.
        if (await _db.Users.AnyAsync(ct))
        {
            await DemoteLocalOperatorsAsync(ct);
            return;
        }
        var name = string.IsNullOrWhiteSpace(callsign) ? "LOCAL" : callsign;
        // A random GUID framed by fixed characters. This method neither returns nor stores the
        // password anywhere else.
        var password = "L" + Guid.NewGuid().ToString("N") + "a1!";
        // With no users beforehand, RegisterAsync treats this as the first account and claims the
        // station log for it.
        await RegisterAsync(name, password, "Principal", ct);
        await DemoteLocalOperatorsAsync(ct);
    }

    // demotes any sysop/super-admin/org_admin to a plain op so the single
    // local operator is never a privileged console account. Idempotent
    private async Task DemoteLocalOperatorsAsync(CancellationToken ct)
    {
        // Matches any super-admin and any role other than op, e.g. sysop, org_admin or a legacy
        // admin row. After the update none remain, so a second call finds nothing.
        var elevated = await _db.Users.Where(u => u.IsSuperAdmin || u.Role != "op").ToListAsync(ct);
        if (elevated.Count == 0) return;
        foreach (var e in elevated) { e.IsSuperAdmin = false; e.Role = "op"; }
        await _db.SaveChangesAsync(ct);
    }

    // The first account is auto-created under "local" so the station is
    // usable immediately. Naming it is a one-shot choice; afterwards the
    // account keeps its callsign.
    public async Task<OperatorSession> ClaimLocalCallsignAsync(string callsign, CancellationToken ct)
    {
        var name = PasswordHash.NormalizeCallsign(callsign);
        // The query has no ordering, so on a station with several enabled users the pick is
        // whichever row the database returns first.
        var user = await _db.Users.FirstOrDefaultAsync(u => !u.Disabled, ct) ?? throw new InvalidOperationException("station is not ready");
        // Only the placeholder name may be claimed this way.
        if (!user.Username.Equals("local", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("this station already has a callsign");
        // The uniqueness check excludes the placeholder account itself.
        if (await _db.Users.AnyAsync(u => u.Username == name && u.Id != user.Id, ct))
            throw new InvalidOperationException("that callsign is already registered");
        user.Username = name;
        user.DisplayName = name.ToUpperInvariant();
        await _db.SaveChangesAsync(ct);
        // Returns a background-style session with an empty session id. A user with no log who is
        // not a super-admin ends in the station is not ready error.
        return await HydrateForBackgroundAsync(user.Id, ct) ?? throw new InvalidOperationException("station is not ready");
    }

    // Builds a session with no driving request and no session token; null
    // when the user is unknown, disabled or has no log to work on.
    public async Task<OperatorSession?> HydrateForBackgroundAsync(Guid userId, CancellationToken ct)
    {
        // Disabled or unknown users yield null.
        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId && !u.Disabled, ct);
        if (user == null) return null;
        try
        {
            // Guid.Empty marks a session with no AuthSession row behind it.
            return await HydrateAsync(user, Guid.Empty, user.SelectedLogId, ct);
        }
        catch (InvalidOperationException)
        {
            // HydrateAsync throws for a non-super-admin without logs; that case becomes null here.
            return null;
        }
    }

    public async Task<IReadOnlyList<LogEntry>> ListAccessibleAsync(Guid userId, CancellationToken ct)
    {
        var owned = await OwnedQuery(userId).AsNoTracking().ToListAsync(ct);
        // Grants are read without a CanWrite filter, so read-only grants are listed too.
        var granted = await _db.Grants.AsNoTracking()
            .Where(g => g.GranteeUserId == userId)
            .Select(g => g.Log).ToListAsync(ct);

        // Owned first, then grants that are not already owned.
        var seen = new HashSet<Guid>(owned.Select(l => l.Id));
        // The Where adds ids to seen as it runs, dropping granted logs already present. E.g. owned
        // {A, B} and granted {B, C} give A, B, C.
        return owned.Concat(granted.Where(l => seen.Add(l.Id)))
            .Select(ToEntry)
            .ToArray();
    }

    public async Task<LogGrantInfo> GrantLogAccessAsync(Guid userId, string slug, string granteeCallsign, bool canWrite, CancellationToken ct)
    {
        // FindAccessAsync looks for the slug among owned logs first, then among grants; only an
        // owner continues.
        var access = await FindAccessAsync(userId, slug, ct) ?? throw new InvalidOperationException("log not found");
        if (!access.IsOwner) throw new InvalidOperationException("only the owner can manage grants for this log");

        var granteeName = PasswordHash.NormalizeCallsign(granteeCallsign);
        var grantee = await _db.Users.FirstOrDefaultAsync(u => u.Username == granteeName, ct)
            ?? throw new InvalidOperationException($"unknown callsign '{granteeName}'");
        // Self-grants are rejected after the lookup, so an unknown callsign reports that error
        // first.
        if (grantee.Id == userId) throw new InvalidOperationException("cannot grant a log to yourself");

        // Works as an upsert. Granting read and then write to the same callsign leaves one grant
        // with CanWrite true.
        var grant = await _db.Grants.FirstOrDefaultAsync(g => g.LogId == access.Log.Id && g.GranteeUserId == grantee.Id, ct);
        if (grant is null)
        {
            grant = new AccountLogGrant { LogId = access.Log.Id, GranteeUserId = grantee.Id, CanWrite = canWrite };
            _db.Grants.Add(grant);
        }
        else
        {
            grant.CanWrite = canWrite;
        }
        await _db.SaveChangesAsync(ct);
        // Built from the entity after the save, so CreatedAt is whatever the grant holds once
        // stored.
        return new LogGrantInfo(grantee.Username, grant.CanWrite, grant.CreatedAt);
    }

    public async Task<IReadOnlyList<LogGrantInfo>> ListLogGrantsAsync(Guid userId, string slug, CancellationToken ct)
    {
        var access = await FindAccessAsync(userId, slug, ct) ?? throw new InvalidOperationException("log not found");
        if (!access.IsOwner) throw new InvalidOperationException("only the owner can view grants for this log");

        // Sorted by grantee username for display.
        return await _db.Grants.AsNoTracking()
            .Where(g => g.LogId == access.Log.Id)
            .OrderBy(g => g.Grantee.Username)
            .Select(g => new LogGrantInfo(g.Grantee.Username, g.CanWrite, g.CreatedAt))
            .ToListAsync(ct);
    }

    public async Task RevokeLogGrantAsync(Guid userId, string slug, string granteeCallsign, CancellationToken ct)
    {
        var access = await FindAccessAsync(userId, slug, ct) ?? throw new InvalidOperationException("log not found");
        if (!access.IsOwner) throw new InvalidOperationException("only the owner can manage grants for this log");

        var granteeName = PasswordHash.NormalizeCallsign(granteeCallsign);
        // Matched through the grantee's username, so a callsign without a grant on this log throws
        // instead of succeeding silently.
        var grant = await _db.Grants.FirstOrDefaultAsync(g => g.LogId == access.Log.Id && g.Grantee.Username == granteeName, ct)
            ?? throw new InvalidOperationException($"no grant found for '{granteeName}'");
        _db.Grants.Remove(grant);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<LogEntry> CreateLogAsync(Guid userId, string name, string kind, CancellationToken ct)
    {
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct) ?? throw new InvalidOperationException("unknown user");
        // The helper validates name, kind and the per-user cap, saves the row and creates the
        // file.
        var log = await CreateOwnedLogAsync(user, name, kind, ct);

        // The new log becomes the user's default for future sessions.
        user.SelectedLogId = log.Id;
        await _db.SaveChangesAsync(ct);
        var entry = ToEntry(log);

        // Active session operates on this log right away when it is theirs.
        if (_desk.UserId == userId)
        {
            _registry.Add(entry);
            _registry.SetActive(entry.Slug);
            // The desk receives a session with Guid.Empty as its session id.
            _desk.Select(await HydrateAsync(user, Guid.Empty, log.Id, ct));
        }
        return entry;
    }

    /// <summary>
    /// Creates a new owned log from an existing SQLite file on disk. The copy
    /// must pass an integrity check; when <paramref name="select"/> is set the
    /// new log becomes the user's selected log. Capped at
    /// <see cref="MaxLogsPerUser"/>; a user already at the cap gets
    /// `InvalidOperationException("log limit reached")` and no file is created.
    /// </summary>
    public async Task<LogEntry> ImportOwnedDatabaseAsync(Guid userId, string name, string kind, string sourceDbPath, string? preferredSlug, bool select, CancellationToken ct)
    {
        if (!File.Exists(sourceDbPath)) throw new FileNotFoundException("database not found", sourceDbPath);
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct) ?? throw new InvalidOperationException("unknown user");

        // Shared per-user ceiling.
        if (await GetOwnedLogCountAsync(userId, ct) >= MaxLogsPerUser)
            throw new InvalidOperationException($"log limit reached ({MaxLogsPerUser} max) — export a backup or ADIF and delete an existing log before creating a new one");

        // Unknown kinds fall back to general here, whereas CreateOwnedLogAsync rejects them.
        kind = (kind ?? "general").Trim().ToLowerInvariant();
        if (!LogRegistry.Kinds.Contains(kind)) kind = "general";
        // The title defaults to the source file name without extension, e.g. a source named
        // portable.db gives portable.
        var title = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(sourceDbPath) : name.Trim();
        // A preferred slug wins over one derived from the title; either is run through Slugify.
        var baseSlug = string.IsNullOrWhiteSpace(preferredSlug) ? LogRegistry.Slugify(title) : LogRegistry.Slugify(preferredSlug);
        // A slug that slugifies to nothing becomes log.
        if (string.IsNullOrWhiteSpace(baseSlug)) baseSlug = "log";
        // Resolved against the user's existing slugs, e.g. base log with log already taken becomes
        // log-2.
        var slug = UniqueSlug(user.Id, baseSlug);
        var dest = Path.GetFullPath(Path.Combine(RuntimePaths.UserLogsDir(user.Id), slug + ".db"));
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // The copy, not the source, is what the integrity check below inspects.
        await SqliteVault.CopyOnlineAsync(sourceDbPath, dest, ct);
        var integrity = await SqliteVault.IntegrityCheckAsync(dest, ct);
        // Any result other than ok, in any letter case, aborts with the check's text.
        if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("integrity_check: " + integrity);
        // The schema is seeded on the new copy before its row is registered.
        await using (var extra = LogbookContextFactory.OpenSqlite(dest))
            await DatabaseSeeder.EnsureAsync(extra, ct);

        var log = new AccountLog { OwnerUserId = user.Id, Slug = slug, Name = title, Kind = kind, Path = dest, Locked = false };
        _db.Logs.Add(log);
        // Selection is optional, so a background import can add a log without moving the user off
        // their current one.
        if (select) user.SelectedLogId = log.Id;
        await _db.SaveChangesAsync(ct);
        var entry = ToEntry(log);
        // Keep imported logs on the active operator's switcher; background imports
        // can finish after another operator signs in.
        if ((_desk.UserId == userId || _desk.Current is null))
        {
            _registry.Add(entry);
            if (select)
            {
                _registry.SetActive(entry.Slug);
                // Keeps the desk's current session id when there is one, otherwise uses
                // Guid.Empty.
                _desk.Select(await HydrateAsync(user, _desk.Current?.SessionId ?? Guid.Empty, log.Id, ct));
            }
        }
        return entry;
    }

    /// <summary>
    /// Swaps the contents of the caller's currently-selected log for an
    /// uploaded SQLite file. The displaced content is first copied to
    /// <c>pre-import/{slug}-{ts}.db</c> in the configured backup storage so
    /// the restore is reversible. Name, kind and slug may be taken over from
    /// the restored backup.
    /// </summary>
    public async Task<LogEntry> ReplaceSelectedDatabaseAsync(Guid userId, string sourceDbPath, CancellationToken ct, string? restoredName = null, string? restoredKind = null, string? restoredSlug = null)
    {
        if (!File.Exists(sourceDbPath)) throw new FileNotFoundException("database not found", sourceDbPath);
        var user = await _db.Users.FirstAsync(u => u.Id == userId, ct);
        // The selected log counts only when the user owns it. A selected granted log falls through
        // to the user's first owned log.
        AccountLog? log = user.SelectedLogId is { } selectedId
            ? await _db.Logs.FirstOrDefaultAsync(l => l.Id == selectedId && l.OwnerUserId == userId, ct)
            : null;
        log ??= await _db.Logs.FirstOrDefaultAsync(l => l.OwnerUserId == userId, ct)
                ?? throw new InvalidOperationException("user has no logs");

        // Pre-import backups go to the configured backup storage, outside the
        // user's log folder.
        var dataRoot = EnsureConfiguredBackupStorage();
        // The pre-import folder sits under the resolved backup storage root.
        var preDir = Path.Combine(dataRoot, "pre-import");
        Directory.CreateDirectory(preDir);
        // The name combines the slug and a UTC timestamp in yyyyMMddTHHmmssZ form, so restores of
        // one log keep separate backups unless they fall in the same second.
        var prevBackup = Path.Combine(preDir, $"{log.Slug}-{DateTime.UtcNow:yyyyMMddTHHmmssZ}.db");
        // A log whose file is missing is restored without a pre-import copy.
        if (File.Exists(log.Path)) await SqliteVault.CopyOnlineAsync(log.Path, prevBackup, ct);

        var oldPath = log.Path;
        // The restored slug is used only when given; otherwise the current slug stays.
        var desiredSlug = string.IsNullOrWhiteSpace(restoredSlug) ? log.Slug : LogRegistry.Slugify(restoredSlug);
        if (string.IsNullOrWhiteSpace(desiredSlug)) desiredSlug = log.Slug;

        // The suffix loop skips the log itself. E.g. restored slug dx, with dx and dx-2 held by
        // other logs, ends at dx-3.
        if (!desiredSlug.Equals(log.Slug, StringComparison.OrdinalIgnoreCase))
        {
            var baseSlug = desiredSlug;
            var suffix = 2;
            while (await _db.Logs.AnyAsync(l => l.OwnerUserId == userId && l.Id != log.Id && l.Slug == desiredSlug, ct))
                desiredSlug = $"{baseSlug}-{suffix++}";
        }

        // The destination is rebuilt under the user's logs folder even when the slug is unchanged,
        // so a log stored elsewhere moves there.
        var desiredPath = Path.GetFullPath(Path.Combine(RuntimePaths.UserLogsDir(user.Id), desiredSlug + ".db"));
        // The upload is staged beside the destination, and the live file is replaced only after
        // the staged copy passes its check.
        var staging = desiredPath + ".importing";
        await SqliteVault.CopyOnlineAsync(sourceDbPath, staging, ct);
        var integrity = await SqliteVault.IntegrityCheckAsync(staging, ct);
        if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
        {
            // Best-effort cleanup, but don't mask the integrity failure if the file is busy.
            try { File.Delete(staging); }
            catch (IOException) { /* staging file may be locked; the next import overwrites it */ }
            // Throws after cleanup, leaving the log row and its current file untouched.
            throw new InvalidOperationException($"integrity_check: {integrity}");
        }

        // Pooled connections keep physical handles to the previous file alive
        // after dispose; clear them before the swap.
        SqliteConnection.ClearAllPools();

        // Move with overwrite replaces the existing file in one step.
        File.Move(staging, desiredPath, overwrite: true);
        // Slug and path change only after the move succeeded.
        log.Slug = desiredSlug;
        log.Path = desiredPath;
        if (!string.IsNullOrWhiteSpace(restoredName))
            log.Name = restoredName.Trim();
        if (!string.IsNullOrWhiteSpace(restoredKind))
        {
            var k = restoredKind.Trim().ToLowerInvariant();
            // Unknown restored kinds become general.
            log.Kind = LogRegistry.Kinds.Contains(k) ? k : "general";
        }
        await _db.SaveChangesAsync(ct);
        // On Windows paths compare case-insensitively, elsewhere exactly. The old file is deleted
        // only when the path actually changed.
        if (!oldPath.Equals(desiredPath, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            try { if (File.Exists(oldPath)) File.Delete(oldPath); }
            catch (IOException) { /* old log may still be open; safe to leave behind */ }
        }
        // Clear SQLite WAL sidecars best-effort. Never throws.
        foreach (var sidecar in new[] { oldPath + "-wal", oldPath + "-shm", desiredPath + "-wal", desiredPath + "-shm" })
        {
            // Both the old and the new file's -wal and -shm sidecars are removed.
            try { if (File.Exists(sidecar)) File.Delete(sidecar); }
            catch (IOException) { /* sidecar may still be held for a moment */ }
        }

        // The schema is re-seeded on the restored file before it is served.
        await using (var extra = LogbookContextFactory.OpenSqlite(log.Path))
            await DatabaseSeeder.EnsureAsync(extra, ct);
        var entry = ToEntry(log);
        // Restoring a backup targets the selected log; set the switcher to match
        // and prime the active session so the next request serves the
        // restored data immediately.
        if (_desk.UserId == userId || _desk.Current is null)
        {
            var hydrated = await HydrateAsync(user, _desk.Current?.SessionId ?? Guid.Empty, log.Id, ct);
            // BindRegistry refreshes the switcher with the renamed slug and path before the desk
            // is moved.
            BindRegistry(hydrated);
            _desk.Select(await HydrateAsync(user, _desk.Current?.SessionId ?? Guid.Empty, log.Id, ct));
        }
        return entry;
    }
    public async Task<OperatorSession> SelectLogAsync(Guid userId, Guid? sessionId, string slug, CancellationToken ct)
    {
        // FirstAsync throws when the user id does not exist.
        var user = await _db.Users.FirstAsync(u => u.Id == userId, ct);
        var access = await FindAccessAsync(userId, slug, ct) ?? throw new InvalidOperationException("log not found");
        // Disabled logs: the user cannot select one (or attach a session to it).
        if (access.Log.Disabled) throw new InvalidOperationException("this log has been disabled by an administrator");
        // The user's default log changes whether or not a session id was given.
        user.SelectedLogId = access.Log.Id;
        AuthSession? session = null;
        // A null or empty session id updates only the user default; an id with no row is ignored.
        if (sessionId is { } sid && sid != Guid.Empty)
        {
            session = await _db.Sessions.FirstOrDefaultAsync(s => s.Id == sid, ct);
            if (session is not null) session.SelectedLogId = access.Log.Id;
        }
        // The user default and the session's log are committed in one save.
        await _db.SaveChangesAsync(ct);
        var hydrated = await HydrateAsync(user, sessionId ?? Guid.Empty, access.Log.Id, ct);
        // Rebind + publish only if this is the live session on the station.
        if (_desk.UserId == userId)
        {
            BindRegistry(hydrated);
            _desk.Select(hydrated);
        }
        return hydrated;
    }
    public async Task DeleteLogAsync(Guid userId, string slug, string confirmName, bool exportedSlb, CancellationToken ct)
    {
        var access = await FindAccessAsync(userId, slug, ct) ?? throw new InvalidOperationException("log not found");
        if (!access.IsOwner) throw new InvalidOperationException("only the owner can delete this log");
        if (access.Log.Locked) throw new InvalidOperationException("log is locked");
        RequireDeleteNameConfirmation(access.Log.Name, access.Log.Slug, confirmName);
        var user = await _db.Users.FirstAsync(u => u.Id == userId, ct);
        // Selection is moved before the backup, so deleting the user's only enabled log fails even
        // when a backup would have succeeded.
        if (user.SelectedLogId == access.Log.Id) await SwitchOwnerAwayFromLogAsync(user, access.Log.Id, ct);
        // A failed backup throws, and the delete stops before the row is removed.
        await BackupBeforeDeleteAsync(access.Log, ct);
        RecordLogDeleted(user, access.Log, exportedSlb, userId);
        _db.Logs.Remove(access.Log);
        // The audit event, the removal and any selection changes are saved together.
        await _db.SaveChangesAsync(ct);
        // Drop pooled handles and delete the file, unless it is the file the
        // station desk is using right now.
        if (_desk.UserId != userId || !LogSyncPolicy.SameSqlite(_desk.SqlitePath, access.Log.Path))
        {
            SqliteConnection.ClearAllPools();
            TryDeleteSqlite(access.Log.Path);
        }
        // The switcher entry is dropped only for the operator at the desk.
        if (_desk.UserId == userId) _registry.Remove(slug);
    }

    /// <summary>Safety net: export every QSO as ADIF to the owner's
    /// deleted-log backups folder before the log is removed. Any failure
    /// aborts the delete.</summary>
    private static async Task BackupBeforeDeleteAsync(AccountLog log, CancellationToken ct)
    {
        // With no file on disk there is nothing to back up, and the delete proceeds.
        if (!File.Exists(log.Path)) return;
        IReadOnlyList<Core.Adif.AdifQsoSnapshot> rows;
        try
        {
            await using var src = LogbookContextFactory.OpenSqlite(log.Path);
            await src.Database.OpenConnectionAsync(ct);
            var org = await OrganizationQuery.FindSoloAsync(src.Organizations.AsNoTracking(), ct);
            // Without a solo organization row nothing can be exported, and the delete goes ahead
            // without a backup.
            if (org is null) return;
            var hot = new Data.HotPath.QsoHotPath(src.Database.GetDbConnection(), "sqlite");
            rows = await hot.LoadExportAsync(org.Id, null, ct);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"could not export a safety backup before deleting log '{log.Slug}' — delete aborted: {ex.Message}", ex);
        }
        // An empty log writes no ADIF file, and the delete continues.
        if (rows.Count == 0) return;
        try
        {
            var adif = Core.Adif.AdifLedger.Serialize(rows);
            var dir = RuntimePaths.DeletedLogBackupsDir(log.OwnerUserId);
            Directory.CreateDirectory(dir);
            // The timestamp keeps repeated deletions of the same slug in separate files unless
            // they fall in the same second.
            var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMddTHHmmssZ");
            await File.WriteAllTextAsync(Path.Combine(dir, $"{log.Slug}-{stamp}.adi"), adif, ct);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"could not write a safety backup before deleting log '{log.Slug}' — delete aborted: {ex.Message}", ex);
        }
    }

    internal static void RequireDeleteNameConfirmation(string name, string slug, string? confirmName)
    {
        // Trimmed and compared case-insensitively with the name or the slug. For a log named Field
        // Day with slug field-day, " field day " passes, while fieldday fails.
        var typed = (confirmName ?? "").Trim();
        if (typed.Length == 0)
            throw new InvalidOperationException("type the database name to confirm deletion");
        if (typed.Equals(name, StringComparison.OrdinalIgnoreCase)
            || typed.Equals(slug, StringComparison.OrdinalIgnoreCase))
            return;
        throw new InvalidOperationException("typed name does not match this database");
    }

    private async Task SwitchOwnerAwayFromLogAsync(AccountUser user, Guid doomedId, CancellationToken ct)
    {
        // Disabled logs are never chosen as the replacement.
        var others = await _db.Logs
            .Where(l => l.OwnerUserId == user.Id && l.Id != doomedId && !l.Disabled)
            .ToListAsync(ct);
        // Locked logs come first, then the oldest. With no other enabled log the delete is
        // refused.
        var other = others.OrderByDescending(l => l.Locked)
                          .ThenBy(l => l.CreatedAt)
                          .FirstOrDefault()
                   ?? throw new InvalidOperationException("cannot delete the only remaining log");

        user.SelectedLogId = other.Id;
        // Sessions pointing at the doomed log move too. Nothing is saved here; the caller's save
        // commits it.
        foreach (var session in await _db.Sessions
                     .Where(s => s.UserId == user.Id && s.SelectedLogId == doomedId)
                     .ToListAsync(ct))
            session.SelectedLogId = other.Id;
    }

    /// <summary>
    /// With no actor given, the owner is recorded as actor. The detail string records exported_slb
    /// as yes or no.
    /// </summary>
    private void RecordLogDeleted(AccountUser owner, AccountLog log, bool exportedSlb, Guid? actorUserId) =>
        _db.SecurityEvents.Add(new AccountSecurityEvent
        {
            EventType = "log.deleted",
            ActorUserId = actorUserId ?? owner.Id,
            SubjectId = log.Id,
            Detail = $"callsign={owner.Username};slug={log.Slug};name={log.Name};exported_slb={(exportedSlb ? "yes" : "no")}"
        });

    // The operator at the desk, otherwise the first enabled account
    // (super-admins first, then earliest-created), hydrated the same way
    // a login is.
    public async Task<OperatorSession?> ResolveDefaultOperatorAsync(CancellationToken ct)
    {
        // The desk's session is returned as-is, without re-reading the database.
        if (_desk.Current is { } current) return current;
        // ordered in memory after loading the enabled users
        var candidate = (await _db.Users.AsNoTracking()
                .Where(u => !u.Disabled).ToListAsync(ct))
            .OrderByDescending(u => u.IsSuperAdmin)
            .ThenBy(u => u.CreatedAt)
            .FirstOrDefault();
        // Null only when every account is disabled or none exists.
        if (candidate is null) return null;
        return await HydrateAsync(candidate, Guid.Empty, candidate.SelectedLogId, ct);
    }

    private async Task ClaimStationLogAsync(AccountUser user, string title, CancellationToken ct)
    {
        // The registry is seeded from the configured database URL before the active entry is read.
        _registry.Ensure(_settings.Current.DatabaseUrl);
        // Prefers the active entry and falls back to the first one.
        var item = _registry.Get(_registry.ActiveSlug) ?? _registry.All.FirstOrDefault();
        // No existing file means nothing to claim; RegisterAsync then creates a fresh log.
        if (item is null || string.IsNullOrWhiteSpace(item.Path) || !File.Exists(item.Path)) return;

        var path = Path.GetFullPath(item.Path);
        // The full path is compared exactly with stored paths, so a file already owned by any
        // account is not claimed again.
        if (await _db.Logs.AnyAsync(l => l.Path == path, ct)) return;

        var log = new AccountLog
        {
            OwnerUserId = user.Id,
            Slug = UniqueSlug(user.Id, LogRegistry.Slugify(title)),
            Name = title,
            Kind = item.Kind,
            Path = path,
            Locked = true
        };
        // The claimed station log is locked, like a first created log.
        _db.Logs.Add(log);
        // It also becomes the user's default, and the save below commits both.
        user.SelectedLogId = log.Id;
        await _db.SaveChangesAsync(ct);
    }

    private async Task<AccountLog> CreateOwnedLogAsync(AccountUser user, string name, string kind, CancellationToken ct)
    {
        var title = (name ?? "").Trim();
        // A blank or null name is rejected before anything is written.
        if (title.Length == 0) throw new InvalidOperationException("log needs a name");
        kind = (kind ?? "general").Trim().ToLowerInvariant();
        // Kind is normalized to lower case and must appear in LogRegistry.Kinds.
        if (!LogRegistry.Kinds.Contains(kind)) throw new InvalidOperationException($"invalid log kind '{kind}'");

        var count = await _db.Logs.CountAsync(l => l.OwnerUserId == user.Id, ct);
        // At 5 owned logs the next create throws.
        if (count >= MaxLogsPerUser)
            throw new InvalidOperationException($"log limit reached ({MaxLogsPerUser} max) — export a backup or ADIF and delete an existing log before creating a new one");

        var slug = UniqueSlug(user.Id, LogRegistry.Slugify(title));
        var dest = Path.GetFullPath(Path.Combine(RuntimePaths.UserLogsDir(user.Id), slug + ".db"));
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

        // The first log an operator owns is locked; later ones start unlocked.
        var locked = count == 0;
        // A count of zero makes this log locked; e.g. a user's second log gets count 1 and starts
        // unlocked.
        var log = new AccountLog { OwnerUserId = user.Id, Slug = slug, Name = title, Kind = kind, Path = dest, Locked = locked };
        _db.Logs.Add(log);

        // The row is committed before DatabaseSeeder creates the file at dest.
        await _db.SaveChangesAsync(ct);
        await DatabaseSeeder.EnsureFileAsync(dest, ct);
        return log;
    }

    private async Task<AccountOrg> CreateSoloOrgAsync(string username, CancellationToken ct)
    {
        // Slugs of org names are unique across all orgs. E.g. base w1aw with w1aw taken becomes
        // w1aw-2, and with both taken, w1aw-3.
        var baseSlug = LogRegistry.Slugify(username);
        if (string.IsNullOrWhiteSpace(baseSlug)) baseSlug = "org";
        var slug = baseSlug;
        var n = 2;
        while (await _db.Orgs.AnyAsync(o => o.Slug == slug, ct))
        {
            slug = $"{baseSlug}-{n}";
            n++;
        }
        // The org name is the upper-cased username.
        var org = new AccountOrg { Name = username.ToUpperInvariant(), Slug = slug };
        _db.Orgs.Add(org);
        await _db.SaveChangesAsync(ct);
        return org;
    }

    private string UniqueSlug(Guid userId, string baseSlug)
    {
        var slug = baseSlug;
        var n = 2;
        // Loads the user's slugs once and compares them case-insensitively. Existing {Contest,
        // contest-2} with base contest yields contest-3. Only the user's own logs count, so two
        // users can hold the same slug.
        var existing = _db.Logs.Where(l => l.OwnerUserId == userId).Select(l => l.Slug).ToList().ToHashSet(StringComparer.OrdinalIgnoreCase);
        while (existing.Contains(slug))
        {
            slug = $"{baseSlug}-{n}";
            n++;
        }
        return slug;
    }

    /// <summary>
    /// Each login or registration session gets a new random id.
    /// </summary>
    private async Task<OperatorSession> OpenSessionAsync(AccountUser user, Guid? preferredLogId, CancellationToken ct) =>
        await HydrateAsync(user, Guid.NewGuid(), preferredLogId, ct);

    private async Task<OperatorSession> HydrateAsync(AccountUser user, Guid sessionId, Guid? logId, CancellationToken ct)
    {
        AccountLog? log = null;
        var isOwner = true;
        var canWrite = true;

        if (logId is { } id && id != Guid.Empty)
        {
            // The requested log is tried first as an owned log.
            log = await _db.Logs.FirstOrDefaultAsync(l => l.Id == id && l.OwnerUserId == user.Id, ct);
            if (log is null)
            {
                // Then as a granted log, taking ownership and write rights from the grant.
                var grant = await _db.Grants
                    .Include(g => g.Log)
                    .FirstOrDefaultAsync(g => g.LogId == id && g.GranteeUserId == user.Id, ct);
                if (grant is not null)
                {
                    log = grant.Log;
                    isOwner = false;
                    canWrite = grant.CanWrite;
                }
            }
        }
        if (log is null)
        {
            // The fallback is the user's first owned log, with full rights, e.g. when the
            // requested log was deleted or its grant revoked.
            log = await _db.Logs.FirstOrDefaultAsync(l => l.OwnerUserId == user.Id, ct);
            isOwner = true;
            canWrite = true;
        }

        if (log is null)
        {
            // A super-admin without a log still gets a console session with no logbook.
            if (!user.IsSuperAdmin) throw new InvalidOperationException("user has no logs");
            // The console session carries Guid.Empty, blank slug, name and path, and no write or
            // owner rights.
            return new OperatorSession(sessionId, user.Id, user.Username, user.DisplayName, user.Role, Guid.Empty, "", "", "", false, false, true);
        }

        // May move a legacy file into place; the flag decides the pool clear below.
        var adopted = RuntimePaths.AdoptLegacyUserLogIfNeeded(log.Path);
        var healed = RuntimePaths.RebasePathIntoSqliteState(log.Path);
        // A rebased path is saved immediately, so later lookups use the healed location.
        if (!string.Equals(log.Path, healed, StringComparison.Ordinal))
        {
            log.Path = healed;
            await _db.SaveChangesAsync(ct);
        }
        // A pooled connection to the pre-move file would keep the previous
        // log database open.
        if (adopted)
            SqliteConnection.ClearAllPools();
        // The session carries the resolved log's id, slug, name and path together with the rights
        // found above.
        return new OperatorSession(sessionId, user.Id, user.Username, user.DisplayName, user.Role, log.Id, log.Slug, log.Name, log.Path, canWrite, isOwner, user.IsSuperAdmin);
    }

    private IQueryable<AccountLog> OwnedQuery(Guid userId) =>
        _db.Logs.Where(l => l.OwnerUserId == userId);

    private async Task<Access?> FindAccessAsync(Guid userId, string slug, CancellationToken ct)
    {
        // Owned slugs win over granted ones when both match.
        var owned = await OwnedQuery(userId).FirstOrDefaultAsync(l => l.Slug == slug, ct);
        if (owned is not null) return new Access(owned, true, true);

        var grant = await _db.Grants.Include(g => g.Log)
            .FirstOrDefaultAsync(g => g.GranteeUserId == userId && g.Log.Slug == slug, ct);
        // A grant never confers ownership; CanWrite comes from the grant row.
        return grant is null ? null : new Access(grant.Log, false, grant.CanWrite);
    }

    /// <summary>
    /// Resolved log with the caller's rights, returned by FindAccessAsync.
    /// </summary>
    private sealed record Access(AccountLog Log, bool IsOwner, bool CanWrite);

    /// <summary>Keeps the log registry (the API's active log) in step with
    /// the signed-in user's owned logs, so switching a log moves the API's
    /// reads/writes to the same sqlite file. No-op for sessions without a
    /// log and while another user is bound to the station desk.</summary>
    private void BindRegistry(OperatorSession session)
    {
        // Console sessions without a log leave the registry untouched.
        if (!session.HasLog) return;
        // An empty desk, or the same user, lets the rebind proceed.
        if (_desk.UserId is { } boundUser && boundUser != session.UserId) return;
        // Evaluated synchronously against the database.
        var logs = _db.Logs.AsNoTracking()
            .Where(l => l.OwnerUserId == session.UserId)
            .AsEnumerable()
            .Select(ToEntry)
            .ToArray();
        // With no owned rows, e.g. a session on a granted log, a single entry is built from the
        // session itself.
        if (logs.Length == 0)
            logs = [ToEntry(new AccountLog { Slug = session.Slug, Name = session.Name, Kind = "general", Path = session.SqlitePath })];
        // Replaces the whole switcher and marks the session's slug active.
        _registry.Replace(logs, session.Slug);
    }

    private static LogEntry ToEntry(AccountLog log) =>
        new LogEntry(log.Slug, log.Name, log.Kind, log.Path, log.Locked);

    private static void TryDeleteSqlite(string path)
    {
        // The -wal and -shm sidecars are removed along with the main file.
        foreach (var file in new[] { path, path + "-wal", path + "-shm" })
        {
            // Each file is attempted separately, and failures are swallowed.
            try { if (File.Exists(file)) File.Delete(file); }
            catch (Exception) { /* best effort */ }
        }
    }

    private string EnsureConfiguredBackupStorage()
    {
        var cfg = _settings.Current;
        // A blank value or data/backups maps to RuntimePaths.BackupDir. A rooted path is used
        // as-is, and a relative one such as archive resolves under RuntimePaths.Root.
        var dir = string.IsNullOrWhiteSpace(cfg.BackupDir) || cfg.BackupDir == "data/backups"
            ? RuntimePaths.BackupDir
            : Path.IsPathRooted(cfg.BackupDir)
                ? cfg.BackupDir
                : Path.GetFullPath(Path.Combine(RuntimePaths.Root, cfg.BackupDir));
        // The separate-device setting is passed through with the chosen directory.
        return RuntimePaths.EnsureBackupStorage(dir, cfg.BackupRequireSeparateDevice);
    }

    /// <summary>Every organization with its user count, for the super-admin
    /// console.</summary>
    public async Task<IReadOnlyList<object>> ListOrgsAsync(CancellationToken ct)
    {
        // Orgs are sorted oldest first in memory.
        var orgs = (await _db.Orgs.AsNoTracking().ToListAsync(ct))
            .OrderBy(o => o.CreatedAt).ToList();
        // Per-org user count.
        var counts = (await _db.Users.AsNoTracking()
                .GroupBy(u => u.OrgId)
                .Select(g => new { OrgId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(g => g.OrgId, g => g.Count, ct));
        // Orgs without users report 0.
        return orgs.Select(o => (object)new
        {
            id = o.Id,
            name = o.Name,
            slug = o.Slug,
            disabled = o.Disabled,
            createdAt = o.CreatedAt,
            userCount = counts.TryGetValue(o.Id, out var c) ? c : 0
        }).ToArray();
    }

    public async Task<IReadOnlyList<object>> ListUsersAsync(CancellationToken ct)
    {
        var users = (await _db.Users
                .AsNoTracking()
                .Include(u => u.Org)
                .ToListAsync(ct))
            .OrderBy(u => u.CreatedAt)
            .ToList();
        var result = new List<object>(users.Count);
        foreach (var u in users)
        {
            // Each user's logs are read in a separate query and each file is opened for counting,
            // so cost grows with users and logs.
            var ownedLogs = await _db.Logs.AsNoTracking().Where(l => l.OwnerUserId == u.Id).ToListAsync(ct);
            long totalBytes = 0;
            int? totalQsos = null;
            foreach (var log in ownedLogs)
            {
                var (bytes, qsos) = await StatLogFileAsync(log.Path, ct);
                totalBytes += bytes;
                // totalQsos stays null until some file is readable. Logs of 100 QSOs plus an
                // unreadable one give 100; all unreadable gives null.
                if (qsos is not null) totalQsos = (totalQsos ?? 0) + qsos.Value;
            }
            result.Add(new
            {
                id = u.Id,
                username = u.Username,
                displayName = u.DisplayName,
                email = u.Email,
                pendingEmail = u.PendingEmail,
                orgId = u.OrgId,
                orgName = u.Org?.Name ?? "",
                role = u.Role,
                isSuperAdmin = u.IsSuperAdmin,
                disabled = u.Disabled,
                createdAt = u.CreatedAt,
                lastLoginAt = u.LastLoginAt,
                logCount = ownedLogs.Count,
                totalQsos,
                totalBytes
            });
        }
        return result;
    }

    public async Task PromoteToSuperAdminAsync(Guid targetUserId, CancellationToken ct)
    {
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == targetUserId, ct)
                   ?? throw new InvalidOperationException("user not found");
        // Promotion changes only IsSuperAdmin and leaves Role as it is.
        user.IsSuperAdmin = true;
        await _db.SaveChangesAsync(ct);
    }

    public async Task DemoteSuperAdminAsync(Guid targetUserId, CancellationToken ct)
    {
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == targetUserId, ct)
                   ?? throw new InvalidOperationException("user not found");
        // With a single super-admin the count is 1 and demotion throws. Demoting a user who is not
        // a super-admin always passes.
        if (user.IsSuperAdmin && await _db.Users.CountAsync(u => u.IsSuperAdmin, ct) <= 1)
            throw new InvalidOperationException("cannot remove the last super-admin — promote another user first");
        user.IsSuperAdmin = false;
        await _db.SaveChangesAsync(ct);
    }

    public async Task SetUserDisabledAsync(Guid targetUserId, bool disabled, CancellationToken ct)
    {
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == targetUserId, ct)
                   ?? throw new InvalidOperationException("user not found");
        // Counts only enabled super-admins. Disabling the sole enabled one throws, while
        // re-disabling an already disabled one passes.
        if (disabled && user.IsSuperAdmin && !user.Disabled
            && await _db.Users.CountAsync(u => u.IsSuperAdmin && !u.Disabled, ct) <= 1)
            throw new InvalidOperationException("cannot disable the last active super-admin — promote another user or leave at least one enabled");
        user.Disabled = disabled;
        await _db.SaveChangesAsync(ct);
    }

    // Metadata only (count/slug/name/kind/disabled) — the admin console
    // never enters a user's logbook.
    public async Task<IReadOnlyList<object>> ListAllLogsForAdminAsync(CancellationToken ct)
    {
        var logs = (await _db.Logs.AsNoTracking().Include(l => l.Owner).ThenInclude(u => u.Org)
                .ToListAsync(ct))
            .OrderBy(l => l.CreatedAt)
            .ToList();
        var result = new List<object>(logs.Count);
        foreach (var l in logs)
        {
            // Each log file is opened for its size and QSO count.
            var (bytes, qsos) = await StatLogFileAsync(l.Path, ct);
            result.Add(new
            {
                id = l.Id,
                slug = l.Slug,
                name = l.Name,
                kind = l.Kind,
                disabled = l.Disabled,
                locked = l.Locked,
                createdAt = l.CreatedAt,
                ownerUserId = l.OwnerUserId,
                owner = l.Owner?.Username ?? "",
                orgName = l.Owner?.Org?.Name ?? "",
                fileSize = bytes,
                qsoCount = qsos
            });
        }
        return result;
    }

    /// <summary>Account-wide QSO count across every per-user log file.
    /// Returns the count plus how many logs were counted and how many were
    /// skipped (file missing or unreadable) so a caller can gauge partial
    /// coverage.</summary>
    public async Task<(long Total, int Counted, int Unreadable)> CountAllStoredQsosAsync(CancellationToken ct)
    {
        var logs = await _db.Logs.AsNoTracking().ToListAsync(ct);
        long total = 0;
        var counted = 0;
        var unreadable = 0;
        foreach (var l in logs)
        {
            var (_, q) = await StatLogFileAsync(l.Path, ct);
            // With three logs of 10, 20 and one unreadable, the result is (30, 2, 1).
            if (q is null) { unreadable++; continue; }
            total += q.Value;
            counted++;
        }
        return (total, counted, unreadable);
    }

    // File size and QSO count of one log file; a missing or unreadable file
    // comes back as zero bytes and/or a null count.
    private static async Task<(long Bytes, int? Qsos)> StatLogFileAsync(string path, CancellationToken ct)
    {
        // A missing path returns zero bytes and a null count.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return (0, null);
        long bytes;
        try { bytes = new FileInfo(path).Length; }
        catch (IOException) { return (0, null); }
        try
        {
            await using var src = LogbookContextFactory.OpenSqlite(path);
            await src.Database.OpenConnectionAsync(ct);
            var qsos = await src.Qsos.AsNoTracking().CountAsync(ct);
            return (bytes, qsos);
        }
        catch (Exception) { return (bytes, null); }
    }

    public async Task SetLogDisabledAsync(Guid logId, bool disabled, CancellationToken ct)
    {
        var log = await _db.Logs.FirstOrDefaultAsync(l => l.Id == logId, ct)
                  ?? throw new InvalidOperationException("log not found");
        // Only the flag changes; the file and sessions are untouched.
        log.Disabled = disabled;
        await _db.SaveChangesAsync(ct);
    }

    // Copies one log into the backup storage, runs integrity_check on the
    // copy and writes an ADIF export beside it.
    public async Task<object> BackupLogAsAdminAsync(Guid logId, CancellationToken ct)
    {
        var log = await _db.Logs.AsNoTracking().FirstOrDefaultAsync(l => l.Id == logId, ct)
                  ?? throw new InvalidOperationException("log not found");
        if (!File.Exists(log.Path)) return new { ok = false, message = "no sqlite file on disk for this log" };
        var stamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ");
        var backupRoot = EnsureConfiguredBackupStorage();
        // Each backup gets its own folder named admin/{slug}-{stamp} under the backup root.
        var dir = Path.Combine(backupRoot, "admin", $"{log.Slug}-{stamp}");
        Directory.CreateDirectory(dir);
        var dbDest = Path.Combine(dir, $"{log.Slug}.db");
        await SqliteVault.CopyOnlineAsync(log.Path, dbDest, ct);
        var integrity = await SqliteVault.IntegrityCheckAsync(dbDest, ct);
        // A failed check returns ok false and leaves the copied file in the folder.
        if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
            return new { ok = false, message = "backup integrity failed: " + integrity };

        var files = new List<string> { Path.GetFileName(dbDest) };
        try
        {
            await using var src = LogbookContextFactory.OpenSqlite(log.Path);
            await src.Database.OpenConnectionAsync(ct);
            var org = await OrganizationQuery.FindSoloAsync(src.Organizations.AsNoTracking(), ct);
            // Without a solo organization, only the database copy is listed.
            if (org is not null)
            {
                var hot = new Data.HotPath.QsoHotPath(src.Database.GetDbConnection(), "sqlite");
                var rows = await hot.LoadExportAsync(org.Id, null, ct);
                var adifPath = Path.Combine(dir, $"{log.Slug}.adi");
                await File.WriteAllTextAsync(adifPath, Core.Adif.AdifLedger.Serialize(rows), ct);
                files.Add(Path.GetFileName(adifPath));
            }
        }
        catch (Exception) { /* db copy already succeeded; ADIF is best-effort */ }
        return new { ok = true, stamp, slug = log.Slug, folder = dir, files };
    }

    public async Task<object> OptimizeLogAsAdminAsync(Guid logId, CancellationToken ct)
    {
        var log = await _db.Logs.AsNoTracking().FirstOrDefaultAsync(l => l.Id == logId, ct)
                  ?? throw new InvalidOperationException("log not found");
        if (!File.Exists(log.Path)) return new { ok = false, message = "no sqlite file on disk for this log" };
        // The returned steps come straight from SqliteVault.OptimizeAsync.
        var steps = await SqliteVault.OptimizeAsync(log.Path, ct);
        return new { ok = true, steps, slug = log.Slug };
    }

    public async Task DeleteLogAsAdminAsync(Guid logId, CancellationToken ct, Guid? actorUserId = null)
    {
        var log = await _db.Logs.FirstOrDefaultAsync(l => l.Id == logId, ct)
                  ?? throw new InvalidOperationException("log not found");
        var owner = await _db.Users.FirstAsync(u => u.Id == log.OwnerUserId, ct);

        // Refused while the owner has this log as default; sessions pointing at it are not
        // checked.
        if (owner.SelectedLogId == log.Id)
            throw new InvalidOperationException("the owner currently has this log selected — disable it or have them switch logs first");

        // A failed safety backup throws and stops the delete here.
        await BackupBeforeDeleteAsync(log, ct);
        RecordLogDeleted(owner, log, exportedSlb: false, actorUserId: actorUserId);
        _db.Logs.Remove(log);

        await _db.SaveChangesAsync(ct);
        SqliteConnection.ClearAllPools();
        // The file is removed after the row delete commits, once pools are cleared.
        TryDeleteSqlite(log.Path);
        // The switcher is updated only when the owner is the operator at the desk.
        if (_desk.UserId == log.OwnerUserId)
            _registry.Remove(log.Slug);
    }
}
