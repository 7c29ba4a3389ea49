/*
 * Stores per-band TX levels as a flat JSON object mapping normalized band key to a clamped
 * integer. The JSON is passed in and returned as strings, with no state kept. Resolve, TryGet and
 * Remember each parse the whole string again before acting. Parse returns whatever entries it
 * could read from missing or malformed input. Serialize writes the keys sorted, so equal maps give
 * equal text.
 */
using System.Text.Json;

namespace HamCommandCenter.Core;

/// <summary>
/// Remembers the TX output level per band, as a JSON map of band to level. <b>TX only:</b> RX has
/// no entry here.
/// </summary>
public static class Ft8TxLevelMemory
{
    /// <summary>
    /// Trims and lowercases, so " 20M " becomes "20m". Null, blank or a lone "—" becomes "", which
    /// every caller here treats as no band.
    /// </summary>
    public static string NormalizeBand(string? band)
    {
        var b = (band ?? "").Trim();
        return b.Length == 0 || b == "—" ? "" : b.ToLowerInvariant();
    }

    public static Dictionary<string, int> Parse(string? json)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json))
            return map;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return map;
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var band = NormalizeBand(prop.Name);
                if (band.Length == 0)
                    continue;
                // Numeric strings such as "35" are accepted as well as numbers. Non-integral
                // values and other kinds are skipped.
                if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out var n))
                    map[band] = Ft8AudioLevel.Clamp(n);
                else if (prop.Value.ValueKind == JsonValueKind.String && int.TryParse(prop.Value.GetString(), out n))
                    map[band] = Ft8AudioLevel.Clamp(n);
            }
        }
        catch { }
        return map;
    }

    public static string Serialize(IReadOnlyDictionary<string, int> map)
    {
        // Sorting keeps the output stable. Keys that normalize alike collapse, and the later one
        // wins.
        var sorted = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in map)
        {
            var band = NormalizeBand(kv.Key);
            if (band.Length > 0)
                sorted[band] = Ft8AudioLevel.Clamp(kv.Value);
        }
        return JsonSerializer.Serialize(sorted);
    }

    /// <summary>
    /// Example: Resolve("{\"20m\":40}", "20M", 70) gives 40, while band "40m" gives Clamp(70).
    /// </summary>
    public static int Resolve(string? json, string band, int fallback)
    {
        var key = NormalizeBand(band);
        var map = Parse(json);
        if (key.Length > 0 && map.TryGetValue(key, out var hit))
            return hit;
        return Ft8AudioLevel.Clamp(fallback);
    }

    public static bool TryGet(string? json, string band, out int level)
    {
        var key = NormalizeBand(band);
        var map = Parse(json);
        if (key.Length > 0 && map.TryGetValue(key, out level))
            return true;
        // Also reached with an empty key, where TryGetValue never ran, so level must be assigned
        // here.
        level = 0;
        return false;
    }

    /// <summary>
    /// Entries Parse could not read are lost from the returned JSON.
    /// </summary>
    public static string Remember(string? json, string band, int level)
    {
        var key = NormalizeBand(band);
        var map = Parse(json);
        if (key.Length > 0)
            map[key] = Ft8AudioLevel.Clamp(level);
        return Serialize(map);
    }
}
