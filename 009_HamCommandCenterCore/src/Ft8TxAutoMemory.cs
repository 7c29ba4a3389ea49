/*
 * Keeps a per-band map of TX settings as a JSON object from normalized band key to a record of
 * level, power and target. Callers pass the stored JSON string in and get new JSON back, so the
 * class holds no state of its own. TryGet finds a row by exact name or, failing that, by
 * normalizing each stored name. Remember instead rebuilds the whole map, replaces one band and
 * serializes it again. A row may be a bare integer or an object whose fields are numbers or
 * numeric strings.
 */
using System.Globalization;
using System.Text.Json;
using HamCommandCenter.Core.Ft8;

namespace HamCommandCenter.Core;

/// <summary>Remembers, per band, the TX level a radio settled at, with the power and target
/// reported while settling — for TX only.</summary>
public static class Ft8TxAutoMemory
{
    /// <summary>
    /// A stored value at this settings key that differs from SchemaNow makes PurgeContaminatedOnce
    /// reset both per-band maps.
    /// </summary>
    private const string SchemaKey = "ft8.txAutoMemV";
    private const string SchemaNow = "3";
    /// <summary>
    /// get and set read and write settings by key. SchemaNow is written only after both maps are
    /// emptied, so a set that throws part way leaves the purge to run again on the next call.
    /// </summary>
    public static bool PurgeContaminatedOnce(Func<string, string> get, Action<string, string> set)
    {
        if (get(SchemaKey) == SchemaNow)
            return false;
        set("ft8.txAutoByBand", "{}");
        set("ft8.txLevelByBand", "{}");
        set(SchemaKey, SchemaNow);
        return true;
    }

    public static bool TryGet(string? json, string band, out TxAlcRecall recall)
    {
        recall = new TxAlcRecall();
        // NormalizeBand turns null, blank or a lone "—" into "", and an empty key means there is
        // nothing to look up.
        var key = Ft8TxLevelMemory.NormalizeBand(band);
        if (key.Length == 0 || string.IsNullOrWhiteSpace(json))
            return false;
        try
        {
            // Invalid JSON throws here and is caught below, so the caller sees false instead of an
            // exception.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return false;
            // The exact name is tried first because TryGetProperty matches case-sensitively. The
            // normalized scan then matches a stored " 20M " for band "20m".
            if (!doc.RootElement.TryGetProperty(key, out var row) && !TryFind(doc.RootElement, key, out row))
                return false;
            if (!TryRead(row, out recall))
                return false;
            // A bare-integer row passes TryRead at any level, so this check also turns away one
            // that clamps below 4, even though recall already holds it.
            return recall.Level >= 4;
        }
        catch { return false; }
    }

    /// <summary>
    /// Example: Remember("{\"20m\":{\"level\":50}}", "40M", {Level 60, Power -1, Target NaN}) keeps
    /// 20m and adds "40m" with level Clamp(60), power 0 and target 0. With an empty band key, the
    /// readable rows are written back unchanged.
    /// </summary>
    public static string Remember(string? json, string band, TxAlcRecall recall)
    {
        var key = Ft8TxLevelMemory.NormalizeBand(band);
        var map = Parse(json);
        if (key.Length > 0)
            map[key] = new TxAlcRecall
            {
                Level = Ft8AudioLevel.Clamp(recall.Level),
                Power = recall.Power < 0 || double.IsNaN(recall.Power) ? 0 : recall.Power,
                Target = recall.Target < 0 || double.IsNaN(recall.Target) ? 0 : recall.Target,
            };
        return JsonSerializer.Serialize(map, Json);
    }

    private static Dictionary<string, TxAlcRecall> Parse(string? json)
    {
        // Keys are already normalized, so " 20M " and "20m" collapse into one entry, and the later
        // property in the JSON wins.
        var map = new Dictionary<string, TxAlcRecall>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json))
            return map;
        try
        {
            // Invalid JSON leaves the map empty, so Remember then writes only the band it was
            // given.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return map;
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var band = Ft8TxLevelMemory.NormalizeBand(prop.Name);
                if (band.Length == 0)
                    continue;
                if (TryRead(prop.Value, out var r))
                    map[band] = r;
            }
        }
        catch { }
        return map;
    }

    /// <summary>
    /// Returns the first property whose normalized name equals key.
    /// </summary>
    private static bool TryFind(JsonElement root, string key, out JsonElement row)
    {
        row = default;
        foreach (var prop in root.EnumerateObject())
            if (string.Equals(Ft8TxLevelMemory.NormalizeBand(prop.Name), key, StringComparison.OrdinalIgnoreCase))
            {
                row = prop.Value;
                return true;
            }
        return false;
    }

    /// <summary>
    /// A number that fits in Int32 becomes a level with power and target 0. An object needs a level
    /// of at least 4 before clamping. Missing power or target read as 0. Any other kind of value is
    /// rejected. Example: {"level":"12","power":"5.5"} gives Level Clamp(12), Power 5.5 and Target
    /// 0.
    /// </summary>
    private static bool TryRead(JsonElement row, out TxAlcRecall recall)
    {
        recall = new TxAlcRecall();
        if (row.ValueKind == JsonValueKind.Number && row.TryGetInt32(out var legacy))
        {
            recall = new TxAlcRecall { Level = Ft8AudioLevel.Clamp(legacy) };
            return true;
        }
        if (row.ValueKind != JsonValueKind.Object)
            return false;
        var level = ReadInt(row, "level");
        if (level < 4)
            return false;
        recall = new TxAlcRecall
        {
            Level = Ft8AudioLevel.Clamp(level),
            Power = ReadDouble(row, "power"),
            Target = ReadDouble(row, "target"),
        };
        return true;
    }

    /// <summary>
    /// A non-integral number such as 12.5 fails TryGetInt32 and is not a string, so it reads as 0,
    /// as does a missing field.
    /// </summary>
    private static int ReadInt(JsonElement row, string name) =>
        row.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n
        : row.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.String
            && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;

    /// <summary>
    /// Strings are parsed in the invariant culture, so "2.5" reads as 2.5, while "2,5" fails and
    /// reads as 0.
    /// </summary>
    private static double ReadDouble(JsonElement row, string name) =>
        row.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d
        : row.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.String
            && double.TryParse(
                v.GetString(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out d)
            ? d : 0;

    /// <summary>
    /// Camel case writes the record's fields as level, power and target, the names TryRead looks
    /// for. Dictionary band keys are not renamed by this policy.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };
}
