using System;
using System.IO;

namespace HamCommandCenter.Core;

/// <summary>
/// LORRALOR's local QSO cache: identity-keyed upserts, so a re-sent QSO stays one
/// row, plus ADIF import and export.
/// </summary>
public sealed class LocalBook
{
    private readonly IBookStore _cache;

    /// <summary>
    /// The store owns all persistence. This class only validates rows and chooses their keys.
    /// </summary>
    public LocalBook(IBookStore cache) => _cache = cache;

    public int Count => _cache.StationQsoCount();

    public int PendingCount => _cache.PendingStationCount();

    public System.Collections.Generic.List<HamLogRow> Recent(int limit) => _cache.RecentStationQsos(limit);

    /// <summary>The rows still owed to the live book, with their idempotency keys.</summary>
    public System.Collections.Generic.List<(string Idem, System.Collections.Generic.Dictionary<string, string> Fields)>
        Pending(int limit) => _cache.PendingStationQsos(limit);

    /// <summary>Every cached row as plain ADIF field maps.</summary>
    public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>
        AllFields(int limit) => _cache.AllStationFields(limit);

    /// <summary>Every cached row.</summary>
    public System.Collections.Generic.List<HamLogRow> AllRows(int limit) => _cache.AllStationRows(limit);

    /// <summary>
    /// hamOk records whether the live book already has the row. False keeps it pending.
    /// </summary>
    public void Upsert(string idem, System.Collections.Generic.IReadOnlyDictionary<string, string> fields, bool hamOk)
        => _cache.UpsertStationQso(idem, fields, hamOk);

    public void MarkOk(string idem) => _cache.MarkStationOk(idem);

    /// <summary>ADIF import: every record with a CALL, date and time lands in the cache,
    /// keyed the same way as the live book so a later live row merges, not doubles.</summary>
    public bool TryImport(string? path, out string message)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            message = LogText.T("log.importMissing");
            return false;
        }

        string text;
        try
        {
            // Read errors become a failed import, with the exception text as the message.
            text = AdifIo.ReadAdifFile(path);
        }
        catch (Exception e)
        {
            message = e.Message;
            return false;
        }

        var rows = new System.Collections.Generic.List<(string, System.Collections.Generic.IReadOnlyDictionary<string, string>, bool)>();
        foreach (var fields in AdifIo.ParseAdifRecords(text))
        {
            var norm = AdifFields.Normalize(fields);
            var call = norm.TryGetValue("CALL", out var c) ? c.Trim().ToUpperInvariant() : "";
            var date = norm.TryGetValue("QSO_DATE", out var d) ? d.Trim() : "";
            var time = norm.TryGetValue("TIME_ON", out var t) ? t.Trim() : "";
            // A record needs a CALL, a date of at least 8 characters and a time of at least 4
            // characters. Anything shorter is skipped silently.
            if (call.Length == 0 || date.Length < 8 || time.Length < 4) continue;
            norm["CALL"] = call;
            // Short times are padded to six digits before keying, so "1230" becomes "123000" and
            // matches the same QSO logged with seconds.
            if (time.Length < 6) norm["TIME_ON"] = time.PadRight(6, '0');
            // Imported rows are stored as not yet sent to the live book, so they count as pending.
            rows.Add((AdifIo.KeyFor(norm), norm, false));
        }

        if (rows.Count == 0)
        {
            message = LogText.T("log.importEmpty");
            return false;
        }

        // The whole file goes to the store in one batch, and only after every record has been
        // checked.
        _cache.UpsertStationQsos(rows);
        message = LogText.T("log.importOk", rows.Count);
        return true;
    }

    /// <summary>ADIF export of the whole local book, pending rows included.</summary>
    public string Export(string? path, string stationCallsign)
        => AdifIo.Write(path!, _cache.AllStationFields(0), stationCallsign);

    /// <summary>Adopt rows from the live book into the cache as already sent.</summary>
    public void Ingest(System.Collections.Generic.IEnumerable<HamLogRow> rows)
    {
        var batch = new System.Collections.Generic.List<(string, System.Collections.Generic.IReadOnlyDictionary<string, string>, bool)>();
        foreach (var row in rows)
        {
            var fields = AdifIo.FieldsFromRow(row);
            var call = fields.TryGetValue("CALL", out var c) ? c : "";
            var date = fields.TryGetValue("QSO_DATE", out var d) ? d : "";
            var time = fields.TryGetValue("TIME_ON", out var t) ? t : "";
            // No trimming or padding here. Rows are keyed exactly as FieldsFromRow returns them.
            if (call.Length == 0 || date.Length == 0 || time.Length == 0) continue;
            // true marks the row as already in the live book, so it never becomes pending.
            batch.Add((AdifIo.KeyFor(fields), fields, true));
        }
        // The store is not called when nothing qualifies.
        if (batch.Count > 0) _cache.UpsertStationQsos(batch);
    }
}
