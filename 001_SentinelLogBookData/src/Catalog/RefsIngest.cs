// The connector catalog lives in the DB — one source of truth
// for autocomplete + lookups. These helpers handle search, coverage stats and
// upserts from parsed rows.
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core.Catalog;
using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Data.Catalog;

/// <summary>
/// Keeps the reference catalog tables for parks, summits, IOTA groups and WWFF areas in step with
/// parsed rows, and answers searches and count queries against them. Each upsert loads its whole
/// table into a case-insensitive dictionary, merges the incoming rows into it, and saves once at
/// the end. IngestOfficialFilesAsync reads fixed file names from a folder, passes each through the
/// matching RefsOfficial parser and upsert, and ends with StatsAsync. IngestCachedIfPresentAsync is
/// the startup entry that guards that call.
/// </summary>
public static class RefsIngest
{
    public static async Task<object> StatsAsync(LogbookDbContext db, CancellationToken ct = default)
    {
        var parks = await db.RefParks.CountAsync(ct);
        var summits = await db.RefSummits.CountAsync(ct);
        var iota = await db.RefIotaGroups.CountAsync(ct);
        var wwff = await db.RefWwffs.CountAsync(ct);
        // A program counts as covered once its row count reaches the RefsOfficial threshold; a
        // count above the threshold also passes.
        var coverage = new { pota = parks >= RefsOfficial.PotaComplete, sota = summits >= RefsOfficial.SotaComplete, iota = iota >= RefsOfficial.IotaComplete, wwff = wwff >= RefsOfficial.WwffComplete };
        return new
        {
            data_available = true,
            pota = parks,
            sota = summits,
            iota,
            wwff,
            coverage,
            sufficient = coverage.pota && coverage.sota && coverage.wwff,
            fetched_at = DateTimeOffset.UtcNow.ToString("o"),
        };
    }

    public static async Task<List<object>> SearchAsync(LogbookDbContext db, string? program, string? q, int limit,
        CancellationToken ct = default)
    {
        // A null or blank query gives an empty needle, which skips filtering and returns the first
        // rows by ref.
        var needle = (q ?? "").Trim().ToUpperInvariant();
        // Zero or negative limits fall back to 50, and larger ones are cut to 200: a limit of 500
        // yields 200, and -3 yields 50.
        var cap = Math.Clamp(limit <= 0 ? 50 : limit, 1, 200);
        var kind = (program ?? "").Trim().ToLowerInvariant();
        var outRows = new List<object>();
        // An empty program searches all four tables. Each table also accepts its own aliases. Names
        // are compared upper-cased, as the needle is.
        if (kind is "" or "pota" or "park" or "parks")
        {
            var query = db.RefParks.AsNoTracking();
            // The needle is upper-cased, but refs are matched as stored.
            if (needle.Length > 0) query = query.Where(r => r.Ref.Contains(needle) || r.Name.ToUpper().Contains(needle));
            foreach (var r in await query.OrderBy(r => r.Ref).Take(cap).ToListAsync(ct))
                outRows.Add(new { program = "pota", @ref = r.Ref, name = r.Name, country = r.Country });
        }
        if (kind is "" or "sota" or "summit" or "summits")
        {
            var query = db.RefSummits.AsNoTracking();
            if (needle.Length > 0) query = query.Where(r => r.Ref.Contains(needle) || r.Name.ToUpper().Contains(needle));
            foreach (var r in await query.OrderBy(r => r.Ref).Take(cap).ToListAsync(ct))
                outRows.Add(new { program = "sota", @ref = r.Ref, name = r.Name, points = r.Points });
        }
        if (kind is "" or "iota")
        {
            var query = db.RefIotaGroups.AsNoTracking();
            if (needle.Length > 0) query = query.Where(r => r.Ref.Contains(needle) || r.Name.ToUpper().Contains(needle));
            foreach (var r in await query.OrderBy(r => r.Ref).Take(cap).ToListAsync(ct))
                outRows.Add(new { program = "iota", @ref = r.Ref, name = r.Name, dxcc = r.Dxcc });
        }
        if (kind is "" or "wwff")
        {
            var query = db.RefWwffs.AsNoTracking();
            if (needle.Length > 0) query = query.Where(r => r.Ref.Contains(needle) || r.Name.ToUpper().Contains(needle));
            foreach (var r in await query.OrderBy(r => r.Ref).Take(cap).ToListAsync(ct))
                outRows.Add(new { program = "wwff", @ref = r.Ref, name = r.Name });
        }
        // Each table already returns up to cap rows, so with an empty program the final Take keeps
        // the earlier tables first. With cap 50 and 50 matching parks, no summit, IOTA or WWFF
        // rows come back.
        return outRows.Take(cap).ToList();
    }

