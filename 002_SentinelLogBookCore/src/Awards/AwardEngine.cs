/*
 * Scores logged QSOs against amateur-radio award rules. Each award calculator filters QSOs by
 * mode, band, date or rule predicates and reduces each QSO to a slot key such as an entity, state,
 * park or grid. For each slot it keeps the QSO with the best confirmation level, as ranked through
 * BetterCredit, and then counts worked and confirmed slots against a target. ConfirmationLevel,
 * MatchMode and MatchBand are the shared building blocks. Composite awards and the LoTW account
 * summary call Dxcc or Was once per band or mode, so each leg rescans the full QSO list.
 */
namespace SentinelLogBook.Core.Awards;

public static class AwardEngine
{
    /// <summary>
    /// Returns one of four levels, tried in priority order. A confirmed status on a LoTW channel
    /// wins over a confirmed status on any other channel. That wins over a LoTW status of
    /// "uploaded" or "accepted", and anything else is "worked". Channel lookup ignores case, so two
    /// confirmations whose channels differ only by case make ToDictionary throw. The
    /// uploaded/accepted status test is case-sensitive.
    /// </summary>
    public static string ConfirmationLevel(AwardQso qso)
    {
        var statuses = qso.Confirmations.ToDictionary(c => c.Channel, c => c.Status,
            StringComparer.OrdinalIgnoreCase);
        if (AwardConstants.LotwChannels.Any(ch =>
                statuses.TryGetValue(ch, out var s) && AwardConstants.ConfirmedStatuses.Contains(s)))
        {
            return "confirmed_lotw";
        }
        if (AwardConstants.AnyChannels.Any(ch =>
                statuses.TryGetValue(ch, out var s) && AwardConstants.ConfirmedStatuses.Contains(s)))
        {
            return "confirmed_any";
        }
        // The precedence matters. A QSO that is LoTW-uploaded but has a paper confirmation on
        // another channel scores "confirmed_any", not "uploaded".
        if (statuses.TryGetValue("lotw", out var lotw) && lotw is "uploaded" or "accepted")
        {
            return "uploaded";
        }
        return "worked";
    }

    /// <summary>
    /// Ranks come from CreditRank, and unknown or null levels rank 0. Because the test is strictly
    /// greater, a QSO with an equal level never replaces the one already stored. Each calculator
    /// therefore keeps the first QSO it saw among ties.
    /// </summary>
    public static bool BetterCredit(string? current, string incoming)
        => AwardConstants.CreditRank.GetValueOrDefault(incoming, 0) >
           AwardConstants.CreditRank.GetValueOrDefault(current ?? "", 0);

