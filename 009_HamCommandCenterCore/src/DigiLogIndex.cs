/*
 * Builds award lookups from QSO rows. Apply runs each row through Add, which normalizes the call,
 * band, mode and entity. Add then writes tagged composite keys into one set, and keeps separate
 * sets for calls, entities and LoTW and eQSL calls. Each Has query rebuilds the same key from its
 * arguments with the same normalizers, so a lookup matches only when both sides normalize alike.
 * One lock covers every set and the slot counter.
 */
namespace HamCommandCenter.Core;

/// <summary>
/// The award index of one log, built from its QSO rows: worked entities (by DxccAtlas's entity key),
/// their bands, modes and slots, calls, 4-character grids, states and provinces, WPX prefixes, CQ
/// zones, continents, entities by year, program references (POTA/SOTA/WWFF/IOTA) and the calls
/// confirmed by LoTW and eQSL. The log engine asks it through IDigiLogMemory.
/// </summary>
public sealed class DigiLogIndex : IAwardIndex
{
    /// <summary>
    /// Held for a whole Apply batch and for each single lookup. Query keys are built before the
    /// lock is taken.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keys start with a tag. cb and cs are a call by band and by band and mode. eb, em and es are
    /// an entity by band, mode and slot, and ey is an entity by year. g is a grid, st a state or
    /// province, p a prefix, z a zone, c a continent and r a program reference.
    /// </summary>
    private readonly HashSet<string> _keys = new(StringComparer.Ordinal);
    private readonly HashSet<string> _entities = new(StringComparer.Ordinal);
    private readonly HashSet<string> _calls = new(StringComparer.Ordinal);
    private readonly HashSet<string> _lotw = new(StringComparer.Ordinal);
    private readonly HashSet<string> _eqsl = new(StringComparer.Ordinal);
    /// <summary>
    /// Rises only when an es key is new, so logging the same entity, band and mode again leaves it
    /// unchanged.
    /// </summary>
    private int _slots;

    public string Slug { get; private set; } = "";
    public bool Ready { get; private set; }

    public int CallCount { get { lock (_gate) return _calls.Count; } }
    public int EntityCount { get { lock (_gate) return _entities.Count; } }
    public int SlotCount { get { lock (_gate) return _slots; } }

    private static string Up(string? s) => (s ?? "").Trim().ToUpperInvariant();
    private static string Band(string? b) => Up(LogEngineHost.NormBand(b ?? ""));
    private static string Mode(string? m) => Up(LogEngineHost.NormMode(m ?? ""));

    private static string EntityOf(HamLogRow row)
    {
        var e = LogEngineHost.Entity(row.Call);
        // Uses the row's Dxcc field when the call lookup returns empty. When both are empty, Add
        // writes no entity keys.
        return Up(e.Length > 0 ? e : row.Dxcc);
    }

    /// <summary>The WPX prefix of a call: its home part up to the last digit before the suffix ("DL1ABC" gives "DL1").</summary>
    public static string Prefix(string? call)
    {
        var parts = Up(call).Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Splits portable forms on '/' and keeps the longest part as the home call, so W1AW/P
        // gives W1AW.
        var home = parts.OrderByDescending(p => p.Length).FirstOrDefault() ?? "";
        var lastDigit = -1;
        for (var i = 0; i < home.Length; i++)
            if (char.IsDigit(home[i]) && i + 1 < home.Length && char.IsLetter(home[i + 1])) { lastDigit = i; break; }
        // The first digit followed by a letter ends the prefix (W1AW gives W1). A home part with
        // no such pair is returned whole.
        return lastDigit >= 0 ? home[..(lastDigit + 1)] : home;
    }

    public void Apply(IReadOnlyList<HamLogRow> rows, bool replace, string slug)
    {
        lock (_gate)
        {
            // A replace clears every set and the slot count and takes the new slug. Without it,
            // rows add to the existing index and the slug is kept.
            if (replace)
            {
                _keys.Clear(); _entities.Clear(); _calls.Clear(); _lotw.Clear(); _eqsl.Clear();
                _slots = 0;
                Slug = slug;
            }
            foreach (var r in rows) Add(r);
            // Turns true with the first non-empty batch and stays true, even after a replace with
            // no rows.
            Ready = Ready || rows.Count > 0;
        }
    }

