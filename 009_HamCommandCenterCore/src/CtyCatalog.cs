using System.Globalization;

namespace HamCommandCenter.Core;

/// <summary>
/// The country file (cty.dat, in the AD1C format) when one lies in the data root: entities by
/// prefix, with the full-call exceptions and their CQ zones. None ships; without the file the
/// catalog is not ready and callers fall back to their own tables.
/// </summary>
public static class CtyCatalog
{
    private sealed record Entry(DxccEntity Entity, int CqZone);

    private static readonly Lazy<(Dictionary<string, Entry> Prefixes, Dictionary<string, Entry> Calls)?> Data = new(Load);

    public static string FilePath => Path.Combine(AppInfo.DataRoot(), "cty.dat");

    public static bool Ready => Data.Value is not null;

    /// <summary>The entity of a call: an exact-call entry first, then the longest matching prefix.</summary>
    public static bool TryLookup(string? call, out DxccEntity entity)
    {
        entity = new DxccEntity("", "", "", 0, 0);
        if (Find(call) is not { } e) return false;
        entity = e.Entity;
        return true;
    }

    /// <summary>The CQ zone of a call; 0 when unknown.</summary>
    public static int CqZone(string? call) => Find(call)?.CqZone ?? 0;

    private static Entry? Find(string? call)
    {
        if (Data.Value is not { } data) return null;
        var c = (call ?? "").Trim().ToUpperInvariant();
        if (c.Length == 0) return null;
        if (data.Calls.TryGetValue(c, out var exact)) return exact;
        for (var n = c.Length; n > 0; n--)
            if (data.Prefixes.TryGetValue(c[..n], out var hit)) return hit;
        return null;
    }

    private static (Dictionary<string, Entry>, Dictionary<string, Entry>)? Load()
    {
        try { return File.Exists(FilePath) ? Parse(File.ReadAllText(FilePath)) : null; }
        catch (IOException) { return null; }
    }

    /// <summary>Reads cty.dat: a header "Name: CQ: ITU: Cont: Lat: Lon: GMT: Prefix:" per entity, then its
    /// prefixes (an "=" marks a full call, "(n)" a CQ zone of its own) up to ";". Longitudes are positive west.</summary>
    private static (Dictionary<string, Entry> Prefixes, Dictionary<string, Entry> Calls) Parse(string text)
    {
        var prefixes = new Dictionary<string, Entry>(StringComparer.Ordinal);
        var calls = new Dictionary<string, Entry>(StringComparer.Ordinal);
        DxccEntity? current = null;
        var zone = 0;
        var list = new System.Text.StringBuilder();
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            if (raw.Length == 0) continue;
            if (!char.IsWhiteSpace(raw[0]))
            {
                var f = raw.Split(':');
                if (f.Length < 8) continue;
                double D(string s) => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
                zone = int.TryParse(f[1].Trim(), out var z) ? z : 0;
                current = new DxccEntity(f[7].Trim().TrimStart('*'), f[0].Trim(), f[3].Trim(), D(f[4]), -D(f[5]));
                list.Clear();
                continue;
            }
            if (current is null) continue;
            list.Append(raw.Trim());
            if (!raw.TrimEnd().EndsWith(';')) continue;
            foreach (var item in list.ToString().TrimEnd(';').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var own = zone;
                var open = item.IndexOf('(');
                if (open >= 0 && item.IndexOf(')', open) is var close and > 0 && int.TryParse(item[(open + 1)..close], out var oz)) own = oz;
                var name = new string(item.TakeWhile(ch => ch is not ('(' or '[' or '<' or '{' or '~')).ToArray());
                var entry = new Entry(current, own);
                if (name.StartsWith('=')) calls[name[1..]] = entry;
                else if (name.Length > 0) prefixes[name] = entry;
            }
            list.Clear();
            current = null;
        }
        return (prefixes, calls);
    }
}
