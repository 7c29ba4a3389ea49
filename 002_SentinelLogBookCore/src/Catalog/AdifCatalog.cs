/*
 * Resolves adif_search.json by trying the data directory first and then the copy under the
 * program's base directory. If neither exists, both methods return an anonymous object with ok =
 * false instead of throwing. Load returns the whole parsed document. Search walks each top-level
 * array and matches entry values and labels against the query. The file is re-read and re-parsed
 * on every call, and nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SentinelLogBook.Core.Catalog;

/// <summary>
/// Read-only access to the ADIF search catalog (adif_search.json), looked up
/// in the data directory first and beside the program second.
/// </summary>
public static class AdifCatalog
{
    /// <summary>The whole catalog, deserialized as it is stored.</summary>
    public static object Load()
    {
        var path = Path.Combine(RuntimePaths.DataDir, "catalogs", "adif_search.json");
        // The data-directory copy wins; the bundled copy is only consulted when it is absent.
        if (!File.Exists(path))
        {
            path = Path.Combine(AppContext.BaseDirectory, "data", "catalogs", "adif_search.json");
        }

        if (!File.Exists(path))
        {
            return new { ok = false, error = "adif_search.json missing" };
        }

        using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
        // The result is deserialized from the raw text, so it does not depend on doc, which is
        // disposed on return.
        return System.Text.Json.JsonSerializer.Deserialize<object>(doc.RootElement.GetRawText()) ?? new { };
    }

    /// <summary>Case-insensitive substring search over values and labels, at most <paramref name="limit"/> results.</summary>
    public static object Search(string? query, int limit = 40)
    {
        var path = Path.Combine(RuntimePaths.DataDir, "catalogs", "adif_search.json");
        if (!File.Exists(path))
        {
            path = Path.Combine(AppContext.BaseDirectory, "data", "catalogs", "adif_search.json");
        }

        if (!File.Exists(path))
        {
            return new { ok = false, results = Array.Empty<object>() };
        }

        using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
        // An empty or null query matches every entry, so Search returns the first limit entries in
        // file order.
        var q = (query ?? "").Trim();
        var results = new List<object>();
        foreach (var field in doc.RootElement.EnumerateObject())
        {
            if (field.Value.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                continue;
            }

            foreach (var entry in field.Value.EnumerateArray())
            {
                // Entries without a "value" property use their whole JSON text, such as a bare
                // string, as the value; the label falls back to that value.
                var value = entry.TryGetProperty("value", out var v) ? v.GetString() ?? "" : entry.ToString();
                var label = entry.TryGetProperty("label", out var l) ? l.GetString() ?? value : value;
                if (q.Length == 0 || value.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || label.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    results.Add(new { field = field.Name, value, label });
                    // The count is checked after adding, so a limit of 0 or less still yields one
                    // match.
                    if (results.Count >= limit)
                    {
                        return new { ok = true, results };
                    }
                }
            }
        }

        return new { ok = true, results };
    }
}
