/*
 * Sets up a server on first run and edits its installation settings later, and manages the log
 * files that operators open. InstallationService reports whether any account exists and checks the
 * storage drives. It creates the first super-admin, organisation, installation profile and audit
 * event in one transaction, but only after checking that the database and backup directories are
 * writable, kept apart, and that the backup sits on its own device. LogCatalogService lists,
 * creates, selects, deletes and optimizes logs. Each call goes through AccountService when an
 * operator session is found, first on the HTTP request and then on the station desk. Otherwise it
 * goes through the process-wide LogRegistry.
 */
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Logs;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Core.Settings;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Data.Vault;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Settings;

namespace SentinelLogBook.Host.Services;

public sealed class InstallationService
{
    /// <summary>
    /// Static, so it is shared by every instance of the service; two bootstrap requests at the same
    /// time run one after the other, and the second then finds a user and throws.
    /// </summary>
    private static readonly SemaphoreSlim BootstrapGate = new(1, 1);
    private readonly AccountDbContext _db;
    private readonly SettingsStore _settings;
    public InstallationService(AccountDbContext db, SettingsStore settings) { _db=db; _settings=settings; }
    public async Task<object> StatusAsync(CancellationToken ct)
    {
        var hasUsers=await _db.Users.AnyAsync(ct);
        var profile=await _db.InstallationProfiles.AsNoTracking().SingleOrDefaultAsync(ct);
        // The wizard is requested only when station mode is off and no user exists yet; the
        // profile goes through PublicProfile, which leaves out the APNs fields and the sealed key.
        return new { ok=true, hasUsers, needsServerWizard=!StationMode.Enabled && !hasUsers, stationMode=StationMode.Enabled, profile=profile is null?null:PublicProfile(profile) };
    }
    /// <summary>
    /// Succeeds only when the chosen path, fully resolved, equals the root of a ready removable or
    /// fixed drive, compared ignoring case; for example D:\logs does not match D:\, so it returns
    /// false and root stays empty.
    /// </summary>
    public bool TryReadyDrive(string chosen,out string root)
    {
        root="";
        if(string.IsNullOrWhiteSpace(chosen))return false;
        var wanted=Path.GetFullPath(chosen);
        foreach(var drive in DriveInfo.GetDrives())
        {
            if(!drive.IsReady || drive.DriveType is not(DriveType.Removable or DriveType.Fixed))continue;
            var candidate=Path.GetFullPath(drive.RootDirectory.FullName);
            if(string.Equals(candidate,wanted,StringComparison.OrdinalIgnoreCase)){root=candidate;return true;}
        }
        return false;
    }
    /// <summary>
    /// The system flag is true when the drive root contains the runtime directory; ordering by it
    /// puts false first, so non-system drives are listed ahead of the system disk, each group
    /// sorted by path.
    /// </summary>
    public object StorageCandidates()=>DriveInfo.GetDrives()
        .Where(d=>d.IsReady && d.DriveType is DriveType.Removable or DriveType.Fixed)
        .Select(d=>new{path=d.RootDirectory.FullName,label=d.VolumeLabel,format=d.DriveFormat,total=d.TotalSize,free=d.AvailableFreeSpace,system=Contains(d.RootDirectory.FullName,RuntimePaths.RuntimeDir)})
        .OrderBy(x=>x.system).ThenBy(x=>x.path).ToArray();
    public async Task BootstrapAsync(InstallationRequest input,CancellationToken ct)
    {
        await BootstrapGate.WaitAsync(ct);
        try
        {
        // The user check is made inside the gate, so within this process no second bootstrap can
        // pass it before the first one commits.
        if(await _db.Users.AnyAsync(ct))throw new InvalidOperationException("installation is already initialized");
        // A blank admin name falls back to "admin" before it is normalized.
        var username=PasswordHash.NormalizeUsername(string.IsNullOrWhiteSpace(input.AdminUsername)?"admin":input.AdminUsername);
        PasswordHash.EnsureStrongPassword(input.Password);
        var serverName=Required(input.ServerName,160,"server name");
        var address=Required(input.Address,500,"address");
        var email=Required(input.AdminEmail,254,"admin email");
        if(!new System.ComponentModel.DataAnnotations.EmailAddressAttribute().IsValid(email))throw new InvalidOperationException("valid admin email required");
        var databaseRoot=ValidateWritableRoot(input.DatabaseRoot,"database");
        var backupRoot=ValidateWritableRoot(input.BackupRoot,"backup");
        // Checking both directions rejects the same directory and nesting either way, for example
        // a database root of /data/db with a backup root of /data/db/bak.
        if(Contains(databaseRoot,backupRoot) || Contains(backupRoot,databaseRoot))throw new InvalidOperationException("database and backup roots must be different directories");
        // Compares the deepest ready drive root that holds each path, so a backup on a separately
        // mounted volume passes even when the runtime directory lives under the same top-level
        // root.
        if(SameDevice(backupRoot,RuntimePaths.RuntimeDir))throw new InvalidOperationException("backup root must be mounted on a device separate from the system disk");
        // Separate-device backups are switched on in the stored settings, whatever they were
        // before.
        var settings=_settings.Current;settings.DatabaseRoot=databaseRoot;settings.BackupDir=backupRoot;settings.BackupRequireSeparateDevice=true;_settings.Save(settings);
        Environment.SetEnvironmentVariable("SENTINEL_BACKUP_DIR",backupRoot);
        Environment.SetEnvironmentVariable("SENTINEL_BACKUP_REQUIRE_SEPARATE_DEVICE","true");
        // The backup storage is prepared here, before the transaction below is opened.
        RuntimePaths.EnsureBackupStorage(backupRoot,true);
        await using var tx=await _db.Database.BeginTransactionAsync(ct);
        // A name that slugifies to blank gets the slug "sentinel" from UniqueServerSlug.
        var org=new AccountOrg{Name=serverName,Slug=UniqueServerSlug(serverName)};
        _db.Orgs.Add(org);
        // The account keeps the email lowercased, while the profile below stores it as trimmed by
        // Required, with its case unchanged.
        var user=new AccountUser{Username=username,DisplayName="SYSOP · "+serverName,PasswordHash=PasswordHash.Hash(input.Password),Email=email.Trim().ToLowerInvariant(),OrgId=org.Id,Role="sysop",IsSuperAdmin=true};
        _db.Users.Add(user);
        _db.InstallationProfiles.Add(new InstallationProfile{ServerName=serverName,Address=address,AdminEmail=email,DatabaseRoot=databaseRoot,BackupRoot=backupRoot});
        _db.SecurityEvents.Add(new AccountSecurityEvent{EventType="installation.bootstrap",ActorUserId=user.Id,SubjectId=user.Id,Detail="server="+serverName+";admin="+username});
        // All four rows are written by one SaveChanges inside the transaction; if anything throws
        // before CommitAsync, disposing tx without a commit rolls them back.
        await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);
        }
        finally{BootstrapGate.Release();}
    }
    public async Task<InstallationProfile?> GetProfileAsync(CancellationToken ct)=>await _db.InstallationProfiles.AsNoTracking().SingleOrDefaultAsync(ct);
    /// <summary>
    /// Only an enabled super-admin may store the key; the PEM must be at least 80 characters after
    /// trimming and contain the private-key marker, and it is sealed with LocalCrypto before it
    /// reaches the row.
    /// </summary>
    public async Task SaveApnsAsync(Guid reviewerId,string teamId,string keyId,string bundleId,string p8,CancellationToken ct)
    {
        if(!await _db.Users.AnyAsync(u=>u.Id==reviewerId && u.IsSuperAdmin && !u.Disabled,ct))throw new InvalidOperationException("super-admin required");
        var team=Required(teamId,16,"APNs team id");var key=Required(keyId,16,"APNs key id");var bundle=Required(bundleId,160,"APNs bundle id");
        var pem=(p8??"").Trim();
        if(pem.Length<80 || !pem.Contains("BEGIN PRIVATE KEY",StringComparison.Ordinal))throw new InvalidOperationException("APNs .p8 PEM required");
        // Unlike SaveLegacyProfileAsync, this needs an existing profile row and never creates one.
        var p=await _db.InstallationProfiles.SingleOrDefaultAsync(ct)??throw new InvalidOperationException("installation profile required");
        p.ApnsTeamId=team;p.ApnsKeyId=key;p.ApnsBundleId=bundle;
        p.ApnsP8Sealed=LocalCrypto.EncryptText(pem);
        p.UpdatedAt=DateTimeOffset.UtcNow;
        // The audit detail records the team, key and bundle ids but not the key text.
        _db.SecurityEvents.Add(new AccountSecurityEvent{EventType="installation.apns_updated",ActorUserId=reviewerId,SubjectId=p.Id,Detail=$"team={team};key={key};bundle={bundle}"});
        await _db.SaveChangesAsync(ct);
    }
    /// <summary>
    /// Runs the same field and writability checks as bootstrap, then checks only that the backup
    /// root is on a device apart from the runtime directory; it creates the profile row when none
    /// exists.
    /// </summary>
    public async Task SaveLegacyProfileAsync(Guid reviewerId,string serverName,string address,string adminEmail,string databaseRoot,string backupRoot,CancellationToken ct)
    {
        if(!await _db.Users.AnyAsync(u=>u.Id==reviewerId && u.IsSuperAdmin && !u.Disabled,ct))throw new InvalidOperationException("super-admin required");
        var name=Required(serverName,160,"server name");var location=Required(address,500,"address");var email=Required(adminEmail,254,"admin email");
        if(!new System.ComponentModel.DataAnnotations.EmailAddressAttribute().IsValid(email))throw new InvalidOperationException("valid admin email required");
        var dbRoot=ValidateWritableRoot(databaseRoot,"database");var backup=ValidateWritableRoot(backupRoot,"backup");
        if(SameDevice(backup,RuntimePaths.RuntimeDir))throw new InvalidOperationException("backup root must be mounted on a device separate from the system disk");
        var settings=_settings.Current;settings.DatabaseRoot=dbRoot;settings.BackupDir=backup;settings.BackupRequireSeparateDevice=true;_settings.Save(settings);
        var row=await _db.InstallationProfiles.SingleOrDefaultAsync(ct);
        if(row is null){row=new InstallationProfile();_db.InstallationProfiles.Add(row);}
        row.ServerName=name;row.Address=location;row.AdminEmail=email;row.DatabaseRoot=dbRoot;row.BackupRoot=backup;row.UpdatedAt=DateTimeOffset.UtcNow;
        _db.SecurityEvents.Add(new AccountSecurityEvent{EventType="installation.profile_updated",ActorUserId=reviewerId,SubjectId=row.Id,Detail="server="+name});
        await _db.SaveChangesAsync(ct);
    }
    private static object PublicProfile(InstallationProfile p)=>new{p.ServerName,p.Address,p.AdminEmail,p.DatabaseRoot,p.BackupRoot,p.CompletedAt};
    /// <summary>
    /// Null counts as empty; after trimming, the value must have between 1 and max characters, so a
    /// 161-character server name against max 160 throws.
    /// </summary>
    private static string Required(string? value,int max,string field){var v=(value??"").Trim();if(v.Length==0 || v.Length>max)throw new InvalidOperationException($"{field} is required and must not exceed {max} characters");return v;}
    /// <summary>
    /// The path must be fully qualified. The directory is created, then a file with a random name
    /// is written and deleted to prove it can be written to; a failed delete is ignored, and a
    /// failed write becomes an InvalidOperationException naming the field.
    /// </summary>
    private static string ValidateWritableRoot(string? value,string field)
    {
        if(string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value))throw new InvalidOperationException(field+" root must be an absolute path");
        var full=Path.GetFullPath(value);Directory.CreateDirectory(full);
        var probe=Path.Combine(full,$".sentinel-write-{Guid.NewGuid():N}");
        try{File.WriteAllText(probe,"ok");}
        catch(Exception ex){throw new InvalidOperationException(field+" root is not writable: "+ex.Message);}
        finally{try{File.Delete(probe);}catch{}}
        // The separator is trimmed after GetFullPath except on a drive root such as C:\, which
        // keeps it, and Contains adds the separator again before comparing.
        return full.Length>(Path.GetPathRoot(full)?.Length??0)?full.TrimEnd(Path.DirectorySeparatorChar):full;
    }
    private static bool SameDevice(string left,string right)=>string.Equals(DriveRoot(left),DriveRoot(right),StringComparison.Ordinal);
    /// <summary>
    /// Takes the longest ready drive root containing the path; for /mnt/backup/logs with roots /
    /// and /mnt/backup, it picks /mnt/backup, and it falls back to the path's own root when no
    /// drive matches.
    /// </summary>
    private static string DriveRoot(string path)=>DriveInfo.GetDrives().Where(d=>d.IsReady).Select(d=>Path.GetFullPath(d.RootDirectory.FullName)).Where(root=>Contains(root,path)).OrderByDescending(root=>root.Length).FirstOrDefault()??Path.GetPathRoot(Path.GetFullPath(path))??"";
    /// <summary>
    /// Both sides get exactly one trailing separator before the prefix test, so /data does not
    /// contain /database but does contain /data/x; the comparison ignores case only on Windows.
    /// </summary>
    private static bool Contains(string root,string path){root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;path=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;return path.StartsWith(root,OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal);}
    private static string UniqueServerSlug(string value){var slug=LogRegistry.Slugify(value);return string.IsNullOrWhiteSpace(slug)?"sentinel":slug;}
}

