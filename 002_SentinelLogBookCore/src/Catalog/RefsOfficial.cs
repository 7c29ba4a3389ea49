/*
 * Turns downloaded reference lists into catalog rows: CSV text for POTA, SOTA and WWFF, and JSON
 * for IOTA. The CSV parsers go through ReadDict, which finds the header line and yields each data
 * line as a case-insensitive column map, then read fields with Get and normalise them with
 * UpperRef and Clip. The IOTA parser accepts several JSON shapes and field names through
 * EnumerateIota and Str. Rows whose reference fails a simple shape check are dropped.
 * FindOfficialDir and SkipCachedIngest are standalone helpers for locating the directory and
 * detecting test hosts.
 */
using System.Text;
using System.Text.Json;
using System.Globalization;
namespace SentinelLogBook.Core.Catalog;
public static class RefsOfficial
{
    public const int PotaComplete = 5000;
    public const int SotaComplete = 50000;
    public const int IotaComplete = 800;
    public const int WwffComplete = 8000;

    public static IReadOnlyList<RefParkRow> ParsePotaCsv(string text)
    {
        var list = new List<RefParkRow>();
        // References are upper-cased, stripped of spaces and cut to 24 characters. A row is kept
        // only if its reference contains '-'.
        foreach (var row in ReadDict(text, "reference"))
        {
            var r = UpperRef(Get(row, "reference", "ref"), 24);
            if (r.Length == 0 || !r.Contains('-'))
            {
                continue;
            }
            var loc = Clip(Get(row, "locationDesc", "location"), 80);
            // Name falls back to the reference and is cut to 200 characters; country is derived
            // from the reference, not read from the file.
            list.Add(new RefParkRow(r, Clip(Get(row, "name"), 200, r), ParkCountry(r), loc));
        }
        return list;
    }

    public static IReadOnlyList<RefSummitRow> ParseSotaCsv(string text)
    {
        var list = new List<RefSummitRow>();
        foreach (var row in ReadDict(text, "summitcode"))
        {
            var r = UpperRef(Get(row, "SummitCode", "summitcode"), 24);
            if (r.Length == 0 || !r.Contains('/'))
            {
                continue;
            }
            var p = 1;
            // Float style accepts forms such as "3.0" (giving 3). Negative values clamp to 0, and
            // unparsable or empty values keep the default of 1.
            if (int.TryParse(Get(row, "Points", "points"), NumberStyles.Float, CultureInfo.InvariantCulture, out var pv))
            {
                p = Math.Max(pv, 0);
            }
            var name = Clip(Get(row, "SummitName", "name"), 200, r);
            list.Add(new RefSummitRow(r, name, SummitAssoc(r), p));
        }
        return list;
    }

    public static IReadOnlyList<RefWwffRow> ParseWwffCsv(string text)
    {
        var list = new List<RefWwffRow>();
        foreach (var row in ReadDict(text, "reference"))
        {
            var r = UpperRef(Get(row, "reference", "ref"), 24);
            // Only references containing the ordinal substring "FF-" are accepted.
            if (r.Length == 0 || !r.Contains("FF-", StringComparison.Ordinal))
            {
                continue;
            }
            list.Add(new RefWwffRow(r, Clip(Get(row, "name"), 200, r)));
        }
        return list;
    }