    private void Add(HamLogRow r)
    {
        var call = Up(r.Call);
        // A row without a call adds nothing, not even its entity or references.
        if (call.Length == 0) return;
        var band = Band(r.Band);
        var mode = Mode(LogEngineHost.LogMode(r.Mode, r.Submode));
        var entity = EntityOf(r);
        _calls.Add(call);
        _keys.Add($"cb|{call}|{band}");
        _keys.Add($"cs|{call}|{band}|{mode}");
        if (r.Lotw) _lotw.Add(call);
        if (r.Eqsl) _eqsl.Add(call);
        if (entity.Length > 0)
        {
            _entities.Add(entity);
            _keys.Add($"eb|{entity}|{band}");
            _keys.Add($"em|{entity}|{mode}");
            if (_keys.Add($"es|{entity}|{band}|{mode}")) _slots++;
            _keys.Add($"ey|{entity}|{r.StartUtc.UtcDateTime.Year}");
        }
        var grid = Up(r.Grid);
        // Only the 4-character square is kept, so FN31pr and FN31 share one key. Shorter grids are
        // skipped.
        if (grid.Length >= 4) _keys.Add($"g|{grid[..4]}|{band}|{mode}");
        if (Up(r.State) is { Length: > 0 } state) _keys.Add($"st|{state}|{band}");
        _keys.Add($"p|{Prefix(call)}|{band}|{mode}");
        // A zone that does not parse, or is zero or below, is skipped.
        if (int.TryParse(r.Cqz, out var zone) && zone > 0) _keys.Add($"z|{zone}|{band}");
        if (Up(r.Cont) is { Length: > 0 } cont) _keys.Add($"c|{cont}|{band}");
        // Each field may hold several comma-separated references. Each is stored alone, without
        // its program, so the same text in two fields makes one key.
        foreach (var reference in new[] { r.Pota, r.Sota, r.Wwff, r.Iota })
            foreach (var one in Up(reference).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                _keys.Add($"r|{one}");
    }

    private bool Has(string key) { lock (_gate) return _keys.Contains(key); }

    public bool HasEntity(string entity) { lock (_gate) return _entities.Contains(Up(entity)); }
    public bool HasBand(string entity, string band) => Has($"eb|{Up(entity)}|{Band(band)}");
    public bool HasSlot(string entity, string band, string mode) => Has($"es|{Up(entity)}|{Band(band)}|{Mode(mode)}");
    public bool HasMode(string entity, string mode) => Has($"em|{Up(entity)}|{Mode(mode)}");
    public bool HasCall(string call, string? band = null)
    {
        // With no band the call set answers, so a QSO on any band counts.
        if (string.IsNullOrWhiteSpace(band)) { lock (_gate) return _calls.Contains(Up(call)); }
        return Has($"cb|{Up(call)}|{Band(band)}");
    }
    public bool HasCallSlot(string call, string band, string mode) => Has($"cs|{Up(call)}|{Band(band)}|{Mode(mode)}");
    public bool HasGrid(string grid, string band, string mode) => Up(grid) is { Length: >= 4 } g && Has($"g|{g[..4]}|{Band(band)}|{Mode(mode)}");
    public bool HasState(string state, string band) => Has($"st|{Up(state)}|{Band(band)}");
    /// <summary>
    /// Reads the same st keys as HasState, so a state and a province with the same text cannot be
    /// told apart.
    /// </summary>
    public bool HasProvince(string province, string band) => Has($"st|{Up(province)}|{Band(band)}");
    public bool HasPrefix(string prefix, string band, string mode) => Has($"p|{Up(prefix)}|{Band(band)}|{Mode(mode)}");
    public bool HasZone(int zone, string band) => Has($"z|{zone}|{Band(band)}");
    public bool HasContinent(string continent, string band) => Has($"c|{Up(continent)}|{Band(band)}");
    public bool HasEntityYear(string entity, int year) => Has($"ey|{Up(entity)}|{year}");
    public bool HasFieldRef(string reference) => Has($"r|{Up(reference)}");
    public bool IsLotw(string call) { lock (_gate) return _lotw.Contains(Up(call)); }
    public bool IsEqsl(string call) { lock (_gate) return _eqsl.Contains(Up(call)); }
}
