/*
 * Prepares a logbook database and fills its reference and account data, so the same call can run
 * at every start without duplicating anything. EnsureAsync is the entry point: it first converts a
 * legacy SQLite file, then applies EF migrations or creates the schema, and patches missing qsos
 * columns. It then switches the file to WAL with supporting indexes, builds the full-text index,
 * and runs the seeders in a fixed order with a save after each. Most seeders upsert by a natural
 * key such as ADIF code, reference or token hash, and never delete, except for one legacy API key.
 * The connection-string helpers turn a sqlite URL into a concrete file path and pass any other URL
 * through unchanged.
 */
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Awards;
using SentinelLogBook.Core.Catalog;
using SentinelLogBook.Core.Contest;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Data.Catalog;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Data.Search;

namespace SentinelLogBook.Data.Seed;

public static class DatabaseSeeder
{
    public static async Task EnsureFileAsync(string sqlitePath, CancellationToken ct = default)
    {
        // The context exists only for this call and is disposed when the seeding finishes or
        // throws.
        await using var db = LogbookContextFactory.OpenSqlite(sqlitePath);
        await EnsureAsync(db, ct);
    }

    public static async Task EnsureAsync(LogbookDbContext db, CancellationToken ct = default)
    {
        RuntimePaths.EnsureRuntime();
        // The legacy conversion must run before EF inspects the schema, because it closes the
        // connection and rewrites the file itself.
        if (db.Database.IsSqlite())
            await MigrateLegacySqliteAsync(db, ct);

        // Pending migrations mean the migration history applies; otherwise EnsureCreated builds
        // the schema for a fresh database and does nothing for one that already exists.
        var pending = (await db.Database.GetPendingMigrationsAsync(ct)).ToArray();
        if (pending.Length > 0)
            await db.Database.MigrateAsync(ct);
        else
            await db.Database.EnsureCreatedAsync(ct);

        // These SQLite-only patches run after the schema step so the qsos table normally exists;
        // each one returns early if it does not.
        await EnsureQsoSourceLogIdColumnAsync(db, ct);
        await EnsureQsoColumnsAsync(db, ct);
        await EnsureSqliteDurabilityAsync(db, ct);

        // Build FTS5 index (idempotent; no-ops if unavailable/empty).
        var conn = db.Database.GetDbConnection();
        // The FTS helpers take the raw ADO connection, so it must be open first.
        if (conn.State != System.Data.ConnectionState.Open)
            await db.Database.OpenConnectionAsync(ct);
        await FtsIndex.EnsureAsync(conn, FtsIndex.ProviderName(db), ct);
        await FtsIndex.RebuildIfEmptyAsync(conn, FtsIndex.ProviderName(db), ct);

        await SeedDxccAsync(db, ct);
        // Saving after each seeder makes its rows visible to the queries of the next step, for
        // example refs ingest sees the seeded references.
        await db.SaveChangesAsync(ct);
        await SeedAwardsAsync(db, ct);
        await db.SaveChangesAsync(ct);
        await SeedContestsAsync(db, ct);
        await db.SaveChangesAsync(ct);
        await SeedRefsAsync(db, ct);
        await db.SaveChangesAsync(ct);
        await RefsIngest.IngestCachedIfPresentAsync(db, ct);
        await db.SaveChangesAsync(ct);
        await SeedOrgAsync(db, ct);
        await db.SaveChangesAsync(ct);
    }

