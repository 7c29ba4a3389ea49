using System.Text.Json;

namespace HamCommandCenter.Core;

/// <summary>
/// Callsign contact data without an external service. It doesn't invent names: it returns
/// the data that is already available, from these sources:
/// <list type="number">
/// <item>the QSO's own log (the book),</item>
/// <item>the local QRZ lookup data,</item>
/// <item>the offline cty.dat catalog (DXCC entity: country / continent / CQ zone).</item>
/// </list>
/// Each result carries a <c>source</c> field telling where it comes from.
/// </summary>
public static class CallbookLookup
{
    /// <summary>
    /// Report from the book: <paramref name="fields"/> are the ADIF fields of a logged QSO.
    /// Its values take priority over the offline catalog; <c>ok</c> tells whether any
    /// contact data (name, grid, country or QTH) was found.
    /// </summary>
    public static Dictionary<string, object?> FromStation(
        string call, IReadOnlyDictionary<string, string> fields)
    {
        // Normalized once, so the "call" entry is always trimmed and upper-case, and null becomes
        // empty.
        call = (call ?? "").Trim().ToUpperInvariant();
        var map = CtyMap(call);
        map["call"] = call;
        // Non-blank book values replace catalog values; blank book fields leave the catalog values
        // in place.
        Overlay(map,"name", Field(fields, "NAME"));
        Overlay(map,"qth", Field(fields, "QTH"));
        var grid = Field(fields, "GRIDSQUARE");
        // Grid squares are stored upper-case, matching the QRZ path and OverlayAdif.
        Overlay(map,"grid", string.IsNullOrWhiteSpace(grid) ? null : grid.Trim().ToUpperInvariant());
        Overlay(map,"country", Field(fields, "COUNTRY"));
        Overlay(map,"state", Field(fields, "STATE"));
        // Source is "book" even when every field came from the catalog; ok then depends only on
        // the catalog country.
        map["source"] = "book";
        map["ok"] = HasContact(map);
        return map;
    }

    private static string Field(IReadOnlyDictionary<string, string> fields, string key)
        => fields.TryGetValue(key, out var v) ? v : "";

    /// <summary>
    /// Report from local data: <paramref name="qrz"/> is the cached QRZ result
    /// or <c>null</c> if there is none. <paramref name="qrzHint"/> explains
    /// why no QRZ data is available when the subscription exists but the lookup failed.
    /// </summary>
    public static Dictionary<string, object?> Local(string call, QrzLookup? qrz = null,
        string? qrzHint = null, bool qrzConfigured = false)
    {
        call = (call ?? "").Trim().ToUpperInvariant();
        var map = CtyMap(call);
        map["call"] = call;
        // Configured and hint are set on every path, so a caller can tell "no subscription" apart
        // from "lookup failed".
        map["configured"] = qrzConfigured;
        if (!string.IsNullOrWhiteSpace(qrzHint))
            map["hint"] = qrzHint.Trim();
        if (qrz is not null)
        {
            // Just like the book: non-blank QRZ values are laid over the catalog data.
            Overlay(map,"name", qrz.FullName);
            Overlay(map,"qth", qrz.City);
            Overlay(map,"grid", string.IsNullOrWhiteSpace(qrz.Grid) ? null : qrz.Grid.Trim().ToUpperInvariant());
            Overlay(map,"country", qrz.Country);
            Overlay(map,"state", qrz.State);
            map["source"] = "qrz";
            map["ok"] = HasContact(map);
            return map;
        }
        // Without QRZ data the source is "cty", even when the catalog found nothing; ok is then
        // false.
        map["source"] = "cty";
        map["ok"] = HasContact(map);
        return map;
    }

    public static string ToJson(Dictionary<string, object?> map)
        => JsonSerializer.Serialize(map, CockpitService.JsonOptions);

    /// <summary>
    /// Fills the BLANKS of an ADIF record (COUNTRY, CONT, CQZ, ITUZ) with the offline
    /// catalog (cty.dat, by prefix). Fields already present in the record are never
    /// overwritten; nothing is fabricated.
    /// </summary>
    public static void FillAdif(System.Collections.Generic.IDictionary<string, string> fields)
    {
        if (fields is null) return;
        string call = fields.TryGetValue("CALL", out var c) ? (c ?? "").Trim().ToUpperInvariant() : "";
        // Calls shorter than two characters get nothing, which matches CtyMap's own minimum.
        if (call.Length < 2) return;
        var map = CtyMap(call);
        PutIfEmpty(fields, "COUNTRY", Str(map, "country"));
        PutIfEmpty(fields, "CONT", Str(map, "continent"));
        PutIfEmpty(fields, "CQZ", Str(map, "cqz"));
        PutIfEmpty(fields, "ITUZ", Str(map, "ituz"));
    }