    public static async Task<object> UpsertParksAsync(LogbookDbContext db, IEnumerable<RefParkRow> rows, CancellationToken ct = default)
    {
        // The dictionary ignores case, so "k-0001" in the input finds "K-0001" in the table.
        // Stored refs must be unique ignoring case, or ToDictionary throws on the duplicate key.
        var existing = (await db.RefParks.ToListAsync(ct)).ToDictionary(r => r.Ref.ToUpperInvariant(), r => r, StringComparer.OrdinalIgnoreCase);
        int added = 0, updated = 0;
        foreach (var row in rows)
        {
            if (!existing.TryGetValue(row.Ref, out var rec))
            {
                rec = new RefPark { Ref = row.Ref, Name = row.Name, Program = "pota", Country = row.Country, Location = row.Location };
                db.RefParks.Add(rec);
                // Adding the new record lets a later duplicate ref in the same input update it
                // instead of inserting it twice.
                existing[row.Ref] = rec;
                added++;
                continue;
            }
            var changed = false;
            // Blank input fields never overwrite stored values. A record counts once in updated,
            // however many of its fields change.
            if (!string.IsNullOrWhiteSpace(row.Name) && rec.Name != row.Name) { rec.Name = row.Name; changed = true; }
            if (!string.IsNullOrWhiteSpace(row.Location) && rec.Location != row.Location) { rec.Location = row.Location; changed = true; }
            if (!string.IsNullOrWhiteSpace(row.Country) && rec.Country != row.Country) { rec.Country = row.Country; changed = true; }
            if (changed) updated++;
        }
        // All adds and edits are written in one save, so nothing reaches the database until the
        // whole input has been merged.
        await db.SaveChangesAsync(ct);
        // total is the table size after the merge: the rows already stored plus those added.
        return new { added, updated, total = existing.Count };
    }

    public static async Task<object> UpsertSummitsAsync(LogbookDbContext db, IEnumerable<RefSummitRow> rows, CancellationToken ct = default)
    {
        var existing = (await db.RefSummits.ToListAsync(ct)).ToDictionary(r => r.Ref.ToUpperInvariant(), r => r, StringComparer.OrdinalIgnoreCase);
        int added = 0, updated = 0;
        foreach (var row in rows)
        {
            if (!existing.TryGetValue(row.Ref, out var rec))
            {
                // Association is set only when a summit is created, and later rows never change
                // it.
                rec = new RefSummit { Ref = row.Ref, Name = row.Name, Association = row.Association, Points = row.Points };
                db.RefSummits.Add(rec);
                existing[row.Ref] = rec;
                added++;
                continue;
            }
            var changed = false;
            if (!string.IsNullOrWhiteSpace(row.Name) && rec.Name != row.Name) { rec.Name = row.Name; changed = true; }
            // Points is copied whenever it differs, with no blank check, so every incoming row's
            // value replaces the stored one.
            if (rec.Points != row.Points) { rec.Points = row.Points; changed = true; }
            if (changed) updated++;
        }
        await db.SaveChangesAsync(ct);
        return new { added, updated, total = existing.Count };
    }

