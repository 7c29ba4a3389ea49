/*
 * Stores and queries contact records (QSOs) with raw SQL through Dapper, keeping the qsos row, its
 * qso_remote location row, program references, QSL confirmations, contest exchanges, a full-text
 * entry and an audit row in step. UpsertAsync derives an identity key from callsigns, start time,
 * band, mode and contest, finds an existing row by key or by a looser call/band/time/mode-group
 * match, then inserts or merges field by field. Search, count and export share one filter builder
 * that appends AND clauses to a base query, then load child rows in batches by QSO id. Every
 * command goes through Cmd, which binds Guids as bytes and attaches the current transaction, so
 * work inside InTxAsync, nested calls included, commits or rolls back as one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using SentinelLogBook.Core.Adif;
using SentinelLogBook.Core.Awards;
using SentinelLogBook.Core.Identity;
using SentinelLogBook.Core.Radio;
using SentinelLogBook.Data.Search;

namespace SentinelLogBook.Data.HotPath;

/// <summary>
/// Raw-SQL QSO operations (Dapper), no IQueryable translation.
/// </summary>
public sealed class QsoHotPath
{
    /// <summary>
    /// Base list query for SearchAsync. It already ends in a WHERE clause, so every filter is
    /// appended as an " AND ..." fragment. The LEFT JOIN keeps QSOs that have no qso_remote row;
    /// their remote columns then read as null.
    /// </summary>
    private const string SearchSelect = "SELECT q.Id, q.StartUtc, q.ContactedCall, q.Band, q.Mode, q.FreqHz, q.RstSent, q.RstRcvd, q.Name, q.Qth, q.Comment, q.Source, q.SatName, q.IdentityKey, r.CountryName, r.Gridsquare, r.Iota FROM qsos q LEFT JOIN qso_remote r ON r.QsoId = q.Id WHERE q.OrganizationId = @Org";

    /// <summary>
    /// One connection is used for every command this instance issues, both reads and writes.
    /// </summary>
    private readonly IDbConnection _conn;
    /// <summary>
    /// Provider name, passed on to FtsIndex and checked by ApplyCallbookFilter to choose between
    /// PostgreSQL and SQLite string functions.
    /// </summary>
    private readonly string _provider;
    /// <summary>
    /// The transaction currently in force, or null outside InTxAsync. It belongs to the instance,
    /// so every command built through Cmd while it is set runs inside it, whichever method issued
    /// the command.
    /// </summary>
    private IDbTransaction? _tx;

    public QsoHotPath(IDbConnection conn, string provider)
    {
        // Runs on every construction, before this instance issues any command.
        SqliteTypeHandlers.Register();
        _conn = conn;
        _provider = provider;
    }

    /// <summary>
    /// Every command in the class is built here. Arguments pass through Bind, and the current _tx
    /// is attached so statements issued during a unit of work share its transaction. Buffered makes
    /// Dapper read all result rows into memory before the call returns.
    /// </summary>
    private CommandDefinition Cmd(string sql, object? args = null, System.Threading.CancellationToken cancellationToken = default)
        => new(sql, Bind(args), _tx, flags: CommandFlags.Buffered, cancellationToken: cancellationToken);

    /// <summary>
    /// SQLite needs Binary, not char: bind a Guid as byte[] and expand Guid lists to byte[][].
    /// </summary>
    private static object? Bind(object? args)
    {
        // A DynamicParameters object is passed through untouched. Callers that build one, such as
        // SearchAsync and CountFilteredAsync, must bind Guids as byte[] themselves, which is why
        // they add Org with DbType.Binary. Null passes through and means the command has no
        // parameters.
        if (args is null || args is DynamicParameters) return args;
        var dp = new DynamicParameters();
        // Each public property of the argument object becomes a parameter with the same name. For
        // example, new { Org = id } becomes @Org, bound as a 16-byte blob.
        foreach (var prop in args.GetType().GetProperties())
        {
            var raw = prop.GetValue(args);
            switch (raw)
            {
                case Guid g:
                    // ToByteArray uses .NET's own byte order for Guids. Keys stored in the
                    // database must have been written the same way for equality and IN comparisons
                    // to match.
                    dp.Add(prop.Name, g.ToByteArray(), DbType.Binary);
                    break;
                // An array of Guids becomes an array of byte arrays. When such a parameter appears
                // as "IN @Name", Dapper expands it into one parameter per element.
                case Guid[] gs:
                    dp.Add(prop.Name, gs.Select(x => x.ToByteArray()).ToArray());
                    break;
                // Covers other Guid sequences such as the HashSet or List a caller may pass,
                // turning them into byte[][] in the same way as arrays.
                case IEnumerable<Guid> ge:
                    dp.Add(prop.Name, ge.Select(x => x.ToByteArray()).ToArray());
                    break;
                default:
                    // Any other value, including null, strings and byte[][] built by callers, is
                    // handed to Dapper unchanged, and Dapper infers its database type.
                    dp.Add(prop.Name, raw);
                    break;
            }
        }
        return dp;
    }

    /// <summary>
    /// Run multi-step mutations inside one transaction. Joins the transaction a caller already holds.
    /// </summary>
    public Task<T> RunInTxAsync<T>(Func<Task<T>> work) => InTxAsync(work);

    /// <summary>
    /// The outermost call owns the transaction. A call made while _tx is already set (for example
    /// UpsertAsync inside RunInTxAsync work) just runs its work and leaves commit or rollback to
    /// the owner, so everything done inside is one atomic unit.
    /// </summary>
    private async Task<T> InTxAsync<T>(Func<Task<T>> work)
    {
        bool owns = _tx is null;
        if (owns)
        {
            // BeginTransaction needs an open connection. The connection is opened on demand here
            // and is not closed afterwards.
            if (_conn.State != ConnectionState.Open) _conn.Open();
            _tx = _conn.BeginTransaction();
        }
        try
        {
            // The work runs with _tx set, so every Cmd it builds picks up the transaction.
            var result = await work();
            if (owns)
            {
                // Commit, then dispose, then clear the field, so the next call on this instance
                // starts a fresh transaction instead of reusing a finished one.
                _tx!.Commit();
                _tx.Dispose();
                _tx = null;
            }
            return result;
        }
        catch
        {
            // Only the owner rolls back. A nested call rethrows untouched, so the owner's rollback
            // also undoes everything done before the nested call started.
            if (owns && _tx is not null)
            {
                // An exception from Rollback is swallowed so that the exception rethrown below is
                // still the one that came from the work.
                try { _tx!.Rollback(); } catch { /* connection may be gone */ }
                _tx.Dispose();
                _tx = null;
            }
            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    // ── upsert (identity merge) ─────────────────────────────────────────
    public async Task<IngestResult> UpsertAsync(Guid orgId, Guid logbookId, IReadOnlyDictionary<string, string> fields,
        string source, System.Threading.CancellationToken ct = default, bool confirmationsOnly = false, Guid? sourceLogId = null)
    {
        // Returns "inserted", "updated" or "skipped" together with the id, identity key and
        // contacted call. Callsigns are trimmed and uppercased. The station call falls back from
        // STATION_CALLSIGN to OPERATOR, and then to an empty string.
        string contacted = (Get(fields, "CALL") ?? "").Trim().ToUpperInvariant();
        string station = (Get(fields, "STATION_CALLSIGN") ?? Get(fields, "OPERATOR") ?? "").Trim().ToUpperInvariant();
        // A missing or unparseable date and time throws before any transaction is opened, so
        // nothing is written for that record.
        DateTimeOffset start = AdifCodec.ParseDateTime(Get(fields, "QSO_DATE"), Get(fields, "TIME_ON"))
            ?? throw new InvalidOperationException("QSO_DATE/TIME_ON required");
        var (mode, submode) = Modes.Normalize(Get(fields, "MODE"), Get(fields, "SUBMODE"));
        string group = Modes.Group(mode, submode);
        // The band comes from BAND, with the FREQ text (or FREQUENCY when FREQ is absent) as a
        // second input to the canonicalizer.
        string band = Bands.Canonical(Get(fields, "BAND"), FreqText(fields));
        string contest = (Get(fields, "CONTEST_ID") ?? "").Trim().ToUpperInvariant();
        // The key prefers the submode. With MODE=MFSK and SUBMODE=FT4 the primary key is built
        // with FT4, and the check below also adds a key built with MFSK, so a row stored under
        // either mode name still matches.
        var modeForKey = string.IsNullOrEmpty(submode) ? mode : submode;
        string key = QsoIdentity.Compute(station, contacted, start, band, modeForKey, contest);
        var possibles = QsoIdentity.PossibleKeys(station, contacted, start, band, modeForKey, group, contest);
        if (!modeForKey.Equals(mode, StringComparison.OrdinalIgnoreCase))
            possibles.Add(QsoIdentity.Compute(station, contacted, start, band, mode, contest));

        // The lookup, the insert or merge, the child-table writes, the full-text entry and the
        // audit row all share one transaction. A failure in any step also rolls back the QSO row.
        return await InTxAsync(async () =>
        {
            // Lookup order: first an exact match on any candidate identity key, then
            // FindMatchAsync's looser match on call, band, time tolerance and mode group.
            Guid? existing = await FindExistingAsync(orgId, possibles, ct);
            existing ??= await FindMatchAsync(orgId, fields, ct);
            // In confirmations-only mode an unmatched record writes nothing and returns "skipped"
            // with a null id. The transaction this call opened then commits with no changes.
            if (confirmationsOnly && existing is null)
                return new IngestResult("skipped", null, key, contacted);
            Guid id = existing ?? Guid.NewGuid();
            var now = DateTimeOffset.UtcNow;
            // JSON of the incoming fields only. On the update path it is replaced by the merged
            // JSON further down.
            string raw = JsonSerializer.Serialize(fields);
            long? freq = Bands.ToHz(FreqText(fields));
            // The receive frequency and receive band come from FREQ_RX, or from FREQUENCY_RX when
            // FREQ_RX is absent.
            long? freqRx = Bands.ToHz(FreqText(fields, "FREQ_RX", "FREQUENCY_RX"));
            string bandRx = Bands.Canonical(Get(fields, "BAND_RX"), FreqText(fields, "FREQ_RX", "FREQUENCY_RX"));
            string prop = Get(fields, "PROP_MODE") ?? "";
            string sat = Get(fields, "SAT_NAME") ?? "";
            string satMode = Get(fields, "SAT_MODE") ?? "";
            string country = Get(fields, "COUNTRY") ?? "";
            int? dxcc = ParseInt(Get(fields, "DXCC"));
            // STATE and GRIDSQUARE are uppercased before they are stored. Free-text fields such as
            // NAME and QTH keep their case.
            string state = (Get(fields, "STATE") ?? "").ToUpperInvariant();
            string grid = (Get(fields, "GRIDSQUARE") ?? "").ToUpperInvariant();
            string name = Get(fields, "NAME") ?? "";
            string qth = Get(fields, "QTH") ?? "";
            string comment = Get(fields, "COMMENT") ?? "";
            string rstS = Get(fields, "RST_SENT") ?? "";
            string rstR = Get(fields, "RST_RCVD") ?? "";

            // New contact: write the qsos row and its qso_remote row. Existing contact: merge into
            // what is stored.
            if (existing is null)
            {
                // CreatedAt and UpdatedAt both get the same timestamp, and Extra starts as an
                // empty JSON object. OperatorCall comes from OPERATOR only, not from the station
                // fallback. Complete defaults to "Y" when QSO_COMPLETE is absent.
                await _conn.ExecuteAsync(Cmd("""
INSERT INTO qsos (Id, OrganizationId, LogbookId, StationCallsign, OperatorCall, ContactedCall, ContactedOp,
    StartUtc, EndUtc, Band, FreqHz, BandRx, FreqRxHz, Mode, Submode, ModeGroup, RstSent, RstRcvd, RstKind,
    TxPwrW, RxPwrW, PropMode, SatName, SatMode, Complete, Comment, Name, Qth, DistanceKm, AntAz, AntEl, AIndex, Sfi,
    IdentityKey, Source, RawAdif, Extra, CreatedAt, UpdatedAt, SourceLogId, QslVia, Notes, MyGrid, MyDxcc)
VALUES (@Id, @Org, @Log, @Station, @Op, @Call, @Cop, @Start, @End, @Band, @Freq, @BandRx, @FreqRx,
    @Mode, @Sub, @Group, @RstS, @RstR, @RstK, @Tx, @Rx, @Prop, @Sat, @SatMode, @Complete, @Comment,
    @Name, @Qth, @Distance, @Az, @El, @AIndex, @Sfi, @Key, @Source, @Raw, '{}', @Now, @Now, @SourceLogId,
    @QslVia, @Notes, @MyGrid, @MyDxcc);
""", new { Id = id, Org = orgId, Log = logbookId, Station = station, Op = (Get(fields, "OPERATOR") ?? "").ToUpperInvariant(),
        Call = contacted, Cop = (Get(fields, "CONTACTED_OP") ?? "").ToUpperInvariant(), Start = start,
        End = AdifCodec.ParseDateTime(Get(fields, "QSO_DATE_OFF"), Get(fields, "TIME_OFF")),
        Band = band, Freq = freq, BandRx = bandRx, FreqRx = freqRx, Mode = mode, Sub = submode, Group = group,
        RstS = rstS, RstR = rstR, RstK = Modes.RstKind(mode, submode),
        Tx = ParseDouble(Get(fields, "TX_PWR")), Rx = ParseDouble(Get(fields, "RX_PWR")),
        Distance = ParseDouble(Get(fields, "DISTANCE")), Az = ParseDouble(Get(fields, "ANT_AZ")),
        El = ParseDouble(Get(fields, "ANT_EL")), AIndex = ParseInt(Get(fields, "A_INDEX")), Sfi = ParseInt(Get(fields, "SFI")),
        QslVia = Get(fields, "QSL_VIA") ?? "", Notes = Get(fields, "NOTES") ?? "",
        MyGrid = (Get(fields, "MY_GRIDSQUARE") ?? "").ToUpperInvariant(), MyDxcc = MyDxcc(fields),
        Prop = prop, Sat = sat, SatMode = satMode, Complete = Get(fields, "QSO_COMPLETE") ?? "Y",
        Comment = comment, Name = name, Qth = qth, Key = key, Source = source, Raw = raw, Now = now,
        SourceLogId = sourceLogId }, ct));

                // Every inserted QSO gets its qso_remote row here. Gridsquare is stored as a JSON
                // array: "fn31" becomes ["FN31"], and an empty grid becomes []. ResolutionBlocked
                // is 1 only when APP_SENTINEL_DXCC equals "invalid" in any case. ResolutionSource
                // records the ingest source.
                await _conn.ExecuteAsync(Cmd("""
INSERT INTO qso_remote (QsoId, Dxcc, CountryName, EntityStatus, Cont, Cqz, Ituz, State, Cnty, Gridsquare,
    Iota, Pfx, WaeEntity, ResolutionSource, ResolutionBlocked)
VALUES (@Id, @Dxcc, @Country, '', @Cont, @Cqz, @Ituz, @State, @Cnty, @Grid, @Iota, @Pfx, '', @Src, @Blocked);
""", new { Id = id, Dxcc = dxcc, Country = country, Cont = Get(fields, "CONT") ?? "", Cqz = ParseInt(Get(fields, "CQZ")),
        Ituz = ParseInt(Get(fields, "ITUZ")), State = state, Cnty = Get(fields, "CNTY") ?? "",
        Grid = JsonSerializer.Serialize(string.IsNullOrEmpty(grid) ? Array.Empty<string>() : new[] { grid }),
        Iota = Get(fields, "IOTA") ?? "", Pfx = WpxPrefix.FromCall(contacted), Src = source,
        Blocked = string.Equals(Get(fields, "APP_SENTINEL_DXCC"), "invalid", StringComparison.OrdinalIgnoreCase) ? 1 : 0 }, ct));
            }
            else
            {
                // Merge path: the stored RawAdif is loaded and incoming non-blank fields are laid
                // over it. An incoming value wins, except for location fields on a contact that
                // LoTW has already credited.
                var merged = await ReadRawAsync(id, ct);
                // The credit lookup is skipped when LoTW itself is the source, so LoTW uploads can
                // always replace location fields.
                bool lotwCredited = !source.Equals("lotw", StringComparison.OrdinalIgnoreCase) && await HasLotwCreditAsync(id, ct);
                // Records which location keys this call actually wrote into merged.
                // UpdateLotwLocationAsync writes only those columns, whatever the source.
                var lotwApplied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in fields)
                {
                    // A blank incoming value never erases a stored one.
                    if (string.IsNullOrWhiteSpace(kv.Value)) continue;
                    // A contact already credited via LoTW keeps its location fields.
                    if (lotwCredited && LotwLocationFields.Contains(kv.Key)) continue;
                    merged[kv.Key] = kv.Value;
                    // For example, a "qrz" record with STATE=CA on a contact whose lotw status is
                    // confirmed is skipped at the check above. On an unconfirmed contact it is
                    // merged, and STATE is added to the applied set.
                    if (LotwLocationFields.Contains(kv.Key)) lotwApplied.Add(kv.Key);
                }
                raw = JsonSerializer.Serialize(merged);
                // hasSat looks only at the incoming record (SAT_NAME, or PROP_MODE equal to SAT),
                // not at what is stored.
                bool hasSat = !string.IsNullOrWhiteSpace(sat) || prop.Equals("SAT", StringComparison.OrdinalIgnoreCase);
                // The grid is cleared only for a LoTW record that brings no GRIDSQUARE, on a
                // satellite contact or a band in VuccBands. For example, a LoTW 2M record without
                // a grid leaves Gridsquare as [].
                bool clearGrid = source.Equals("lotw", StringComparison.OrdinalIgnoreCase) && !lotwApplied.Contains("GRIDSQUARE")
                                 && (hasSat || VuccBands.Contains(band));
                // Location columns are written before the main qsos update. The re-read below then
                // sees the final CountryName.
                await UpdateLotwLocationAsync(id, contacted, merged, lotwApplied, clearGrid, ct);

                // The CASE rules fall into three kinds. A null or empty incoming value keeps the
                // stored value. An empty stored value (or a null or 0 frequency) is always filled.
                // Otherwise FillOnly=1 keeps the stored value and FillOnly=0 replaces it. For
                // example, stored FreqHz 14074000 with incoming 14074500 becomes 14074500, or
                // stays 14074000 in confirmations-only mode. RST, Comment, Name and Qth are filled
                // only when empty. ClearSat blanks the satellite columns when a LoTW record
                // carries no satellite data.
                await _conn.ExecuteAsync(Cmd("""
UPDATE qsos SET UpdatedAt=@Now, RawAdif=@Raw,
    FreqHz=CASE WHEN @Freq IS NULL THEN FreqHz WHEN FreqHz IS NULL OR FreqHz=0 THEN @Freq WHEN @FillOnly=1 THEN FreqHz ELSE @Freq END,
    FreqRxHz=CASE WHEN @FreqRx IS NULL THEN FreqRxHz WHEN FreqRxHz IS NULL OR FreqRxHz=0 THEN @FreqRx WHEN @FillOnly=1 THEN FreqRxHz ELSE @FreqRx END,
    BandRx=CASE WHEN @BandRx='' THEN BandRx WHEN BandRx='' OR @FillOnly=0 THEN @BandRx ELSE BandRx END,
    PropMode=CASE WHEN @ClearSat=1 THEN '' WHEN @Prop='' THEN PropMode WHEN PropMode='' OR @FillOnly=0 THEN @Prop ELSE PropMode END,
    SatName=CASE WHEN @ClearSat=1 THEN '' WHEN @Sat='' THEN SatName WHEN SatName='' OR @FillOnly=0 THEN @Sat ELSE SatName END,
    SatMode=CASE WHEN @ClearSat=1 THEN '' WHEN @SatMode='' THEN SatMode WHEN SatMode='' OR @FillOnly=0 THEN @SatMode ELSE SatMode END,
    RstSent=CASE WHEN @RstS='' THEN RstSent WHEN RstSent='' THEN @RstS ELSE RstSent END,
    RstRcvd=CASE WHEN @RstR='' THEN RstRcvd WHEN RstRcvd='' THEN @RstR ELSE RstRcvd END,
    Comment=CASE WHEN Comment='' THEN @Comment ELSE Comment END,
    Name=CASE WHEN Name='' THEN @Name ELSE Name END,
    Qth=CASE WHEN Qth='' THEN @Qth ELSE Qth END,
    RxPwrW=CASE WHEN @Rx IS NULL THEN RxPwrW WHEN RxPwrW IS NULL OR @FillOnly=0 THEN @Rx ELSE RxPwrW END,
    DistanceKm=CASE WHEN @Distance IS NULL THEN DistanceKm WHEN DistanceKm IS NULL OR @FillOnly=0 THEN @Distance ELSE DistanceKm END,
    AntAz=CASE WHEN @Az IS NULL THEN AntAz WHEN AntAz IS NULL OR @FillOnly=0 THEN @Az ELSE AntAz END,
    AntEl=CASE WHEN @El IS NULL THEN AntEl WHEN AntEl IS NULL OR @FillOnly=0 THEN @El ELSE AntEl END,
    AIndex=CASE WHEN @AIndex IS NULL THEN AIndex WHEN AIndex IS NULL OR @FillOnly=0 THEN @AIndex ELSE AIndex END,
    Sfi=CASE WHEN @Sfi IS NULL THEN Sfi WHEN Sfi IS NULL OR @FillOnly=0 THEN @Sfi ELSE Sfi END
WHERE Id=@Id
""", new { Now = now, Id = id, Raw = raw, FillOnly = confirmationsOnly ? 1 : 0,
                    ClearSat = source.Equals("lotw", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(sat) && !prop.Equals("SAT", StringComparison.OrdinalIgnoreCase) ? 1 : 0,
                    Freq = freq, FreqRx = freqRx, BandRx = bandRx, Prop = prop, Sat = sat, SatMode = satMode,
                    RstS = rstS, RstR = rstR, Comment = comment, Name = name, Qth = qth,
                    Rx = ParseDouble(Get(fields, "RX_PWR")),
                    Distance = ParseDouble(Get(fields, "DISTANCE")),
                    Az = ParseDouble(Get(fields, "ANT_AZ")),
                    El = ParseDouble(Get(fields, "ANT_EL")),
                    AIndex = ParseInt(Get(fields, "A_INDEX")),
                    Sfi = ParseInt(Get(fields, "SFI")) }, ct));
                // The values are read back after the update because Name, Qth and Comment may have
                // been kept rather than replaced, and CountryName comes from qso_remote. The
                // full-text entry must index what is stored. QuerySingleAsync throws unless
                // exactly one row comes back.
                var stored = await _conn.QuerySingleAsync<(string?, string?, string?, string?)>(Cmd(
                    "SELECT q.Name, q.Qth, q.Comment, r.CountryName FROM qsos q LEFT JOIN qso_remote r ON r.QsoId = q.Id WHERE q.Id=@Id",
                    new { Id = id }, ct));
                // Null columns become empty strings before they are passed to the index.
                name = stored.Item1 ?? "";
                qth = stored.Item2 ?? "";
                comment = stored.Item3 ?? "";
                country = stored.Item4 ?? "";
            }

            // On the update path the program references are checked against the stored ones, so
            // only new references are inserted.
            await UpsertRefsAsync(id, fields, existing is not null, ct);
            await UpsertConfirmationsAsync(id, fields, ct);
            await UpsertExchangeAsync(id, fields, ct);
            // _tx is passed so the index write joins this transaction and rolls back with it.
            await FtsIndex.UpsertAsync(_conn, _provider, id, contacted, name, qth, comment, country, ct, _tx);
            // The audit action distinguishes inserts from updates. It is written last, so no audit
            // row remains if an earlier step fails.
            await WriteAuditAsync(orgId, existing is null ? "qso_inserted" : "qso_updated", id, key, contacted, ct);
            return new IngestResult(existing is null ? "inserted" : "updated", id, key, contacted);
        });
    }

    /// <summary>
    /// Parses the whole ADIF text, then upserts the records in file order. Unless the caller wraps
    /// this in RunInTxAsync, each record commits on its own, so an exception partway through leaves
    /// earlier records stored and returns no count.
    /// </summary>
    public async Task<int> ImportAdifAsync(Guid orgId, Guid logbookId, string adif, string source, CancellationToken ct = default)
    {
        var doc = AdifCodec.Parse(adif);
        int n = 0;
        foreach (var rec in doc.Records)
        {
            // confirmationsOnly is false, so no record is skipped and n counts both inserts and
            // updates.
            await UpsertAsync(orgId, logbookId, rec.AsDict(), source, ct, confirmationsOnly: false);
            n++;
        }
        return n;
    }

    // ── search ──────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<QsoRow>> SearchAsync(Guid orgId, QsoSearchQuery q, CancellationToken ct = default)
    {
        // Org is bound by hand as a byte blob because a DynamicParameters object bypasses Bind.
        string sql = SearchSelect;
        var args = new DynamicParameters();
        args.Add("Org", orgId.ToByteArray(), DbType.Binary);
        var filtered = await ApplyAllFiltersAsync(sql, args, q, ct);
        // Null means the full-text terms matched nothing, so the query is not run at all.
        if (filtered is null) return [];
        sql = filtered;
        sql += QsoQueryCompiler.OrderBy(q.Sort, false) + " LIMIT @Take OFFSET @Skip";
        // A Take of zero or less means 200, and a negative Skip means 0. For example, Take=0 with
        // Skip=-5 gives LIMIT 200 OFFSET 0.
        args.Add("Take", q.Take <= 0 ? 200 : q.Take);
        args.Add("Skip", Math.Max(0, q.Skip));

        var rows = (await _conn.QueryAsync<QsoRow>(Cmd(sql, args, ct))).ToArray();
        // The program-reference and QSL columns are filled in after the page has been read, using
        // one batched query per child table.
        await HydrateAsync(rows, ct);
        return rows;
    }

    public async Task<(IReadOnlyList<QsoRow> Rows, int Total)> SearchPageAsync(Guid orgId, QsoSearchQuery q, CancellationToken ct = default)
    {
        // The page and the total come from two separate queries, inside a transaction only if the
        // caller holds one. The total ignores Take and Skip.
        var rows = await SearchAsync(orgId, q, ct);
        int total = await CountFilteredAsync(orgId, q, ct);
        return (rows, total);
    }

    /// <summary>
    /// Counts every QSO in the organization, with no filters. Org goes through Bind, so it is bound
    /// as bytes.
    /// </summary>
    public Task<int> CountAsync(Guid orgId, CancellationToken ct = default)
        => _conn.ExecuteScalarAsync<int>(Cmd("SELECT COUNT(*) FROM qsos WHERE OrganizationId=@Org", new { Org = orgId }, ct));

    public async Task<int> CountFilteredAsync(Guid orgId, QsoSearchQuery q, CancellationToken ct = default)
    {
        // Uses the same FROM and JOIN as SearchSelect, so filter fragments that refer to q. and r.
        // work unchanged.
        string sql = "SELECT COUNT(*) FROM qsos q LEFT JOIN qso_remote r ON r.QsoId = q.Id WHERE q.OrganizationId = @Org";
        var args = new DynamicParameters();
        args.Add("Org", orgId.ToByteArray(), DbType.Binary);
        var filtered = await ApplyAllFiltersAsync(sql, args, q, ct);
        // An empty full-text match gives a count of zero without a query.
        if (filtered is null) return 0;
        return await _conn.ExecuteScalarAsync<int>(Cmd(filtered, args, ct));
    }

    /// <summary>
    /// Reuses the export loader with an Ids filter. Returns null when the id does not exist in this
    /// organization.
    /// </summary>
    public async Task<AdifQsoSnapshot?> GetSnapshotAsync(Guid orgId, Guid qsoId, CancellationToken ct = default)
        => (await LoadExportAsync(orgId, new QsoSearchQuery { Ids = new[] { qsoId } }, ct)).FirstOrDefault();

    // ── mutation ────────────────────────────────────────────────────────

    /// <summary>PATCH 1:1 — merge JSON fields (CALL, BAND, MODE, …) into RawAdif and update columns.</summary>
    public async Task PatchAsync(Guid orgId, Guid qsoId, IReadOnlyDictionary<string, string> fields, CancellationToken ct = default)
    {
        // Throws when the QSO is missing. Fields are merged in three layers: the stored RawAdif,
        // then fields rendered from the snapshot's columns, then the patch. A later layer
        // overwrites an earlier one for the same key.
        var snap = await GetSnapshotAsync(orgId, qsoId, ct) ?? throw new InvalidOperationException("qso not found");
        // The merged dictionary ignores case, so "call" and "CALL" refer to the same key in every
        // lookup below.
        var merged = new Dictionary<string, string>(snap.Raw, StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in AdifLedger.ToFields(snap))
            merged[k] = v;
        foreach (var (k, v) in fields)
        {
            // Blank patch values are ignored, except DXCC, COUNTRY and APP_SENTINEL_DXCC. Sending
            // one of those empty clears it, and a null value is stored as an empty string.
            if (!string.IsNullOrWhiteSpace(v) || k.Equals("DXCC", StringComparison.OrdinalIgnoreCase)
                || k.Equals("COUNTRY", StringComparison.OrdinalIgnoreCase) || k.Equals("APP_SENTINEL_DXCC", StringComparison.OrdinalIgnoreCase))
                merged[k] = v ?? "";
        }

        // The call and station call fall back to the snapshot only when the key is absent. Because
        // of the column layer, they are normally present.
        string contacted = (Get(merged, "CALL") ?? snap.Call).Trim().ToUpperInvariant();
        string station = (Get(merged, "STATION_CALLSIGN") ?? snap.StationCallsign).Trim().ToUpperInvariant();
        // A missing or unparseable date and time keeps the stored StartUtc.
        DateTimeOffset start = AdifCodec.ParseDateTime(Get(merged, "QSO_DATE"), Get(merged, "TIME_ON")) ?? snap.StartUtc;
        var (mode, submode) = Modes.Normalize(Get(merged, "MODE"), Get(merged, "SUBMODE"));
        // The band here is derived with FREQ only. The FREQUENCY fallback used by ingest is not
        // consulted.
        string band = Bands.Canonical(Get(merged, "BAND"), Get(merged, "FREQ"));
        string contest = (Get(merged, "CONTEST_ID") ?? "").Trim().ToUpperInvariant();
        var modeForKey = string.IsNullOrEmpty(submode) ? mode : submode;
        string key = QsoIdentity.Compute(station, contacted, start, band, modeForKey, contest);
        // Compared against the snapshot taken before any write, so it reflects the difference
        // between the old row and the patched one.
        bool resign = UploadIdentityChanged(snap, contacted, station, start, band, mode, submode, merged);
        var now = DateTimeOffset.UtcNow;
        string raw = JsonSerializer.Serialize(merged);

        await InTxAsync(async () =>
        {
            // Unlike the ingest merge, this overwrites every listed column from merged, so an
            // empty merged value empties the column. EndUtc, BandRx, FreqRxHz, Complete and
            // LogbookId are not in the list and keep their values.
            await _conn.ExecuteAsync(Cmd("""
UPDATE qsos SET StationCallsign=@Station, OperatorCall=@Op, ContactedCall=@Call, StartUtc=@Start,
    Band=@Band, FreqHz=@Freq, Mode=@Mode, Submode=@Sub, ModeGroup=@Group, RstSent=@RstS, RstRcvd=@RstR,
    TxPwrW=@Tx, RxPwrW=@Rx, PropMode=@Prop, SatName=@Sat, SatMode=@SatMode, Comment=@Comment, Name=@Name, Qth=@Qth,
    DistanceKm=@Distance, AntAz=@Az, AntEl=@El, AIndex=@AIndex, Sfi=@Sfi, QslVia=@QslVia, Notes=@Notes,
    MyGrid=@MyGrid, MyDxcc=@MyDxcc,
    IdentityKey=@Key, RawAdif=@Raw, UpdatedAt=@Now WHERE OrganizationId=@Org AND Id=@Id
""", new { Station = station, Op = (Get(merged, "OPERATOR") ?? "").ToUpperInvariant(), Call = contacted, Start = start,
            Band = band, Freq = Bands.ToHz(Get(merged, "FREQ")), Mode = mode, Sub = submode, Group = Modes.Group(mode, submode),
            RstS = Get(merged, "RST_SENT") ?? "", RstR = Get(merged, "RST_RCVD") ?? "",
            Tx = ParseDouble(Get(merged, "TX_PWR")), Rx = ParseDouble(Get(merged, "RX_PWR")), Prop = Get(merged, "PROP_MODE") ?? "",
            Sat = Get(merged, "SAT_NAME") ?? "", SatMode = Get(merged, "SAT_MODE") ?? "",
            Comment = Get(merged, "COMMENT") ?? "", Name = Get(merged, "NAME") ?? "", Qth = Get(merged, "QTH") ?? "", Key = key, Raw = raw, Now = now, Org = orgId, Id = qsoId,
            Distance = ParseDouble(Get(merged, "DISTANCE")),
            Az = ParseDouble(Get(merged, "ANT_AZ")),
            El = ParseDouble(Get(merged, "ANT_EL")),
            AIndex = ParseInt(Get(merged, "A_INDEX")),
            Sfi = ParseInt(Get(merged, "SFI")),
            QslVia = Get(merged, "QSL_VIA") ?? "", Notes = Get(merged, "NOTES") ?? "",
            MyGrid = (Get(merged, "MY_GRIDSQUARE") ?? "").ToUpperInvariant(), MyDxcc = MyDxcc(merged) }, ct));

            // qso_remote is overwritten from merged as well. Here ResolutionSource takes the
            // APP_SENTINEL_DXCC value instead of an ingest source, and Pfx is left as it was.
            await _conn.ExecuteAsync(Cmd("""
UPDATE qso_remote SET Dxcc=@Dxcc, CountryName=@Country, Cont=@Cont, Cqz=@Cqz, Ituz=@Ituz, State=@State,
    Cnty=@Cnty, Gridsquare=@Grid, Iota=@Iota, ResolutionSource=@Src, ResolutionBlocked=@Blocked WHERE QsoId=@Id
""", new { Dxcc = ParseInt(Get(merged, "DXCC")), Country = Get(merged, "COUNTRY") ?? "", Cont = Get(merged, "CONT") ?? "",
            Cqz = ParseInt(Get(merged, "CQZ")), Ituz = ParseInt(Get(merged, "ITUZ")), State = (Get(merged, "STATE") ?? "").ToUpperInvariant(),
            Cnty = Get(merged, "CNTY") ?? "", Grid = JsonSerializer.Serialize(string.IsNullOrEmpty(Get(merged, "GRIDSQUARE")) ? Array.Empty<string>() : new[] { Get(merged, "GRIDSQUARE")!.ToUpperInvariant() }),
            Iota = Get(merged, "IOTA") ?? "", Src = Get(merged, "APP_SENTINEL_DXCC") ?? "",
            Blocked = string.Equals(Get(merged, "APP_SENTINEL_DXCC"), "invalid", StringComparison.OrdinalIgnoreCase) ? 1 : 0, Id = qsoId }, ct));

            // All references are deleted, then rebuilt from merged with existing=false. The
            // patched field set therefore becomes the complete set, and a reference missing from
            // it disappears.
            await _conn.ExecuteAsync(Cmd("DELETE FROM qso_program_refs WHERE QsoId=@Id", new { Id = qsoId }, ct));
            await UpsertRefsAsync(qsoId, merged, existing: false, ct);
            // Confirmation rows are not deleted. UpsertConfirmationsAsync merges into them by
            // channel and keeps the higher-ranked status.
            await UpsertConfirmationsAsync(qsoId, merged, ct);

            // After a change to upload-relevant data, statuses meaning "sent out" on the listed
            // services are reset to pending. Confirmed and verified rows are not in the status
            // list and keep their status.
            if (resign)
            {
                await _conn.ExecuteAsync(Cmd("""
UPDATE qso_confirmations SET Status='pending'
WHERE QsoId=@Id AND Channel IN ('lotw','clublog','qrz','eqsl','hamqth')
AND Status IN ('uploaded','sent','queued','accepted')
""", new { Id = qsoId }, ct));
            }

            await UpsertExchangeAsync(qsoId, merged, ct);
            // The index is fed the patched values straight from merged, as the UPDATE above stored
            // them verbatim.
            await FtsIndex.UpsertAsync(_conn, _provider, qsoId, contacted, Get(merged, "NAME") ?? "", Get(merged, "QTH") ?? "", Get(merged, "COMMENT") ?? "",
                Get(merged, "COUNTRY") ?? "", ct, _tx);
            await WriteAuditAsync(orgId, "qso_updated", qsoId, key, contacted, ct);
            return 0;
        });
    }

    public async Task DeleteAsync(Guid orgId, Guid qsoId, CancellationToken ct = default)
    {
        await InTxAsync(async () =>
        {
            // This statement deletes only the qsos row. The full-text entry is removed by the next
            // call. A missing id deletes nothing but still writes the audit row.
            await _conn.ExecuteAsync(Cmd("DELETE FROM qsos WHERE OrganizationId=@Org AND Id=@Id", new { Org = orgId, Id = qsoId }, ct));
            await FtsIndex.DeleteAsync(_conn, _provider, qsoId, ct, _tx);
            // A delete is audited with an empty key and call.
            await WriteAuditAsync(orgId, "qso_delete", qsoId, "", "", ct);
            return 0;
        });
    }

    public async Task<Guid?> FindMatchAsync(Guid orgId, IReadOnlyDictionary<string, string> fields, CancellationToken ct = default)
    {
        string contacted = (Get(fields, "CALL") ?? "").Trim().ToUpperInvariant();
        // Without a contacted call there is nothing to match on, so the result is null.
        if (string.IsNullOrEmpty(contacted)) return null;
        string station = (Get(fields, "STATION_CALLSIGN") ?? Get(fields, "OPERATOR") ?? "").Trim().ToUpperInvariant();
        var start = AdifCodec.ParseDateTime(Get(fields, "QSO_DATE"), Get(fields, "TIME_ON"));
        var (mode, submode) = Modes.Normalize(Get(fields, "MODE"), Get(fields, "SUBMODE"));
        string group = Modes.Group(mode, submode);
        string band = Bands.Canonical(Get(fields, "BAND"), Get(fields, "FREQ"));
        string contest = (Get(fields, "CONTEST_ID") ?? "").Trim().ToUpperInvariant();

        // Identity keys can only be built when the date and time parse. Otherwise the method goes
        // straight to the scan below.
        if (start is { } s)
        {
            var modeForKey = string.IsNullOrEmpty(submode) ? mode : submode;
            // The same candidate keys as UpsertAsync, including the extra key built with the
            // parent mode when a submode was used.
            var keys = QsoIdentity.PossibleKeys(station, contacted, s, band, modeForKey, group, contest);
            if (!modeForKey.Equals(mode, StringComparison.OrdinalIgnoreCase))
                keys.Add(QsoIdentity.Compute(station, contacted, s, band, mode, contest));
            var found = await FindExistingAsync(orgId, keys, ct);
            if (found is not null) return found;
        }

        // Start times are matched by parsed value rather than a SQL range filter.
        var rows = (await _conn.QueryAsync(Cmd(
            "SELECT Id, StartUtc as Start, Band, ModeGroup FROM qsos WHERE OrganizationId=@Org AND ContactedCall=@Call",
            new { Org = orgId, Call = contacted }, ct))).ToList();
        // The first row that passes every test wins. The query has no ORDER BY, so with several
        // candidates the winner depends on the order the database returns them in.
        foreach (object r in rows)
        {
            // Rows come back untyped, so each cell is read through the SqliteTypeHandlers readers.
            string rowBand = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "Band"));
            var rs = SqliteTypeHandlers.Cell(r, "Start");
            // A row with no stored start time can never match.
            if (rs is null || rs is DBNull) continue;
            var t = SqliteTypeHandlers.ReadDto(rs);
            // The band must match only when the incoming record has one. An empty incoming band
            // accepts any band.
            if (!string.IsNullOrEmpty(band) && !rowBand.Equals(band, StringComparison.OrdinalIgnoreCase)) continue;
            // The time tolerance is checked only when the incoming start parsed. Without it, call,
            // band and mode group alone decide the match.
            if (start is { } sv && !QsoIdentity.SameQsoTime(t, sv, 120)) continue;
            string rg = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "ModeGroup"));
            // The mode group matches when the groups are equal or when either side is empty. A
            // stored row with no ModeGroup therefore matches any incoming mode.
            if (string.IsNullOrEmpty(group) || string.IsNullOrEmpty(rg) || rg.Equals(group, StringComparison.OrdinalIgnoreCase))
                return SqliteTypeHandlers.ReadGuid(SqliteTypeHandlers.Cell(r, "Id"));
        }
        return null;
    }

    /// <summary>
    /// Loads every QSO of the organization in a shape the award evaluators use. The qsos query
    /// filters by organization, while the remote, confirmation and reference tables are read whole
    /// and joined in memory by QsoId, so rows of other organizations are loaded but never looked
    /// up.
    /// </summary>
    public async Task<IReadOnlyList<AwardQso>> LoadAwardQsosAsync(Guid orgId, CancellationToken ct = default, int? stationDxcc = null)
    {
        // Project only the columns the award evaluators read, plus RawAdif once per QSO.
        var qsos = (await _conn.QueryAsync<(Guid, string?, DateTimeOffset, string?, string?, string?, string?, double?, string?, string?, string?, string?)>(Cmd(
            "SELECT Id, ContactedCall as Call, StartUtc as Start, Band, Mode, ModeGroup, Submode, TxPwrW as Tx, Name, RawAdif, PropMode as Prop, SatName as Sat FROM qsos WHERE OrganizationId=@Org",
            new { Org = orgId }, ct))).ToList();

        // Tuple positions follow the SELECT list: Item2 Dxcc, Item3 Country, Item4 Status, Item5
        // Cont, Item6 State, Item7 Cnty, Item8 Grids, Item9 Iota, Item10 Pfx, Item11 Cqz.
        // ToDictionary throws if a QsoId appears twice.
        var remotes = (await _conn.QueryAsync<(Guid, int?, string?, string?, string?, string?, string?, string?, string?, string?, int?)>(Cmd(
            "SELECT QsoId, Dxcc, CountryName as Country, EntityStatus as Status, Cont, State, Cnty, Gridsquare as Grids, Iota, Pfx, Cqz FROM qso_remote", null, ct)))
            .ToDictionary(r => r.Item1);
        // Confirmations and references are grouped per QSO, so each QSO gets its list with a
        // single dictionary lookup.
        var confs = (await _conn.QueryAsync<(Guid, string, string)>(Cmd(
            "SELECT QsoId, Channel, Status FROM qso_confirmations", null, ct)))
            .GroupBy(r => r.Item1).ToDictionary(g => g.Key, g => g.Select(x => new AwardConfirmation(x.Item2, x.Item3)).ToList());
        var refs = (await _conn.QueryAsync<(Guid, string, string, string)>(Cmd(
            "SELECT QsoId, Program, Role, Ref FROM qso_program_refs", null, ct)))
            .GroupBy(r => r.Item1).ToDictionary(g => g.Key, g => g.Select(x => new AwardProgramRef(x.Item2, x.Item3, x.Item4)).ToList());

        var list = new List<AwardQso>(qsos.Count);
        foreach (var q in qsos)
        {
            // With no qso_remote row, r stays the default tuple. Its strings become "" through the
            // ?? fallbacks, and its numbers stay null.
            remotes.TryGetValue(q.Item1, out var r);
            // In the qsos tuple, Item8 is TxPwrW. Here, in the remote tuple r, Item8 is the
            // Gridsquare JSON.
            var grids = ParseGridJson(r.Item8);
            var raw = AdifLedger.ParseRaw(q.Item10);
            // A QSO's own MY_DXCC in RawAdif takes precedence over the stationDxcc argument, which
            // serves as the fallback.
            var stationDxccQso = MyDxcc(raw) ?? stationDxcc;
            // The final argument marks satellite contacts: a non-blank SatName (Item12), or a
            // PropMode (Item11) equal to SAT in any case.
            list.Add(new AwardQso(q.Item1, q.Item2, q.Item3, q.Item4, q.Item5, q.Item6, q.Item7, q.Item8,
                r.Item2, r.Item3 ?? "", false, r.Item4 ?? "", r.Item5 ?? "", r.Item6 ?? "", r.Item7 ?? "", grids, r.Item9 ?? "", r.Item10 ?? "", r.Item11,
                confs.GetValueOrDefault(q.Item1) ?? [], refs.GetValueOrDefault(q.Item1) ?? [],
                raw,
                stationDxccQso,
                !string.IsNullOrWhiteSpace(q.Item12) || string.Equals(q.Item11, "SAT", StringComparison.OrdinalIgnoreCase)));
        }
        return list;
    }

    private async Task<Dictionary<string, string>> ReadRawAsync(Guid id, CancellationToken ct)
    {
        // A null RawAdif is handed to AdifLedger.ParseRaw just like a stored string.
        var raw = await _conn.ExecuteScalarAsync<string>(Cmd("SELECT RawAdif FROM qsos WHERE Id=@Id", new { Id = id }, ct));
        return AdifLedger.ParseRaw(raw);
    }

    /// <summary>True once LoTW has confirmed the contact; its location fields then are not overwritten
    /// by another source's upload.</summary>
    private async Task<bool> HasLotwCreditAsync(Guid id, CancellationToken ct)
    {
        // ExecuteScalar returns the first column of the first row, or null when the QSO has no
        // lotw confirmation row.
        var status = await _conn.ExecuteScalarAsync<string>(
            Cmd("SELECT Status FROM qso_confirmations WHERE QsoId=@Id AND Channel='lotw'", new { Id = id }, ct));
        // Whether a status counts as credit is decided by AwardConstants.ConfirmedStatuses, not by
        // this class.
        return status is not null && AwardConstants.ConfirmedStatuses.Contains(status);
    }

    /// <summary>
    /// Applies incoming STATE/GRIDSQUARE/CNTY/CQZ/CONT/ITUZ where a value was applied — and clears the grid
    /// when <paramref name="clearGrid"/> is set, so a stale grid cannot survive into a satellite or VUCC contact.
    /// </summary>
    private async Task UpdateLotwLocationAsync(Guid id, string call, IReadOnlyDictionary<string, string> merged, HashSet<string> applied, bool clearGrid, CancellationToken ct)
    {
        // State is cut to 8 characters and continent to 4 after trimming. For example, " new york
        // state " becomes "NEW YORK".
        string state = (Get(merged, "STATE") ?? "").Trim().ToUpperInvariant();
        if (state.Length > 8) state = state[..8];
        string cont = (Get(merged, "CONT") ?? "").Trim().ToUpperInvariant();
        if (cont.Length > 4) cont = cont[..4];
        string grid = clearGrid ? "" : (Get(merged, "GRIDSQUARE") ?? "").Trim().ToUpperInvariant();
        // The grid column is written when clearing is requested or when GRIDSQUARE was applied.
        // Clearing takes precedence and stores [].
        bool setGrid = clearGrid || applied.Contains("GRIDSQUARE");
        // Each location column is written only when its flag is set, so fields skipped under LoTW
        // protection keep their stored values. Pfx is recomputed from the call on every merge. An
        // applied CQZ or ITUZ that does not parse is stored as null.
        await _conn.ExecuteAsync(Cmd("""
UPDATE qso_remote SET
    Cont=CASE WHEN @SetCont=1 THEN @Cont ELSE Cont END,
    Cqz=CASE WHEN @SetCqz=1 THEN @Cqz ELSE Cqz END,
    Ituz=CASE WHEN @SetItuz=1 THEN @Ituz ELSE Ituz END,
    State=CASE WHEN @SetState=1 THEN @State ELSE State END,
    Cnty=CASE WHEN @SetCnty=1 THEN @Cnty ELSE Cnty END,
    Gridsquare=CASE WHEN @SetGrid=1 THEN @Grid ELSE Gridsquare END,
    Pfx=@Pfx
WHERE QsoId=@Id
""", new
        {
            Id = id,
            SetCont = applied.Contains("CONT") ? 1 : 0,
            SetCqz = applied.Contains("CQZ") ? 1 : 0,
            SetItuz = applied.Contains("ITUZ") ? 1 : 0,
            SetState = applied.Contains("STATE") ? 1 : 0,
            SetCnty = applied.Contains("CNTY") ? 1 : 0,
            SetGrid = setGrid ? 1 : 0,
            Cont = cont,
            Cqz = ParseInt(Get(merged, "CQZ")),
            Ituz = ParseInt(Get(merged, "ITUZ")),
            State = state,
            Cnty = Get(merged, "CNTY") ?? "",
            Grid = JsonSerializer.Serialize(string.IsNullOrEmpty(grid) ? Array.Empty<string>() : new[] { grid }),
            Pfx = WpxPrefix.FromCall(call)
        }, ct));
    }

    /// <summary>
    /// Location keys that LoTW credit protects. The set ignores case, so merged keys match in any
    /// case.
    /// </summary>
    private static readonly HashSet<string> LotwLocationFields = new(StringComparer.OrdinalIgnoreCase)
    { "STATE", "GRIDSQUARE", "CNTY", "CQZ", "CONT", "ITUZ" };

    /// <summary>VUCC bands (50 MHz and above) — a contact on these without an origin grid credits
    /// nothing, so LoTW location fields get cleared when none is supplied.</summary>
    private static readonly HashSet<string> VuccBands = new(StringComparer.OrdinalIgnoreCase)
    {
        "6M", "2M", "1.25M", "70CM", "33CM", "23CM", "13CM", "9CM", "6CM", "3CM", "1.25CM",
        "6MM", "4MM", "2.5MM", "2MM", "1MM"
    };

    /// <summary>
    /// The candidate keys go in as an array so Dapper expands them for IN. LIMIT 1 without ORDER BY
    /// means that, if several rows share a key, which id comes back is up to the database.
    /// </summary>
    private async Task<Guid?> FindExistingAsync(Guid orgId, HashSet<string> keys, CancellationToken ct)
        => await _conn.ExecuteScalarAsync<Guid?>(
            Cmd("SELECT Id FROM qsos WHERE OrganizationId=@Org AND IdentityKey IN @Keys LIMIT 1", new { Org = orgId, Keys = keys.ToArray() }, ct));

    /// <summary>
    /// Returns the MY_DXCC number only when it parses and is positive. For example, "291" gives
    /// 291, while "0", "x" or a missing key give null. Whether the key lookup ignores case depends
    /// on the dictionary passed in.
    /// </summary>
    private static int? MyDxcc(IReadOnlyDictionary<string, string> raw)
    {
        if (!raw.TryGetValue("MY_DXCC", out var v)) return null;
        return int.TryParse(v, out var i) && i > 0 ? i : null;
    }

    // ── helpers & child tables ──────────────────────────────────────────

    public async Task<IReadOnlyList<AdifQsoSnapshot>> LoadExportAsync(Guid orgId, QsoSearchQuery q, CancellationToken ct = default)
    {
        // Loads full snapshots, including raw fields, confirmations, references and exchange data.
        // With a null query every QSO of the organization is loaded with the default ordering.
        string sql = """
SELECT q.Id, q.LogbookId, q.StationCallsign, q.OperatorCall, q.ContactedCall, q.StartUtc, q.EndUtc,
       q.Band, q.FreqHz, q.BandRx, q.FreqRxHz, q.Mode, q.Submode, q.RstSent, q.RstRcvd, q.TxPwrW,
       q.PropMode, q.SatName, q.SatMode, q.Comment, q.Name, q.Qth, q.RawAdif,
       r.Dxcc, r.CountryName, r.Cont, r.Cqz, r.Ituz, r.State, r.Cnty, r.Gridsquare, r.Iota, r.Pfx
FROM qsos q LEFT JOIN qso_remote r ON r.QsoId = q.Id WHERE q.OrganizationId = @Org
""";
        var args = new DynamicParameters();
        args.Add("Org", orgId.ToByteArray(), DbType.Binary);
        if (q is not null)
        {
            // The same filter pipeline as search and count. An empty full-text match returns an
            // empty list before any query runs.
            var filtered = await ApplyAllFiltersAsync(sql, args, q, ct);
            if (filtered is null) return Array.Empty<AdifQsoSnapshot>();
            sql = filtered;
            // The callbook filter applies to export only, and only when the query asks for it.
            ApplyCallbookFilter(ref sql, q);
        }
        // The empty-DXCC listing is ordered newest first and is the only case limited by Take.
        // Otherwise every matching row is returned, whatever Take says.
        sql += (q?.EmptyDxcc ?? false) ? " ORDER BY q.StartUtc DESC" : QsoQueryCompiler.OrderBy(q?.Sort, true);
        if ((q?.EmptyDxcc ?? false) && q!.Take > 0)
        {
            sql += " LIMIT @TakeEmpty";
            args.Add("TakeEmpty", q.Take);
        }

        // The rows are read untyped, and each column is decoded through SqliteTypeHandlers below.
        var rawRows = (await _conn.QueryAsync(Cmd(sql, args, ct))).ToList();
        var ids = rawRows.Cast<object>().Select(r => SqliteTypeHandlers.ReadGuid(SqliteTypeHandlers.Cell(r, "Id"))).ToArray();
        // The ids are converted to bytes here because these byte arrays reach Bind under the
        // default case, not as Guids.
        var idBytes = ids.Select(x => x.ToByteArray()).ToArray();
        // With no rows the child queries are skipped and empty lookups stand in. Indexing an empty
        // lookup with any key yields nothing.
        var confRows = ids.Length == 0 ? EmptyLookup<Guid, (Guid qsoId, string channel, string status, string remoteId, string credit, string raw)>() :
            (await _conn.QueryAsync(Cmd("SELECT QsoId, Channel, Status, RemoteId, CreditGranted, Raw FROM qso_confirmations WHERE QsoId IN @Ids",
                new { Ids = idBytes }, ct))).Cast<object>()
                .Select(c => (qsoId: SqliteTypeHandlers.ReadGuid(SqliteTypeHandlers.Cell(c, "QsoId")),
                    channel: SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(c, "Channel")),
                    status: SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(c, "Status")),
                    remoteId: SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(c, "RemoteId")),
                    credit: SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(c, "CreditGranted")),
                    raw: SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(c, "Raw"))))
                .ToLookup(c => c.qsoId);

        var refRows = ids.Length == 0 ? EmptyLookup<Guid, (Guid, string, string, string)>()
            : (await _conn.QueryAsync(Cmd("SELECT QsoId, Program, Role, Ref FROM qso_program_refs WHERE QsoId IN @Ids", new { Ids = idBytes }, ct))).Cast<object>()
                .Select(r => (SqliteTypeHandlers.ReadGuid(SqliteTypeHandlers.Cell(r, "QsoId")), SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "Program")),
                    SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "Role")), SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "Ref"))))
                .ToLookup(r => r.Item1);

        // Exchange rows are keyed by QsoId. ToDictionary throws on a duplicate, which the ON
        // CONFLICT(QsoId) insert elsewhere relies on not happening.
        var exRows = ids.Length == 0 ? new Dictionary<Guid, (Guid qsoId, string stx, string srx, string stxString, string srxString, int? transmitterId, bool xQso)>()
            : (await _conn.QueryAsync(Cmd("SELECT QsoId, Stx, Srx, StxString, SrxString, TransmitterId, XQso FROM qso_exchanges WHERE QsoId IN @Ids",
                new { Ids = idBytes }, ct))).Cast<object>()
                .Select(e => {
                    // XQso is true only when the stored value is exactly 1. A null or any other
                    // value reads as false.
                    var xq = SqliteTypeHandlers.ReadInt(SqliteTypeHandlers.Cell(e, "XQso"));
                    return (qsoId: SqliteTypeHandlers.ReadGuid(SqliteTypeHandlers.Cell(e, "QsoId")),
                    stx: SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(e, "Stx")),
                    srx: SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(e, "Srx")),
                    stxString: SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(e, "StxString")),
                    srxString: SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(e, "SrxString")),
                    transmitterId: SqliteTypeHandlers.ReadInt(SqliteTypeHandlers.Cell(e, "TransmitterId")),
                    xQso: xq.HasValue && xq.Value == 1);
                }).ToDictionary(e => e.Item1);

        var list = new List<AdifQsoSnapshot>(rawRows.Count);
        foreach (object r in rawRows)
        {
            var qsoId = SqliteTypeHandlers.ReadGuid(SqliteTypeHandlers.Cell(r, "Id"));
            // A QSO with no exchange row gets the default tuple: null strings that the ?? ""
            // fallbacks turn into "", a null transmitter and false.
            exRows.TryGetValue(qsoId, out var ex);
            // EndUtc is optional, so a null or DBNull cell yields null instead of a parsed date.
            var endVal = SqliteTypeHandlers.Cell(r, "EndUtc");
            list.Add(new AdifQsoSnapshot
            {
                Id = qsoId,
                Raw = AdifLedger.ParseRaw(SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "RawAdif"))),
                Call = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "ContactedCall")),
                StationCallsign = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "StationCallsign")),
                OperatorCall = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "OperatorCall")),
                StartUtc = SqliteTypeHandlers.ReadDto(SqliteTypeHandlers.Cell(r, "StartUtc")),
                EndUtc = endVal is null or DBNull ? null : SqliteTypeHandlers.ReadDto(endVal),
                Band = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "Band")),
                FreqHz = SqliteTypeHandlers.ReadLong(SqliteTypeHandlers.Cell(r, "FreqHz")),
                BandRx = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "BandRx")),
                FreqRxHz = SqliteTypeHandlers.ReadLong(SqliteTypeHandlers.Cell(r, "FreqRxHz")),
                Mode = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "Mode")),
                Submode = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "Submode")),
                RstSent = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "RstSent")),
                RstRcvd = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "RstRcvd")),
                TxPwrW = SqliteTypeHandlers.ReadDouble(SqliteTypeHandlers.Cell(r, "TxPwrW")),
                PropMode = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "PropMode")),
                SatName = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "SatName")),
                SatMode = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "SatMode")),
                Comment = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "Comment")),
                Name = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "Name")),
                Qth = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "Qth")),
                Dxcc = SqliteTypeHandlers.ReadInt(SqliteTypeHandlers.Cell(r, "Dxcc")),
                Country = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "CountryName")),
                Cont = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "Cont")),
                Cqz = SqliteTypeHandlers.ReadInt(SqliteTypeHandlers.Cell(r, "Cqz")),
                Ituz = SqliteTypeHandlers.ReadInt(SqliteTypeHandlers.Cell(r, "Ituz")),
                State = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "State")),
                Cnty = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "Cnty")),
                Grids = ParseGridJson(SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "Gridsquare"))),
                Iota = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "Iota")),
                Pfx = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "Pfx")),
                Stx = ex.stx ?? "",
                Srx = ex.srx ?? "",
                StxString = ex.stxString ?? "",
                SrxString = ex.srxString ?? "",
                TransmitterId = ex.transmitterId,
                XQso = ex.xQso,
                Confirmations = confRows[qsoId].Select(c => ConfirmationFromRow(c.channel, c.status, c.remoteId ?? "", c.credit, c.raw)).ToArray(),
                ProgramRefs = refRows[qsoId].Select(x => new AdifProgramRef(x.Item2, x.Item3, x.Item4)).ToArray()
            });
        }
        return list;
    }

    /// <summary>
    /// Rebuilds an ADIF confirmation from a stored row. Raw must be a JSON object carrying rdate,
    /// sdate, twoX and ag, as UpsertConfirmationsAsync writes it. Any text not starting with '{',
    /// or malformed JSON, leaves all four values empty.
    /// </summary>
    private static AdifConfirmation ConfirmationFromRow(string channel, string status, string remoteId, string credit, string raw)
    {
        string rDate = "", sDate = "", twoX = "", ag = "";
        if (!string.IsNullOrWhiteSpace(raw) && raw.StartsWith('{'))
        {
            try
            {
                var o = JsonSerializer.Deserialize<Dictionary<string, string>>(raw);
                if (o is not null)
                {
                    // TryGetValue sets the out value to null for a missing key. The constructor
                    // call below maps those nulls back to "".
                    o.TryGetValue("rdate", out rDate);
                    o.TryGetValue("sdate", out sDate);
                    o.TryGetValue("twoX", out twoX);
                    o.TryGetValue("ag", out ag);
                }
            }
            catch (JsonException) { }
        }
        string creditStr = "";
        // CreditGranted is a JSON string array that is flattened to comma-separated text. For
        // example, ["A","B"] becomes "A,B", while [] or malformed text gives "".
        if (!string.IsNullOrWhiteSpace(credit) && credit.StartsWith('['))
        {
            try
            {
                var arr = JsonSerializer.Deserialize<string[]>(credit);
                if (arr is not null && arr.Length > 0)
                    creditStr = string.Join(",", arr);
            }
            catch (JsonException) { }
        }
        return new AdifConfirmation(channel, status, remoteId, rDate ?? "", sDate ?? "", creditStr, twoX ?? "", ag ?? "");
    }

    /// <summary>
    /// Adds references without duplicating stored ones. For an existing QSO with no incoming
    /// references it returns at once, so stored references stay as they are.
    /// </summary>
    private async Task UpsertRefsAsync(Guid qsoId, IReadOnlyDictionary<string, string> fields, bool existing, CancellationToken ct)
    {
        var incoming = AdifLedger.ExtractProgramRefs(fields);
        // For a new QSO, or after PatchAsync's delete, have stays empty and every incoming
        // reference is inserted.
        if (existing && incoming.Count == 0) return;
        var have = existing
            ? (await _conn.QueryAsync<(string, string, string)>(Cmd("SELECT Program, Role, Ref FROM qso_program_refs WHERE QsoId=@Id", new { Id = qsoId }, ct)))
                .Select(r => (r.Item1, r.Item2, r.Item3)).ToHashSet()
            : new HashSet<(string, string, string)>();
        foreach (var r in incoming)
        {
            // Duplicate detection compares the whole (program, role, ref) tuple with ordinal,
            // case-sensitive string equality.
            if (have.Contains((r.Program, r.Role, r.Ref))) continue;
            await _conn.ExecuteAsync(Cmd("INSERT INTO qso_program_refs (Id, QsoId, Program, Role, Ref, Extra) VALUES (@Id, @Qso, @P, @R, @Ref, '{}')",
                new { Id = Guid.NewGuid(), Qso = qsoId, P = r.Program, R = r.Role, Ref = r.Ref }, ct));
        }
    }

    private async Task UpsertConfirmationsAsync(Guid qsoId, IReadOnlyDictionary<string, string> fields, CancellationToken ct)
    {
        // Each channel has at most one row per QSO here: the row is looked up by QsoId and
        // Channel, then inserted or merged.
        foreach (var c in AdifLedger.ExtractConfirmations(fields))
        {
            Guid? existing = await _conn.ExecuteScalarAsync<Guid?>(Cmd("SELECT Id FROM qso_confirmations WHERE QsoId=@Qso AND Channel=@Ch",
                new { Qso = qsoId, Ch = c.Channel }, ct));
            // "A, B,,C" becomes ["A","B","C"], and empty text becomes "[]". The update below reads
            // "[]" as "keep the stored credit".
            string credit = JsonSerializer.Serialize(SplitCsv(c.CreditGranted));
            // Raw is rebuilt from this record alone and replaces the stored Raw on update. It is
            // not merged.
            string raw = JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["twoX"] = c.AppLotw2xQsl,
                ["ag"] = c.EqslAg,
                ["rdate"] = c.QslRDate,
                ["sdate"] = c.QslSDate
            });
            // Only the first eight characters are parsed as yyyyMMdd. A null result leaves the
            // stored date in place on update through COALESCE.
            DateTimeOffset? rcvdAt = ParseAdifDay(c.QslRDate);
            DateTimeOffset? sentAt = ParseAdifDay(c.QslSDate);
            if (existing is null)
            {
                await _conn.ExecuteAsync(Cmd("""
INSERT INTO qso_confirmations (Id, QsoId, Channel, Status, SentAt, RcvdAt, RemoteId, CreditGranted, CreditSubmitted, Raw)
VALUES (@Id, @Qso, @Ch, @St, @Sent, @Rcvd, @Rid, @Credit, '[]', @Raw);
""", new { Id = Guid.NewGuid(), Qso = qsoId, Ch = c.Channel, St = c.Status, Rid = c.RemoteId, Sent = sentAt, Rcvd = rcvdAt, Credit = credit, Raw = raw }, ct));
            }
            else
            {
                string prev = await _conn.ExecuteScalarAsync<string>(Cmd("SELECT Status FROM qso_confirmations WHERE Id=@Id",
                    new { Id = existing }, ct));
                // The status never moves down in rank. A stored "confirmed" (3) with an incoming
                // "sent" (1) stays "confirmed". On equal rank the incoming status wins, and
                // unknown statuses, "accepted" among them, rank 0.
                string merged = QslRank(c.Status) >= QslRank(prev) ? c.Status : prev;
                // RemoteId is kept when the incoming one is empty, and the sent and received dates
                // are kept when the incoming ones are null.
                await _conn.ExecuteAsync(Cmd("""
UPDATE qso_confirmations SET Status=@St,
    RemoteId=CASE WHEN @Rid='' THEN RemoteId ELSE @Rid END,
    SentAt=COALESCE(@Sent, SentAt), RcvdAt=COALESCE(@Rcvd, RcvdAt),
    CreditGranted=CASE WHEN @Credit='[]' THEN CreditGranted ELSE @Credit END,
    Raw=@Raw
WHERE Id=@Id
""", new { Id = existing, St = merged, Rid = c.RemoteId, Sent = sentAt, Rcvd = rcvdAt, Credit = credit, Raw = raw }, ct));
            }
        }
    }

    /// <summary>
    /// Splits on commas, trims each piece and drops empty ones.
    /// </summary>
    private static string[] SplitCsv(string raw)
        => raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static DateTimeOffset? ParseAdifDay(string raw)
    {
        // Text shorter than eight characters cannot hold a yyyyMMdd day, so the result is null.
        // Characters after the eighth are ignored.
        if (raw.Length < 8) return null;
        // With these styles the parsed DateTime is UTC, so wrapping it with a zero offset keeps
        // the same instant.
        if (!DateTime.TryParseExact(raw[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)) return null;
        return new DateTimeOffset(d, TimeSpan.Zero);
    }

    /// <summary>Did an edit change field-bearing columns (not comments/notes/QSL-via-only fields)?</summary>
    private static bool UploadIdentityChanged(AdifQsoSnapshot existing, string contacted, string station, DateTimeOffset start,
        string band, string mode, string submode, IReadOnlyDictionary<string, string> merged)
    {
        // Returns true at the first difference found. Call, station, mode and submode are compared
        // ignoring case.
        if (!existing.Call.Equals(contacted, StringComparison.OrdinalIgnoreCase)) return true;
        if (!existing.StationCallsign.Equals(station, StringComparison.OrdinalIgnoreCase)) return true;
        // Both sides are compared as UTC instants, so the same moment written with different
        // offsets is not a change.
        if (existing.StartUtc.ToUniversalTime() != start.ToUniversalTime()) return true;
        if (!existing.Band.Equals(band, StringComparison.OrdinalIgnoreCase)) return true;
        if (!existing.Mode.Equals(mode, StringComparison.OrdinalIgnoreCase)) return true;
        if (!existing.Submode.Equals(submode, StringComparison.OrdinalIgnoreCase)) return true;
        var freq = Bands.ToHz(Get(merged, "FREQ"));
        // Frequency counts only when both the new and the stored value exist. Removing a frequency
        // is not a change here.
        if (freq is { } f && existing.FreqHz is { } ef && f != ef) return true;
        string grid = (Get(merged, "GRIDSQUARE") ?? "").Trim().ToUpperInvariant();
        string inExisting = existing.Grids.FirstOrDefault() ?? "";
        // The grid is compared only when merged has one, and then only against the first stored
        // grid.
        if (grid.Length > 0 && !grid.Equals(inExisting, StringComparison.OrdinalIgnoreCase)) return true;
        int? dxcc = ParseInt(Get(merged, "DXCC"));
        // Like frequency, DXCC counts only when both sides have a number.
        if (dxcc is { } d && existing.Dxcc is { } ed && d != ed) return true;
        string state = (Get(merged, "STATE") ?? "").Trim().ToUpperInvariant();
        // State counts only when merged has a non-empty state.
        if (state.Length > 0 && !state.Equals(existing.State, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private async Task UpsertExchangeAsync(Guid qsoId, IReadOnlyDictionary<string, string> fields, CancellationToken ct)
    {
        string stx = Get(fields, "STX") ?? "";
        string srx = Get(fields, "SRX") ?? "";
        string stxStr = Get(fields, "STX_STRING") ?? "";
        string srxStr = Get(fields, "SRX_STRING") ?? "";
        // Only 0 or 1 is kept as a transmitter id. For example, "2" or "x" gives null.
        int? tx = int.TryParse(Get(fields, "APP_SENTINEL_TX"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) && t is 0 or 1 ? t : null;
        bool x = string.Equals(Get(fields, "APP_SENTINEL_XQSO"), "Y", StringComparison.OrdinalIgnoreCase);
        string contest = (Get(fields, "CONTEST_ID") ?? "").Trim();
        // With no exchange data, no flag and no contest id, no qso_exchanges row is written. A
        // CONTEST_ID alone is enough to write one.
        if (stx.Length == 0 && srx.Length == 0 && stxStr.Length == 0 && srxStr.Length == 0 && tx is null && !x && contest.Length == 0) return;
        // Free-text sent/received exchanges also ride the raw JSON blob.
        string raw = stxStr.Length > 0 || srxStr.Length > 0
            ? JsonSerializer.Serialize(new { stxString = stxStr, srxString = srxStr, transmitterId = tx, xQso = x })
            : "";
        // On conflict every exchange column is overwritten by this record, so values it lacks are
        // emptied. Points and Multipliers are set to 0 only when the row is first created.
        await _conn.ExecuteAsync(Cmd("""
INSERT INTO qso_exchanges (QsoId, Stx, Srx, StxString, SrxString, TransmitterId, XQso, Points, Multipliers, Raw)
VALUES (@Id, @Stx, @Srx, @StxS, @SrxS, @Tx, @X, 0, 0, @Raw)
ON CONFLICT(QsoId) DO UPDATE SET
    Stx=@Stx, Srx=@Srx, StxString=@StxS, SrxString=@SrxS,
    TransmitterId=@Tx, XQso=@X, Raw=@Raw;
""", new { Id = qsoId, Stx = stx, Srx = srx, StxS = stxStr, SrxS = srxStr, Tx = tx, X = x ? 1 : 0, Raw = raw }, ct));
    }

    /// <summary>
    /// EntityId is stored as the Guid's text form, not its bytes, because a string passes through
    /// Bind unchanged. Before is always an empty object, and After holds the identity key and call.
    /// </summary>
    private async Task WriteAuditAsync(Guid orgId, string action, Guid entityId, string key, string call, CancellationToken ct)
        => await _conn.ExecuteAsync(Cmd("""
INSERT INTO audit_log (Id, OrganizationId, Action, EntityType, EntityId, Before, After, CreatedAt)
VALUES (@Id, @Org, @Action, 'Qso', @Eid, '{}', @After, @Now);
""", new { Id = Guid.NewGuid(), Org = orgId, Action = action, Eid = entityId.ToString(),
        After = JsonSerializer.Serialize(new { identityKey = key, call }), Now = DateTimeOffset.UtcNow }, ct));

    /// <summary>
    /// Whether the lookup ignores case depends on the dictionary passed in. The merged dictionaries
    /// built in this class ignore case.
    /// </summary>
    private static string? Get(IReadOnlyDictionary<string, string> fields, string name)
        => fields.TryGetValue(name, out var v) ? v : null;

    /// <summary>
    /// The alternate key is tried only when the primary key is absent. A present but blank FREQ
    /// yields null without consulting FREQUENCY. For example, with FREQ absent and FREQUENCY
    /// "14.074", the result is "14.074".
    /// </summary>
    private static string? FreqText(IReadOnlyDictionary<string, string> fields, string name = "FREQ", string alt = "FREQUENCY")
        => (Get(fields, name) ?? Get(fields, alt)) is { } f && !string.IsNullOrWhiteSpace(f) ? f : null;

    /// <summary>
    /// Parses with the invariant culture. Blank or non-numeric input gives null.
    /// </summary>
    private static int? ParseInt(string? raw)
        => int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;

    /// <summary>
    /// NumberStyles.Float has no thousands separator, so "1,000" gives null, while "14.5" or "1e3"
    /// parse.
    /// </summary>
    private static double? ParseDouble(string? raw)
        => double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// The search filters that need no join. Each one appends a clause with its own parameter name,
    /// so any of them can be combined.
    /// </summary>
    private static void ApplyBasicFilters(ref string sql, DynamicParameters args, QsoSearchQuery q)
    {
        if (!string.IsNullOrWhiteSpace(q.Call))
        {
            sql += " AND q.ContactedCall LIKE @Call";
            // The call is a prefix match. For example, "k1" matches anything starting with "K1".
            args.Add("Call", q.Call.Trim().ToUpperInvariant() + "%");
        }
        if (!string.IsNullOrWhiteSpace(q.Band))
        {
            // The stored band is compared with spaces removed and uppercased, against the
            // canonical form of the query band.
            sql += " AND UPPER(REPLACE(q.Band,' ','')) = @Band";
            args.Add("Band", Bands.Canonical(q.Band, null).ToUpperInvariant());
        }
        if (!string.IsNullOrWhiteSpace(q.Mode))
        {
            var mode = Modes.ResolveQuery(q.Mode);
            // A query that resolves to a mode group filters on ModeGroup. A specific mode or
            // submode is matched against either the Mode or the Submode column.
            if (!mode.IsEmpty && mode.Kind == "group")
            {
                sql += " AND q.ModeGroup = @Mode";
                args.Add("Mode", mode.Value);
            }
            else if (!mode.IsEmpty)
            {
                sql += " AND (q.Mode = @Mode OR q.Submode = @Mode)";
                // The submode is used when the resolver gives one. Otherwise the mode value is
                // matched.
                args.Add("Mode", string.IsNullOrEmpty(mode.Submode) ? mode.Value : mode.Submode);
            }
        }
        if (q.Year is { } y)
        {
            // Half-open UTC range from 1 January of the year up to, but not including, 1 January
            // of the next year.
            sql += " AND q.StartUtc >= @YearFrom AND q.StartUtc < @YearTo";
            args.Add("YearFrom", new DateTimeOffset(y, 1, 1, 0, 0, 0, TimeSpan.Zero));
            args.Add("YearTo", new DateTimeOffset(y + 1, 1, 1, 0, 0, 0, TimeSpan.Zero));
        }
    }

    /// <summary>Date, satellite, DXCC, award-program, IOTA and QSL filters shared by search, count and export.</summary>
    private static void ApplyDeskFilters(ref string sql, DynamicParameters args, QsoSearchQuery q)
    {
        // Dates are parsed by TryDeskDate. A value that does not parse adds no clause and is
        // ignored without error.
        if (TryDeskDate(q.From, out var fromUtc))
        {
            sql += " AND q.StartUtc >= @From";
            args.Add("From", fromUtc);
        }
        if (TryDeskDate(q.To, out var toUtc))
        {
            sql += " AND q.StartUtc < @To";
            // The upper bound takes the whole day: a To day D becomes StartUtc < D plus one day,
            // so contacts during D are included.
            args.Add("To", toUtc.AddDays(1));
        }
        if (!string.IsNullOrWhiteSpace(q.Sat))
        {
            var sat = q.Sat.Trim().ToUpperInvariant();
            // These tokens mean "any satellite contact": a non-empty SatName, or PropMode SAT. Any
            // other text is a substring match on the satellite name.
            if (sat is "Y" or "YES" or "SAT" or "1" or "*" or "ANY")
                sql += " AND (q.SatName <> '' OR UPPER(q.PropMode) = 'SAT')";
            else
            {
                sql += " AND UPPER(q.SatName) LIKE @Sat";
                args.Add("Sat", "%" + sat + "%");
            }
        }

        if (!string.IsNullOrWhiteSpace(q.Dxcc))
        {
            // A number filters on the entity number. Any other text is a case-insensitive
            // substring match on the country name.
            if (int.TryParse(q.Dxcc, out var dxccNum))
            {
                sql += " AND r.Dxcc = @Dxcc";
                args.Add("Dxcc", dxccNum);
            }
            else
            {
                sql += " AND UPPER(r.CountryName) LIKE @DxccName";
                args.Add("DxccName", "%" + q.Dxcc.Trim().ToUpperInvariant() + "%");
            }
        }
        // Each program gets parameter names suffixed with its own name, so the three filters can
        // be used together in one query.
        ApplyProgramFilter(ref sql, args, "pota", q.Pota);
        ApplyProgramFilter(ref sql, args, "sota", q.Sota);
        ApplyProgramFilter(ref sql, args, "wwff", q.Wwff);
        // Selects QSOs still lacking a DXCC (null or 0) that are neither blocked nor marked
        // invalid or callbook-empty. The COALESCE calls also let through QSOs with no qso_remote
        // row.
        if (q.EmptyDxcc)
            sql += " AND (r.Dxcc IS NULL OR r.Dxcc = 0) AND COALESCE(r.ResolutionBlocked, 0) = 0 AND COALESCE(r.ResolutionSource, '') NOT IN ('invalid', 'callbook-empty')";
        if (!string.IsNullOrWhiteSpace(q.Iota))
        {
            // IOTA matches either the qso_remote column or an "iota" program reference, with the
            // same pattern used for both.
            sql += " AND (UPPER(COALESCE(r.Iota,'')) LIKE @Iota OR EXISTS (SELECT 1 FROM qso_program_refs pr WHERE pr.QsoId=q.Id AND pr.Program='iota' AND pr.Ref LIKE @Iota))";
            // As for the other programs, "Y" (or YES, *, ANY) means any IOTA reference: '_%' matches any non-empty one.
            var iota = q.Iota.Trim().ToUpperInvariant();
            args.Add("Iota", iota is "Y" or "YES" or "*" or "ANY" ? "_%" : "%" + iota + "%");
        }

        if (!string.IsNullOrWhiteSpace(q.Qsl))
        {
            var qsl = q.Qsl.Trim().ToLowerInvariant();
            // "y"-style tokens require a confirmed or verified row on any channel, and
            // "none"-style tokens require none. A channel name requires a row for that channel
            // with any status. Text containing ':' is handed to the query compiler. Anything else
            // adds no clause.
            if (qsl is "y" or "yes" or "confirmed" or "qsl")
                sql += " AND EXISTS (SELECT 1 FROM qso_confirmations c WHERE c.QsoId=q.Id AND c.Status IN ('confirmed','verified'))";
            else if (qsl is "none" or "n" or "no")
                sql += " AND NOT EXISTS (SELECT 1 FROM qso_confirmations c WHERE c.QsoId=q.Id AND c.Status IN ('confirmed','verified'))";
            else if (qsl is "lotw" or "eqsl" or "qrz" or "clublog" or "card")
            {
                sql += " AND EXISTS (SELECT 1 FROM qso_confirmations c WHERE c.QsoId=q.Id AND c.Channel=@QslCh)";
                args.Add("QslCh", qsl);
            }
            else if (qsl.Contains(':'))
                QsoQueryCompiler.ApplyQslStatus(ref sql, args, qsl, "QslStatus");
        }
    }

    /// <summary>
    /// Basic, logbook, ID, full-text, desk, extended and saved-search tree filters in one pass for every
    /// path (search, count, export). Returns null when the full-text terms match no row so callers can
    /// return empty / zero.
    /// </summary>
    private async Task<string?> ApplyAllFiltersAsync(string sql, DynamicParameters args, QsoSearchQuery q, CancellationToken ct)
    {
        // Every filter appends an AND clause, so their order does not change the result. Parameter
        // names must stay unique across all of them.
        ApplyBasicFilters(ref sql, args, q);
        if (q.LogbookId is { } lbId)
        {
            sql += " AND q.LogbookId = @Log";
            // The logbook id is added as bytes by hand because args is a DynamicParameters object,
            // which Bind does not convert.
            args.Add("Log", lbId.ToByteArray(), DbType.Binary);
        }

        if (q.Ids is { Count: > 0 })
        {
            sql += " AND q.Id IN @FilterIds";
            args.Add("FilterIds", q.Ids.Select(x => x.ToByteArray()).ToArray());
        }
        if (!string.IsNullOrWhiteSpace(q.Text))
        {
            // The full-text search runs first and yields the matching ids. When there are none,
            // null tells the caller to skip its query.
            var ftsIds = await FtsIndex.MatchAsync(_conn, _provider, q.Text, ct);
            if (ftsIds.Count == 0) return null;
            sql += " AND q.Id IN @FtsIds";
            // The matching ids are bound as a byte[][] list, which Dapper expands for IN.
            args.Add("FtsIds", ftsIds.Select(x => x.ToByteArray()).ToArray());
        }
        ApplyDeskFilters(ref sql, args, q);
        QsoQueryCompiler.ApplyExtended(ref sql, args, q);
        QsoQueryCompiler.ApplyTree(ref sql, args, q.Tree);
        return sql;
    }

    /// <summary>Export path: keep only rows whose RawAdif carries no callbook marker.</summary>
    private void ApplyCallbookFilter(ref string sql, QsoSearchQuery q)
    {
        // The provider is detected by substring. Anything that does not mention npgsql or postgres
        // gets SQLite's instr.
        if (!q.UnsealedCallbookOnly) return;
        bool isPostgres = _provider.Contains("npgsql", StringComparison.OrdinalIgnoreCase)
            || _provider.Contains("postgres", StringComparison.OrdinalIgnoreCase);
        sql += isPostgres
            ? " AND position('APP_SENTINEL_CALLBOOK' in upper(coalesce(q.RawAdif,''))) = 0"
            : " AND instr(upper(coalesce(q.RawAdif,'')), 'APP_SENTINEL_CALLBOOK') = 0";
    }

    private static void ApplyProgramFilter(ref string sql, DynamicParameters args, string program, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var ref0 = value.Trim().ToUpperInvariant();
        string progParam = "Prog" + program;
        string refParam = "Ref" + program;

        // These tokens ask for any reference in the program. Any other value is a case-insensitive
        // substring match on the reference, so "abc" becomes "%ABC%".
        if (ref0 is "Y" or "YES" or "*" or "ANY")
        {
            sql += $" AND EXISTS (SELECT 1 FROM qso_program_refs p WHERE p.QsoId=q.Id AND p.Program=@{progParam})";
            args.Add(progParam, program);
            return;
        }

        sql += $" AND EXISTS (SELECT 1 FROM qso_program_refs p WHERE p.QsoId=q.Id AND p.Program=@{progParam} AND p.Ref LIKE @{refParam})";
        args.Add(progParam, program);
        args.Add(refParam, "%" + ref0 + "%");
    }

    private async Task HydrateAsync(IReadOnlyList<QsoRow> rows, CancellationToken ct)
    {
        // Nothing to fill in, and no query is sent for an empty page.
        if (rows.Count == 0) return;
        // The ids are passed as a Guid array, which Bind turns into byte[][] for the IN lists
        // below.
        var ids = rows.Select(r => r.Id).ToArray();
        var refs = await _conn.QueryAsync<(Guid QsoId, string Program, string Ref)>(
            Cmd("SELECT QsoId, Program, Ref FROM qso_program_refs WHERE QsoId IN @Ids", new { Ids = ids }, ct));
        var confs = await _conn.QueryAsync<(Guid QsoId, string Channel, string Status)>(
            Cmd("SELECT QsoId, Channel, Status FROM qso_confirmations WHERE QsoId IN @Ids", new { Ids = ids }, ct));

        var refLookup = refs.ToLookup(r => r.QsoId);
        var confLookup = confs.ToLookup(c => c.QsoId);
        foreach (var r in rows)
        {
            // Several references in the same program are joined with commas, and a QSO with none
            // gets "".
            r.Pota = string.Join(",", refLookup[r.Id].Where(x => x.Program == "pota").Select(x => x.Ref));
            r.Sota = string.Join(",", refLookup[r.Id].Where(x => x.Program == "sota").Select(x => x.Ref));
            r.Wwff = string.Join(",", refLookup[r.Id].Where(x => x.Program == "wwff").Select(x => x.Ref));
            // With no row for the channel, FirstOrDefault returns a default tuple whose Status is
            // null, and QslMark turns that into "".
            r.Lotw = QslMark(confLookup[r.Id].FirstOrDefault(c => c.Channel == "lotw").Status);
            r.Qrz = QslMark(confLookup[r.Id].FirstOrDefault(c => c.Channel == "qrz").Status);
            r.Eqsl = QslMark(confLookup[r.Id].FirstOrDefault(c => c.Channel == "eqsl").Status);
            r.Clublog = QslMark(confLookup[r.Id].FirstOrDefault(c => c.Channel == "clublog").Status);
            // The grids are stored as a JSON list (or plain text); the list shows them as plain grids.
            r.Gridsquare = string.Join(",", ParseGridJson(r.Gridsquare).Select(Maidenhead.Display));
        }
    }

    private static bool TryDeskDate(string? raw, out DateTimeOffset value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var s = raw.Trim();
        // An eight-character yyyyMMdd value is tried first and taken as midnight UTC. Other text
        // falls back to general parsing, where a value without an offset is assumed to be UTC.
        if (s.Length == 8 && DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d))
        {
            value = new DateTimeOffset(d, TimeSpan.Zero);
            return true;
        }
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out value);
    }

    /// <summary>
    /// Ranks statuses so merges never lower a confirmation. Matching ignores case and surrounding
    /// spaces, and any status not listed ranks 0.
    /// </summary>
    private static int QslRank(string? status) => (status ?? "").Trim().ToLowerInvariant() switch
    {
        "verified" => 4, "confirmed" => 3, "uploaded" => 2, "sent" or "queued" => 1, _ => 0
    };

    /// <summary>
    /// "Y" means confirmed or verified, and "S" means sent out but not confirmed. Unlike QslRank,
    /// matching is exact and case-sensitive, so "Confirmed" gives "".
    /// </summary>
    private static string QslMark(string? status) => status switch
    {
        "confirmed" or "verified" => "Y",
        "sent" or "uploaded" or "accepted" or "queued" => "S",
        _ => ""
    };

    /// <summary>
    /// Builds a lookup with no groups. Indexing it with any key returns an empty sequence.
    /// </summary>
    private static ILookup<TKey, T> EmptyLookup<TKey, T>() where TKey : notnull
        => Array.Empty<T>().ToLookup(_ => default(TKey)!);

    private static IReadOnlyList<string> ParseGridJson(string? json)
    {
        // Null or blank text gives no grids.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<string>();
        // A JSON array gives its entries, and the JSON literal null gives an empty list. Text that
        // is not JSON is taken as one plain grid when it has four or more characters, so "FN31pr"
        // gives ["FN31pr"] and "ab" gives nothing.
        try { return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>(); }
        catch (JsonException) { return json.Length < 4 ? Array.Empty<string>() : [json]; }
    }
}