    private static async Task EnsureQsoSourceLogIdColumnAsync(LogbookDbContext db, CancellationToken ct)
    {
        if (!db.Database.IsSqlite()) return;
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await db.Database.OpenConnectionAsync(ct);
        await using var check = conn.CreateCommand();
        check.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='qsos' LIMIT 1";
        // With no qsos table there is nothing to alter, and the column is left to the schema step.
        if (await check.ExecuteScalarAsync(ct) is null or DBNull) return;
        await using var pragma = conn.CreateCommand();
        pragma.CommandText = "PRAGMA table_info(qsos)";
        var hasColumn = false;
        await using (var reader = await pragma.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
                if (string.Equals(reader.GetString(1), "SourceLogId", StringComparison.OrdinalIgnoreCase))
                {
                    hasColumn = true;
                    break;
                }
        if (hasColumn) return;
        await using var alter = conn.CreateCommand();
        alter.CommandText = "ALTER TABLE qsos ADD COLUMN SourceLogId BLOB NULL";
        await alter.ExecuteNonQueryAsync(ct);
    }

    private static async Task EnsureQsoColumnsAsync(LogbookDbContext db, CancellationToken ct)
    {
        if (!db.Database.IsSqlite()) return;
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await db.Database.OpenConnectionAsync(ct);
        await using var check = conn.CreateCommand();
        check.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='qsos' LIMIT 1";
        if (await check.ExecuteScalarAsync(ct) is null or DBNull) return;
        await using var pragma = conn.CreateCommand();
        pragma.CommandText = "PRAGMA table_info(qsos)";
        // Existing names are gathered once, so each missing column below costs exactly one ALTER,
        // and present ones are skipped, which keeps reruns harmless.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var reader = await pragma.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
                existing.Add(reader.GetString(1));
        // Add the richer columns that live on Qso but were not yet
        // introduced by earlier migrations (idempotent ALTER TABLE).
        foreach (var (col, typ) in new[]
                 {
                     ("RxPwrW", "REAL"),
                     ("DistanceKm", "REAL"),
                     ("AntAz", "REAL"),
                     ("AntEl", "REAL"),
                     ("AIndex", "INTEGER"),
                     ("Sfi", "INTEGER"),
                     ("QslVia", "TEXT"),
                     ("Notes", "TEXT"),
                     ("MyGrid", "TEXT"),
                     ("MyDxcc", "INTEGER"),
                 })
        {
            if (existing.Contains(col)) continue;
            await using var alter = conn.CreateCommand();
            // The name and type come only from the fixed list above, never from input, and each
            // column is added as nullable so existing rows stay valid.
            alter.CommandText = $"ALTER TABLE qsos ADD COLUMN {col} {typ} NULL";
            await alter.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Idempotent post-migrate tuning for file SQLite: WAL mode (faster writes, parallel reads during desk ops)
    /// and composite indexes that back QSO list + bulk ADIF export filters. No-ops for other providers.
    /// </summary>
    private static async Task EnsureSqliteDurabilityAsync(LogbookDbContext db, CancellationToken ct)
    {
        if (!db.Database.IsSqlite()) return;
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await db.Database.OpenConnectionAsync(ct);
        // WAL mode is stored in the database file, so it persists for later connections; IF NOT
        // EXISTS makes the index statements safe to repeat.
        foreach (var sql in new[]
                 {
                     "PRAGMA journal_mode=WAL",
                     "CREATE INDEX IF NOT EXISTS ix_qsos_org_band_mode ON qsos(OrganizationId, Band, Mode)",
                     "CREATE INDEX IF NOT EXISTS ix_qsos_org_start ON qsos(OrganizationId, StartUtc)",
                 })
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Upserts the embedded DXCC table into reference data.
    /// Inserts missing rows and updates changed ones; never deletes. Idempotent.
    /// </summary>
    public static async Task SeedDxccAsync(LogbookDbContext db, CancellationToken ct = default)
    {
        // The table is keyed by ADIF code; ToDictionaryAsync throws if two stored rows share an
        // Adif.
        var existing = await db.DxccEntities
            .ToDictionaryAsync(e => e.Adif, ct);

        foreach (var d in DxccSeed.All())
        {
            DateOnly? vt = null;
            // An empty or unparsable ValidTo becomes null rather than failing the seed.
            if (!string.IsNullOrEmpty(d.ValidTo) && DateOnly.TryParse(d.ValidTo, out var parsed))
                vt = parsed;

            if (existing.TryGetValue(d.Adif, out var e))
            {
                // Fields are written only when one of them differs, so an unchanged row produces
                // no UPDATE at save time.
                if (e.Name != d.Name || e.Prefix != d.Prefix || e.Cont != d.Continent
                    || e.Cqz != d.CqZone || e.Ituz != d.ItuZone || e.Status != d.Status
                    || e.Deleted != d.Deleted || e.ValidTo != vt)
                {
                    e.Name = d.Name;
                    e.Prefix = d.Prefix;
                    e.Cont = d.Continent;
                    e.Cqz = d.CqZone;
                    e.Ituz = d.ItuZone;
                    e.Status = d.Status;
                    e.Deleted = d.Deleted;
                    e.ValidTo = vt;
                }
            }
            else
            {
                db.DxccEntities.Add(new DxccEntity
                {
                    Adif = d.Adif,
                    Name = d.Name,
                    Prefix = d.Prefix,
                    Cont = d.Continent,
                    Cqz = d.CqZone,
                    Ituz = d.ItuZone,
                    Status = d.Status,
                    Deleted = d.Deleted,
                    ValidTo = vt,
                });
            }
        }
    }

    public static async Task SeedRefsAsync(LogbookDbContext db, CancellationToken ct = default)
    {
        var bundle = RefsCatalog.Load();
        // Lookups ignore case, so a stored reference that differs only in letter case from a
        // bundle entry counts as present.
        var parks = (await db.RefParks.Select(r => r.Ref).ToListAsync(ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var p in bundle.Parks)
        {
            if (parks.Contains(p.Ref)) continue;
            db.RefParks.Add(new RefPark
            {
                Ref = p.Ref, Name = p.Name, Program = "pota",
                Country = p.Country, Location = p.Location,
            });
            // Adding the new ref to the set means a reference listed twice in the bundle is
            // inserted once; the same pattern follows for summits, IOTA and WWFF.
            parks.Add(p.Ref);
        }

        var summits = (await db.RefSummits.Select(r => r.Ref).ToListAsync(ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var s in bundle.Summits)
        {
            if (summits.Contains(s.Ref)) continue;
            // Summits keep their association and points from the bundle, while parks get a fixed
            // program value instead.
            db.RefSummits.Add(new RefSummit { Ref = s.Ref, Name = s.Name, Association = s.Association, Points = s.Points });
            summits.Add(s.Ref);
        }

        var iota = (await db.RefIotaGroups.Select(r => r.Ref).ToListAsync(ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var g in bundle.Iota)
        {
            if (iota.Contains(g.Ref)) continue;
            db.RefIotaGroups.Add(new RefIotaGroup { Ref = g.Ref, Name = g.Name, Dxcc = g.Dxcc });
            iota.Add(g.Ref);
        }

        var wwff = (await db.RefWwffs.Select(r => r.Ref).ToListAsync(ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var f in bundle.Wwff)
        {
            if (wwff.Contains(f.Ref)) continue;
            db.RefWwffs.Add(new RefWwff { Ref = f.Ref, Name = f.Name });
            wwff.Add(f.Ref);
        }
    }

    /// <summary>Idempotently seeds the contest definition catalog by AdifId.</summary>
    public static async Task SeedContestsAsync(LogbookDbContext db, CancellationToken ct = default)
    {
        var existing = (await db.Contests.Select(c => c.AdifId).ToListAsync(ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var c in ContestSeed.All)
        {
            // Contests already stored, matched by AdifId ignoring case, are left untouched, so
            // edits to stored rows are never overwritten.
            if (existing.Contains(c.AdifId)) continue;
            db.Contests.Add(new Contest
            {
                AdifId = c.AdifId,
                CabrilloName = c.CabrilloName,
                Name = c.Name,
                ExchangeKind = c.ExchangeKind,
                Sponsor = c.Sponsor,
            });
            existing.Add(c.AdifId);
        }
    }

    /// <summary>
    /// Seeds the award program/rule catalog, only when it is empty;
    /// each program gets one active rule set.
    /// </summary>
    public static async Task SeedAwardsAsync(LogbookDbContext db, CancellationToken ct = default)
    {
        // Any existing program skips the whole catalog, so programs added to the catalog later are
        // not inserted into a database that already has some.
        if (await db.AwardPrograms.AnyAsync(ct)) return;

        foreach (var p in AwardCatalog.Programs)
        {
            var program = new AwardProgram
            {
                Code = p.Code, Name = p.Name, Sponsor = p.Sponsor, Kind = p.Kind,
            };
            db.AwardPrograms.Add(program);
            // The rule row takes its ProgramId from program.Id, read right after Add and before
            // any save.
            db.AwardRules.Add(new AwardRule
            {
                ProgramId = program.Id,
                Version = 1,
                Active = true,
                Rules = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(
                            System.Text.Json.JsonSerializer.Serialize(p.Rules))
                        ?? new Dictionary<string, object?>(),
            });
        }
    }

    public static async Task SeedOrgAsync(LogbookDbContext db, CancellationToken ct = default)
    {
        // The bootstrap token is resolved up front; a placeholder value leads to no bootstrap key
        // being added below.
        var token = ApiToken.ResolveBootstrap();

        var org = await db.Organizations.FirstOrDefaultAsync(o => o.Slug == "prirorio", ct);
        if (org is null)
        {
            org = new Organization { Name = "PRIRORIO", Slug = "prirorio" };
            db.Organizations.Add(org);
            // An immediate save here and for the user below means the later inserts that reference
            // these rows run against rows already stored.
            await db.SaveChangesAsync(ct);
        }

        // Local-single-user: the desk "admin" is the org's seeded account so
        // its records are owned by (and visible to) that org's account. A bare
        // "admin" that was first seeded under the default org (e.g. on a host
        // boot, which seeds before the client config is applied) is reused
        // rather than colliding on the username key.
        var user = await db.Users.FirstOrDefaultAsync(
                       u => u.Username == "admin" && u.OrganizationId == org.Id, ct)
                   ?? await db.Users.FirstOrDefaultAsync(u => u.Username == "admin", ct);
        if (user is null)
        {
            user = new User { OrganizationId = org.Id, Username = "admin", DisplayName = "Admin", Role = "admin" };
            db.Users.Add(user);
            await db.SaveChangesAsync(ct);
        }

        // Keys whose hash matches this fixed legacy development token are deleted on every run, so
        // that token can no longer authenticate.
        const string legacyDevToken = "dev-key-change-me";
        var legacyHash = ApiToken.Hash(legacyDevToken);
        var stale = await db.ApiKeys.Where(k => k.TokenHash == legacyHash).ToListAsync(ct);
        if (stale.Count > 0)
        {
            db.ApiKeys.RemoveRange(stale);
            await db.SaveChangesAsync(ct);
        }

        if (!ApiToken.IsPlaceholder(token))
        {
            var hash = ApiToken.Hash(token);
            var existing = await db.ApiKeys.FirstOrDefaultAsync(k => k.TokenHash == hash, ct);
            if (existing is null)
            {
                db.ApiKeys.Add(new ApiKey
                {
                    UserId = user.Id,
                    TokenHash = hash,
                    TokenPrefix = token[..Math.Min(8, token.Length)],
                    Scopes = [.. ApiScopes.Known],
                    Label = "bootstrap",
                });
            }
            else if (existing.Scopes.Count == 0)
            {
                existing.Scopes = [.. ApiScopes.Known]; // heal lost scopes
            }
        }

        await SeedFamilyKeysAsync(db, user.Id, ct);

        var hasLog = await db.Logbooks.AnyAsync(l => l.OrganizationId == org.Id, ct);
        if (!hasLog)
            db.Logbooks.Add(new Logbook { OrganizationId = org.Id, Name = "Main", Kind = "general" });
    }

    /// <summary>
    /// Ensures well-known family data-plane keys exist and self-heals their scopes
    /// to the intended mask: station companions get all known scopes when station
    /// mode is enabled, every other family key is read-only.
    /// </summary>
    private static async Task SeedFamilyKeysAsync(LogbookDbContext db, Guid userId, CancellationToken ct)
    {
        // Station mode is read once, so every key in this pass is judged against the same setting.
        var local = StationMode.Enabled;
        foreach (var program in DradenoFamily.Programs)
        {
            var token = DradenoFamily.Token(program);
            if (ApiToken.IsPlaceholder(token)) continue;
            var hash = ApiToken.Hash(token);
            // Only station companions get the full scope list, and only while station mode is on;
            // with it off, they are also reduced to read.
            var intended = local && DradenoFamily.IsStationCompanionLabel("dradeno:" + program)
                ? (IReadOnlyList<string>)[.. ApiScopes.Known]
                : new[] { "read" };
            var existing = await db.ApiKeys.FirstOrDefaultAsync(k => k.TokenHash == hash, ct);
            if (existing is null)
                db.ApiKeys.Add(new ApiKey
                {
                    UserId = userId,
                    TokenHash = hash,
                    TokenPrefix = token[..Math.Min(8, token.Length)],
                    Scopes = [.. intended],
                    Label = "dradeno:" + program,
                });
            else if (!ScopesEqual(existing.Scopes, intended))
                existing.Scopes = [.. intended]; // self-heal scope mask
        }
    }

    /// <summary>Order-insensitive scope list comparison for install-scope healing.</summary>
    private static bool ScopesEqual(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        // Entries are trimmed and lower-cased before an order-free comparison, so " Read","write"
        // equals "write","read"; the count check runs first and duplicates count, so "read","read"
        // differs from "read","write".
        if (a.Count != b.Count) return false;
        var x = a.Select(s => s.Trim().ToLowerInvariant()).OrderBy(s => s);
        var y = b.Select(s => s.Trim().ToLowerInvariant()).OrderBy(s => s);
        return x.SequenceEqual(y);
    }

    private static async Task MigrateLegacySqliteAsync(LogbookDbContext db, CancellationToken ct)
    {
        var raw = db.Database.GetConnectionString();
        if (string.IsNullOrWhiteSpace(raw)) return;
        var csb = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(raw);
        var path = csb.DataSource;
        // In-memory databases and connections with no data source have no file to convert.
        if (string.IsNullOrWhiteSpace(path) || path.Equals(":memory:", StringComparison.OrdinalIgnoreCase)
            || path.Contains("mode=memory", StringComparison.OrdinalIgnoreCase))
            return;
        path = Path.GetFullPath(path);
        if (!File.Exists(path)) return;

        // Closing the connection and clearing the SQLite pools stops any pooled handle from
        // holding the file while the native migrator works on it.
        await db.Database.CloseConnectionAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        await NativeSchemaMigrator.MigrateIfNeededAsync(path, ct);
    }

    public static string SqliteConnectionString(string databaseUrl)
    {
        // An empty URL or one starting with "sqlite" means a local file; anything else, such as a
        // server connection string, is returned unchanged below.
        if (string.IsNullOrWhiteSpace(databaseUrl) || databaseUrl.StartsWith("sqlite", StringComparison.OrdinalIgnoreCase))
        {
            var path = RuntimePaths.DefaultDatabase;
            if (!string.IsNullOrWhiteSpace(databaseUrl) && databaseUrl.Contains("///"))
            {
                var rest = databaseUrl.Split("///", 2, StringSplitOptions.None)[1];
                // The stock relative path counts as no override, so RuntimePaths.DefaultDatabase
                // is used instead.
                if (!string.IsNullOrWhiteSpace(rest) && rest != "./data/runtime/sentinellogbook.db")
                {
                    path = rest.StartsWith("./") ? Path.GetFullPath(rest) : rest;
                }
            }

            // The target directory is created so the SQLite file can be opened on first run.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            return new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = path,
                ForeignKeys = true,
                // Desk and a desk+agent client may open the same DB; avoid instant
                // SQLITE_BUSY ("IOException … may be in use by another SentinelLogBook Desk")
                // under burst wipes, bulk inserts, and API/UI overlap.
                DefaultTimeout = 60,
            }.ToString();
        }

        return databaseUrl;
    }

    /// <summary>
    /// An empty URL counts as SQLite, which matches the default handling in SqliteConnectionString.
    /// </summary>
    public static bool IsSqlite(string url) =>
        string.IsNullOrWhiteSpace(url) || url.StartsWith("sqlite", StringComparison.OrdinalIgnoreCase);
}
