/*
 * Serves contest views for one organization: a catalog with per-contest QSO counts, status and
 * claimed score, dupe groups, the stored entry with its Cabrillo header fields, and Cabrillo
 * export. Most queries fetch up to 100,000 QSO rows through QsoIngestService and take each row's
 * contest id from the tail of its identity key. Contest and entry rows live in LogbookDbContext
 * and are looked up by the upper-cased ADIF id. EnsureContestAsync creates a missing contest row
 * before an entry is written. Header field values are resolved in a fixed order: call arguments,
 * then the stored Cabrillo header, then entry columns, then defaults.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core.Adif;
using SentinelLogBook.Core.Contest;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Data.HotPath;

namespace SentinelLogBook.Host.Services;

public sealed class ContestQueryService
{
    /// <summary>
    /// Holds the Contests, ContestEntries and Logbooks sets that this service reads and writes.
    /// </summary>
    private readonly LogbookDbContext _db;
    /// <summary>
    /// Supplies QSO search and ADIF export; every QSO read in this class goes through it.
    /// </summary>
    private readonly QsoIngestService _ingest;

    public ContestQueryService(LogbookDbContext db, QsoIngestService ingest)
    {
        _db = db;
        _ingest = ingest;
    }

    public async Task<object> CatalogAsync(Guid orgId, CancellationToken ct)
    {
        // Catalog: contests stored in the DB, falling back to the built-in seed list
        var seeded = await _db.Contests.AsNoTracking().OrderBy(c => c.AdifId).ToListAsync(ct);
        // Asks for up to 100,000 rows with no filter, then groups them in memory by contest id;
        // rows whose key has no contest id form the empty group and are dropped.
        var rows = await _ingest.SearchAsync(orgId, new QsoSearchQuery { Take = 100_000 }, ct);
        // Both dictionaries ignore case, so Meta finds a count even when a stored AdifId differs
        // in case from the upper-cased ids that ContestIdOf produces.
        var byContest = rows.GroupBy(ContestIdOf).Where(g => g.Key.Length > 0)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        var lastQsoByContest = rows.GroupBy(ContestIdOf).Where(g => g.Key.Length > 0)
            .ToDictionary(g => g.Key, g => g.Max(r => r.StartUtc), StringComparer.OrdinalIgnoreCase);
        // When the DB holds any contest row, the seed list is ignored entirely; it is used only
        // while the Contests table is empty.
        var contests = seeded.Count > 0
            ? seeded.Select(c => Meta(c.AdifId, c.Name, c.Sponsor, c.ExchangeKind, byContest, lastQsoByContest)).ToList()
            : ContestSeed.All.Select(c => Meta(c.AdifId, c.Name, c.Sponsor, c.ExchangeKind, byContest, lastQsoByContest)).ToList();
        return new { ok = true, contests, countsByContest = byContest };
    }

    public async Task<ContestStatusDto> StatusAsync(Guid orgId, string adifId, CancellationToken ct, string? stationCall = null)
    {
        // Fetches all rows first; a blank id or "ALL" keeps every row, any other id keeps only
        // rows whose contest id matches it, ignoring case.
        var rows = await _ingest.SearchAsync(orgId, new QsoSearchQuery { Take = 100_000 }, ct);
        var filtered = AllContests(adifId) ? rows : rows.Where(r => ContestIdOf(r).Equals(adifId, StringComparison.OrdinalIgnoreCase)).ToList();
        var qsos = filtered;
        var calls = qsos.Select(r => r.ContactedCall).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        int? claimedScore = null, qsoPoints = null, zones = null, countries = null, wvePoints = null, multipliers = null;
        string? scoreNote = null;
        // A score is computed only for a single contest that CqWwRttyExchange recognises and that
        // has at least one QSO; otherwise every score field stays null.
        if (!AllContests(adifId) && CqWwRttyExchange.IsContest(adifId) && qsos.Count > 0)
        {
            var ids = qsos.Select(r => r.Id).ToList();
            // Re-exports exactly the filtered QSOs as ADIF so the scorer works from full ADIF
            // records rather than the summary rows.
            var adi = await _ingest.ExportAdifAsync(orgId, new QsoSearchQuery { Ids = ids, Take = ids.Count }, ct);
            var station = stationCall ?? "";
            var scoredQsos = AdifCodec.Parse(adi).Records.Select(r => CqWwRttyScore.FromAdif(r.AsDict(), station)).ToList();
            // With no station call given, the first QSO carrying a non-empty StationCall supplies
            // it; if none does, scoring runs with an empty call.
            if (string.IsNullOrWhiteSpace(station))
            {
                station = scoredQsos.FirstOrDefault(q => q.StationCall.Length > 0)?.StationCall ?? "";
            }

            var entry = await FindEntryAsync(orgId, adifId, ct);
            var claimedBand = Header(entry, "category_band");
            // "ALL" is assumed only when an entry exists and its header dictionary is empty; with
            // no entry, or with headers that lack a band, the band passed on stays empty.
            if (string.IsNullOrWhiteSpace(claimedBand) && entry is { CabrilloHeader.Count: 0 })
            {
                claimedBand = "ALL";
            }

            var scored = CqWwRttyScore.Compute(scoredQsos, station, claimedBand);
            claimedScore = scored.ClaimedScore;
            qsoPoints = scored.QsoPoints;
            zones = scored.Zones;
            countries = scored.Countries;
            wvePoints = scored.WveQths;
            multipliers = scored.Multipliers;
            scoreNote = scored.Note;
        }

        // Dates are formatted yyyy-MM-dd from the earliest and latest start times; with no QSOs
        // both are empty strings.
        return new ContestStatusDto(
            AllContests(adifId) ? "ALL" : adifId.Trim(),
            qsos.Count,
            calls,
            qsos.Count == 0 ? "" : qsos.Min(r => r.StartUtc).ToString("yyyy-MM-dd"),
            qsos.Count == 0 ? "" : qsos.Max(r => r.StartUtc).ToString("yyyy-MM-dd"),
            claimedScore,
            qsoPoints,
            zones,
            countries,
            wvePoints,
            multipliers,
            scoreNote);
    }

    /// <summary>
    /// Lists groups of QSOs in one contest that share call, band and mode, compared
    /// case-insensitively.
    /// </summary>
    public async Task<object> DupesAsync(Guid orgId, string adifId, CancellationToken ct)
    {
        // Here the id is matched as given, with no "ALL" shortcut.
        var rows = (await _ingest.SearchAsync(orgId, new QsoSearchQuery { Take = 100_000 }, ct))
            .Where(r => ContestIdOf(r).Equals(adifId, StringComparison.OrdinalIgnoreCase)).ToList();
        // For example, two rows for K1ABC on 20m RTTY form one group with key "K1ABC|20m|RTTY",
        // count 2 and both ids; a call worked once per band forms no group.
        var dupes = rows
            .GroupBy(r => $"{r.ContactedCall}|{r.Band}|{r.Mode}", StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => new { callBandMode = g.Key, count = g.Count(), ids = g.Select(x => x.Id) })
            .ToList();
        return new { adifId, dupes, dupeGroups = dupes.Count };
    }

    /// <summary>Get stored exchange/header fields for a contest.</summary>
    public async Task<object> GetEntryAsync(Guid orgId, string adifId, CancellationToken ct)
    {
        // Returns null when the contest row is missing, so an unknown contest reads as "not
        // stored" rather than failing.
        var entry = await FindEntryAsync(orgId, adifId, ct);
        if (entry is null)
        {
            // The id is echoed upper-cased, as the lookup used it.
            return new { ok = true, adifId = adifId.Trim().ToUpperInvariant(), stored = false };
        }

        // Entry columns take precedence over header values for operator category, power and
        // overlay; the operator list likewise prefers the stored list over the header string.
        return new
        {
            ok = true,
            stored = true,
            id = entry.Id,
            adifId = adifId.Trim().ToUpperInvariant(),
            location = Header(entry, "location"),
            categoryOperator = FirstNonBlank(entry.Category, Header(entry, "category_operator")),
            categoryAssisted = Header(entry, "category_assisted"),
            categoryPower = FirstNonBlank(entry.Power, Header(entry, "category_power")),
            categoryBand = Header(entry, "category_band"),
            categoryMode = Header(entry, "category_mode"),
            categoryTransmitter = Header(entry, "category_transmitter"),
            categoryStation = Header(entry, "category_station"),
            categoryOverlay = FirstNonBlank(entry.Overlay, Header(entry, "category_overlay")),
            operators = entry.Operators.Count > 0 ? string.Join(' ', entry.Operators) : Header(entry, "operators"),
            gridLocator = Header(entry, "grid_locator"),
            email = Header(entry, "email"),
            claimedScore = entry.ClaimedScore,
        };
    }

    /// <summary>Save exchange/header fields for this contest.</summary>
    public async Task<object> SaveEntryAsync(Guid orgId, string adifId, ContestEntryRequest body, CancellationToken ct)
    {
        // Creates the contest row if it is missing, so saving works for ids absent from the DB and
        // the seed list.
        var contest = await EnsureContestAsync(adifId, ct);
        // FirstAsync throws when the organization has no logbook; a new entry needs a LogbookId.
        var logbook = await _db.Logbooks.FirstAsync(l => l.OrganizationId == orgId, ct);
        // Updates an existing entry for this organization and contest in place, or else adds one.
        var entry = await _db.ContestEntries.FirstOrDefaultAsync(e => e.OrganizationId == orgId && e.ContestId == contest.Id, ct);
        if (entry is null)
        {
            entry = new ContestEntry
            {
                OrganizationId = orgId,
                LogbookId = logbook.Id,
                ContestId = contest.Id,
            };
            _db.ContestEntries.Add(entry);
        }

        // A null request field keeps the stored value, while any non-null value, even an empty
        // string, replaces it after trimming.
        entry.Category = (body.CategoryOperator ?? entry.Category ?? "").Trim();
        entry.Power = (body.CategoryPower ?? entry.Power ?? "").Trim();
        entry.Overlay = (body.CategoryOverlay ?? entry.Overlay ?? "").Trim();
        if (body.Operators is not null)
        {
            // Commas and spaces both separate calls: "k1abc, w2xyz" becomes ["K1ABC", "W2XYZ"].
            entry.Operators = body.Operators.Replace(',', ' ')
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().ToUpperInvariant()).ToList();
        }

        if (body.ClaimedScore is { } score)
        {
            entry.ClaimedScore = score;
        }

        // The right-hand side reads the old header before the assignment replaces it, so omitted
        // fields keep their stored values. The new dictionary holds only these twelve keys; any
        // other key in the old header is dropped.
        entry.CabrilloHeader = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["location"] = body.Location ?? Header(entry, "location"),
            ["category_operator"] = body.CategoryOperator ?? Header(entry, "category_operator"),
            ["category_assisted"] = body.CategoryAssisted ?? Header(entry, "category_assisted"),
            ["category_power"] = body.CategoryPower ?? Header(entry, "category_power"),
            ["category_band"] = body.CategoryBand ?? Header(entry, "category_band"),
            ["category_mode"] = body.CategoryMode ?? Header(entry, "category_mode"),
            ["category_transmitter"] = body.CategoryTransmitter ?? Header(entry, "category_transmitter"),
            ["category_station"] = body.CategoryStation ?? Header(entry, "category_station"),
            ["category_overlay"] = body.CategoryOverlay ?? Header(entry, "category_overlay"),
            ["operators"] = body.Operators ?? Header(entry, "operators"),
            ["grid_locator"] = body.GridLocator ?? Header(entry, "grid_locator"),
            ["email"] = body.Email ?? Header(entry, "email"),
        };
        await _db.SaveChangesAsync(ct);
        // Reads the entry back through the no-tracking lookup, so the response shows what was
        // saved.
        return await GetEntryAsync(orgId, adifId, ct);
    }

    public async Task<string> ExportCabrilloAsync(Guid orgId, string adifId, string callsign, CancellationToken ct, string? categoryOperator = null, string? categoryBand = null, string? categoryPower = null, string? categoryMode = null, int? claimedScore = null, string? club = null, string? operatorName = null, string? address = null, string? operators = null, string? location = null, string? categoryAssisted = null, string? categoryStation = null, string? categoryTransmitter = null, string? categoryOverlay = null, string? email = null, string? gridLocator = null, string? sentZone = null, string? sentQth = null)
    {
        // Uses the same contest filter as StatusAsync; "ALL" exports every QSO under the name
        // "CONTEST".
        var rows = await _ingest.SearchAsync(orgId, new QsoSearchQuery { Take = 100_000 }, ct);
        var filtered = AllContests(adifId) ? rows : rows.Where(r => ContestIdOf(r).Equals(adifId, StringComparison.OrdinalIgnoreCase)).ToList();
        var ids = filtered.Select(r => r.Id).ToList();
        // With no matching QSOs, an empty ADIF document is serialised locally instead of calling
        // export with an empty id list.
        var adi = ids.Count == 0
            ? AdifCodec.Serialize(Array.Empty<Dictionary<string, string?>>())
            : await _ingest.ExportAdifAsync(orgId, new QsoSearchQuery { Ids = ids, Take = ids.Count }, ct);
        var contestName = AllContests(adifId) ? "CONTEST" : adifId.Trim();
        // No stored entry is consulted for "ALL", so only the call arguments and defaults fill the
        // options.
        var entry = AllContests(adifId) ? null : await FindEntryAsync(orgId, adifId, ct);
        var options = MergeOptions(entry, new CabrilloExportOptions
        {
            CategoryOperator = categoryOperator,
            CategoryBand = categoryBand,
            CategoryPower = categoryPower,
            CategoryMode = categoryMode,
            ClaimedScore = claimedScore,
            Club = club,
            Name = operatorName,
            Address = address,
            Operators = operators,
            Location = location,
            CategoryAssisted = categoryAssisted,
            CategoryStation = categoryStation,
            CategoryTransmitter = categoryTransmitter,
            CategoryOverlay = categoryOverlay,
            Email = email,
            GridLocator = gridLocator,
            SentZone = sentZone,
            SentQth = sentQth,
        });
        // A score is computed only for a recognised CQ WW RTTY contest with QSOs and no claimed
        // score from either the call or the stored entry.
        if (CqWwRttyExchange.IsContest(contestName) && !options.ClaimedScore.HasValue && ids.Count > 0)
        {
            var scored = CqWwRttyScore.Compute(
                AdifCodec.Parse(adi).Records.Select(r => CqWwRttyScore.FromAdif(r.AsDict(), callsign)),
                callsign,
                options.CategoryBand);
            // The copy lists every option by hand, replacing only ClaimedScore; any option left
            // out here would reach the codec unset.
            options = new CabrilloExportOptions
            {
                CategoryOperator = options.CategoryOperator,
                CategoryBand = options.CategoryBand,
                CategoryPower = options.CategoryPower,
                CategoryMode = options.CategoryMode,
                CategoryAssisted = options.CategoryAssisted,
                CategoryStation = options.CategoryStation,
                CategoryTransmitter = options.CategoryTransmitter,
                CategoryOverlay = options.CategoryOverlay,
                ClaimedScore = scored.ClaimedScore,
                Club = options.Club,
                Name = options.Name,
                Address = options.Address,
                Operators = options.Operators,
                Location = options.Location,
                Email = options.Email,
                GridLocator = options.GridLocator,
                SentZone = options.SentZone,
                SentQth = options.SentQth,
            };
        }

        return CabrilloCodec.FromAdif(adi, contestName, callsign, options);
    }

    /// <summary>Create a new entry for the contest.</summary>
    public async Task<object> CreateEntryAsync(Guid orgId, string adifId, CancellationToken ct)
    {
        // Always adds a new entry without checking for existing ones; FindEntryAsync later chooses
        // among several by start time.
        var contest = await EnsureContestAsync(adifId, ct);
        var logbook = await _db.Logbooks.FirstAsync(l => l.OrganizationId == orgId, ct);
        var entry = new ContestEntry
        {
            OrganizationId = orgId,
            LogbookId = logbook.Id,
            ContestId = contest.Id,
        };
        _db.ContestEntries.Add(entry);
        await _db.SaveChangesAsync(ct);
        // Returns the stored, upper-cased AdifId, not the id as passed in.
        return new { ok = true, id = entry.Id, adifId = contest.AdifId };
    }

    /// <summary>
    /// Returns the contest row for an id and creates it first if none exists.
    /// </summary>
    private async Task<Contest> EnsureContestAsync(string adifId, CancellationToken ct)
    {
        // The lookup uses the adifId upper-cased, matching how new rows store it.
        var key = adifId.ToUpperInvariant();
        var contest = await _db.Contests.FirstOrDefaultAsync(c => c.AdifId == key, ct);
        if (contest is not null)
        {
            return contest;
        }

        // The seed list is searched ignoring case; an unknown id gets its own text as name and
        // Cabrillo name, exchange kind "custom" and an empty sponsor.
        var def = ContestSeed.All.FirstOrDefault(c => c.AdifId.Equals(adifId, StringComparison.OrdinalIgnoreCase));
        contest = new Contest
        {
            AdifId = adifId.ToUpperInvariant(),
            CabrilloName = def?.CabrilloName ?? adifId,
            Name = def?.Name ?? adifId,
            ExchangeKind = def?.ExchangeKind ?? "custom",
            Sponsor = def?.Sponsor ?? "",
        };
        _db.Contests.Add(contest);
        // Saves immediately so the new contest has its Id before callers use it as a foreign key.
        await _db.SaveChangesAsync(ct);
        return contest;
    }

    /// <summary>
    /// Finds this organization's entry for a contest, or null if the contest row or entry is
    /// missing. The result is untracked, so changes made to it are not saved.
    /// </summary>
    private async Task<ContestEntry?> FindEntryAsync(Guid orgId, string adifId, CancellationToken ct)
    {
        // This is the same upper-cased lookup as EnsureContestAsync.
        var key = adifId.ToUpperInvariant();
        var contest = await _db.Contests.AsNoTracking().FirstOrDefaultAsync(c => c.AdifId == key, ct);
        if (contest is null)
        {
            return null;
        }

        var entries = await _db.ContestEntries.AsNoTracking()
            .Where(e => e.OrganizationId == orgId && e.ContestId == contest.Id)
            .ToListAsync(ct);
        // Entries with a start time win over undated ones, since null is ordered as MinValue.
        return entries.OrderByDescending(e => e.StartUtc ?? DateTimeOffset.MinValue).FirstOrDefault();
    }

    /// <summary>
    /// Builds export options by field, taking the call argument first, then the stored header, then
    /// the entry column where one exists, then a default. Blank results become null.
    /// </summary>
    private static CabrilloExportOptions MergeOptions(ContestEntry? entry, CabrilloExportOptions over)
    {
        // Operators come from the argument, then the header string, then the stored list joined by
        // spaces.
        var ops = new[] { over.Operators, Header(entry, "operators"), entry is { Operators.Count: > 0 } ? string.Join(' ', entry.Operators) : "" };
        return new CabrilloExportOptions
        {
            CategoryOperator = FirstNonBlank(over.CategoryOperator, Header(entry, "category_operator"), entry?.Category, "SINGLE-OP"),
            CategoryBand = FirstNonBlank(over.CategoryBand, Header(entry, "category_band"), "ALL"),
            CategoryPower = NullIfBlank(FirstNonBlank(over.CategoryPower, Header(entry, "category_power"), entry?.Power)),
            CategoryMode = NullIfBlank(FirstNonBlank(over.CategoryMode, Header(entry, "category_mode"))),
            CategoryAssisted = NullIfBlank(FirstNonBlank(over.CategoryAssisted, Header(entry, "category_assisted"))),
            CategoryStation = NullIfBlank(FirstNonBlank(over.CategoryStation, Header(entry, "category_station"))),
            CategoryTransmitter = NullIfBlank(FirstNonBlank(over.CategoryTransmitter, Header(entry, "category_transmitter"))),
            CategoryOverlay = NullIfBlank(FirstNonBlank(over.CategoryOverlay, Header(entry, "category_overlay"), entry?.Overlay)),
            ClaimedScore = over.ClaimedScore ?? (entry is { ClaimedScore: > 0 } ? entry.ClaimedScore : null),
            Club = NullIfBlank(over.Club),
            Name = NullIfBlank(over.Name),
            Address = NullIfBlank(over.Address),
            Operators = NullIfBlank(FirstNonBlank(ops)),
            Location = NullIfBlank(FirstNonBlank(over.Location, Header(entry, "location"))),
            Email = NullIfBlank(FirstNonBlank(over.Email, Header(entry, "email"))),
            GridLocator = NullIfBlank(FirstNonBlank(over.GridLocator, Header(entry, "grid_locator"))),
            SentZone = NullIfBlank(over.SentZone),
            SentQth = NullIfBlank(FirstNonBlank(over.SentQth, Header(entry, "location"))),
        };
    }

    /// <summary>
    /// Reads a header value as a string, returning "" for a missing entry, a missing key or a null
    /// value.
    /// </summary>
    private static string Header(ContestEntry? entry, string key)
    {
        if (entry is null || !entry.CabrilloHeader.TryGetValue(key, out var o) || o is null)
        {
            return "";
        }

        // Values may come back as JsonElement instead of plain strings; strings are unwrapped,
        // JSON null becomes "", and other kinds give their raw JSON text.
        if (o is System.Text.Json.JsonElement el)
        {
            return el.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => el.GetString() ?? "",
                System.Text.Json.JsonValueKind.Number => el.ToString(),
                System.Text.Json.JsonValueKind.Null => "",
                _ => el.ToString(),
            };
        }

        return o.ToString() ?? "";
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or "" when none is: (" ", "
    /// QRP ", "LOW") gives "QRP".
    /// </summary>
    private static string FirstNonBlank(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
            {
                return v.Trim();
            }
        }

        return "";
    }

    /// <summary>
    /// Lets option fields be absent rather than empty when no source has a value.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Shapes one catalog item; a contest with no QSOs gets count 0 and a null last QSO date.
    /// </summary>
    private static object Meta(string adifId, string name, string sponsor, string exchange, Dictionary<string, int> counts, Dictionary<string, DateTimeOffset> lastQso) =>
        new
        {
            adifId,
            name,
            sponsor,
            exchangeKind = exchange,
            qsoCount = counts.GetValueOrDefault(adifId),
            lastQsoDate = lastQso.TryGetValue(adifId, out var last) ? last.ToString("yyyy-MM-dd") : null,
        };

    /// <summary>
    /// Treats null, whitespace and "ALL" in any case as meaning every contest.
    /// </summary>
    private static bool AllContests(string? adifId) =>
        string.IsNullOrWhiteSpace(adifId) || adifId.Equals("ALL", StringComparison.OrdinalIgnoreCase);

    /// <summary>The contest id is the part of the identity key after the last '|'.</summary>
    private static string ContestIdOf(QsoRow row)
    {
        // A null key counts as empty and yields no contest id.
        var raw = row.IdentityKey ?? "";
        var sep = raw.LastIndexOf('|');
        // For example, "abc|x| cq-ww-rtty " yields "CQ-WW-RTTY", and a key without '|' yields "".
        return sep >= 0 ? raw[(sep + 1)..].Trim().ToUpperInvariant() : "";
    }
}
