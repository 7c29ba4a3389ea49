using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core.Awards;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Host.Services;

/// <summary>Loads the QSO set, the DXCC entity table and SOTA summit points and runs the award engine.</summary>
public sealed class AwardQueryService(LogbookDbContext db)
{
    /// <summary>Loads the award QSO set through the data layer's hot path, opening the
    /// connection first when it is not already open.</summary>
    public async Task<IReadOnlyList<AwardQso>> LoadAsync(Guid orgId, CancellationToken ct, int? stationDxcc = null)
    {
        var conn = db.Database.GetDbConnection();
        // The connection is reused if the context already opened it, so the hot path runs on the
        // same connection.
        if (conn.State != System.Data.ConnectionState.Open)
        {
            await db.Database.OpenConnectionAsync(ct);
        }
        var provider = db.Database.ProviderName;
        // A missing provider name falls back to "sqlite" for the hot path's dialect choice.
        return await new Data.HotPath.QsoHotPath(conn, provider ?? "sqlite").LoadAwardQsosAsync(orgId, ct, stationDxcc);
    }

    public async Task<Dictionary<int, (string Name, string Status, bool Deleted)>> EntitiesAsync(CancellationToken ct)
    {
        return await db.DxccEntities.AsNoTracking()
            .ToDictionaryAsync(e => e.Adif, e => (e.Name, e.Status, e.Deleted), ct);
    }

    public async Task<DxccStatusResult> DxccAsync(Guid orgId, string scope, int? year, string mode, string? band, CancellationToken ct)
    {
        var qsos = await LoadAsync(orgId, ct);
        var entities = await EntitiesAsync(ct);
        return AwardEngine.Dxcc(qsos, entities, scope, year, mode, band);
    }

    public async Task<WasStatusResult> WasAsync(Guid orgId, string mode, CancellationToken ct)
    {
        var qsos = await LoadAsync(orgId, ct);
        return AwardEngine.Was(qsos, mode);
    }

    public async Task<PotaStatusResult> PotaAsync(Guid orgId, CancellationToken ct)
    {
        var qsos = await LoadAsync(orgId, ct);
        return AwardEngine.Pota(qsos);
    }

    /// <summary>Evaluates one named program; SOTA additionally resolves the summit points catalogue.</summary>
    public async Task<AwardProgramStatus> ProgramAsync(Guid orgId, string code, CancellationToken ct, int? stationDxcc = null)
    {
        // The station DXCC goes to the loader as well as the evaluator, so the QSO set itself may
        // already be narrowed by it.
        var qsos = await LoadAsync(orgId, ct, stationDxcc);
        var entities = await EntitiesAsync(ct);
        IReadOnlyDictionary<string, int>? points = null;
        // Only SOTA needs the summit points query; other codes skip it.
        if (code.Equals("SOTA", StringComparison.OrdinalIgnoreCase))
        {
            points = await SotaPointsAsync(ct);
        }
        return Evaluate(code, qsos, entities, stationDxcc, points);
    }

    /// <summary>The LoTW DXCC account view.</summary>
    public async Task<LotwDxccAccount> LotwAccountAsync(Guid orgId, CancellationToken ct)
    {
        var qsos = await LoadAsync(orgId, ct);
        var entities = await EntitiesAsync(ct);
        return AwardEngine.LotwAccount(qsos, entities);
    }

    /// <summary>The composite awards: five-band DXCC, Trident DXCC and Triple Play WAS.</summary>
    public async Task<(CompositeAwardStatus FiveBand, CompositeAwardStatus Trident, CompositeAwardStatus TriplePlay)>
        CompositesAsync(Guid orgId, CancellationToken ct)
    {
        var qsos = await LoadAsync(orgId, ct);
        var entities = await EntitiesAsync(ct);
        return (AwardEngine.FiveBandDxcc(qsos, entities),
                AwardEngine.TridentDxcc(qsos, entities),
                AwardEngine.TriplePlayWas(qsos));
    }

    /// <summary>Evaluates every program in the catalogue (the all-awards view); the
    /// informational RAC pre-split combination row is skipped.</summary>
    public async Task<IReadOnlyList<AwardProgramStatus>> AllAsync(Guid orgId, CancellationToken ct, int? stationDxcc = null)
    {
        var qsos = await LoadAsync(orgId, ct, stationDxcc);
        var entities = await EntitiesAsync(ct);
        // Summit points are loaded once and handed only to SOTA, so other programs always get null
        // points.
        var points = await SotaPointsAsync(ct);
        return AwardCatalog.Programs
            .Where(d => !d.Code.Equals("RAC", StringComparison.OrdinalIgnoreCase))
            .Select(d => Evaluate(d.Code, qsos, entities, stationDxcc,
                d.Code.Equals("SOTA", StringComparison.OrdinalIgnoreCase) ? points : null))
            .ToList();
    }

