/*
 * Parses three text forms of a callsign-prefix table into CtyPrefix and CtyException entities and
 * adds them to the database: a CSV with a quoted last field, a block format of colon-separated
 * headers followed by comma-separated aliases ending in ';', and XML. Each ingest entry point
 * passes its parsed rows to IngestPrefixesAsync, which drops prefixes already stored or repeated
 * in the batch and saves once. The XML path then deduplicates exception callsigns the same way and
 * saves them separately. Prefixes and callsigns are uppercased and cut to 16 characters, and
 * malformed XML yields nothing.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Data.Catalog;

/// <summary>Parsers + ingest for the prefix-resolution source.</summary>
public static class CtyIngest
{
    /// <summary>cty.csv: one prefix row per line; a leading '=' on the prefix is dropped and the quoted last field holds the alias list.</summary>
    public static Task<int> IngestCsvAsync(LogbookDbContext db, string csv, CancellationToken ct = default)
        => IngestPrefixesAsync(db, ParseCsv(csv), "cty.csv", ct);

    /// <summary>Country-Files cty.dat: primary … : / cq / itu / cont / lat / lon / tz / primary-prefix:, then aliases (=CALL, (cqz), [ituz], {cont}, <latlon>, ~tz~) + ';'.</summary>
    public static Task<int> IngestDatAsync(LogbookDbContext db, string dat, CancellationToken ct = default)
        => IngestPrefixesAsync(db, ParseDat(dat), "cty.dat", ct);

    /// <summary>cty.xml: <prefix call adif/> + <exception call adif …>.</summary>
    public static async Task<int> IngestXmlAsync(LogbookDbContext db, string xml, CancellationToken ct = default)
    {
        // Prefixes are saved first through the shared helper, so they are already committed if the
        // exception save that follows fails.
        var (exceptions, prefixes) = ParseXml(xml);
        var added = await IngestPrefixesAsync(db, prefixes, "cty.xml", ct);

        if (exceptions.Count > 0)
        {
            // Stored callsigns go into a case-insensitive set, and each new callsign is added to
            // it, so a callsign repeated within one document is inserted once.
            var existing = (await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToListAsync(db.CtyExceptions.Select(e => e.Callsign), ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var ec = 0;
            foreach (var e in exceptions)
            {
                if (string.IsNullOrEmpty(e.Callsign) || existing.Contains(e.Callsign)) continue;
                db.CtyExceptions.Add(e);
                existing.Add(e.Callsign);
                ec++;
            }
            if (ec > 0) await db.SaveChangesAsync(ct);
            // The returned count combines new prefixes and new exceptions.
            added += ec;
        }
        return added;
    }

    /// <summary>
    /// Every row in the list has its Source overwritten, including rows that are skipped. The
    /// method returns how many rows were newly added, and returns zero without querying when the
    /// list is empty.
    /// </summary>
    public static async Task<int> IngestPrefixesAsync(LogbookDbContext db, IReadOnlyList<CtyPrefix> prefixes, string source, CancellationToken ct)
    {
        if (prefixes.Count == 0) return 0;
        // Comparison ignores case, so "k1" and "K1" collide, and the first occurrence in the list
        // wins.
        var existing = (await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToListAsync(db.CtyPrefixes.Select(p => p.Prefix), ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var p in prefixes)
        {
            p.Source = source;
            if (existing.Contains(p.Prefix)) continue;
            db.CtyPrefixes.Add(p);   // filter is "not already present"
            existing.Add(p.Prefix);
            added++;
        }
        // A single SaveChangesAsync commits the whole batch.
        if (added > 0) await db.SaveChangesAsync(ct);
        return added;
    }

    // ── parsers ──

    public static List<CtyPrefix> ParseCsv(string csv)
    {
        var rows = new List<CtyPrefix>();
        // Only '\n' splits lines; the Trim below removes the '\r' that CRLF text leaves behind.
        foreach (var rawLine in (csv ?? "").Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var cols = SplitCsv(line);
            // Rows with fewer than seven fields are skipped.
            if (cols.Length < 7) continue;
            // A prefix such as "=K1ABC" becomes "K1ABC".
            var prefix = cols[0].Trim().TrimStart('=').ToUpperInvariant();
            if (prefix.Length == 0) continue;
            // Field order is prefix, entity, adif, continent, CQ zone, ITU zone. A failed parse
            // leaves 0, zones of 0 are stored as null, and adif stays 0.
            int.TryParse(cols.ElementAtOrDefault(2), out var adif);
            int.TryParse(cols.ElementAtOrDefault(4), out var cqz);
            int.TryParse(cols.ElementAtOrDefault(5), out var ituz);
            rows.Add(new CtyPrefix
            {
                Prefix = prefix.Length > 16 ? prefix[..16] : prefix,
                Adif = adif,
                Entity = cols.ElementAtOrDefault(1)?.Trim() ?? "",
                Cont = cols.ElementAtOrDefault(3)?.Trim() ?? "",
                Cqz = cqz != 0 ? cqz : null,
                Ituz = ituz != 0 ? ituz : null,
                Source = "cty.csv",
            });
        }
        return rows;
    }

    public static List<CtyPrefix> ParseDat(string text)
    {
        var rows = new List<CtyPrefix>();
        // The header is null between records, so alias lines that appear before any header or
        // after a ';' are ignored.
        Dictionary<string, object?>? header = null;
        var aliasTokens = new List<string>();
        foreach (var rawLine in (text ?? "").Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0) continue;
            // Any trimmed line ending in ':' starts a new record.
            if (line.EndsWith(':'))
            {
                // New entity header — flush the previous one's pending aliases first.
                if (header is not null) rows.AddRange(RowsFromDat(header, aliasTokens));
                // For "Name: 05: 08: NA: 1.0: 2.0: 3.0: AB:", the split gives the entity at index
                // 0, zones at 1 and 2, the continent at 3 and the primary "AB" at 7. Indices 4 to
                // 6 are not read.
                var h = line.Split(':');
                header = new Dictionary<string, object?> {
                    ["entity"] = h.ElementAtOrDefault(0)?.Trim() ?? "",
                    ["cqz"] = ParseInt(h.ElementAtOrDefault(1)),
                    ["ituz"] = ParseInt(h.ElementAtOrDefault(2)),
                    ["cont"] = (h.ElementAtOrDefault(3) ?? "").Trim().ToUpperInvariant(),
                    ["primary"] = (h.ElementAtOrDefault(7) ?? "").Trim().TrimEnd(':'),
                };
                aliasTokens = new List<string>();
                continue;
            }
            if (header is null) continue;
            // Alias lines: ; terminates the final line of the record.
            var terminator = line.EndsWith(';');
            var content = line.TrimEnd(';').Trim();
            // Tokens accumulate across several alias lines until the terminator.
            if (content.Length > 0) aliasTokens.AddRange(content.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            if (terminator) { rows.AddRange(RowsFromDat(header, aliasTokens)); header = null; aliasTokens = new(); }
        }
        // A record still open at the end of input is flushed even without a ';'.
        if (header is not null) rows.AddRange(RowsFromDat(header, aliasTokens));
        return rows;
    }

    public static (List<CtyException> Exceptions, List<CtyPrefix> Prefixes) ParseXml(string xml)
    {
        var exceptions = new List<CtyException>();
        var prefixes = new List<CtyPrefix>();
        XElement doc;
        // Malformed XML returns two empty lists.
        try { doc = XElement.Parse(xml); } catch (System.Xml.XmlException) { return (exceptions, prefixes); }

        // Elements at any depth match, and their names are compared case-insensitively.
        foreach (var node in doc.Descendants())
        {
            var name = node.Name.LocalName.ToLowerInvariant();
            if (name is not ("exception" or "prefix")) continue;
            // The call attribute is used, or the element's text when the attribute is absent.
            // Nodes without an integer adif attribute are dropped.
            var call = (Attr(node, "call") ?? node.Value ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(call) || !int.TryParse(Attr(node, "adif"), out var adif)) continue;
            if (name == "exception")
                exceptions.Add(new CtyException {
                    Callsign = call.Length > 16 ? call[..16] : call, Adif = adif,
                    Entity = Attr(node, "entity") ?? Attr(node, "name") ?? "",
                    Cont = (Attr(node, "cont") ?? "").ToUpperInvariant(),
                    Cqz = ParseInt(Attr(node, "cqz") ?? Attr(node, "cq")),
                    Ituz = ParseInt(Attr(node, "ituz") ?? Attr(node, "itu")),
                    Source = "cty.xml",
                });
            else
                prefixes.Add(new CtyPrefix {
                    Prefix = call.Length > 16 ? call[..16] : call, Adif = adif,
                    Entity = Attr(node, "entity") ?? Attr(node, "name") ?? "",
                    Cont = (Attr(node, "cont") ?? "").ToUpperInvariant(),
                    Cqz = ParseInt(Attr(node, "cqz") ?? Attr(node, "cq")),
                    Ituz = ParseInt(Attr(node, "ituz") ?? Attr(node, "itu")),
                    Source = "cty.xml",
                });
        }
        return (exceptions, prefixes);
    }

    /// <summary>Expand one .dat entity's pending alias tokens into DB rows (strip (cqz), [ituz], {cont}, <lat/lon>, ~tz~ qualifiers).</summary>
    private static IEnumerable<CtyPrefix> RowsFromDat(Dictionary<string, object?> header, List<string> tokens)
    {
        // No aliases → the primary prefix itself.
        if (tokens.Count == 0) tokens = new List<string> { (header["primary"] as string) ?? "" };
        // Each token yields one row that carries the header's entity, continent and zones.
        // Per-token qualifiers are discarded rather than applied.
        foreach (var rawToken in tokens)
        {
            // A leading '=' is removed, so a full-callsign alias is stored as an ordinary prefix.
            var token = rawToken.StartsWith('=') ? rawToken[1..] : rawToken;

            // Drop Country-Files inline qualifiers: (cqz) [ituz] {cont} <lat/lon> ~tz~
            var clean = Regex.Split(token, @"[\(\[\{<~]")[0].Trim().ToUpperInvariant();
            // "K1ABC(5)[8]" is cut at '(' to "K1ABC". A token that begins with a qualifier, such
            // as "(5)", becomes empty and is skipped.
            if (string.IsNullOrEmpty(clean)) continue;
            // Header values are read with 'as', so a zone that failed to parse stays null.
            yield return new CtyPrefix {
                Prefix = clean.Length > 16 ? clean[..16] : clean,
                Entity = header["entity"] as string ?? "", Cont = header["cont"] as string ?? "",
                Cqz = header["cqz"] as int?, Ituz = header["ituz"] as int?, Source = "cty.dat",
            };
        }
    }

    /// <summary>
    /// Attribute names match case-insensitively on their local name, the first match wins, and the
    /// result is null when none matches.
    /// </summary>
    private static string? Attr(XElement node, string name)
        => node.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>
    /// The text is trimmed and parsed with the invariant culture. Null, blank or non-numeric text
    /// gives null.
    /// </summary>
    private static int? ParseInt(string? text) => int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>cty.csv is a CSV whose last field is a quoted "a, b, c" list.</summary>
    private static string[] SplitCsv(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        var inQuotes = false;
        // Quote characters toggle the state and are never copied, so a doubled quote contributes
        // nothing.
        foreach (var ch in line)
        {
            if (ch == '"') { inQuotes = !inQuotes; continue; }
            if (ch == ',' && !inQuotes) { fields.Add(sb.ToString()); sb.Clear(); continue; }
            sb.Append(ch);
        }
        // The last field is always appended. a,"b, c",d gives ["a", "b, c", "d"], and a trailing
        // comma gives a trailing empty field.
        fields.Add(sb.ToString());
        return fields.ToArray();
    }
}
