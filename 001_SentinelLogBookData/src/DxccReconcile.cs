using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core.Catalog;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Data;

// Settles each QSO's DXCC fields against the current CTY prefix and exception
// tables and the QSO's raw record. A QSO is written only when its fields
// change. When nothing changes, nothing is written.
public static class DxccReconcile
{
    // Settles the file's single organisation, if there is one. Opens a
    // context of its own and disposes it.
    public static async Task<int> ApplyFileAsync(string path, CancellationToken ct)
    {
        // Checked before opening, because OpenSqlite creates the folder and SQLite creates a
        // missing file, which would leave an empty logbook behind.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return 0;
        }

        await using var db = LogbookContextFactory.OpenSqlite(path);
        var organization = await OrganizationQuery.FindSoloAsync(db.Organizations.AsNoTracking(), ct);
        // With no single organisation nothing is read or written and the count is 0.
        return organization == null ? 0 : await ApplyAsync(db, organization.Id, ct);
    }

    public static async Task<int> ApplyAsync(LogbookDbContext db, Guid orgId, CancellationToken ct)
    {
        // Every QSO of the organisation, confirmed or not.
        var qsos = await db.Qsos.Include(q => q.Remote)
            .Where(q => q.OrganizationId == orgId)
            .ToListAsync(ct);

        // The tables are loaded once, so every QSO in this pass is decided against the same
        // snapshot.
        var prefixWindows = (await db.CtyPrefixes.AsNoTracking().ToListAsync(ct))
            .Select(e => new CtyPrefixWindow(e.Prefix, e.Adif, e.StartUtc, e.EndUtc))
            .ToList();
        var callWindows = (await db.CtyExceptions.AsNoTracking().ToListAsync(ct))
            .Select(e => new CtyCallWindow(e.Callsign, e.Adif, e.StartUtc, e.EndUtc))
            .ToList();

        var changed = new List<Guid>();
        foreach (var qso in qsos)
        {
            var decision = DxccMapper.Decide(
                qso.ContactedCall, qso.StartUtc, callWindows, prefixWindows);

            // What the QSO already carries. A number of zero or less counts
            // as none.
            var blocked = qso.Remote?.ResolutionBlocked ?? false;
            // For example, a Dxcc of 0 becomes null, so that QSO takes the nothing-carried path.
            int? carried = qso.Remote?.Dxcc is { } carriedAdif && carriedAdif > 0 ? carriedAdif : null;
            // Read from the raw record rather than Remote.Dxcc on purpose:
            // this is the number the record itself holds.
            int? adif = ReadAdif(qso.RawAdif);

            // An invalid decision is written unless the QSO is already
            // blocked without a number, so repeating it writes nothing.
            if (decision.Invalid)
            {
                // Only the blocked flag and the number are compared here, not the source.
                if (!blocked || carried != null)
                {
                    // A remote row is added only when a write follows, so a QSO that needs no
                    // change gets none.
                    qso.Remote ??= db.QsoRemotes.Add(new QsoRemote { QsoId = qso.Id }).Entity;
                    WriteInvalid(qso.Remote, decision);
                    changed.Add(qso.Id);
                }
                continue;
            }

            if (decision.Source == "maritime")
            {
                // Already marked maritime, blocked and without a number:
                // nothing to write.
                if (qso.Remote?.ResolutionSource == "maritime" && qso.Remote.Dxcc == null
                    && qso.Remote.ResolutionBlocked)
                {
                    continue;
                }

                qso.Remote ??= db.QsoRemotes.Add(new QsoRemote { QsoId = qso.Id }).Entity;
                WriteMaritime(qso.Remote);
                changed.Add(qso.Id);
                continue;
            }

            // A usable number in the raw record that the current table still
            // carries is taken, unless the QSO already carries it or the
            // decision should replace it.
            if (adif.HasValue && IsCurrent(adif.Value)
                && carried != adif.Value
                && !DxccMapper.ShouldReplaceFilled(qso.ContactedCall, decision, adif.Value))
            {
                // The raw record's number wins over the decision when the mapper does not ask to
                // replace it.
                qso.Remote ??= db.QsoRemotes.Add(new QsoRemote { QsoId = qso.Id }).Entity;
                WriteFromAdif(qso.Remote, adif.Value, qso.RawAdif);
                changed.Add(qso.Id);
                continue;
            }

            // The carried number already agrees with the decision.
            if (carried is int carried0 && DxccMapper.SameAs(decision, carried0, blocked))
            {
                continue;
            }

            // When a number is carried, Remote already exists, so this adds a row only on the
            // nothing-carried path.
            qso.Remote ??= db.QsoRemotes.Add(new QsoRemote { QsoId = qso.Id }).Entity;
            if (carried is { } carried1)
            {
                // A carried number is only replaced by a mapped decision
                // that should replace it.
                if (!decision.Unmapped && decision.Adif is { } decided
                    && DxccMapper.ShouldReplaceFilled(qso.ContactedCall, decision, carried1))
                {
                    WriteMapped(qso.Remote!, decision);
                    changed.Add(qso.Id);
                }
                // Otherwise the carried number stays, including when the decision is unmapped.
                continue;
            }

            // Nothing carried: apply the decision to a copy of the raw
            // record and take the fields from it when it yields a number.
            var fields = new Dictionary<string, string>(
                qso.RawAdif, StringComparer.OrdinalIgnoreCase);
            // CALL is set to the call the decision was made for, so the mapper and the decision
            // agree.
            fields["CALL"] = qso.ContactedCall;
            DxccMapper.ApplyTo(fields, decision);
            if (ReadAdif(fields) is { } filled)
            {
                WriteFromFields(qso.Remote!, fields);
                changed.Add(qso.Id);
            }
        }

        // With no change there is no confirmation query and no save.
        if (changed.Count == 0)
        {
            return 0;
        }

        // Club Log confirmations of the changed QSOs are dropped with the
        // numbers they were keyed to.
        var stale = await db.QsoConfirmations
            .Where(c => changed.Contains(c.QsoId) && c.Channel == "clublog")
            .ToListAsync(ct);
        // The removals and the remote writes go through one SaveChangesAsync, so they are stored
        // together.
        db.QsoConfirmations.RemoveRange(stale);
        await db.SaveChangesAsync(ct);
        // Logged only after the save succeeds.
        ActivityLog.Write("dxcc", $"reconcile n={changed.Count}");
        // The count is of changed QSOs, not of confirmations removed.
        return changed.Count;
    }

    // Clears the number and the fields derived from it and marks the QSO
    // blocked, keeping the decision's source.
    private static void WriteInvalid(QsoRemote remote, DxccDecision decision)
    {
        remote.Dxcc = null;
        remote.CountryName = "";
        remote.Cont = "";
        remote.Cqz = null;
        remote.Ituz = null;
        remote.ResolutionBlocked = true;
        remote.ResolutionSource = decision.Source;
    }

    // Clears the number and the fields derived from it and marks the QSO
    // blocked as maritime.
    private static void WriteMaritime(QsoRemote remote)
    {
        remote.Dxcc = null;
        remote.CountryName = "";
        remote.Cont = "";
        remote.Cqz = null;
        remote.Ituz = null;
        remote.ResolutionBlocked = true;
        remote.ResolutionSource = "maritime";
    }

    private static void WriteMapped(QsoRemote remote, DxccDecision decision)
    {
        remote.Dxcc = decision.Adif;
        remote.CountryName = decision.Name;
        remote.Cont = decision.Continent;
        remote.Cqz = decision.CqZone;
        remote.Ituz = decision.ItuZone;
        remote.ResolutionBlocked = false;
        remote.ResolutionSource = decision.Source;
    }

    // The raw record's number, with the country, continent and zones taken
    // from the dxcc table and, failing that, from the record.
    private static void WriteFromAdif(
        QsoRemote remote, int adif, IReadOnlyDictionary<string, string> fields)
    {
        var seed = DxccSeed.Find(adif);
        remote.Dxcc = adif;
        // Both spellings are tried because this dictionary's key comparison is not fixed here.
        remote.CountryName = seed?.Name ?? fields.GetValueOrDefault("COUNTRY")
                             ?? fields.GetValueOrDefault("country") ?? "";
        remote.Cont = seed?.Continent ?? fields.GetValueOrDefault("CONT") ?? "";
        // Zones come only from the table, so an adif the table lacks leaves both zones null.
        remote.Cqz = seed?.CqZone;
        remote.Ituz = seed?.ItuZone;
        remote.ResolutionBlocked = false;
        remote.ResolutionSource = "adif";
    }

    // The raw record after the mapper writes its own fields over it.
    private static void WriteFromFields(QsoRemote remote, Dictionary<string, string> fields)
    {
        remote.Dxcc = ReadAdif(fields);
        remote.CountryName = fields.GetValueOrDefault("COUNTRY") ?? "";
        remote.Cont = fields.GetValueOrDefault("CONT") ?? "";
        remote.Cqz = ReadZone(fields, "CQZ");
        remote.Ituz = ReadZone(fields, "ITUZ");
        // Blocked only for the marker "invalid" in any case; the source keeps the marker as
        // written, or "" when it is absent.
        remote.ResolutionBlocked = string.Equals(fields.GetValueOrDefault("APP_SENTINEL_DXCC"),
            "invalid", StringComparison.OrdinalIgnoreCase);
        remote.ResolutionSource = fields.GetValueOrDefault("APP_SENTINEL_DXCC") ?? "";
    }

    private static int? ReadAdif(IReadOnlyDictionary<string, string> fields)
    {
        // Upper case first, then lower case, for dictionaries that compare keys exactly.
        if (!fields.TryGetValue("DXCC", out var value))
        {
            fields.TryGetValue("dxcc", out value);
        }
        // int.Parse runs only on values UsableAdif accepts, and uses the invariant culture so the
        // machine's culture plays no part.
        return value != null && DxccMapper.UsableAdif(value)
            ? int.Parse(value, CultureInfo.InvariantCulture) : null;
    }

    private static int? ReadZone(Dictionary<string, string> fields, string key)
        => fields.TryGetValue(key, out var value)
           && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var zone)
            ? zone : null;

    // An entry the dxcc table still carries and does not mark deleted.
    private static bool IsCurrent(int adif)
    {
        var seed = DxccSeed.Find(adif);
        // A number the table lacks is not current, nor is one flagged deleted either way.
        return seed is { Deleted: false } and { Status: not "deleted" };
    }
}