    private static AwardProgramStatus Evaluate(
        string code,
        IReadOnlyList<AwardQso> qsos,
        Dictionary<int, (string Name, string Status, bool Deleted)> entities,
        int? stationDxcc = null,
        IReadOnlyDictionary<string, int>? slotPoints = null)
    {
        // Throws for a code absent from the catalogue before any switch case runs, so an unknown
        // code never reaches the default branch.
        var def = AwardCatalog.Find(code) ?? throw new InvalidOperationException("unknown award program " + code);
        switch (code.ToUpperInvariant())
        {
            case "DXCC":
            {
                // The unified path: a DXCC status entry delegates to the v1 engine.
                var dxcc = AwardEngine.Dxcc(qsos, entities, "lifetime", null, "mixed", null);
                return new AwardProgramStatus(
                    def.Code, def.Name, def.Sponsor, 1,
                    dxcc.Worked, dxcc.ConfirmedAny, def.Rules.Target, dxcc.ConfirmedAny >= def.Rules.Target,
                    dxcc.Entities.Select(e => new AwardSlotResult(e.Dxcc.ToString(), e.Level, e.Call, e.QsoId, e.Date)).ToArray(),
                    def.Rules);
            }
            case "WAS":
            {
                var w = AwardEngine.Was(qsos, "mixed");
                return new AwardProgramStatus(
                    def.Code, def.Name, def.Sponsor, 1,
                    w.Worked, w.ConfirmedAny, def.Rules.Target, w.Complete, w.States, def.Rules);
            }
            case "POTA":
            {
                var p = AwardEngine.Pota(qsos);
                return new AwardProgramStatus(
                    def.Code, def.Name, def.Sponsor, 1,
                    p.HunterParks, p.ConfirmedHunter, def.Rules.Target, p.Complete, p.Parks, def.Rules);
            }
            case "VUCC":
                return WithLimitation(EvaluateVucc(def, qsos));
            default:
            {
                var (externalEntities, externalKey) = ResolveExternalWiring(code);
                // Only WAZ is scoped by the operator's station DXCC.
                var allowedZones = code.Equals("WAZ", StringComparison.OrdinalIgnoreCase) ? stationDxcc : null;
                return WithLimitation(AwardEngine.EvaluateProgram(def, qsos, 1, slotPoints, externalEntities,
                    allowedZones, externalKey));
            }
        }
    }