    /// <summary>
    /// Blank, "mixed" and "all" match every QSO. "SAT" or "SATELLITE" matches only satellite QSOs.
    /// The group names CW/PHONE/DATA/DIGITAL never match a satellite QSO. Any other query, for
    /// example "FT8", is compared with Mode or Submode and can match satellite QSOs too.
    /// </summary>
    public static bool MatchMode(AwardQso qso, string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode)
            || mode.Equals("mixed", StringComparison.OrdinalIgnoreCase)
            || mode.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        var query = mode.ToUpperInvariant();
        if (query is "SAT" or "SATELLITE")
        {
            return qso.ViaSatellite;
        }
        if (qso.ViaSatellite && query is "CW" or "PHONE" or "DATA" or "DIGITAL")
        {
            return false;
        }
        if (query is "CW" or "PHONE" or "DATA" or "DIGITAL")
        {
            // "DIGITAL" is an alias for the DATA mode group, so "digital" and "data" select the
            // same QSOs.
            var group = query == "DIGITAL" ? "DATA" : query;
            return qso.ModeGroup.Equals(group, StringComparison.OrdinalIgnoreCase);
        }
        return qso.Mode.Equals(query, StringComparison.OrdinalIgnoreCase)
               || qso.Submode.Equals(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank, "all" and "mixed" match everything. "SAT" matches only satellite QSOs, and every
    /// other band query rejects satellite QSOs.
    /// </summary>
    public static bool MatchBand(AwardQso qso, string? band)
    {
        if (string.IsNullOrWhiteSpace(band)
            || band.Equals("all", StringComparison.OrdinalIgnoreCase)
            || band.Equals("mixed", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Spaces are removed after upper-casing, so "sat ellite" and " Sat " both take the
        // satellite branch.
        var query = band.Trim().ToUpperInvariant().Replace(" ", "");
        if (query is "SAT" or "SATELLITE")
        {
            return qso.ViaSatellite;
        }
        if (qso.ViaSatellite)
        {
            return false;
        }
        // Note that the raw band query, not the normalised one, goes to Radio.Bands.ResolveQuery.
        // The QSO band, upper-cased with spaces removed, must be one of the returned names or
        // equal the raw query ignoring case.
        var limits = Radio.Bands.ResolveQuery(band).Select(x => x.ToUpperInvariant()).ToHashSet();
        var entry = (qso.Band ?? "").ToUpperInvariant().Replace(" ", "");
        return limits.Contains(entry) || entry.Equals(band, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies each rule as a filter and returns null at the first one the QSO fails. A QSO that
    /// passes them all gets the slot key that SlotKey derives. A null slot key also means the QSO
    /// does not count.
    /// </summary>
    public static string? EvaluateRule(AwardQso qso, AwardRuleSpec rules,
        IReadOnlyDictionary<string, string>? externalCatalog = null,
        int? homeDxcc = null,
        Func<string, string?>? externalValidator = null)
    {
        // Both date bounds are inclusive. A QSO whose start equals DateFrom or DateTo still
        // passes.
        if (rules.DateFrom is { } from && qso.StartUtc < from)
        {
            return null;
        }
        if (rules.DateTo is { } to && qso.StartUtc > to)
        {
            return null;
        }
        // This check runs only when the home entity and the QSO's operator entity are both known.
        // If either is missing, the QSO passes.
        if (rules.SameOperatorEntity && homeDxcc is { } home
            && qso.OperatorDxcc is { } opDxcc && opDxcc != home)
        {
            return null;
        }
        if (rules.Modes is { Count: > 0 })
        {
            // A listed mode may name either the exact mode or the mode group. For example, "DATA"
            // in Modes admits an FT8 QSO whose group is DATA.
            var want = rules.Modes.Select(m => m.ToUpperInvariant()).ToHashSet();
            if (!want.Contains(qso.Mode.ToUpperInvariant())
                && !want.Contains(qso.ModeGroup.ToUpperInvariant()))
            {
                return null;
            }
        }
        if (rules.Bands is { Count: > 0 })
        {
            // Whenever a band list is present, satellite QSOs fail, whatever bands are listed.
            if (qso.ViaSatellite)
            {
                return null;
            }
            var bands = rules.Bands.Select(b => b.ToUpperInvariant()).ToHashSet();
            if (!bands.Contains(qso.Band.ToUpperInvariant()))
            {
                return null;
            }
        }
        if (rules.ModeGroups is { Count: > 0 }
            && !rules.ModeGroups.Select(m => m.ToUpperInvariant()).Contains(qso.ModeGroup.ToUpperInvariant()))
        {
            return null;
        }
        // A QSO with no recorded power fails a QRP cap. A power exactly equal to the cap passes.
        if (rules.QrpMaxW is { } cap && (qso.TxPwrW is not { } pwr || pwr > cap))
        {
            return null;
        }
        if (rules.RequireFields is { Count: > 0 } req && !HasRequired(qso, rules.RequireFields))
        {
            return null;
        }
        // The "deleted" status test is case-sensitive.
        if (rules.ExcludeDeleted && (qso.DeletedEntity || qso.EntityStatus == "deleted"))
        {
            return null;
        }
        // The exclude and allow lists apply only when the QSO has a DXCC number. A QSO without one
        // passes both.
        if (rules.ExcludeAdif is { Count: > 0 } && qso.Dxcc is { } d1 && rules.ExcludeAdif.Contains(d1))
        {
            return null;
        }
        if (rules.AllowedDxcc is { Count: > 0 } && qso.Dxcc is { } d2 && !rules.AllowedDxcc.Contains(d2))
        {
            return null;
        }
        if (rules.AllowedStates is { Count: > 0 })
        {
            // A missing state becomes an empty string. It passes only if the allowed list contains
            // "" under that list's own comparison.
            var st = (qso.State ?? "").Trim().ToUpperInvariant();
            if (!rules.AllowedStates.Contains(st))
            {
                return null;
            }
        }
        return SlotKey(qso, rules, externalCatalog, externalValidator);
    }

    /// <summary>
    /// Runs EvaluateRule on every QSO and keeps the best-credited QSO per slot. It then totals
    /// worked and confirmed slots, either as counts or as points, and decides issuance. The
    /// decision requires Target above 0, the IssueOn measure at or above Target, and the continent
    /// requirement to be met.
    /// </summary>
    public static AwardProgramStatus EvaluateProgram(AwardProgramDef program,
        IReadOnlyList<AwardQso> qsos,
        int version = 1,
        IReadOnlyDictionary<string, int>? slotPoints = null,
        IReadOnlyDictionary<string, string>? externalCatalog = null,
        int? homeDxcc = null,
        Func<string, string?>? externalValidator = null)
    {
        var rules = program.Rules;
        // A rule with no QslMedia behaves as "any", so no credit downgrade happens.
        var cred = rules.QslMedia ?? ["any"];
        var wantCred = new HashSet<string>(cred.Select(x => x.ToLowerInvariant()));
        var slots = new Dictionary<string, AwardSlotResult>(StringComparer.OrdinalIgnoreCase);
        var slotContinent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var qso in qsos)
        {
            var slot = EvaluateRule(qso, rules, externalCatalog, homeDxcc, externalValidator);
            if (slot is null)
            {
                continue;
            }
            var level = ConfirmationLevel(qso);
            // When the accepted media include "lotw" but none of "any", "worked" or "card", only
            // LoTW confirmations count. Any other level is cut to "worked". For example, with
            // QslMedia ["lotw"], a "confirmed_any" QSO is stored as "worked".
            if (!wantCred.Contains("any") && !wantCred.Contains("worked")
                && wantCred.Contains("lotw") && level != "confirmed_lotw"
                && !wantCred.Contains("card"))
            {
                level = "worked";
            }
            if (!slots.TryGetValue(slot, out var existing) || BetterCredit(existing.Level, level))
            {
                slots[slot] = new AwardSlotResult(slot, level, qso.Call, qso.Id, qso.StartUtc.ToString("O"));
                // The continent is recorded only when the QSO carries one. If a better QSO without
                // a continent replaces a slot, the earlier QSO's continent stays.
                if (!string.IsNullOrWhiteSpace(qso.Continent))
                {
                    slotContinent[slot] = qso.Continent;
                }
            }
        }
        var confirmed = slots.Values.Where(s => s.Level is "confirmed_any" or "confirmed_lotw").ToArray();
        // Points apply only when the unit is "points" and a points table is given. A slot missing
        // from the table is worth 1. For example, slots A and B with table {A:3} give 4 worked
        // points. With unit "points" but no table, the plain slot count is used and PointsDegraded
        // is set.
        var pointsMode = rules.Unit == "points" && slotPoints is not null;
        var pointsDegraded = rules.Unit == "points" && slotPoints is null;
        var worked = pointsMode
            ? slots.Keys.Sum(k => slotPoints!.GetValueOrDefault(k, 1))
            : slots.Count;
        var confirmedNum = pointsMode
            ? confirmed.Sum(s => slotPoints!.GetValueOrDefault(s.Slot, 1))
            : confirmed.Length;
        // Continents are counted case-insensitively across all slots, worked or confirmed.
        var continents = slotContinent.Values
            .Select(c => c.ToUpperInvariant()).Distinct().Count();
        var contMissing = rules.RequireContinents is { } want4 && continents < want4;
        var issue = rules.Target > 0
                    && (rules.IssueOn == "worked" ? worked : confirmedNum) >= rules.Target
                    && !contMissing;
        return new AwardProgramStatus(
            program.Code, program.Name, program.Sponsor, version, worked, confirmedNum,
            rules.Target, issue, slots.Values.OrderBy(s => s.Slot).ToArray(), rules)
        {
            PointsDegraded = pointsDegraded, ContinentDiversityMissing = contMissing
        };
    }

    /// <summary>
    /// Produces one status per band in the rule's band list. Each status is evaluated with a copy
    /// of the rules limited to that single band. Its target comes from targetPerBand when the band
    /// has an entry, otherwise from the program target. Without a band list, one overall status is
    /// returned. Slot points, the external catalog, the home entity and the validator are not
    /// passed, so those features run with their defaults here.
    /// </summary>
    public static IReadOnlyList<AwardProgramStatus> EvaluateProgramPerBand(
        AwardProgramDef program,
        IReadOnlyList<AwardQso> qsos,
        IReadOnlyDictionary<string, int>? targetPerBand = null,
        int version = 1)
    {
        var bands = program.Rules.Bands;
        if (bands is null || bands.Count == 0)
        {
            return [EvaluateProgram(program, qsos, version)];
        }
        var outList = new List<AwardProgramStatus>(bands.Count);
        foreach (var band in bands)
        {
            // The copy lets Bands and Target be reassigned per band while program.Rules itself
            // keeps its original values.
            var rules = CloneRules(program.Rules);
            rules.Bands = [band];
            rules.Target = targetPerBand is not null && targetPerBand.TryGetValue(band, out var bt)
                ? bt
                : program.Rules.Target;
            outList.Add(EvaluateProgram(program with { Rules = rules }, qsos, version));
        }
        return outList;
    }

    /// <summary>
    /// Copies every rule property by assignment into a new spec, so changing a property on the copy
    /// does not change the source spec.
    /// </summary>
    private static AwardRuleSpec CloneRules(AwardRuleSpec rules) => new()
    {
        SlotFrom = rules.SlotFrom,
        Target = rules.Target,
        Modes = rules.Modes,
        Bands = rules.Bands,
        ModeGroups = rules.ModeGroups,
        QrpMaxW = rules.QrpMaxW,
        RequireFields = rules.RequireFields,
        QslMedia = rules.QslMedia,
        Role = rules.Role,
        Unit = rules.Unit,
        IssueOn = rules.IssueOn,
        ExcludeDeleted = rules.ExcludeDeleted,
        ExcludeAdif = rules.ExcludeAdif,
        AllowedDxcc = rules.AllowedDxcc,
        AllowedStates = rules.AllowedStates,
        RequireContinents = rules.RequireContinents,
        SameOperatorEntity = rules.SameOperatorEntity,
        DateFrom = rules.DateFrom,
        DateTo = rules.DateTo,
        ExternalCatalogField = rules.ExternalCatalogField
    };

    /// <summary>
    /// Counts DXCC entities from QSOs that match the mode and band. Each entity keeps its
    /// best-credited QSO. Name and presence come from the entities table, falling back to the QSO
    /// country and "current".
    /// </summary>
    public static DxccStatusResult Dxcc(IReadOnlyList<AwardQso> qsos,
        IReadOnlyDictionary<int, (string Name, string Presence, bool Deleted)> entities,
        string scope = "lifetime",
        int? year = null,
        string mode = "mixed",
        string? band = null)
    {
        if (scope == "year")
        {
            // The "year" scope defaults to the current UTC calendar year. Other scopes ignore the
            // year for filtering but still echo it in the result.
            year ??= DateTime.UtcNow.Year;
        }
        IEnumerable<AwardQso> pool = qsos.Where(q => MatchMode(q, mode) && MatchBand(q, band));
        if (scope == "year" && year is { } y)
        {
            pool = pool.Where(q => q.StartUtc.UtcDateTime.Year == y);
        }
        var entityHits = new Dictionary<int, DxccEntityHit>();
        foreach (var qso in pool)
        {
            // QSOs with no DXCC number or a number in InvalidDxcc never form an entity row.
            if (qso.Dxcc is not { } dxcc || AwardConstants.InvalidDxcc.Contains(dxcc))
            {
                continue;
            }
            var level = ConfirmationLevel(qso);
            if (!entityHits.TryGetValue(dxcc, out var existing) || BetterCredit(existing.Level, level))
            {
                // For an entity missing from the table, the out value is the default tuple: null
                // name, null presence, Deleted false. The fallbacks below handle that case.
                entities.TryGetValue(dxcc, out var ent);
                entityHits[dxcc] = new DxccEntityHit(
                    dxcc,
                    string.IsNullOrEmpty(ent.Name) ? qso.Country : ent.Name,
                    string.IsNullOrEmpty(ent.Presence) ? "current" : ent.Presence,
                    ent.Deleted,
                    level,
                    qso.Id,
                    qso.Call,
                    qso.StartUtc.ToString("O"),
                    qso.Band,
                    qso.Mode);
            }
        }
        var all = entityHits.Values.ToList();
        // Worked and confirmed totals exclude deleted entities. The returned Entities list still
        // includes them, and DeletedWorked counts them.
        var rows = all.Where(e => !e.Deleted && e.Status != "deleted").ToList();
        var confirmedLotw = rows.Count(e => e.Level == "confirmed_lotw");
        var confirmedAny = rows.Count(e => e.Level is "confirmed_lotw" or "confirmed_any");
        var deletedCount = all.Count(e => e.Deleted || e.Status == "deleted");
        // The constant 340 is both the CurrentEntities figure and the threshold for
        // HonorRollNumberOne. The Honor Roll threshold is 331.
        const int dxccTotal = 340;
        return new DxccStatusResult(
            scope, year, mode, band ?? "all",
            Worked: rows.Count,
            ConfirmedAny: confirmedAny,
            ConfirmedLotw: confirmedLotw,
            DeletedWorked: deletedCount,
            CurrentEntities: dxccTotal,
            HonorRoll: confirmedAny >= 331,
            HonorRollNumberOne: confirmedAny >= dxccTotal,
            Needed: Math.Max(dxccTotal - confirmedAny, 0),
            Entities: all.OrderBy(x => x.Dxcc).ToArray());
    }

    /// <summary>Current, non-deleted DXCC entities not yet confirmed via LoTW.</summary>
    public static IReadOnlyList<int> NeededCurrentDxccAdifs(
        IReadOnlyList<AwardQso> qsos,
        IReadOnlyDictionary<int, (string Name, string Presence, bool Deleted)> entities,
        string mode = "mixed",
        string? band = null)
    {
        // Lifetime scope is used, so every matching QSO regardless of year counts toward LoTW
        // confirmation.
        var lifetime = Dxcc(qsos, entities, mode: mode, band: band);
        var confirmed = lifetime.Entities
            .Where(e => !e.Deleted && e.Status != "deleted" && e.Level == "confirmed_lotw")
            .Select(e => e.Dxcc)
            .ToHashSet();
        // The list is built from the entities table, not from the QSOs. It therefore includes
        // entities never worked, and it omits entities that are worked but absent from the table.
        return entities
            .Where(kv => !kv.Value.Deleted
                         && kv.Value.Presence != "deleted"
                         && !AwardConstants.InvalidDxcc.Contains(kv.Key)
                         && !confirmed.Contains(kv.Key))
            .Select(kv => kv.Key)
            .OrderBy(x => x)
            .ToArray();
    }

    /// <summary>
    /// Returns every state in UsStates that lacks a LoTW confirmation for the given mode, in
    /// UsStates order. Paper confirmations do not remove a state from the list.
    /// </summary>
    public static IReadOnlyList<string> NeededWasStates(IReadOnlyList<AwardQso> qsos, string mode = "mixed")
    {
        var lifetime = Was(qsos, mode);
        var confirmed = lifetime.States
            .Where(s => s.Level == "confirmed_lotw")
            .Select(s => s.Slot)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return AwardConstants.UsStates
            .Where(s => !confirmed.Contains(s))
            .ToArray();
    }

    /// <summary>
    /// Returns 4-character grids that have been worked but are not LoTW-confirmed, sorted
    /// ordinally. Grids never worked are not listed.
    /// </summary>
    public static IReadOnlyList<string> NeededVuccGrid4(IReadOnlyList<AwardQso> qsos, string band, bool satellite = false)
    {
        var hits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var qso in qsos)
        {
            // The satellite flag picks exactly one population. With satellite true, only satellite
            // QSOs count and the band argument is ignored. With satellite false, satellite QSOs
            // are skipped and the band must match.
            if (satellite != qso.ViaSatellite || (!satellite && !MatchBand(qso, band)))
            {
                continue;
            }
            var grid4 = Grid4(qso);
            if (grid4 is null)
            {
                continue;
            }
            var level = ConfirmationLevel(qso);
            // Unlike the other calculators, this map stores the level string itself, so it is
            // passed straight to BetterCredit.
            if (!hits.TryGetValue(grid4, out var existing) || BetterCredit(existing, level))
            {
                hits[grid4] = level;
            }
        }
        return hits.Where(kv => kv.Value != "confirmed_lotw")
            .Select(kv => kv.Key)
            .Order(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Uses only the first grid, trimmed and upper-cased, and cuts it to 4 characters. For example,
    /// " fn31pr" gives "FN31". A grid shorter than 4 characters gives null.
    /// </summary>
    public static string? Grid4(AwardQso qso)
    {
        if (qso.Grids.Count == 0)
        {
            return null;
        }
        var grid = (qso.Grids[0] ?? "").Trim().ToUpperInvariant();
        return grid.Length >= 4 ? grid[..4] : null;
    }

    /// <summary>
    /// Counts US states for the given mode. A QSO with a DXCC number must be in WasDxcc. A QSO
    /// without a DXCC number is still accepted if its state is in UsStates.
    /// </summary>
    public static WasStatusResult Was(IReadOnlyList<AwardQso> qsos, string mode = "mixed")
    {
        var states = new Dictionary<string, AwardSlotResult>(StringComparer.OrdinalIgnoreCase);
        foreach (var qso in qsos)
        {
            if (!MatchMode(qso, mode) || string.IsNullOrWhiteSpace(qso.State))
            {
                continue;
            }
            if (qso.Dxcc is { } d && !AwardConstants.WasDxcc.Contains(d))
            {
                continue;
            }
            var state = qso.State.Trim().ToUpperInvariant();
            if (!AwardConstants.UsStates.Contains(state))
            {
                continue;
            }
            var level = ConfirmationLevel(qso);
            if (!states.TryGetValue(state, out var existing) || BetterCredit(existing.Level, level))
            {
                states[state] = new AwardSlotResult(state, level, qso.Call, qso.Id, qso.StartUtc.ToString("O"));
            }
        }
        var confirmed = states.Values.Count(v => v.Level is "confirmed_any" or "confirmed_lotw");
        return new WasStatusResult(
            mode,
            Worked: states.Count,
            ConfirmedAny: confirmed,
            ConfirmedLotw: states.Values.Count(v => v.Level == "confirmed_lotw"),
            Complete: confirmed >= 50,
            States: states.Values.OrderBy(v => v.Slot).ToArray());
    }

    /// <summary>
    /// Tallies POTA parks worked as their references. It also counts the distinct own-park
    /// references as activators, and counts QSOs that carry both a "their" and a "my" park as
    /// park-to-park.
    /// </summary>
    public static PotaStatusResult Pota(IReadOnlyList<AwardQso> qsos)
    {
        var parks = new Dictionary<string, AwardSlotResult>(StringComparer.OrdinalIgnoreCase);
        var activators = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var p2p = 0;
        foreach (var qso in qsos)
        {
            // Program names match ignoring case, while roles must be exactly "their" or "my".
            var theirParks = qso.Refs.Where(r => r.Program.Equals("pota", StringComparison.OrdinalIgnoreCase)
                    && r.Role == "their").Select(r => r.Ref)
                .Where(r => !string.IsNullOrWhiteSpace(r)).ToArray();
            var mine = qso.Refs.Where(r => r.Program.Equals("pota", StringComparison.OrdinalIgnoreCase)
                    && r.Role == "my").Select(r => r.Ref)
                .Where(r => !string.IsNullOrWhiteSpace(r)).ToArray();
            if (theirParks.Length > 0 && mine.Length > 0)
            {
                p2p++;
            }
            foreach (var m in mine)
            {
                activators.Add(m);
            }
            var level = ConfirmationLevel(qso);
            // One QSO with several of their parks credits every park listed.
            foreach (var park in theirParks)
            {
                if (!parks.TryGetValue(park, out var existing) || BetterCredit(existing.Level, level))
                {
                    parks[park] = new AwardSlotResult(park, level, qso.Call, qso.Id, qso.StartUtc.ToString("O"));
                }
            }
        }
        var confirmedPark = parks.Values.Count(v => v.Level is "confirmed_any" or "confirmed_lotw");
        return new PotaStatusResult(
            parks.Count,
            activators.Count,
            p2p,
            confirmedPark,
            parks.Count >= 10,
            parks.Values.OrderBy(v => v.Slot).ToArray());
    }

    /// <summary>
    /// Returns the LoTW-confirmed entity count for each challenge band. Each band is a separate
    /// full Dxcc pass over all QSOs.
    /// </summary>
    public static Dictionary<string, int> DxccChallenge(IReadOnlyList<AwardQso> qsos,
        IReadOnlyDictionary<int, (string Name, string Presence, bool Deleted)> entities)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var band in AwardConstants.ChallengeBands)
        {
            result[band] = Dxcc(qsos, entities, band: band).ConfirmedLotw;
        }
        return result;
    }

    public static CompositeAwardStatus FiveBandDxcc(IReadOnlyList<AwardQso> qsos,
        IReadOnlyDictionary<int, (string Name, string Presence, bool Deleted)> entities)
    {
        // Each band leg needs 100 LoTW-confirmed entities, and the award is complete only when
        // every leg is.
        var legs = AwardConstants.FiveBandDxcc.Select(band =>
        {
            var d = Dxcc(qsos, entities, band: band);
            return new CompositeLeg(band, d.ConfirmedLotw, 100, d.ConfirmedLotw >= 100);
        }).ToArray();
        return new CompositeAwardStatus("5BDXCC", "5-Band DXCC", legs, legs.All(l => l.Complete));
    }

    public static CompositeAwardStatus TridentDxcc(IReadOnlyList<AwardQso> qsos,
        IReadOnlyDictionary<int, (string Name, string Presence, bool Deleted)> entities)
    {
        var legs = AwardConstants.TridentModes.Select(mode =>
        {
            var d = Dxcc(qsos, entities, mode: mode);
            // The DATA leg is shown as "DIGITAL". MatchMode treats both names as the same mode
            // group.
            return new CompositeLeg(mode == "DATA" ? "DIGITAL" : mode, d.ConfirmedLotw, 100,
                d.ConfirmedLotw >= 100);
        }).ToArray();
        return new CompositeAwardStatus("DXCC-TRIDENT", "DXCC Trident", legs, legs.All(l => l.Complete));
    }

    /// <summary>
    /// Builds the LoTW summary from separate Dxcc passes: mixed, CW, phone, digital, satellite,
    /// each challenge band, and 2M.
    /// </summary>
    public static LotwDxccAccount LotwAccount(IReadOnlyList<AwardQso> qsos,
        IReadOnlyDictionary<int, (string Name, string Presence, bool Deleted)> entities)
    {
        var lifetime = Dxcc(qsos, entities).ConfirmedLotw;
        var cw = Dxcc(qsos, entities, mode: "CW").ConfirmedLotw;
        var phone = Dxcc(qsos, entities, mode: "PHONE").ConfirmedLotw;
        var digital = Dxcc(qsos, entities, mode: "DIGITAL").ConfirmedLotw;
        var sat = Dxcc(qsos, entities, band: "SAT").ConfirmedLotw;
        var bands = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var band in AwardConstants.ChallengeBands)
        {
            bands[band] = Dxcc(qsos, entities, band: band).ConfirmedLotw;
        }
        // The 2M entry is added after the challenge bands. challengeSum reads only the
        // ChallengeBands keys.
        bands["2M"] = Dxcc(qsos, entities, band: "2M").ConfirmedLotw;
        var challengeSum = AwardConstants.ChallengeBands.Sum(b => bands[b]);
        return new LotwDxccAccount(lifetime, cw, phone, digital, sat, bands, challengeSum,
            FiveBandDxcc(qsos, entities));
    }

    /// <summary>
    /// Each mode leg needs 50 LoTW-confirmed states, and the award is complete only when all legs
    /// are.
    /// </summary>
    public static CompositeAwardStatus TriplePlayWas(IReadOnlyList<AwardQso> qsos)
    {
        var legs = AwardConstants.TridentModes.Select(mode =>
        {
            var was = Was(qsos, mode);
            return new CompositeLeg(mode == "DATA" ? "DIGITAL" : mode, was.ConfirmedLotw, 50,
                was.ConfirmedLotw >= 50);
        }).ToArray();
        return new CompositeAwardStatus("WAS-TP", "WAS Triple Play", legs, legs.All(l => l.Complete));
    }

    /// <summary>
    /// Every listed field must be present for the QSO to pass. Unknown field names always pass, and
    /// an empty list passes. The "iota" and "sota" reference checks compare program names
    /// case-sensitively.
    /// </summary>
    private static bool HasRequired(AwardQso qso, IEnumerable<string> fields)
    {
        foreach (var field in fields)
        {
            var ok = field switch
            {
                "state" => !string.IsNullOrWhiteSpace(qso.State),
                "cnty" => !string.IsNullOrWhiteSpace(qso.County),
                "grid" => qso.Grids.Count > 0,
                "iota" => !string.IsNullOrWhiteSpace(qso.Iota) || qso.Refs.Any(r => r.Program == "iota"),
                "dok" => qso.RawAdif.ContainsKey("DARC_DOK"),
                "sota" => qso.Refs.Any(r => r.Program == "sota"),
                "ten_ten" => qso.RawAdif.ContainsKey("TEN_TEN"),
                "fists" => qso.RawAdif.ContainsKey("FISTS"),
                "skcc" => qso.RawAdif.ContainsKey("SKCC"),
                "cqz" => qso.CqZone is > 0,
                _ => true
            };
            if (!ok)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Maps the rule's SlotFrom to the QSO value that identifies a slot. An unrecognised SlotFrom,
    /// or a QSO missing that value, yields null, and the QSO is dropped. State and county keys are
    /// upper-cased, while reference, call and raw ADIF keys keep their case. Callers compare slot
    /// keys case-insensitively anyway.
    /// </summary>
    private static string? SlotKey(AwardQso qso, AwardRuleSpec rules,
        IReadOnlyDictionary<string, string>? externalCatalog,
        Func<string, string?>? externalValidator)
        => rules.SlotFrom switch
        {
            "dxcc" => CountableDxcc(qso) ? qso.Dxcc.ToString() : null,
            "state" => string.IsNullOrWhiteSpace(qso.State) ? null : qso.State.ToUpperInvariant(),
            "cnty" => string.IsNullOrWhiteSpace(qso.County) ? null : qso.County.ToUpperInvariant(),
            "grid4" => qso.Grids.Count > 0
                ? qso.Grids[0][..Math.Min(4, qso.Grids[0].Length)].ToUpperInvariant()
                : null,
            "iota" => qso.Refs.FirstOrDefault(r => r.Program == "iota" && r.Role == "their")?.Ref
                      ?? NullIfEmpty(qso.Iota),
            "sota" => qso.Refs.FirstOrDefault(r => r.Program == "sota")?.Ref,
            "wwff" => qso.Refs.FirstOrDefault(r => r.Program == "wwff")?.Ref,
            "pota" => qso.Refs.FirstOrDefault(r => r.Program == "pota"
                                                   && (rules.Role ?? "their") == r.Role)
                ?.Ref,
            "pfx" => NullIfEmpty(WpxPrefix.FromCall(qso.Call)),
            "call" => qso.Call,
            "cqz" => qso.CqZone is > 0 ? qso.CqZone.ToString() : null,
            "cont" => NullIfEmpty(qso.Continent),
            "dok" => qso.RawAdif.GetValueOrDefault("DARC_DOK"),
            "skcc" => qso.RawAdif.GetValueOrDefault("SKCC"),
            "fists" => qso.RawAdif.GetValueOrDefault("FISTS"),
            "ten_ten" => qso.RawAdif.GetValueOrDefault("TEN_TEN"),
            "external_catalog" => ExternalCatalogSlot(qso, rules, externalCatalog),
            "external_validator" => ExternalValidatorSlot(qso, rules, externalValidator),
            _ => null
        };

    /// <summary>
    /// Looks up the QSO's raw field value, trimmed and upper-cased, in the catalog. The catalog
    /// value becomes the slot key. A null or empty catalog, a blank value or an unlisted value
    /// gives no slot.
    /// </summary>
    private static string? ExternalCatalogSlot(AwardQso qso, AwardRuleSpec rules, IReadOnlyDictionary<string, string>? catalog)
    {
        if (catalog is not { Count: > 0 })
        {
            return null;
        }
        var raw = RawCatalogValue(qso, rules.ExternalCatalogField);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        var key = raw.Trim().ToUpperInvariant();
        return catalog.TryGetValue(key, out var unitId) ? unitId : null;
    }

    /// <summary>
    /// The validator receives the trimmed raw value with its case kept. Whatever it returns,
    /// including null for rejection, becomes the slot key.
    /// </summary>
    private static string? ExternalValidatorSlot(AwardQso qso, AwardRuleSpec rules,
        Func<string, string?>? validator)
    {
        if (validator is null)
        {
            return null;
        }
        var raw = RawCatalogValue(qso, rules.ExternalCatalogField);
        return string.IsNullOrWhiteSpace(raw) ? null : validator(raw.Trim());
    }

    /// <summary>
    /// The field name is matched after trimming and lower-casing. State, county, first grid and DOK
    /// map to their properties or fields. A missing or blank name gives null. Any other name reads
    /// the raw ADIF field of the upper-cased name; for example, "wab" reads "WAB".
    /// </summary>
    private static string? RawCatalogValue(AwardQso qso, string? field)
        => (field ?? "").Trim().ToLowerInvariant() switch
        {
            "state" => NullIfEmpty(qso.State),
            "cnty" => NullIfEmpty(qso.County),
            "grid" => qso.Grids.Count > 0 ? NullIfEmpty(qso.Grids[0]) : null,
            "dok" => qso.RawAdif.GetValueOrDefault("DARC_DOK"),
            "" => null,
            var name => qso.RawAdif.GetValueOrDefault(name.ToUpperInvariant())
        };

    /// <summary>
    /// An entity counts only if its number is positive, not in InvalidDxcc, and not marked deleted
    /// by either flag or status.
    /// </summary>
    private static bool CountableDxcc(AwardQso qso)
        => qso.Dxcc is > 0 and var d
           && !AwardConstants.InvalidDxcc.Contains(d)
           && !qso.DeletedEntity
           && qso.EntityStatus != "deleted";

    private static string? NullIfEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;
}
