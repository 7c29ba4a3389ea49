using System.Text.Json;

namespace HamCommandCenter.Core;

/// <summary>What the station has worked, asked while decoding: entities, slots, calls, grids and the
/// other award keys of one log.</summary>
public interface IDigiLogMemory
{
    bool Ready { get; }
    int CallCount { get; }
    bool HasEntity(string entity);
    bool HasBand(string entity, string band);
    bool HasSlot(string entity, string band, string mode);
    bool HasMode(string entity, string mode);
    bool HasCall(string call, string? band = null);
    bool HasCallSlot(string call, string band, string mode);
    bool HasGrid(string grid, string band, string mode);
    bool HasState(string state, string band);
    bool HasProvince(string province, string band);
    bool HasPrefix(string prefix, string band, string mode);
    bool HasZone(int zone, string band);
    bool HasContinent(string continent, string band);
    bool HasEntityYear(string entity, int year);
    bool HasFieldRef(string reference);
    bool IsLotw(string call);
    bool IsEqsl(string call);
}

/// <summary>The award index of one log, built from its QSO rows.</summary>
public interface IAwardIndex : IDigiLogMemory
{
    /// <summary>The log the index was built for.</summary>
    string Slug { get; }
    int EntityCount { get; }
    /// <summary>Distinct entity/band/mode slots.</summary>
    int SlotCount { get; }
    /// <summary>Adds rows; replace starts the index over for the given log first.</summary>
    void Apply(IReadOnlyList<HamLogRow> rows, bool replace, string slug);
}

/// <summary>
/// The log engine's award memory: the index of the log on the daemon (or of the local book when no
/// daemon answers) and the bookkeeping of when it was last fetched.
/// </summary>
public sealed class AwardMemory(object gate, IBookStore store)
{
    private IAwardIndex _digi = LogEngineHost.NewIndex();

    public IAwardIndex Digi { get { lock (gate) return _digi; } }

    public bool DigiReady => Digi.Ready;
    public bool EntitiesReady => Digi.EntityCount > 0;
    public bool MemoryReady => Digi.Ready || Digi.SlotCount > 0;
    public int SlotCount => Digi.SlotCount;
    public int SlotKeyCount => Digi.SlotCount;

    /// <summary>Award totals from the daemon are held until this time.</summary>
    public DateTimeOffset NextAwards { get; set; } = DateTimeOffset.MinValue;
    public bool AwardsLoaded => NextAwards > DateTimeOffset.MinValue;

    /// <summary>Whether the last pass reached a live daemon.</summary>
    public bool WasLive { get; set; }
    /// <summary>The daemon's QSO count at the last full refresh (-1 forces the next one).</summary>
    public int LastQsoCount { get; set; } = -1;
    /// <summary>The remote count the last full pull was scheduled for, and the count it fully loaded.</summary>
    public int SlotCountSeen { get; set; } = -1;
    public int SlotPullOkAt { get; set; }
    public DateTimeOffset NextSlotFetch { get; set; } = DateTimeOffset.MinValue;

    public bool HasEntity(string entity) => Digi.HasEntity(entity);
    public bool HasBand(string entity, string band) => Digi.HasBand(entity, band);
    public bool HasMode(string entity, string mode) => Digi.HasMode(entity, mode);
    public bool HasSlot(string entity, string band, string mode) => Digi.HasSlot(entity, band, mode);
    public bool HasFieldRef(string reference) => Digi.HasFieldRef(reference);

    /// <summary>Adds rows to the index of the log (a new index when the log changed or replace is
    /// asked), and remembers which log the memory is of.</summary>
    public void Apply(IReadOnlyList<HamLogRow> rows, bool replace, string slug)
    {
        var digi = Digi;
        digi.Apply(rows, replace || !string.Equals(digi.Slug, slug, StringComparison.Ordinal), slug);
        if (slug.Length > 0) store.SetKv("worked.slots-slug", slug);
    }

    /// <summary>Forgets everything for a log switch.</summary>
    public void Reset(string slug)
    {
        var fresh = LogEngineHost.NewIndex();
        fresh.Apply([], true, slug);
        lock (gate)
        {
            _digi = fresh;
            WasLive = false;
            LastQsoCount = -1;
            SlotCountSeen = -1;
            SlotPullOkAt = 0;
            NextSlotFetch = DateTimeOffset.MinValue;
            NextAwards = DateTimeOffset.MinValue;
        }
    }
}

/// <summary>The station's settings on the daemon (GET/PUT /v1/settings), kept as the daemon's JSON
/// fields: secrets arrive masked and go back masked, which the daemon keeps as stored.</summary>
public sealed class SentinelStationSettings
{
    public Dictionary<string, JsonElement> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string Get(string key) =>
        Values.TryGetValue(key, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()) : "";

    public void Set(string key, string value) => Values[key] = JsonSerializer.SerializeToElement(value);
}

public static class SentinelSettingsJson
{
    public static SentinelStationSettings? ReadGet(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var s = new SentinelStationSettings();
            foreach (var p in doc.RootElement.EnumerateObject()) s.Values[p.Name] = p.Value.Clone();
            return s;
        }
        catch (JsonException) { return null; }
    }

    public static string WritePut(SentinelStationSettings settings) => JsonSerializer.Serialize(settings.Values);
}
