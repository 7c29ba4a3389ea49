using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace HamCommandCenter.Modules;

/// <summary>A downloaded ADIF record. Fields are keyed by their ADIF names, such as "call", "band"
/// and "mode".</summary>
public sealed class LogRecord
{
    /// <summary>
    /// Lookups ignore case, so a caller may ask for "CALL" or "call" and get the same value.
    /// </summary>
    readonly Dictionary<string, string> _fields;

    /// <remarks>
    /// Keys are folded: trimmed and lower-cased, and empty names are dropped. When two keys fold to
    /// the same name, the LAST occurrence wins.
    /// </remarks>
    public LogRecord(IReadOnlyDictionary<string, string> fields)
        => _fields = fields.GroupBy(kv => (kv.Key ?? "").Trim().ToLowerInvariant()).Where(g => g.Key.Length > 0)
                           .ToDictionary(g => g.Key, g => g.Last().Value ?? "", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The folded keys are exposed here, so callers see lower-cased, trimmed names rather than the
    /// names passed in.
    /// </summary>
    public IReadOnlyDictionary<string, string> Fields => _fields;

    /// <summary>The value of one ADIF field, "" when absent.</summary>
    public string this[string adif] => _fields.TryGetValue(adif ?? "", out var v) ? v : "";

    public string Call => this["call"];
    public string Band => this["band"];
    public string Mode => this["mode"];
    public string Submode => this["submode"];

    /// <summary>QSO_DATE + TIME_ON as a UTC instant; null when the date is missing or the value is
    /// unparseable. A missing or short TIME_ON is padded with zeros.</summary>
    public DateTimeOffset? StartUtc
    {
        get
        {
            // Padding before the length check keeps t at least six characters long, which the
            // range t[..6] needs.
            var d = this["qso_date"]; var t = this["time_on"].PadRight(6, '0');
            // A date that is not exactly eight characters yields null before any parsing is
            // attempted.
            if (d.Length != 8) return null;
            // Only the first six characters of TIME_ON are used, so a value like "1230" becomes
            // "123000" and seconds beyond six digits are ignored; the result is always UTC.
            return DateTimeOffset.TryParseExact(d + t[..6], "yyyyMMddHHmmss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var u)
                ? u : null;
        }
    }
}

/// <summary>
/// One contact, described once, in the engine's own terms.
/// </summary>
public sealed record QsoDraft
{
    public string Call { get; init; } = "";
    public string Grid { get; init; } = "";
    /// <summary>
    /// This is a whole number of hertz; for example 14.074 MHz is stored as 14074000.
    /// </summary>
    public long FreqHz { get; init; }              // the carrier that was heard, in Hz
    public string Mode { get; init; } = "";        // CW, FT8, VARA HF …
    public string RstSent { get; init; } = "";
    public string RstRcvd { get; init; } = "";
    public DateTimeOffset StartUtc { get; init; }
    public DateTimeOffset? EndUtc { get; init; }
    public string Name { get; init; } = "";
    public string Qth { get; init; } = "";
    public string Comment { get; init; } = "";
    public string TxPower { get; init; } = "";
    public string PropMode { get; init; } = "";
}

/// <summary>The outcome of handing a contact to a log, with a text for the operator.</summary>
public readonly record struct LogResult(LogStatus Status, string Text)
{
    /// <summary>True when logging is off, or the contact was written or queued.</summary>
    public bool Ok => Status is LogStatus.Off or LogStatus.Written or LogStatus.Queued;
    /// <summary>
    /// The text explains why logging is off, and Ok still reports true for this status.
    /// </summary>
    public static LogResult Off(string why) => new(LogStatus.Off, why);
}
