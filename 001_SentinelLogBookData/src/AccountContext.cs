/*
 * Builds the SQLite connection for the accounts database and maps its entities with EF Core. The
 * factory runs runtime setup, makes sure the database folder exists, and derives a connection
 * string with foreign keys enforced and a 60-second default timeout. Each call to Open feeds that
 * string into a new AccountDbContext. The context stores Guid values as byte blobs, gives every
 * entity a lowercase table name, and declares unique indexes and user relations. A separate
 * design-time factory lets EF tooling build LogbookDbContext from the seeder's connection string.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Data.Sqlite;
using SentinelLogBook.Core;
using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Data;

public static class AccountContextFactory
{
    public static string ConnectionString()
    {
        // Runtime setup runs before AccountsDatabase is read, so the path is taken only after that
        // step.
        RuntimePaths.EnsureRuntime();
        string path = RuntimePaths.AccountsDatabase;
        // SQLite can create a missing database file but not missing folders, so the parent
        // directory is created first. If it already exists, this does nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // With ForeignKeys set, Microsoft.Data.Sqlite turns on foreign key enforcement for each
        // opened connection, so the cascade deletes declared below take effect in the database
        // itself.
        var builder = new SqliteConnectionStringBuilder { DataSource = path, ForeignKeys = true, DefaultTimeout = 60 };
        return builder.ToString();
    }

    /// <summary>
    /// Every call builds a fresh options object and a new context, and it repeats the directory
    /// check. The caller owns the returned context and must dispose it.
    /// </summary>
    public static AccountDbContext Open()
        => new AccountDbContext(new DbContextOptionsBuilder<AccountDbContext>().UseSqlite(ConnectionString()).Options);
}

/// <summary>
/// EF context for the accounts database. Holds the shared User + Log catalog.
/// </summary>
public sealed class AccountDbContext : DbContext
{
    public AccountDbContext(DbContextOptions<AccountDbContext> options) : base(options) { }

    public DbSet<AccountOrg> Orgs => Set<AccountOrg>();
    public DbSet<AccountUser> Users => Set<AccountUser>();
    public DbSet<AccountLog> Logs => Set<AccountLog>();
    public DbSet<AccountLogGrant> Grants => Set<AccountLogGrant>();
    public DbSet<AuthSession> Sessions => Set<AuthSession>();
    public DbSet<AccountUserCertificate> UserCertificates => Set<AccountUserCertificate>();
    public DbSet<AccountUserSettings> UserSettings => Set<AccountUserSettings>();
    public DbSet<InstallationProfile> InstallationProfiles => Set<InstallationProfile>();
    public DbSet<AccountRegistrationRequest> RegistrationRequests => Set<AccountRegistrationRequest>();
    public DbSet<AccountPasswordReset> PasswordResets => Set<AccountPasswordReset>();
    public DbSet<AccountSecurityEvent> SecurityEvents => Set<AccountSecurityEvent>();
    public DbSet<AccountDevice> Devices => Set<AccountDevice>();
    public DbSet<AccountSavedSearch> SavedSearches => Set<AccountSavedSearch>();
    public DbSet<LoginLockout> LoginLockouts => Set<LoginLockout>();

    // Guids stored as BLOB via GuidToBytesConverter.
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // GuidToBytesConverter stores the 16 bytes from Guid.ToByteArray. Raw SQL that compares
        // these columns with GUID text will therefore not match.
        configurationBuilder.Properties<Guid>().HaveConversion<Microsoft.EntityFrameworkCore.Storage.ValueConversion.GuidToBytesConverter>();
        // Nullable Guid columns need their own registration. Without it they would fall back to
        // the provider's default text mapping.
        configurationBuilder.Properties<Guid?>().HaveConversion<Microsoft.EntityFrameworkCore.Storage.ValueConversion.GuidToBytesConverter>();
    }

    protected override void OnModelCreating(ModelBuilder model)
    {
        model.Entity<AccountOrg>(e =>
        {
            e.ToTable("account_orgs");
            e.HasIndex(x => x.Slug).IsUnique();
        });

        model.Entity<AccountUser>(e =>
        {
            e.ToTable("account_users");
            e.HasIndex(x => x.Username).IsUnique();
            e.HasOne(x => x.Org).WithMany(o => o.Users).HasForeignKey(x => x.OrgId);
        });

        model.Entity<AccountLog>(e =>
        {
            // Two owners may each have a log with the slug "main", but one owner cannot have two
            // logs with that slug.
            e.ToTable("account_logs");
            // Per-owner unique slug.
            e.HasIndex(x => new { x.OwnerUserId, x.Slug }).IsUnique();
            e.HasOne(x => x.Owner).WithMany(u => u.OwnedLogs).HasForeignKey(x => x.OwnerUserId);
        });

        model.Entity<AccountLogGrant>(e =>
        {
            e.ToTable("account_log_grants");
            // Only one grant may exist per log and grantee pair. A second grant for the same pair
            // fails when SaveChanges runs.
            e.HasIndex(x => new { x.LogId, x.GranteeUserId }).IsUnique();
            e.HasOne(x => x.Log).WithMany(l => l.Grants).HasForeignKey(x => x.LogId);
            // WithMany() has no argument, so a user exposes no collection of the grants they have
            // received.
            e.HasOne(x => x.Grantee).WithMany().HasForeignKey(x => x.GranteeUserId);
        });

        model.Entity<AuthSession>(e =>
        {
            e.ToTable("auth_sessions");
            e.HasIndex(x => x.TokenHash).IsUnique();
            e.HasOne(x => x.User).WithMany(u => u.Sessions).HasForeignKey(x => x.UserId);
        });

        model.Entity<AccountUserCertificate>(e =>
        {
            e.ToTable("account_user_certificates");
            e.HasIndex(x => x.UserId);
            // Deleting a user also removes that user's certificate rows.
            e.HasOne<AccountUser>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<AccountUserSettings>(e =>
        {
            e.ToTable("account_user_settings");
            // UserId is both the key and the foreign key, so each user has at most one settings
            // row even though the relation is declared WithMany.
            e.HasKey(x => x.UserId);
            e.HasOne<AccountUser>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
        });

        // Only the table name is set here. The key and columns come from EF conventions.
        model.Entity<InstallationProfile>(e => e.ToTable("installation_profiles"));

        model.Entity<AccountRegistrationRequest>(e =>
        {
            e.ToTable("account_registration_requests");
            // Callsign is indexed but not unique, so one callsign can have several registration
            // requests.
            e.HasIndex(x => x.Callsign);
            e.HasIndex(x => x.ReceiptTokenHash).IsUnique();
            e.HasIndex(x => x.Status);
        });

        model.Entity<AccountPasswordReset>(e =>
        {
            e.ToTable("account_password_resets");
            e.HasIndex(x => x.TokenHash).IsUnique();
            e.HasIndex(x => x.UserId);
            e.HasOne(x => x.User).WithMany(u => u.PasswordResets).HasForeignKey(x => x.UserId);
        });

        model.Entity<AccountSecurityEvent>(e =>
        {
            e.ToTable("account_security_events");
            e.HasIndex(x => x.CreatedAt);
            e.HasIndex(x => x.EventType);
        });

        model.Entity<AccountDevice>(e =>
        {
            e.ToTable("account_devices");
            e.HasIndex(x => x.Token).IsUnique();
            e.HasIndex(x => x.UserId);
            e.HasOne<AccountUser>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<AccountSavedSearch>(e =>
        {
            e.ToTable("account_saved_searches");
            e.HasIndex(x => x.UserId);
            e.HasOne<AccountUser>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<LoginLockout>(e =>
        {
            e.ToTable("login_lockouts");
            // The Key property is the primary key, so each key value holds exactly one lockout
            // row, which is updated rather than duplicated.
            e.HasKey(x => x.Key);
        });
    }
}

/// <summary>
/// Design-time factory for EF CLI tools (<c>dotnet ef migrations add</c>).
/// </summary>
public sealed class DesignTimeFactory : IDesignTimeDbContextFactory<LogbookDbContext>
{
    /// <summary>
    /// Targets LogbookDbContext rather than AccountDbContext. EF migration commands therefore act
    /// on that context unless another factory is supplied.
    /// </summary>
    public LogbookDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<LogbookDbContext>()
            .UseSqlite(SentinelLogBook.Data.Seed.DatabaseSeeder.SqliteConnectionString(null))
            .Options);
}