public sealed class LogCatalogService
{
    private readonly LogRegistry _registry;
    private readonly LogbookDbContext _dbContext;
    private readonly AccountService _accounts;
    private readonly IHttpContextAccessor _http;
    private readonly StationDesk _desk;
    public LogCatalogService(LogRegistry registry,LogbookDbContext db,AccountService accounts,IHttpContextAccessor http,StationDesk desk){_registry=registry;_dbContext=db;_accounts=accounts;_http=http;_desk=desk;}
    /// <summary>
    /// The owner comes from the userId argument first and then from the operator session.
    /// </summary>
    public async Task<object> ListAsync(CancellationToken ct,Guid? userId=null)
    {
        var op=Operator();
        // Without an operator session or a given user the whole registry is listed; with one,
        // only the logs that account can reach.
        var owner=userId ?? op?.UserId;
        var entries=owner is null ? _registry.All : await _accounts.ListAccessibleAsync(owner.Value,ct);
        // The active slug is the operator session's log when there is one, otherwise the
        // registry's active log.
        var active=op?.Slug ?? _registry.ActiveSlug;
        var rows=new List<object>();
        foreach(var e in entries)
        {
            int? count=null;
            if(e.Slug==active){
                // The current log is the live db context — NEVER open a second
                // EF context on that same SQLite file: two writers over one
                // .db-wal file + a live connection string is the recipe for a
                // corrupted log and lock races with every real operation.
                var conn=_dbContext.Database.GetDbConnection();
                if(conn.State!=System.Data.ConnectionState.Open)await _dbContext.Database.OpenConnectionAsync(ct);
                // On the active log an organisation must exist, and RequireAsync is used; the
                // other logs below use FindSoloAsync and leave the count null when none is found.
                var org=await OrganizationQuery.RequireAsync(_dbContext.Organizations.AsNoTracking(),ct);
                count=await new SentinelLogBook.Data.HotPath.QsoHotPath(conn,_dbContext.Database.ProviderName??"sqlite").CountAsync(org.Id,ct);
            }else if(System.IO.File.Exists(e.Path)){
                // Each other log is opened with its own short-lived context that is disposed after
                // counting.
                try{await using var tmp=LogbookContextFactory.OpenSqlite(e.Path);var org=await OrganizationQuery.FindSoloAsync(tmp.Organizations.AsNoTracking(),ct);if(org is not null){await tmp.Database.OpenConnectionAsync(ct);count=await new SentinelLogBook.Data.HotPath.QsoHotPath(tmp.Database.GetDbConnection(),"sqlite").CountAsync(org.Id,ct);}}catch(Exception){count=null;}// count is best-effort; a bad/locked sidecar db must not 500 the whole log list
            }
            // active and selected carry the same flag, and role is always reported as owner.
            rows.Add(new{e.Slug,e.Name,e.Kind,e.Locked,active=e.Slug==active,selected=e.Slug==active,count,role="owner"});
        }
        return new{ok=true,activeSlug=active,sessionLogSlug=active,kinds=LogRegistry.Kinds,logs=rows};
    }
    /// <summary>
    /// Matches the trimmed name or its slug against reachable logs ignoring case, so "Field Day"
    /// and "field day" both return the existing entry instead of a new one.
    /// </summary>
    public async Task<LogEntry> CreateAsync(string name,string? kind,CancellationToken ct)
    {
        var title=(name??"").Trim();
        var op=Operator();
        var existing=op is null ? _registry.All : await _accounts.ListAccessibleAsync(op.UserId,ct);
        var slug=LogRegistry.Slugify(title);
        var old=existing.FirstOrDefault(l=>l.Name.Equals(title,StringComparison.OrdinalIgnoreCase)||l.Slug.Equals(slug,StringComparison.OrdinalIgnoreCase));
        if(old is not null)return old; // idempotent — don't create a nested duplicate log under the current log
        if(op is not null)return await _accounts.CreateLogAsync(op.UserId,title,kind,ct);
        // Without an operator the registry entry is created first and its SQLite file is then made
        // ready by the seeder.
        var entry=_registry.Create(title,kind);
        await SentinelLogBook.Data.Seed.DatabaseSeeder.EnsureFileAsync(entry.Path,ct);
        return entry;
    }
    public async Task<object> SelectAsync(string slug,CancellationToken ct)
    {
        var op=Operator();
        if(op is not null)
        {
            // With an operator, the selection is stored for that user's session, and the chosen
            // account and its SQLite path are also written into the current request's Items.
            var selected=await _accounts.SelectLogAsync(op.UserId,op.SessionId,slug,ct);
            var ctx=_http.HttpContext;
            if(ctx is not null){ctx.Items["sentinel.account"]=selected;ctx.Items["sentinel.logPath"]=selected.SqlitePath;}
            return new{ok=true,activeSlug=selected.Slug,log=new{selected.Slug,selected.Name}};
        }
        var entry=_registry.SetActive(slug);
        return new {ok=true,activeSlug=entry.Slug,log=new{entry.Slug,entry.Name,entry.Kind}};
    }
    public async Task<object> DeleteAsync(string slug,string? confirmName,bool exportedSlb,CancellationToken ct)
    {
        var op=Operator();
        if(op is not null)
        {
            // After an account delete, the first log the user can still reach becomes the reported
            // active slug, or null when none is left.
            await _accounts.DeleteLogAsync(op.UserId,slug,confirmName,exportedSlb,ct);
            var next=await _accounts.ListAccessibleAsync(op.UserId,ct);
            return new{ok=true,activeSlug=next.FirstOrDefault()?.Slug};
        }
        // The typed name or slug confirms the delete here too, as on the account path.
        if(_registry.Get(slug) is { } entry)AccountService.RequireDeleteNameConfirmation(entry.Name,entry.Slug,confirmName);
        _registry.Delete(slug);
        return new{ok=true,activeSlug=_registry.ActiveSlug};
    }
    public async Task<object> OptimizeAsync(string slug,CancellationToken ct)
    {
        var op=Operator();
        // With an operator only logs that account can reach are found, so another user's slug
        // gives "unknown log"; a missing file returns ok=false instead of throwing.
        var entry=(op is null ? _registry.Get(slug) : (await _accounts.ListAccessibleAsync(op.UserId,ct)).FirstOrDefault(l=>l.Slug==slug)) ?? throw new InvalidOperationException("unknown log");
        if(!File.Exists(entry.Path))return new{ok=false,reason="no sqlite file"};
        var r=await SqliteVault.OptimizeAsync(entry.Path,ct);
        return new{ok=true,findings=r,slug=entry.Slug};
    }
    /// <summary>
    /// Returns the session found on the HTTP request, then the station desk's current session, and
    /// null when neither has one.
    /// </summary>
    private OperatorSession? Operator()
    {
        var http=_http.HttpContext;
        if(http is not null)
        {
            var op=SentinelLogBook.Host.Auth.AccountAuth.Current(http);
            if(op is not null)return op;
        }
        return _desk.Current;
    }
}