    public static async Task<object> UpsertIotaAsync(LogbookDbContext db, IEnumerable<RefIotaRow> rows, CancellationToken ct = default)
    {
        var existing = (await db.RefIotaGroups.ToListAsync(ct)).ToDictionary(r => r.Ref.ToUpperInvariant(), r => r, StringComparer.OrdinalIgnoreCase);
        int added = 0, updated = 0;
        foreach (var row in rows)
        {
            if (!existing.TryGetValue(row.Ref, out var rec))
            {
                rec = new RefIotaGroup { Ref = row.Ref, Name = row.Name, Dxcc = row.Dxcc };
                db.RefIotaGroups.Add(rec);
                existing[row.Ref] = rec;
                added++;
                continue;
            }
            var changed = false;
            if (!string.IsNullOrWhiteSpace(row.Name) && rec.Name != row.Name) { rec.Name = row.Name; changed = true; }
            // A null Dxcc in the input leaves the stored value as it is.
            if (row.Dxcc is { } d && rec.Dxcc != d) { rec.Dxcc = d; changed = true; }
            if (changed) updated++;
        }
        await db.SaveChangesAsync(ct);
        return new { added, updated, total = existing.Count };
    }

    public static async Task<object> UpsertWwffAsync(LogbookDbContext db, IEnumerable<RefWwffRow> rows, CancellationToken ct = default)
    {
        var existing = (await db.RefWwffs.ToListAsync(ct)).ToDictionary(r => r.Ref.ToUpperInvariant(), r => r, StringComparer.OrdinalIgnoreCase);
        int added = 0, updated = 0;
        foreach (var row in rows)
        {
            if (!existing.TryGetValue(row.Ref, out var rec))
            {
                rec = new RefWwff { Ref = row.Ref, Name = row.Name };
                db.RefWwffs.Add(rec);
                existing[row.Ref] = rec;
                added++;
            }
            else if (!string.IsNullOrWhiteSpace(row.Name) && rec.Name != row.Name)
            {
                rec.Name = row.Name; updated++;
            }
        }
        await db.SaveChangesAsync(ct);
        return new { added, updated, total = existing.Count };
    }

    /// <summary>
    /// Ingests the official bulk files found in the given folder, no network.
    /// </summary>
    public static async Task<Dictionary<string, object>> IngestOfficialFilesAsync(LogbookDbContext db, string folder, CancellationToken ct = default)
    {
        // Keys are the program names plus "stats". A program whose file is absent gets no key, so
        // callers can tell skipped files from files that added nothing.
        var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var pota = Path.Combine(folder, "pota_parks.csv");
        // Each upsert saves on its own, so if a later file fails to parse, the programs already
        // ingested stay saved.
        if (File.Exists(pota)) result["pota"] = await UpsertParksAsync(db, RefsOfficial.ParsePotaCsv(File.ReadAllText(pota)), ct);
        var sota = Path.Combine(folder, "sota_summits.csv");
        if (File.Exists(sota)) result["sota"] = await UpsertSummitsAsync(db, RefsOfficial.ParseSotaCsv(File.ReadAllText(sota)), ct);
        var wwff = Path.Combine(folder, "wwff_directory.csv");
        if (File.Exists(wwff)) result["wwff"] = await UpsertWwffAsync(db, RefsOfficial.ParseWwffCsv(File.ReadAllText(wwff)), ct);
        var iota = Path.Combine(folder, "iota_groups.json");
        if (File.Exists(iota)) result["iota"] = await UpsertIotaAsync(db, RefsOfficial.ParseIotaJson(File.ReadAllText(iota)), ct);
        // Counts are always added, even when no files were found.
        result["stats"] = await StatsAsync(db, ct);
        return result;
    }

    /// <summary>
    /// Helper for startup seeding: ingests the cached official files if the folder exists and holds any, unless skipped.
    /// </summary>
    public static async Task IngestCachedIfPresentAsync(LogbookDbContext db, CancellationToken ct = default)
    {
        if (RefsOfficial.SkipCachedIngest()) return;
        var folder = RefsOfficial.FindOfficialDir();
        if (!Directory.Exists(folder)) return;
        // Only the folder's top level is checked. A folder holding only unrelated files still runs
        // the ingest, which then returns just the stats.
        if (Directory.GetFiles(folder).Length == 0) return;
        await IngestOfficialFilesAsync(db, folder, ct);
    }
}