    /// <summary>
    /// Adds contact data to the ADIF record — BLANKS ONLY: values already present in the
    /// record win. Blank arguments are ignored.
    /// </summary>
    public static void OverlayAdif(
        System.Collections.Generic.IDictionary<string, string> fields,
        string? name, string? grid, string? qth, string? country, string? state)
    {
        if (fields is null) return;
        void Put(string key, string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            if (fields.TryGetValue(key, out var cur) && !string.IsNullOrWhiteSpace(cur)) return;
            fields[key] = value.Trim();
        }
        Put("NAME", name);
        Put("GRIDSQUARE", string.IsNullOrWhiteSpace(grid) ? null : grid.Trim().ToUpperInvariant());
        Put("QTH", qth);
        Put("COUNTRY", country);
        Put("STATE", state);
    }

    /// <summary>
    /// Whether a lookup could still complete the record: false when there is no usable
    /// callsign or when NAME, GRIDSQUARE, QTH and COUNTRY are all already filled in.
    /// </summary>
    public static bool NeedsFill(IReadOnlyDictionary<string, string> fields)
    {
        if (fields is null) return false;
        string call = fields.TryGetValue("CALL", out var c) ? (c ?? "").Trim() : "";
        // Requires three characters, stricter than FillAdif's two. A two-character call can still
        // be filled from the catalog but never triggers a lookup.
        if (call.Length < 3) return false;
        return IsBlank(fields, "NAME") || IsBlank(fields, "GRIDSQUARE")
            || IsBlank(fields, "QTH") || IsBlank(fields, "COUNTRY");
    }

    private static bool IsBlank(IReadOnlyDictionary<string, string> fields, string key)
        => !fields.TryGetValue(key, out var v) || string.IsNullOrWhiteSpace(v);

    private static Dictionary<string, object?> CtyMap(string call)
    {
        // Case-insensitive keys, so later Overlay calls with differently cased keys land on the
        // same entry.
        var map = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // An empty map stands for "unknown"; callers then see no country, and ok becomes false
        // unless other sources fill in contact fields.
        if (string.IsNullOrWhiteSpace(call) || call.Length < 2)
            return map;
        var match = DxccAtlas.Lookup(call);
        if (!match.Found)
            return map;
        Overlay(map,"country", match.Entity.Name);
        Overlay(map,"continent", match.Entity.Continent);
        // Continent is stored under both keys; FillAdif reads "continent".
        Overlay(map,"cont", match.Entity.Continent);
        var cqZone = CtyCatalog.CqZone(call);
        // Zero or less means no zone, and the key is left out rather than stored as "0".
        if (cqZone > 0)
            Overlay(map,"cqz", cqZone.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return map;
    }

    /// <summary>Whether there are contact data (name/square/country/qth) and not just zones.</summary>
    private static bool HasContact(Dictionary<string, object?> map)
        => HasText(map, "name") || HasText(map, "grid")
            || HasText(map, "country") || HasText(map, "qth");

    private static bool HasText(Dictionary<string, object?> map, string key)
        => map.TryGetValue(key, out var v) && v is string s && !string.IsNullOrWhiteSpace(s);

    private static string Str(Dictionary<string, object?> map, string key)
        => map.TryGetValue(key, out var v) && v is string s ? s : "";

    private static void Overlay(Dictionary<string, object?> map, string key, string? value)
    {
        // Sets the field only when the value is non-blank; sources applied later
        // (book, QRZ) replace the catalog's values.
        if (string.IsNullOrWhiteSpace(value)) return;
        // Values are trimmed, so surrounding whitespace from any source never reaches the result.
        map[key] = value.Trim();
    }

    /// <summary>
    /// Sets a field only if it isn't already filled in.
    /// Values are trimmed like in <see cref="OverlayAdif"/>.
    /// </summary>
    private static void PutIfEmpty(System.Collections.Generic.IDictionary<string, string> fields,
                                   string key, string? value)
    {
        // A blank catalog value never overwrites anything, and an existing non-blank field always
        // wins.
        if (string.IsNullOrWhiteSpace(value)) return;
        if (fields.TryGetValue(key, out var cur) && !string.IsNullOrWhiteSpace(cur)) return;
        fields[key] = value.Trim();
    }
}
