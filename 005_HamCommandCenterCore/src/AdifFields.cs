/*
 * Copies a field map, dropping entries with blank keys or values, trimming values, and storing
 * keys trimmed and uppercased.
 */
namespace HamCommandCenter.Core;

public static class AdifFields
{
    public static Dictionary<string, string> Normalize(IReadOnlyDictionary<string, string> fields)
    {
        var outMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in fields)
        {
            if (string.IsNullOrWhiteSpace(kv.Value)) continue;
            var key = (kv.Key ?? "").Trim().ToUpperInvariant();
            if (key.Length == 0) continue;
            // Keys such as " call " and "CALL" collapse to one entry, so the later one wins.
            outMap[key] = kv.Value.Trim();
        }
        return outMap;
    }
}
