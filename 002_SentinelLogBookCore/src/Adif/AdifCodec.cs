/*
 * Reads and writes ADIF text. Parse splits the text at the first <EOH> into header and body, then
 * splits the body at every <EOR>. Each piece goes to a walk over its UTF-8 bytes that reads
 * <NAME:LENGTH[:TYPE]>value tags, so lengths count bytes rather than chars. Serialization works
 * the other way from plain name/value dictionaries: it writes a byte count for each value and
 * starts with a generated header. ParseDateTime and IdentityFromFields turn a record's date, time,
 * call and mode fields into the key computed by QsoIdentity.Compute.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SentinelLogBook.Core.Adif;

/// <summary>
/// When produced by ParseFields, Name is uppercase. Length is the byte count declared in the tag,
/// which can exceed the bytes actually read when the value is cut off at the end of the chunk.
/// </summary>
public sealed record AdifField(string Name, string Value, string? TypeCode = null, int Length = 0);

public sealed class AdifRecord
{
    public List<AdifField> Fields { get; } = new();

    /// <summary>
    /// Keys are uppercased and the comparer ignores case, so a later field with the same name
    /// overwrites an earlier one.
    /// </summary>
    public Dictionary<string, string> AsDict()
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Fields) d[f.Name.ToUpperInvariant()] = f.Value;
        return d;
    }

    /// <summary>
    /// Scans every field without stopping, so when a name repeats the last match wins; the fallback
    /// is returned only when none matches.
    /// </summary>
    public string Get(string name, string fallback = "")
    {
        var key = name.ToUpperInvariant();
        var result = fallback;
        foreach (var f in Fields)
            if (f.Name.Equals(key, StringComparison.OrdinalIgnoreCase)) result = f.Value;
        return result;
    }
}

public sealed class AdifDocument
{
    public string HeaderText { get; set; } = "";
    public List<AdifField> HeaderFields { get; } = new();
    public List<AdifRecord> Records { get; } = new();
}

/// <summary>
/// Pure ADIF codec (byte-length-aware, UTF-8).
/// </summary>
public static class AdifCodec
{
    private static readonly Regex Eor = new("<EOR>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Eoh = new("<EOH>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static AdifDocument Parse(string text)
    {
        var doc = new AdifDocument();
        // Null, empty or whitespace-only input yields an empty document rather than an error.
        if (string.IsNullOrWhiteSpace(text)) return doc;

        var body = text;
        // Only the first <EOH>, in any case, ends the header, and the header text excludes that
        // tag; without one the whole text is read as records.
        var eohMatch = Eoh.Match(text);
        if (eohMatch.Success)
        {
            var headerPart = text[..eohMatch.Index];
            doc.HeaderText = headerPart;
            doc.HeaderFields.AddRange(ParseFieldsSafe(headerPart));
            body = text[(eohMatch.Index + eohMatch.Length)..];
        }

        // Text after the last <EOR> still becomes a record if it has fields, so a missing final
        // <EOR> does not drop the last record.
        var chunks = Eor.Split(body);
        foreach (var chunk in chunks)
        {
            // Blank pieces, such as whatever follows a trailing <EOR>, and pieces with no tag at
            // all are skipped.
            if (string.IsNullOrWhiteSpace(chunk) || !chunk.Contains('<')) continue;
            var fields = ParseFieldsSafe(chunk);
            if (fields.Count == 0) continue;
            var record = new AdifRecord();
            record.Fields.AddRange(fields);
            doc.Records.Add(record);
        }
        return doc;
    }

    /// <summary>
    /// Keeps one malformed chunk from aborting the whole parse; only the three listed exception
    /// types are caught.
    /// </summary>
    private static List<AdifField> ParseFieldsSafe(string chunk)
    {
        try { return ParseFields(chunk); }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or OverflowException or FormatException)
        {
            // Malformed chunk: treat it as having no fields.
            return new List<AdifField>();
        }
    }

    public static async Task WriteAsync(Stream stream, IEnumerable<IReadOnlyDictionary<string, string>> records, CancellationToken ct = default)
    {
        // leaveOpen keeps the caller's stream usable; disposing the writer at the end of the
        // method flushes the buffered text into it.
        await using var writer = new StreamWriter(stream, Encoding.UTF8, bufferSize: -1, leaveOpen: true);
        await writer.WriteAsync(DefaultHeader().AsMemory(), ct);
        foreach (var rec in records)
        {
            // Checked before each record, so cancellation stops between records, after the header
            // has already been written.
            ct.ThrowIfCancellationRequested();
            await writer.WriteAsync(SerializeRecord(rec).AsMemory(), ct);
        }
    }

    public static string Serialize(IEnumerable<IReadOnlyDictionary<string, string>> records, string? header = null)
    {
        var sb = new StringBuilder();
        // A null header falls back to the generated one with the current UTC timestamp; an empty
        // string writes no header at all.
        sb.Append(header ?? DefaultHeader());
        foreach (var rec in records) sb.Append(SerializeRecord(rec));
        return sb.ToString();
    }

    public static string SerializeRecord(IReadOnlyDictionary<string, string> fields)
    {
        var sb = new StringBuilder();
        foreach (var (key, value) in fields)
        {
            // Null or empty values are omitted, so a field is never written with length zero.
            if (string.IsNullOrEmpty(value)) continue;
            // The prefix counts UTF-8 bytes, not chars: "Jörg" is written as <NAME:5>Jörg because
            // ö takes two bytes.
            var byteLength = Encoding.UTF8.GetByteCount(value);
            sb.Append('<').Append(key.ToUpperInvariant()).Append(':').Append(byteLength).Append('>');
            sb.Append(value).Append(' ');
        }
        sb.Append("<EOR>\n");
        return sb.ToString();
    }

    /// <summary>
    /// The date must start with eight digits read as yyyyMMdd. Colons are removed from the time,
    /// which is then read in two-digit steps: "12:34" gives 12:34:00, "12" gives 12:00:00 and an
    /// empty time gives midnight. Any non-null result has a zero offset.
    /// </summary>
    public static DateTimeOffset? ParseDateTime(string? date, string? time)
    {
        var d = (date ?? "").Trim();
        var t = (time ?? "").Trim().Replace(":", "");
        if (d.Length < 8) return null;
        if (!int.TryParse(d.AsSpan(0, 8), NumberStyles.Integer, CultureInfo.InvariantCulture, out var yyyyMMdd)) return null;

        if (!int.TryParse(d.AsSpan(0, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out var yyyy)) return null;
        if (!int.TryParse(d.AsSpan(4, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var mm)) return null;
        if (!int.TryParse(d.AsSpan(6, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var dd)) return null;

        int hh = 0, mi = 0, ss = 0;
        if (t.Length >= 2 && !int.TryParse(t.AsSpan(0, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out hh)) return null;
        if (t.Length >= 4 && !int.TryParse(t.AsSpan(2, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out mi)) return null;
        if (t.Length >= 6 && !int.TryParse(t.AsSpan(4, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out ss)) return null;

        // Out-of-range parts such as month 13 or hour 25 make the constructor throw, and that
        // becomes null.
        try
        {
            return new DateTimeOffset(yyyy, mm, dd, hh, mi, ss, TimeSpan.Zero);
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    public static string? IdentityFromFields(IReadOnlyDictionary<string, string> fields, string? fallbackStation = null)
    {
        // The first non-blank of the three station keys wins, then the fallback, then an empty
        // string; lookups use the dictionary's own key comparer.
        var station = First(fields, "STATION_CALLSIGN", "OPERATOR", "APP_LOTW_OWNCALL") ?? fallbackStation ?? "";
        var call = First(fields, "CALL") ?? "";
        // A missing or unparseable date falls back to the current time, so such a record's
        // identity differs from call to call.
        var time = ParseDateTime(First(fields, "QSO_DATE"), First(fields, "TIME_ON")) ?? DateTimeOffset.UtcNow;
        var band = First(fields, "BAND") ?? "";
        var (mode, submode) = Radio.Modes.Normalize(First(fields, "MODE"), First(fields, "SUBMODE"));
        // A non-empty normalized submode takes the place of the mode in the identity.
        var modeFinal = string.IsNullOrEmpty(submode) ? mode : submode;
        var contactType = First(fields, "CONTEST_ID");

        return Identity.QsoIdentity.Compute(station, call, time, band, modeFinal, contactType);
    }

    private static string? First(IReadOnlyDictionary<string, string> fields, params string[] names)
    {
        foreach (var n in names)
            if (fields.TryGetValue(n, out var v) && !string.IsNullOrWhiteSpace(v)) return v;
        return null;
    }

    public static string DefaultHeader()
    {
        const string version = "1.5.74";
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd HHmmss", CultureInfo.InvariantCulture);
        // The tag lengths must match their values: the timestamp format yields 15 characters, and
        // the version length is computed from the constant.
        return "ADIF export from Sentinel LogBook\n" +
               $"<ADIF_VER:5>3.1.7 <PROGRAMID:15>SentinelLogBook <PROGRAMVERSION:{version.Length}>{version} <CREATED_TIMESTAMP:15>{stamp} <EOH>\n";
    }

    private static List<AdifField> ParseFields(string chunk)
    {
        // Byte-aware walk over UTF-8 encoded bytes: ADIF field lengths count bytes.
        var fields = new List<AdifField>();
        if (string.IsNullOrEmpty(chunk)) return fields;
        var bytes = Encoding.UTF8.GetBytes(chunk);
        int i = 0;
        int bytesLen = bytes.Length;
        // Each pass finds the next '<' from i and the first '>' after it; text between tags is
        // ignored. For example, "<CALL:5>DL1AB <BAND:3>20m" reads CALL from bytes 8 to 12, then
        // resumes at 13 and finds BAND.
        while (i < bytesLen)
        {
            int openIdx = IndexOfByte(bytes, (byte)'<', i);
            if (openIdx < 0) break;
            int closeIdx = IndexOfByte(bytes, (byte)'>', openIdx);
            if (closeIdx < 0) break;

            // The tag text is decoded as ASCII, so non-ASCII bytes in a tag become '?'.
            var content = Encoding.ASCII.GetString(bytes, openIdx + 1, closeIdx - openIdx - 1);
            var upper = content.ToUpperInvariant();
            if (upper == "EOR" || upper == "EOH") { i = closeIdx + 1; continue; }

            var parts = content.Split(':');
            // A tag whose length part is missing, non-numeric or negative, or whose name is empty,
            // is skipped and the scan continues after its '>'.
            if (parts.Length < 2 || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var length) || length < 0)
            {
                i = closeIdx + 1; continue;
            }
            var name = parts[0];
            if (string.IsNullOrEmpty(name)) { i = closeIdx + 1; continue; }
            var typeCode = parts.Length > 2 ? parts[2] : null;

            int valueStart = closeIdx + 1;
            int remaining = bytesLen - valueStart;
            // The read is clamped to the bytes left, so a length running past the end yields a
            // shorter value instead of an exception.
            int valueBytesLen = Math.Min(length, remaining);
            string value = Encoding.UTF8.GetString(bytes, valueStart, valueBytesLen);
            fields.Add(new AdifField(name.ToUpperInvariant(), value, typeCode, length));
            // Skipping the whole value by its byte count means a '<' or '>' inside a value is
            // never taken as a tag.
            i = valueStart + valueBytesLen;
        }
        return fields;
    }

    private static int IndexOfByte(byte[] bytes, byte wanted, int from)
    {
        for (int i = from; i < bytes.Length; i++)
            if (bytes[i] == wanted) return i;
        return -1;
    }
}