    public static IReadOnlyList<RefIotaRow> ParseIotaJson(string text)
    {
        var list = new List<RefIotaRow>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return list;
        }
        // Blank input returns early above; malformed JSON makes Parse throw.
        using var dom = JsonDocument.Parse(text);
        foreach (var el in EnumerateIota(dom.RootElement))
        {
            if (el.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // The first key holding a non-blank string or a number supplies the reference. It must
            // be at least six characters and contain '-', e.g. "AB-123" passes and "AB123" does
            // not.
            var r = UpperRef(Str(el, "ref", "refno", "grp_ref", "group_ref", "iota", "grpId"), 16);
            if (r.Length < 6 || !r.Contains('-'))
            {
                continue;
            }
            var name = Clip(Str(el, "name", "grp_name", "grpName", "group_name"), 200, r);
            int? dxcc = null;
            // Only the first key present with a non-null value is considered. If that value is not
            // an Int32 number or an integer string, the loop breaks and dxcc stays null rather
            // than trying the next key.
            foreach (var key in new[] { "dxcc", "dxcc_id", "adif" })
            {
                if (!el.TryGetProperty(key, out var tok) || tok.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
                {
                    continue;
                }
                if (tok.ValueKind == JsonValueKind.Number && tok.TryGetInt32(out var v))
                {
                    dxcc = v;
                    break;
                }
                if (tok.ValueKind == JsonValueKind.String && int.TryParse(tok.GetString(), out var v2))
                {
                    dxcc = v2;
                    break;
                }
                break;
            }
            list.Add(new RefIotaRow(r, name, dxcc));
        }
        return list;
    }

    /// <summary>
    /// Same search order as the refs.json lookup, but for the official directory. When none exists,
    /// it returns the configured runtime directory anyway, so the result may not exist on disk.
    /// </summary>
    public static string FindOfficialDir()
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(RuntimePaths.Root))
        {
            candidates.Add(RuntimePaths.OfficialCatalogDir);
        }
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "data", "catalogs", "official"));
        var here = AppContext.BaseDirectory;
        for (var i = 0; i < 8 && !string.IsNullOrWhiteSpace(here); i++)
        {
            candidates.Add(Path.Combine(here, "data", "catalogs", "official"));
            here = Directory.GetParent(here)?.FullName ?? "";
        }
        return candidates.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault(Directory.Exists)
            ?? RuntimePaths.OfficialCatalogDir;
    }

    /// <summary>
    /// True when the PYTEST_CURRENT_TEST environment variable is set, or when the entry assembly
    /// name contains "testhost" or "SentinelLogBook.Tests", ignoring case.
    /// </summary>
    public static bool SkipCachedIngest()
    {
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PYTEST_CURRENT_TEST")))
        {
            return true;
        }
        var entry = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "";
        return entry.Contains("testhost", StringComparison.OrdinalIgnoreCase)
            || entry.Contains("SentinelLogBook.Tests", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A root array is used directly. For an object, the first of "groups", "data" and "iota" that
    /// holds an array or object wins, and an object contributes its property values. A key with any
    /// other kind is skipped, and the next key is tried.
    /// </summary>
    private static IEnumerable<JsonElement> EnumerateIota(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in root.EnumerateArray())
            {
                yield return el;
            }
            yield break;
        }
        if (root.ValueKind != JsonValueKind.Object)
        {
            yield break;
        }
        foreach (var key in new[] { "groups", "data", "iota" })
        {
            if (!root.TryGetProperty(key, out var node))
            {
                continue;
            }
            if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in node.EnumerateArray())
                {
                    yield return el;
                }
                yield break;
            }
            if (node.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in node.EnumerateObject())
                {
                    yield return prop.Value;
                }
                yield break;
            }
        }
    }

    private static IEnumerable<Dictionary<string, string>> ReadDict(string text, string headerHint)
    {
        // Line endings are unified first so that CRLF, CR and LF files split the same way.
        var lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var start = 0;
        var hint = headerHint.ToLowerInvariant();
        for (var i = 0; i < Math.Min(lines.Length, 8); i++)
        {
            if (lines[i].ToLowerInvariant().Contains(hint))
            {
                start = i;
                break;
            }
        }
        if (start >= lines.Length)
        {
            yield break;
        }
        var headers = SplitCsv(lines[start]).Select(h => h.Trim()).ToArray();
        if (headers.Length == 0)
        {
            yield break;
        }
        for (var i = start + 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i]))
            {
                continue;
            }
            var parts = SplitCsv(lines[i]);
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Extra cells beyond the header count are dropped, and short rows simply lack the
            // missing keys. Headers are trimmed but values are not; Clip trims them later. A
            // repeated header name keeps the later column.
            for (var j = 0; j < headers.Length && j < parts.Length; j++)
            {
                d[headers[j]] = parts[j];
            }
            yield return d;
        }
    }

    /// <summary>
    /// Quote characters toggle quoted mode and are never copied, so commas inside quotes stay in
    /// the field. Multi-line quoted fields are not supported because ReadDict splits on newlines
    /// first.
    /// </summary>
    private static string[] SplitCsv(string line)
    {
        var parts = new List<string>();
        var cur = new StringBuilder();
        var inQuote = false;
        foreach (var ch in line)
        {
            if (ch == '"')
            {
                inQuote = !inQuote;
            }
            else if (ch == ',' && !inQuote)
            {
                parts.Add(cur.ToString());
                cur.Clear();
            }
            else
            {
                cur.Append(ch);
            }
        }
        parts.Add(cur.ToString());
        return parts.ToArray();
    }

    /// <summary>
    /// Returns the value of the first key present with non-blank content, so alternative column
    /// names can be listed in priority order.
    /// </summary>
    private static string Get(Dictionary<string, string> raw, params string[] keys)
    {
        foreach (var k in keys)
        {
            if (raw.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v))
            {
                return v;
            }
        }
        return "";
    }

    private static string Str(JsonElement el, params string[] keys)
    {
        foreach (var k in keys)
        {
            if (el.TryGetProperty(k, out var tok))
            {
                // A numeric token is returned in its JSON text form, so a numeric identifier can
                // still serve as a reference.
                if (tok.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(tok.GetString()))
                {
                    return tok.GetString()!;
                }
                if (tok.ValueKind == JsonValueKind.Number)
                {
                    return tok.ToString();
                }
            }
        }
        return "";
    }

    /// <summary>
    /// Trims, substitutes the fallback for empty input, then truncates to size characters. The
    /// fallback itself is also truncated.
    /// </summary>
    private static string Clip(string? value, int size, string fallback = "")
    {
        var s = (value ?? "").Trim();
        if (s.Length == 0)
        {
            s = fallback;
        }
        return s.Length <= size ? s : s[..size];
    }

    private static string UpperRef(string? value, int size)
    {
        // Only space characters are removed; Clip then trims other leading and trailing
        // whitespace.
        return Clip((value ?? "").Replace(" ", "").ToUpperInvariant(), size);
    }

    private static string ParkCountry(string reference)
    {
        // Everything before the last '-' is the country, e.g. "AB-CD-0001" gives "AB-CD", cut to 8
        // characters.
        var parts = reference.Split('-');
        return parts.Length >= 2 ? Clip(string.Join("-", parts[..^1]), 8) : "";
    }

    private static string SummitAssoc(string reference)
    {
        // The part before the first '/' is the association, e.g. "AB/CD-001" gives "AB", cut to 16
        // characters.
        return reference.Contains('/') ? Clip(reference.Split('/', 2)[0], 16) : "";
    }
}
