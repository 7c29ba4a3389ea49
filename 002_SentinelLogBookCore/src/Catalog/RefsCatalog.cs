/*
 * Loads the reference catalog (parks, summits, IOTA groups and WWFF areas) from a single refs.json
 * file into a RefsBundle. FindPath picks the file from a fixed search order, then Load parses it
 * once and hands the root element to one reader per section. Each reader skips entries without a
 * usable "ref" and falls back to defaults for other missing fields. A missing file yields an empty
 * bundle rather than an error.
 */
using System.Text.Json;
namespace SentinelLogBook.Core.Catalog;
public static class RefsCatalog
{
    public static string? FindPath()
    {
        // Candidates are checked in insertion order: the runtime data directory when a root is
        // configured, then the base directory, then up to eight directories walking upward from
        // it. The first entry of the walk repeats the base-directory path, and the Distinct below
        // removes that duplicate.
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(RuntimePaths.Root))
        {
            candidates.Add(Path.Combine(RuntimePaths.DataDir, "catalogs", "refs.json"));
        }
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "data", "catalogs", "refs.json"));
        var here = AppContext.BaseDirectory;
        for (var i = 0; i < 8 && !string.IsNullOrWhiteSpace(here); i++)
        {
            candidates.Add(Path.Combine(here, "data", "catalogs", "refs.json"));
            // Reaching the filesystem root makes GetParent return null, so here becomes empty and
            // the loop stops early.
            here = Directory.GetParent(here)?.FullName ?? "";
        }
        // Paths are normalised before the case-insensitive dedupe so that differently spelled
        // forms of the same folder count once. Null when no candidate exists.
        return candidates.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault(File.Exists);
    }

    public static RefsBundle Load()
    {
        var path = FindPath();
        if (path == null)
        {
            return new RefsBundle(Array.Empty<RefParkRow>(), Array.Empty<RefSummitRow>(), Array.Empty<RefIotaRow>(), Array.Empty<RefWwffRow>());
        }
        // Each reader copies values into lists of rows, so the document can be disposed when Load
        // returns. Malformed JSON makes Parse throw, and the exception is not caught here.
        using var dom = JsonDocument.Parse(File.ReadAllText(path));
        var root = dom.RootElement;
        return new RefsBundle(
            ReadParks(root),
            ReadSummits(root),
            ReadIota(root),
            ReadWwff(root));
    }

    private static List<RefParkRow> ReadParks(JsonElement root)
    {
        var list = new List<RefParkRow>();
        // A missing "parks" key or a non-array value gives an empty list, not an error.
        if (!root.TryGetProperty("parks", out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return list;
        }
        foreach (var el in arr.EnumerateArray())
        {
            var r = Text(el, "ref");
            if (r.Length == 0)
            {
                continue;
            }
            // Name falls back to the reference itself; country and location default to empty.
            list.Add(new RefParkRow(r, Text(el, "name", r), Text(el, "country"), Text(el, "location")));
        }
        return list;
    }

    private static List<RefSummitRow> ReadSummits(JsonElement root)
    {
        var list = new List<RefSummitRow>();
        if (!root.TryGetProperty("summits", out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return list;
        }
        foreach (var el in arr.EnumerateArray())
        {
            var r = Text(el, "ref");
            if (r.Length == 0)
            {
                continue;
            }
            var assoc = Text(el, "association");
            // When no association is given it is taken from the reference prefix, e.g. "AB/CD-001"
            // gives "AB"; a reference without '/' keeps an empty association.
            if (assoc.Length == 0 && r.Contains('/'))
            {
                assoc = r.Split('/', 2)[0];
            }
            // Points default to 1 and stay 1 when the value is absent, non-numeric or not an
            // Int32.
            var points = 1;
            if (el.TryGetProperty("points", out var pTok) && pTok.TryGetInt32(out var pValue))
            {
                points = pValue;
            }
            list.Add(new RefSummitRow(r, Text(el, "name", r), assoc, points));
        }
        return list;
    }

    private static List<RefIotaRow> ReadIota(JsonElement root)
    {
        var list = new List<RefIotaRow>();
        if (!root.TryGetProperty("iota", out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return list;
        }
        foreach (var el in arr.EnumerateArray())
        {
            var r = Text(el, "ref");
            if (r.Length == 0)
            {
                continue;
            }
            // Stays null unless "dxcc" holds an Int32, so rows without a usable number keep no
            // DXCC.
            int? dxcc = null;
            if (el.TryGetProperty("dxcc", out var dTok) && dTok.TryGetInt32(out var dVal))
            {
                dxcc = dVal;
            }
            list.Add(new RefIotaRow(r, Text(el, "name", r), dxcc));
        }
        return list;
    }

    private static List<RefWwffRow> ReadWwff(JsonElement root)
    {
        var list = new List<RefWwffRow>();
        if (!root.TryGetProperty("wwff", out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return list;
        }
        foreach (var el in arr.EnumerateArray())
        {
            var r = Text(el, "ref");
            if (r.Length == 0)
            {
                continue;
            }
            list.Add(new RefWwffRow(r, Text(el, "name", r)));
        }
        return list;
    }

    /// <summary>
    /// Returns the trimmed string, or the fallback when the property is missing, is not a JSON
    /// string, or is blank. Only the "ref" field is upper-cased, so references compare consistently
    /// while names keep their case.
    /// </summary>
    private static string Text(JsonElement el, string name, string fallback = "")
    {
        if (!el.TryGetProperty(name, out var tok) || tok.ValueKind != JsonValueKind.String)
        {
            return fallback;
        }
        var s = (tok.GetString() ?? "").Trim();
        return s.Length == 0 ? fallback : name == "ref" ? s.ToUpperInvariant() : s;
    }
}
