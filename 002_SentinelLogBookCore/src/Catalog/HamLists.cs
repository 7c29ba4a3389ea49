/*
 * Supplies band and mode lists from an adif_search.json catalog, falling back to built-in tables
 * when the catalog yields nothing. Bands, Modes and ModeFilters each call Load once and keep the
 * array in a static field, so later edits to the file are not seen. Labeled re-reads the file on
 * every call. Load and Labeled walk Paths in order and stop at the first file whose group produces
 * at least one entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SentinelLogBook.Core.Radio;

namespace SentinelLogBook.Core.Catalog;

public static class HamLists
{
    private static string[]? _bands;
    private static string[]? _modes;
    private static string[]? _modeFilters;

    /// <summary>Band list from the search catalog, else the built-in band table order.</summary>
    public static IReadOnlyList<string> Bands()
    {
        // An empty array from a failed load is cached too, so the catalog is not re-read and the
        // fallback is rebuilt on each call.
        _bands ??= Load("bands");
        if (_bands.Length == 0)
            return Radio.Bands.Mhz.Select(b => b.Item1).ToArray();
        return _bands;
    }

    /// <summary>Catalog modes of kind "mode", else the built-in mode list.</summary>
    public static IReadOnlyList<string> Modes()
    {
        // Only rows whose kind equals "mode", ignoring case, are kept, and rows with no kind are
        // dropped.
        _modes ??= Load("modes", kind: "mode");
        if (_modes.Length == 0)
            return FallbackModes;
        return _modes;
    }

    /// <summary>Mode filter list: all catalog modes, else broad buckets plus the built-in modes.</summary>
    public static IReadOnlyList<string> ModeFilters()
    {
        // No kind filter is passed here, so every row in the modes group is included.
        _modeFilters ??= Load("modes");
        if (_modeFilters.Length == 0)
        {
            // The broad buckets come first in the list, followed by the built-in modes.
            var fb = new List<string> { "PHONE", "CW", "DATA" };
            fb.AddRange(FallbackModes);
            return fb.ToArray();
        }

        return _modeFilters;
    }

    /// <summary>
    /// Search catalog rows of a group as value/label pairs; the label falls back to the value.
    /// </summary>
    public static IReadOnlyList<(string Value, string Label)> Labeled(string group)
    {
        // The loop moves on to the next path when the file is missing, the JSON is malformed, the
        // group is absent or not an array, or the group has no usable rows.
        foreach (var path in Paths())
        {
            if (!File.Exists(path))
                continue;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (!doc.RootElement.TryGetProperty(group, out var arr) ||
                    arr.ValueKind != JsonValueKind.Array)
                    continue;
                var list = new List<(string, string)>();
                // Duplicates are matched ignoring case and the first spelling wins, so "ft8"
                // followed by "FT8" keeps only "ft8".
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var el in arr.EnumerateArray())
                {
                    var v = el.TryGetProperty("value", out var vEl) ? vEl.GetString() ?? "" : "";
                    if (string.IsNullOrWhiteSpace(v) || !seen.Add(v))
                        continue;
                    // A blank label, a non-string label or no label at all gives the value as the
                    // label.
                    var lab = el.TryGetProperty("label", out var lEl) ? vLabel(lEl) : v;
                    list.Add((v, string.IsNullOrWhiteSpace(lab) ? v : lab));
                }
                if (list.Count > 0)
                    return list;
            }
            catch (JsonException)
            {
                /* try next path */
            }
        }

        return Array.Empty<(string, string)>();
    }

    private static string vLabel(JsonElement el) =>
        el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "";

    private static string[] Load(string group, string? kind = null)
    {
        foreach (var path in Paths())
        {
            if (!File.Exists(path))
                continue;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (!doc.RootElement.TryGetProperty(group, out var arr) ||
                    arr.ValueKind != JsonValueKind.Array)
                    continue;
                var list = new List<string>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var el in arr.EnumerateArray())
                {
                    var v = el.TryGetProperty("value", out var vEl) ? vEl.GetString() ?? "" : "";
                    // The duplicate check runs before the kind filter. With
                    // {"value":"SSB","kind":"submode"} followed by {"value":"SSB","kind":"mode"},
                    // the first row claims "SSB" and the second is skipped, so SSB is left out of
                    // Modes.
                    if (string.IsNullOrWhiteSpace(v) || !seen.Add(v))
                        continue;
                    if (kind != null)
                    {
                        var k = el.TryGetProperty("kind", out var kEl) ? kEl.GetString() ?? "" : "";
                        if (!string.Equals(k, kind, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                    list.Add(v);
                }
                if (list.Count > 0)
                    return list.ToArray();
            }
            catch (JsonException)
            {
                /* try next path */
            }
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// The copy in the data directory is tried first, so it takes precedence over the catalog
    /// shipped beside the application.
    /// </summary>
    private static IEnumerable<string> Paths()
    {
        yield return Path.Combine(RuntimePaths.DataDir, "catalogs", "adif_search.json");
        yield return Path.Combine(AppContext.BaseDirectory, "data", "catalogs", "adif_search.json");
    }

    /// <summary>
    /// Used when the catalog has no usable modes, and returned to callers in this order.
    /// </summary>
    private static readonly string[] FallbackModes = new[]
    {
        "SSB", "USB", "LSB", "CW", "AM", "FM",
        "FT8", "FT4", "RTTY", "PSK31", "PSK63", "PSK125",
        "JT65", "JT9", "JT4", "Q65", "MSK144", "FSK441", "ISCAT", "T10", "WSPR", "OLIVIA",
        "CONTESTI", "MFSK", "MFSK16", "MFSK31", "MFSK64",
        "THOR", "THRB", "DOMINO", "HELL", "MT63",
        "PKT", "PACTOR", "WINMOR", "ARDOP", "VARA", "VARA HF", "VARA FM",
        "DIGITALVOICE", "DSTAR", "C4FM", "DMR", "YSF", "FREEDV", "CODEC2",
        "SSTV", "FAX", "ATV", "ROS", "OPERA", "CHIP", "CLO", "Q15", "V4", "VOI",
        "JS8", "FST4", "FST4W", "QRA64", "JT6M", "PKT",
        "RTTYM", "PAC", "PAX",
    };
}