    /// <summary>The SOTA points catalogue: summit reference to points, taking the first row per
    /// reference (case-insensitive); null when no summit carries points.</summary>
    private async Task<IReadOnlyDictionary<string, int>> SotaPointsAsync(CancellationToken ct)
    {
        // Project only the two columns the resolver needs (ref + points).
        var rows = await db.RefSummits.AsNoTracking()
            .Where(s => s.Points > 0)
            .Select(s => new { s.Ref, s.Points })
            .ToListAsync(ct);
        if (rows.Count == 0)
        {
            // Returns null despite the non-nullable signature; callers pass this straight on as
            // the SOTA slot points, so an empty catalogue means no points map rather than an empty
            // one.
            return null!;
        }
        return rows
            .GroupBy(r => r.Ref, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Points, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Tags programs whose result carries a known limitation (SOTA only when its points
    /// are degraded).</summary>
    private static AwardProgramStatus WithLimitation(AwardProgramStatus status) => status.Program.ToUpperInvariant() switch
    {
        "SOTA" when status.PointsDegraded => status with { Limitation = "sota-refs" },
        "DMC" => status with { Limitation = "dmc-unverified" },
        "VUCC" => status with { Limitation = "vucc-bands" },
        "YLRL" => status with { Limitation = "ylrl-yl-unmarked" },
        _ => status
    };

    /// <summary>VUCC per-band targets: one status per band; the roll-up reports the best
    /// (band-complete first, then most confirmed).</summary>
    private static readonly IReadOnlyDictionary<string, int> VuccTargetPerBand = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        ["SAT"] = 100, ["6M"] = 100, ["2M"] = 100,
        ["1.25M"] = 50, ["70CM"] = 50, ["33CM"] = 25,
        ["23CM"] = 25, ["13CM"] = 10, ["9CM"] = 5, ["6CM"] = 5, ["3CM"] = 5, ["1.25CM"] = 5,
        ["6MM"] = 5, ["4MM"] = 5, ["2.5MM"] = 5, ["2MM"] = 5, ["1MM"] = 5,
    };

    private static AwardProgramStatus EvaluateVucc(AwardProgramDef def, IReadOnlyList<AwardQso> qsos)
    {
        var perBand = AwardEngine.EvaluateProgramPerBand(def, qsos, VuccTargetPerBand, 1);
        // Complete if any single band reaches its target; the roll-up then shows that band's
        // counts, not a total across bands.
        var complete = perBand.Any(p => p.Complete);
        // Best band for the roll-up row: a completed band, else the most-confirmed one, then the most
        // worked.
        var best = perBand.FirstOrDefault(p => p.Complete)
                   ?? perBand.OrderByDescending(p => p.Target > 0 ? (double)p.Confirmed / p.Target : 0).ThenByDescending(p => p.Worked).First();
        return new AwardProgramStatus(def.Code, def.Name, def.Sponsor, 1,
            best.Worked, best.Confirmed, best.Target, complete, best.Slots, def.Rules);
    }

    /// <summary>External-catalogue wiring for the standard programs: either a member catalogue
    /// or a key validator/normalizer; other programs get neither.</summary>
    private static (IReadOnlyDictionary<string, string>? Entities, Func<string, string?>? Key) ResolveExternalWiring(string code)
    {
        switch (code.ToUpperInvariant())
        {
            case "HELVETIA":
                return (HelvetiaCantons.Catalog, null);
            case "WAIP":
                return (WaipEntities.Catalog, null);
            case "CANADAWARD":
            // RAC shares the Canadaward catalogue; AllAsync skips RAC, so this only applies when
            // RAC is asked for by code.
            case "RAC":
                return (CanadawardTerritories.Catalog, null);
            case "JCC":
                return (JccCatalog.Catalog, null);
            case "RDA":
                return (RdaCatalog.Catalog, null);
            case "HOLYLAND":
                return (null, ValidateHolyland);
            case "DOK":
                return (null, ValidateDok);
            case "WAB":
                return (null, c => WabGridCatalog.ToWabSmallSquare(c));
            default:
                return (null, null);
        }
    }

    private static string? ValidateHolyland(string raw)
    {
        // Values shorter than two characters cannot carry the two-character suffix and are
        // rejected.
        if (raw.Length < 2)
        {
            return null;
        }

        // Only the last two characters are checked against the catalogue, case-insensitively; the
        // whole raw value is returned upper-cased, so it becomes the slot key.
        var digits = raw[^2..].ToUpperInvariant();
        return HolylandCatalog.Catalog.ContainsKey(digits) ? raw.ToUpperInvariant() : null;
    }

    private static string? ValidateDok(string raw)
    {
        // Throws on an empty string, since the first character is taken unconditionally. "Z" is
        // accepted alongside the catalogue's leading letters.
        var first = raw[..1].ToUpperInvariant();
        return DokCatalog.Catalog.ContainsKey(first) || first == "Z" ? raw.ToUpperInvariant() : null;
    }

    /// <summary>(Re)materialises the slot cache for every program on the unified engine, from
    /// the current QSO set. Idempotent: wipes the organisation's cached slots first.</summary>
    public async Task<object> RebuildAsync(Guid orgId, CancellationToken ct)
    {
        var programs = await AllAsync(orgId, ct);
        var dbPrograms = await db.AwardPrograms.ToListAsync(ct);
        // ToDictionary throws if two stored programs share a code differing only by case.
        var byCode = dbPrograms.ToDictionary(p => p.Code, StringComparer.OrdinalIgnoreCase);
        // The delete is only staged here; it and the new slot rows are written by the single
        // SaveChangesAsync at the end, so a failure before that leaves the old cache in place.
        var existing = db.AwardSlots.Where(s => s.OrganizationId == orgId);
        db.AwardSlots.RemoveRange(existing);
        int written = 0;
        foreach (var status in programs)
        {
            // Programs with no matching stored AwardProgram row are skipped, so their slots are
            // never cached; the match ignores case, like the catalogue codes.
            if (!byCode.TryGetValue(status.Program, out var program))
            {
                continue;
            }

            foreach (var slot in status.Slots)
            {
                db.AwardSlots.Add(new AwardSlot
                {
                    OrganizationId = orgId,
                    ProgramId = program.Id,
                    Dimension = status.Rules.SlotFrom,
                    SlotKey = slot.Slot,
                    Status = slot.Level,
                    QsoId = slot.QsoId == Guid.Empty ? null : slot.QsoId,
                });
                written++;
            }
        }

        await db.SaveChangesAsync(ct);
        // Counts reflect the rows staged for writing; programs counts every evaluated program,
        // including those skipped for lacking a stored row.
        return new { ok = true, slots = written, programs = programs.Count };
    }
}
