/*
 * Defines the Entity Framework Core model for the logbook database: organizations, users and keys,
 * QSOs with their satellite tables, reference lookups, awards and contests. Every Guid property is
 * stored as bytes. Each entity is given a snake_case table name, its keys and its unique or lookup
 * indexes. List and dictionary properties are turned into single JSON text columns through the
 * shared JsonConverters. The provider and connection come only from the options passed to the
 * constructor.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Data;

public sealed class LogbookDbContext : DbContext
{
    /// <summary>
    /// The options usually arrive through dependency injection; nothing here overrides
    /// OnConfiguring, so the provider must already be set on them.
    /// </summary>
    public LogbookDbContext(DbContextOptions<LogbookDbContext> options) : base(options) {}

    /// <summary>
    /// Each set is an expression-bodied call to Set&lt;T&gt;(), so no field holds it and every
    /// access asks the context for the same tracked set.
    /// </summary>
    public DbSet<Organization> Organizations => Set<Organization>();
    public DbSet<User> Users => Set<User>();
    public DbSet<ApiKey> ApiKeys => Set<ApiKey>();
    public DbSet<Operator> Operators => Set<Operator>();
    public DbSet<StationCallsign> StationCallsigns => Set<StationCallsign>();
    public DbSet<StationLocation> StationLocations => Set<StationLocation>();
    public DbSet<Logbook> Logbooks => Set<Logbook>();
    public DbSet<ImportBatch> ImportBatches => Set<ImportBatch>();
    public DbSet<SyncCursor> SyncCursors => Set<SyncCursor>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<Qso> Qsos => Set<Qso>();
    public DbSet<QsoRemote> QsoRemotes => Set<QsoRemote>();
    public DbSet<QsoConfirmation> QsoConfirmations => Set<QsoConfirmation>();
    public DbSet<QsoProgramRef> QsoProgramRefs => Set<QsoProgramRef>();
    public DbSet<QsoExchange> QsoExchanges => Set<QsoExchange>();
    public DbSet<DxccEntity> DxccEntities => Set<DxccEntity>();
    public DbSet<CtyException> CtyExceptions => Set<CtyException>();
    public DbSet<CtyPrefix> CtyPrefixes => Set<CtyPrefix>();
    public DbSet<RefPark> RefParks => Set<RefPark>();
    public DbSet<RefSummit> RefSummits => Set<RefSummit>();
    public DbSet<RefIotaGroup> RefIotaGroups => Set<RefIotaGroup>();
    public DbSet<RefIotaIsland> RefIotaIslands => Set<RefIotaIsland>();
    public DbSet<RefWwff> RefWwffs => Set<RefWwff>();
    public DbSet<CallbookCache> CallbookCache => Set<CallbookCache>();
    public DbSet<AwardProgram> AwardPrograms => Set<AwardProgram>();
    public DbSet<AwardRule> AwardRules => Set<AwardRule>();
    public DbSet<AwardSlot> AwardSlots => Set<AwardSlot>();
    public DbSet<AwardApplication> AwardApplications => Set<AwardApplication>();
    public DbSet<DxccYearStat> DxccYearStats => Set<DxccYearStat>();
    public DbSet<Contest> Contests => Set<Contest>();
    public DbSet<ContestEntry> ContestEntries => Set<ContestEntry>();
    public DbSet<SpecialEvent> SpecialEvents => Set<SpecialEvent>();

    /// <summary>
    /// Conventions run before OnModelCreating and apply per CLR type, so any Guid added to any
    /// entity later picks up the byte conversion without extra mapping.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Registered for both the plain and the nullable type so that optional foreign keys use
        // the same 16-byte column form as the keys they point to.
        configurationBuilder.Properties<Guid>().HaveConversion<GuidToBytesConverter>();
        configurationBuilder.Properties<Guid?>().HaveConversion<GuidToBytesConverter>();
    }

    /// <summary>
    /// The order of the entity blocks carries no meaning; each block only configures its own entity
    /// and relationships.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder model)
    {
        model.Entity<Organization>(e =>
        {
            e.ToTable("organizations");
            // Both name and slug must be unique across all organizations; a duplicate fails at
            // SaveChanges with a database error, not earlier.
            e.HasIndex(x => x.Name).IsUnique();
            e.HasIndex(x => x.Slug).IsUnique();
        });

        model.Entity<User>(e =>
        {
            e.ToTable("users");
            e.HasIndex(x => x.OrganizationId);
            e.HasOne(x => x.Organization).WithMany(o => o.Users).HasForeignKey(x => x.OrganizationId);
        });

        model.Entity<ApiKey>(e =>
        {
            e.ToTable("api_keys");
            // Keys are looked up by the hash of the presented token, and the unique index makes
            // that lookup return at most one key.
            e.HasIndex(x => x.TokenHash).IsUnique();
            // Stored as one JSON text column. Without the attached comparer, adding a scope to the
            // existing list in place would not be seen by change tracking and would not be saved.
            e.Property(x => x.Scopes).HasConversion<string>(JsonConverters.StringList)
                .Metadata.SetValueComparer(JsonConverters.StringListComparer);
            e.HasOne(x => x.User).WithMany(u => u.ApiKeys).HasForeignKey(x => x.UserId);
        });

        model.Entity<Operator>(e =>
        {
            e.ToTable("operators");
            // The same callsign may appear in different organizations but only once within one.
            e.HasIndex(x => new { x.OrganizationId, x.Callsign }).IsUnique();
        });

        model.Entity<StationCallsign>(e =>
        {
            e.ToTable("station_callsigns");
            e.HasIndex(x => new { x.OrganizationId, x.Callsign }).IsUnique();
        });

        model.Entity<StationLocation>(e =>
        {
            e.ToTable("station_locations");
            e.Property(x => x.VuccGrids).HasConversion<string>(JsonConverters.StringList)
                .Metadata.SetValueComparer(JsonConverters.StringListComparer);
            // MapObject stores the open-ended Extra dictionary as JSON text; see the helper at the
            // end of the class.
            MapObject(e.Property(x => x.Extra));
        });

        model.Entity<Logbook>(e =>
        {
            e.ToTable("logbooks");
            // Logbook names are unique per organization, not globally.
            e.HasIndex(x => new { x.OrganizationId, x.Name }).IsUnique();
            e.HasOne(x => x.Organization).WithMany(o => o.Logbooks).HasForeignKey(x => x.OrganizationId);
        });

        model.Entity<ImportBatch>(e =>
        {
            e.ToTable("import_batches");
            MapObject(e.Property(x => x.Extra));
        });

        model.Entity<SyncCursor>(e =>
        {
            e.ToTable("sync_cursors");
            // Allows one cursor row per organization and channel, so a second cursor for the same
            // pair is rejected by the database.
            e.HasIndex(x => new { x.OrganizationId, x.Channel }).IsUnique();
            MapObject(e.Property(x => x.Extra));
        });

        model.Entity<AuditLog>(e =>
        {
            e.ToTable("audit_log");
            e.HasIndex(x => x.OrganizationId);
            // Before and After are separate JSON columns; either may be null because MapObject
            // works on nullable dictionaries.
            MapObject(e.Property(x => x.Before));
            MapObject(e.Property(x => x.After));
        });

        // ----- QSO -----

        model.Entity<Qso>(e =>
        {
            e.ToTable("qsos");
            // IdentityKey is the per-organization duplicate guard for QSOs: inserting a second QSO
            // with the same key in the same organization fails at save time.
            e.HasIndex(x => new { x.OrganizationId, x.IdentityKey }).IsUnique();
            // These indexes serve time-ordered queries filtered by organization, station callsign,
            // operator or contacted callsign, with StartUtc last so each range can be read in
            // order.
            e.HasIndex(x => new { x.OrganizationId, x.StartUtc });
            e.HasIndex(x => new { x.OrganizationId, x.ContactedCall, x.StartUtc });
            e.HasIndex(x => new { x.StationCallsign, x.StartUtc });
            e.HasIndex(x => new { x.OperatorCall, x.StartUtc });
            e.HasIndex(x => new { x.ContactedCall, x.StartUtc });
            e.HasIndex(x => x.StartUtc);

            // The raw ADIF fields are kept as a string-to-string map in a JSON column, with a
            // comparer so in-place edits to the map are detected.
            e.Property(x => x.RawAdif).HasConversion<string>(JsonConverters.StringMap)
                .Metadata.SetValueComparer(JsonConverters.StringMapComparer);
            MapObject(e.Property(x => x.Extra));

            // All four child relations cascade, so deleting a QSO also deletes its remote details,
            // confirmations, program references and exchange.
            e.HasOne(x => x.Remote).WithOne(r => r.Qso).HasForeignKey<QsoRemote>(r => r.QsoId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.Confirmations).WithOne(c => c.Qso).HasForeignKey(c => c.QsoId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.ProgramRefs).WithOne(r => r.Qso).HasForeignKey(r => r.QsoId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Exchange).WithOne(x => x.Qso).HasForeignKey<QsoExchange>(x => x.QsoId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<QsoRemote>(e =>
        {
            e.ToTable("qso_remote");
            // QsoId is both primary and foreign key, so a QSO can have at most one remote row and
            // the row cannot exist without its QSO.
            e.HasKey(x => x.QsoId);
            e.HasIndex(x => x.Dxcc);
            e.HasIndex(x => new { x.Dxcc, x.State });
            e.HasIndex(x => x.Cont);
            e.HasIndex(x => x.Cqz);
            e.HasIndex(x => x.Ituz);
            e.Property(x => x.Gridsquare).HasConversion<string>(JsonConverters.StringList)
                .Metadata.SetValueComparer(JsonConverters.StringListComparer);
        });

        model.Entity<QsoConfirmation>(e =>
        {
            e.ToTable("qso_confirmations");
            // Each QSO holds at most one confirmation per channel; a status change updates that
            // row rather than adding another.
            e.HasIndex(x => new { x.QsoId, x.Channel }).IsUnique();
            // Supports queries such as all QSOs with a given status on one channel, without
            // touching the qsos table first.
            e.HasIndex(x => new { x.Channel, x.Status, x.QsoId });
            e.Property(x => x.CreditGranted).HasConversion<string>(JsonConverters.StringList)
                .Metadata.SetValueComparer(JsonConverters.StringListComparer);
            e.Property(x => x.CreditSubmitted).HasConversion<string>(JsonConverters.StringList)
                .Metadata.SetValueComparer(JsonConverters.StringListComparer);
            MapObject(e.Property(x => x.Raw));
        });

        model.Entity<QsoProgramRef>(e =>
        {
            e.ToTable("qso_program_refs");
            e.HasIndex(x => new { x.Program, x.Ref });
            e.HasIndex(x => new { x.QsoId, x.Program, x.Role });
            MapObject(e.Property(x => x.Extra));
        });

        model.Entity<QsoExchange>(e =>
        {
            e.ToTable("qso_exchanges");
            // Same shared-key one-to-one shape as qso_remote.
            e.HasKey(x => x.QsoId);
        });

        // ----- Reference data -----

        model.Entity<DxccEntity>(e =>
        {
            e.ToTable("dxcc_entities");
            // The Adif property is the natural key, so no separate generated id is used for
            // entities.
            e.HasKey(x => x.Adif);
        });

        model.Entity<CtyException>(e =>
        {
            e.ToTable("cty_exceptions");
            // Not unique, so several exception rows may exist for one callsign.
            e.HasIndex(x => x.Callsign);
        });

        model.Entity<CtyPrefix>(e =>
        {
            e.ToTable("cty_prefixes");
            e.HasIndex(x => x.Prefix);
        });

        model.Entity<RefPark>(e =>
        {
            e.ToTable("ref_parks");
            e.HasIndex(x => x.Ref).IsUnique();
            MapObject(e.Property(x => x.Extra));
        });

        model.Entity<RefSummit>(e =>
        {
            e.ToTable("ref_summits");
            e.HasIndex(x => x.Ref).IsUnique();
            MapObject(e.Property(x => x.Extra));
        });

        model.Entity<RefIotaGroup>(e =>
        {
            e.ToTable("ref_iota_groups");
            // Groups are keyed by their reference string, while islands below use their own
            // IslandId.
            e.HasKey(x => x.Ref);
            MapObject(e.Property(x => x.Extra));
        });

        model.Entity<RefIotaIsland>(e =>
        {
            e.ToTable("ref_iota_islands");
            e.HasKey(x => x.IslandId);
            MapObject(e.Property(x => x.Extra));
        });

        model.Entity<RefWwff>(e =>
        {
            e.ToTable("ref_wwff");
            e.HasIndex(x => x.Ref).IsUnique();
            MapObject(e.Property(x => x.Extra));
        });

        model.Entity<CallbookCache>(e =>
        {
            e.ToTable("callbook_cache");
            // The composite key keeps one cached payload per callsign and source, so the same
            // callsign can be cached from different sources side by side.
            e.HasKey(x => new { x.Callsign, x.Source });
            MapObject(e.Property(x => x.Payload));
        });

        // ----- Awards -----

        model.Entity<AwardProgram>(e =>
        {
            e.ToTable("award_programs");
            e.HasIndex(x => x.Code).IsUnique();
            MapObject(e.Property(x => x.Extra));
        });

        model.Entity<AwardRule>(e =>
        {
            e.ToTable("award_rules");
            // Each program may hold several rule versions, but a version number appears once per
            // program.
            e.HasIndex(x => new { x.ProgramId, x.Version }).IsUnique();
            MapObject(e.Property(x => x.Rules));
        });

        model.Entity<AwardSlot>(e =>
        {
            e.ToTable("award_slots");
            // One slot per organization, program, operator, dimension and slot key; crediting the
            // same slot twice must update the existing row.
            e.HasIndex(x => new { x.OrganizationId, x.ProgramId, x.OperatorId, x.Dimension, x.SlotKey })
                .IsUnique();
            MapObject(e.Property(x => x.Extra));
        });

        model.Entity<AwardApplication>(e =>
        {
            e.ToTable("award_applications");
            // Applications have no indexes beyond the primary key; Result is a JSON column like
            // the other open-ended maps.
            MapObject(e.Property(x => x.Result));
        });

        model.Entity<DxccYearStat>(e =>
        {
            e.ToTable("dxcc_year_stats");
            // One statistics row per organization, operator, year, mode group and band.
            e.HasIndex(x => new { x.OrganizationId, x.OperatorId, x.Year, x.ModeGroup, x.Band }).IsUnique();
            MapObject(e.Property(x => x.Extra));
        });

        model.Entity<Contest>(e =>
        {
            e.ToTable("contests");
            e.HasIndex(x => x.AdifId).IsUnique();
            MapObject(e.Property(x => x.Extra));
        });

        model.Entity<ContestEntry>(e =>
        {
            e.ToTable("contest_entries");
            // The operator list of an entry is a JSON string list, with a comparer so changes to
            // the list are saved.
            e.Property(x => x.Operators).HasConversion<string>(JsonConverters.StringList)
                .Metadata.SetValueComparer(JsonConverters.StringListComparer);
            MapObject(e.Property(x => x.CabrilloHeader));
        });

        model.Entity<SpecialEvent>(e =>
        {
            e.ToTable("special_events");
            MapObject(e.Property(x => x.Extra));
        });
    }

    /// <summary>
    /// Takes only a nullable string-to-object dictionary property, turns it into a string column
    /// through JsonConverters.ObjectMap and attaches the matching comparer, so in-place changes to
    /// the dictionary are tracked.
    /// </summary>
    private static void MapObject(PropertyBuilder<Dictionary<string, object?>?> prop) =>
        prop.HasConversion<string>(JsonConverters.ObjectMap)
            .Metadata.SetValueComparer(JsonConverters.ObjectMapComparer);
}
