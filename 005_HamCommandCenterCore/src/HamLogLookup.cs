/*
 * Turns a callsign lookup response into one flat dictionary and serialises it to JSON. FlattenJson
 * answers an empty or unparsable body with an ok=false reply that carries the requested call and
 * the text hook's result for the empty-lookup key. Otherwise Flatten reads each value from the top
 * level first, then from a nested "fields" object, and fills the remaining gaps from a nested
 * "dxcc" object. Str does every read, turning strings, numbers and booleans into trimmed text.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace HamCommandCenter.Core;

/// <summary>
/// Flattens a log lookup body into LORRALOR's normalised shape. The logbook may
/// return callsign data either flat, under a fields object, or with entity
/// data under a dxcc object.
/// </summary>
public static class HamLogLookup
{
    public static string FlattenJson(string body, string call)
    {
        // A null call becomes "", and " dl1abc " becomes "DL1ABC", so every reply carries an
        // upper-case call.
        call = (call ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(body))
            return JsonSerializer.Serialize(new { ok = false, call, hint = LogText.T("core.hamLookupEmpty") }, BookNet.Json);
        try
        {
            // The document is disposed on return, so Flatten copies everything out as strings,
            // doubles or bools first.
            using var doc = JsonDocument.Parse(body);
            return JsonSerializer.Serialize(Flatten(doc.RootElement, call), BookNet.Json);
        }
        catch (JsonException)
        {
            // Only JSON syntax errors are caught, and they get the same reply as an empty body, so
            // a caller cannot tell the two apart.
            return JsonSerializer.Serialize(new { ok = false, call, hint = LogText.T("core.hamLookupEmpty") }, BookNet.Json);
        }
    }

    public static Dictionary<string, object?> Flatten(JsonElement root, string call)
    {
        var fields = Obj(root, "fields");
        // Keys are tried in order, each at the top level before "fields". With root
        // {"city":"Bonn"} and fields {"qth":"Köln"}, Pick(["qth","city"]) returns "Köln", because
        // "qth" is tried in both places before "city".
        string Pick(string[] keys)
        {
            foreach (var key in keys)
            {
                var value = Str(root, key);
                if (value.Length > 0) return value;
                if (fields is { } field)
                {
                    value = Str(field, key);
                    if (value.Length > 0) return value;
                }
            }
            return "";
        }

        var dxcc = Obj(root, "dxcc");
        var name = Pick(["name"]);
        var qth = Pick(["qth", "city"]);
        var grid = Pick(["grid", "gridsquare"]).ToUpperInvariant();
        var country = Pick(["country", "entity", "land"]);
        var state = Pick(["state"]);
        var cont = Pick(["continent", "cont"]);
        var cqz = Pick(["cqz", "cqzone", "cq"]);
        var ituz = Pick(["ituz", "ituzone", "itu"]);
        var dxccNum = Pick(["dxcc"]);
        var iota = Pick(["iota"]);
        var cnty = Pick(["county", "cnty"]);
        var qslVia = Pick(["qslmgr", "qslVia", "qsl_via"]);
        var lat = Pick(["lat", "latitude"]);
        var lon = Pick(["lon", "longitude"]);
        var source = Pick(["source"]);
        var hint = Pick(["hint"]);
        // Falls back to the requested call when the body names none, and is upper-cased either
        // way.
        var called = Pick(["call"]);
        if (called.Length == 0) called = call;
        called = called.Trim().ToUpperInvariant();

        // The entity object only fills values that are still empty, and its presence alone sets
        // the source to "sentinel".
        if (dxcc is { } entity)
        {
            if (country.Length == 0) country = Str(entity, "name");
            if (cont.Length == 0) cont = Str(entity, "continent", "cont");
            // Num is plain Str, so a number 14 comes back as the text "14".
            if (cqz.Length == 0) cqz = Num(entity, "cqZone", "cqz", "cqzone");
            if (ituz.Length == 0) ituz = Num(entity, "ituZone", "ituz", "ituzone");
            if (dxccNum.Length == 0) dxccNum = Num(entity, "adif", "dxcc");
            if (source.Length == 0) source = "sentinel";
        }

        // Only a literal JSON true under "ok" counts, not the string "true". Short-circuiting
        // keeps Flag from running on a non-object root, where TryGetProperty would throw.
        var ok = root.ValueKind == JsonValueKind.Object
                 && (Flag(root, "ok") || name.Length > 0 || grid.Length > 0 || country.Length > 0);
        if (source.Length == 0 && ok) source = "sentinel";

        // Keys match case-insensitively. The continent/cont and county/cnty pairs repeat the same
        // value, and configured is always true.
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["ok"] = ok,
            ["call"] = called,
            ["name"] = EmptyToNull(name),
            ["qth"] = EmptyToNull(qth),
            ["grid"] = EmptyToNull(grid),
            ["country"] = EmptyToNull(country),
            ["state"] = EmptyToNull(state),
            ["continent"] = EmptyToNull(cont),
            ["cont"] = EmptyToNull(cont),
            ["cqz"] = EmptyToNull(cqz),
            ["ituz"] = EmptyToNull(ituz),
            ["dxcc"] = EmptyToNull(dxccNum),
            ["iota"] = EmptyToNull(iota),
            ["county"] = EmptyToNull(cnty),
            ["cnty"] = EmptyToNull(cnty),
            ["qslVia"] = EmptyToNull(qslVia),
            ["lat"] = ParseCoord(lat),
            ["lon"] = ParseCoord(lon),
            ["source"] = EmptyToNull(source),
            ["hint"] = EmptyToNull(hint),
            ["configured"] = true,
        };
    }

    /// <summary>
    /// Gives null when the property is missing or is not an object, for example null or an array.
    /// </summary>
    private static JsonElement? Obj(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var node)
        && node.ValueKind == JsonValueKind.Object ? node : null;

    private static bool Flag(JsonElement root, string name) =>
        root.TryGetProperty(name, out var node) && node.ValueKind == JsonValueKind.True;

    private static string Str(JsonElement root, params string[] names)
    {
        if (root.ValueKind != JsonValueKind.Object) return "";
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var node)) continue;
            // Null, arrays and objects give "", so the next name is tried. Numbers keep their raw
            // JSON text.
            var text = node.ValueKind switch
            {
                JsonValueKind.String => node.GetString() ?? "",
                JsonValueKind.Number => node.ToString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => "",
            };
            text = text.Trim();
            if (text.Length > 0) return text;
        }
        return "";
    }

    private static string Num(JsonElement root, params string[] names) => Str(root, names);

    /// <summary>
    /// Uses the invariant culture, so "50,7" fails to parse and gives null. Anything within
    /// 0.000001 of zero also gives null, so a 0/0 position reads as unknown.
    /// </summary>
    private static object? ParseCoord(string raw) =>
        double.TryParse(raw, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var value)
        && Math.Abs(value) > 0.000001 ? value : null;

    /// <summary>
    /// Turns whitespace-only text into null as well, so such fields serialise as null.
    /// </summary>
    private static string? EmptyToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
