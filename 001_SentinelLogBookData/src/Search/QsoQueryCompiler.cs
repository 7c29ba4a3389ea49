/*
 * Turns QSO search input into SQL WHERE fragments plus Dapper parameters. It has two entry points.
 * ApplyTree validates a boolean tree of field/operator leaves and compiles it, choosing a Compile*
 * method from each field's kind in the Fields table. ApplyExtended appends flat filter properties
 * of QsoSearchQuery. Both append " AND ..." to a caller-owned SQL string that refers to the
 * aliases q and r, add named values to a shared DynamicParameters, and throw QsoQueryException on
 * invalid input. Tree leaves get random parameter names so they cannot clash with each other,
 * while the flat filters use fixed names.
 */
using System.Data;
using System.Globalization;
using Dapper;
using SentinelLogBook.Core.Radio;
using SentinelLogBook.Data.HotPath;

namespace SentinelLogBook.Data.Search;

/// <summary>
/// Validated boolean QSO query AST → parameterised SQL fragments.
/// </summary>
public static class QsoQueryCompiler
{
    /// <summary>
    /// Nesting limit checked in Compile: the root is depth 0 and a node at depth 4 throws, so a
    /// tree has at most four levels of nodes.
    /// </summary>
    public const int MaxDepth = 3;
    /// <summary>
    /// Upper bound on leaf clauses, counted by CountLeaves over the whole tree before any SQL is
    /// built.
    /// </summary>
    public const int MaxClauses = 40;
    public const int PdfMaxRows = 5_000;

    /// <summary>
    /// Only these two operators may join the children of a group node; matching ignores case.
    /// </summary>
    private static readonly HashSet<string> GroupOps = new(StringComparer.OrdinalIgnoreCase) { "and", "or" };

    /// <summary>
    /// Every leaf operator must appear here or Compile throws. Each Compile* method then accepts
    /// only part of this set: some throw on the rest, and others treat them as equality.
    /// </summary>
    private static readonly HashSet<string> CompareOps = new(StringComparer.OrdinalIgnoreCase)
        { "eq","ne","in","prefix","contains","suffix","between","gt","gte","lt","lte","empty","not_empty","portable" };

    /// <summary>
    /// Exposed to clients through Catalog; nothing in this compiler interprets these ids.
    /// </summary>
    public static readonly string[] PresetIds =
    {
        "lotw_confirmed","lotw_unconfirmed","lotw_uploaded","eqsl_confirmed","card_confirmed","qrz_confirmed",
        "dxcc_needed","was_needed","vucc_unconfirmed","pota_hunter","pota_activator","sat_only","empty_dxcc"
    };

    /// <summary>
    /// Kind selects the Compile* method in Compile. Sql holds the column expression for most kinds,
    /// the program name for "program", a whole boolean expression for "flag", and is empty for
    /// kinds that build their own SQL. Upper=false compares the raw trimmed value without UPPER on
    /// either side.
    /// </summary>
    private readonly record struct FieldSpec(string Kind, string Sql, bool Upper = true);

    /// <summary>
    /// Keys are the field names accepted in a tree leaf, matched without regard to case. Every SQL
    /// text here is a fixed literal, so only parameter values come from the query.
    /// </summary>
    private static readonly Dictionary<string, FieldSpec> Fields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["call"] = new("call", "q.ContactedCall"),
        ["contacted_op"] = new("text", "q.ContactedOp"),
        ["station"] = new("text", "q.StationCallsign"),
        ["operator"] = new("text", "q.OperatorCall"),
        ["name"] = new("text", "q.Name"),
        ["qth"] = new("text", "q.Qth"),
        ["comment"] = new("text", "q.Comment"),
        ["source"] = new("text", "q.Source"),
        ["rst_sent"] = new("text", "q.RstSent", false),
        ["rst_rcvd"] = new("text", "q.RstRcvd", false),
        ["submode"] = new("text", "q.Submode"),
        ["mode_group"] = new("text", "q.ModeGroup"),
        ["prop"] = new("text", "q.PropMode"),
        ["sat_name"] = new("text", "q.SatName"),
        ["country"] = new("text", "r.CountryName"),
        ["cont"] = new("text", "r.Cont"),
        ["state"] = new("text", "r.State"),
        ["cnty"] = new("text", "r.Cnty"),
        ["pfx"] = new("text", "r.Pfx"),
        ["iota"] = new("text", "r.Iota"),
        ["grid"] = new("text", "r.Gridsquare"),
        ["grid4"] = new("grid4", ""),
        ["entity_status"] = new("text", "r.EntityStatus"),
        ["dxcc"] = new("int", "r.Dxcc"),
        ["cqz"] = new("int", "r.Cqz"),
        ["ituz"] = new("int", "r.Ituz"),
        ["tx_pwr"] = new("num", "q.TxPwrW"),
        ["rx_pwr"] = new("num", "q.RxPwrW"),
        ["start_utc"] = new("date", "q.StartUtc"),
        ["year"] = new("year", ""),
        ["month"] = new("month", ""),
        ["weekday"] = new("weekday", ""),
        ["time_utc"] = new("time", ""),
        ["since_days"] = new("since", ""),
        ["freq"] = new("freq", "q.FreqHz"),
        ["freq_rx"] = new("freq", "q.FreqRxHz"),
        ["band"] = new("band", "q.Band"),
        ["band_rx"] = new("text", "q.BandRx"),
        ["mode"] = new("mode", "q.Mode"),
        ["sat"] = new("sat", ""),
        ["qsl"] = new("qsl", ""),
        ["pota"] = new("program", "pota"),
        ["sota"] = new("program", "sota"),
        ["wwff"] = new("program", "wwff"),
        ["iota_ref"] = new("program", "iota"),
        ["contest_id"] = new("json", "json_extract(q.RawAdif,'$.CONTEST_ID')"),
        ["stx"] = new("json", "json_extract(q.RawAdif,'$.STX')"),
        ["srx"] = new("json", "json_extract(q.RawAdif,'$.SRX')"),
        ["empty_dxcc"] = new("flag", "(r.Dxcc IS NULL OR r.Dxcc = 0)"),
        ["empty_grid"] = new("flag", "(r.Gridsquare IS NULL OR r.Gridsquare = '' OR r.Gridsquare = '[]')"),
        ["empty_band"] = new("flag", "(q.Band IS NULL OR q.Band = '')"),
        ["empty_mode"] = new("flag", "(q.Mode IS NULL OR q.Mode = '')"),
        ["maritime"] = new("flag", "UPPER(q.ContactedCall) LIKE '%/MM'"),
        ["not_sat"] = new("flag", "NOT (q.SatName <> '' OR UPPER(q.PropMode) = 'SAT')"),
    };

    /// <summary>
    /// Describes the query language to clients: operators sorted ordinally, the preset ids, and
    /// each field name paired with its kind.
    /// </summary>
    public static object Catalog() => new
    {
        operators = CompareOps.OrderBy(x => x, StringComparer.Ordinal).ToArray(),
        presets = PresetIds,
        fields = Fields.Select(kv => QsoQueryCatalog.Field(kv.Key, kv.Value.Kind)).ToArray(),
    };

    /// <summary>AST path: parse already done; validate + AND subtree to WHERE.</summary>
    public static void ApplyTree(ref string sql, DynamicParameters args, QsoQueryNode node)
    {
        // A null tree adds nothing. Otherwise leaves are counted first, so an oversized tree is
        // rejected before any parameters are added.
        if (node is null) return;
        var leaves = 0;
        CountLeaves(node, ref leaves);
        if (leaves > MaxClauses) throw new QsoQueryException("query has too many clauses");
        // The compiled tree is appended as " AND (...)", so sql must already contain a WHERE
        // clause with at least one condition.
        var sql2 = Compile(node, args, 0);
        if (!string.IsNullOrWhiteSpace(sql2)) sql += $" AND ({sql2})";
    }

    /// <summary>Extended QsoSearchQuery filters (band/mode/entity/award).</summary>
    public static void ApplyExtended(ref string sql, DynamicParameters args, QsoSearchQuery q)
    {
        // Runs first because it may remove a call prefix clause that was appended to sql earlier,
        // and it searches for the last such clause.
        ApplyCallMode(ref sql, args, q);
        Like(ref sql, args, "q.StationCallsign", "Station", q.Station, true);
        Like(ref sql, args, "q.OperatorCall", "Operator", q.Operator, true);
        Like(ref sql, args, "q.Name", "NameFilter", q.Name, false);
        Like(ref sql, args, "q.Qth", "QthFilter", q.QthFilter, false);
        // Source is matched exactly after uppercasing, while Grid and ContestId below are
        // substring matches.
        if (!string.IsNullOrWhiteSpace(q.SourceFilter)) { sql += " AND UPPER(q.Source) = @SourceFilter"; args.Add("SourceFilter", q.SourceFilter.Trim().ToUpperInvariant()); }
        if (!string.IsNullOrWhiteSpace(q.Grid)) { sql += " AND UPPER(COALESCE(r.Gridsquare,'')) LIKE @Grid"; args.Add("Grid", "%" + q.Grid.Trim().ToUpperInvariant() + "%"); }
        EqUpper(ref sql, args, "r.State", "StateFilter", q.State);
        Like(ref sql, args, "r.Cnty", "CntyFilter", q.Cnty, false);
        EqUpper(ref sql, args, "r.Cont", "ContFilter", q.Cont);
        // Zone filters use plain integer equality and apply only when the value is present.
        if (q.Cqz is { } cqz) { sql += " AND r.Cqz = @CqzFilter"; args.Add("CqzFilter", cqz); }
        if (q.Ituz is { } ituz) { sql += " AND r.Ituz = @ItuzFilter"; args.Add("ItuzFilter", ituz); }
        EqUpper(ref sql, args, "q.PropMode", "PropFilter", q.Prop);
        Like(ref sql, args, "r.Pfx", "PfxFilter", q.Pfx, true);
        EqUpper(ref sql, args, "r.EntityStatus", "EntityStatus", q.EntityStatus);
        if (!string.IsNullOrWhiteSpace(q.ContestId))
        {
            sql += " AND UPPER(COALESCE(json_extract(q.RawAdif,'$.CONTEST_ID'),'')) LIKE @ContestId";
            args.Add("ContestId", "%" + q.ContestId.Trim().ToUpperInvariant() + "%");
        }
        // TryHz accepts either MHz or Hz. A value that fails to parse, or that yields zero or
        // less, adds no bound.
        if (TryHz(q.FreqFrom, out var fr)) { sql += " AND q.FreqHz >= @FreqFrom"; args.Add("FreqFrom", fr); }
        if (TryHz(q.FreqTo, out var ft)) { sql += " AND q.FreqHz <= @FreqTo"; args.Add("FreqTo", ft); }
        if (q.EmptyGrid) sql += " AND (r.Gridsquare IS NULL OR r.Gridsquare = '' OR r.Gridsquare = '[]')";
        if (q.NotSatellite) sql += " AND NOT (q.SatName <> '' OR UPPER(q.PropMode) = 'SAT')";
        // A null list means no filter. An empty but non-null list matches nothing, so "1=0" is
        // appended. StateIn, Grid4In and VuccNeeded follow the same rule.
        if (q.DxccIn is { Count: > 0 } dxcc) { sql += " AND r.Dxcc IN @DxccIn"; args.Add("DxccIn", dxcc.ToArray()); }
        else if (q.DxccIn is { Count: 0 }) sql += " AND 1=0";
        if (q.StateIn is { Count: > 0 } states)
        {
            sql += " AND UPPER(COALESCE(r.State,'')) IN @StateIn";
            args.Add("StateIn", states.Select(s => s.Trim().ToUpperInvariant()).ToArray());
        }
        else if (q.StateIn is { Count: 0 }) sql += " AND 1=0";
        ApplyGrid4In(ref sql, args, "Grid4In", q.Grid4In);
        ApplyVuccNeeded(ref sql, args, q);
        // Unlike DxccIn, a band list that yields no canonical names adds no filter at all.
        if (!string.IsNullOrWhiteSpace(q.Bands))
        {
            var bs = q.Bands.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(b => Bands.Canonical(b).ToUpperInvariant()).Where(b => b.Length > 0).ToArray();
            // The stored band is uppercased and stripped of spaces, so it compares equal to
            // canonical names written in a different style.
            if (bs.Length > 0) { sql += " AND UPPER(REPLACE(q.Band,' ','')) IN @BandsIn"; args.Add("BandsIn", bs); }
        }
        ApplyProgramRole(ref sql, args, q);
    }

    /// <summary>
    /// Token form is "channel" or "channel:status"; Split with a count of 2 keeps any further
    /// colons inside the status part. The param name binds the channel value. An empty status, a
    /// missing status, "any" and "exists" all mean that some row exists for the channel.
    /// </summary>
    public static void ApplyQslStatus(ref string sql, DynamicParameters args, string token, string param)
    {
        var parts = token.Split(':', 2, StringSplitOptions.TrimEntries);
        var channel = parts[0].ToLowerInvariant();
        // Wildcard channels look across every channel and bind no parameter. Any status other than
        // the confirmed and none families adds nothing.
        if (channel is "any" or "all" or "*")
        {
            var status = parts.Length > 1 ? parts[1].ToLowerInvariant() : "any";
            if (status is "confirmed" or "y" or "yes" or "qsl")
                sql += " AND EXISTS (SELECT 1 FROM qso_confirmations c WHERE c.QsoId=q.Id AND c.Status IN ('confirmed','verified'))";
            else if (status is "none" or "n" or "no")
                sql += " AND NOT EXISTS (SELECT 1 FROM qso_confirmations c WHERE c.QsoId=q.Id AND c.Status IN ('confirmed','verified'))";
            return;
        }
        // Names an explicit channel list. Only this colon token path accepts "dcl"; the bare QSL
        // values in CompileQsl do not.
        if (channel is not ("lotw" or "eqsl" or "qrz" or "clublog" or "card" or "dcl")) throw new QsoQueryException("unknown QSL channel");
        args.Add(param, channel);
        var st = parts.Length > 1 ? parts[1].ToLowerInvariant() : "any";
        // Status families: confirmed/verified, then upload states, then "none". "none" still
        // matches QSOs that have only upload rows, because it excludes only confirmed or verified
        // rows.
        if (st is "" or "any" or "exists")
            sql += $" AND EXISTS (SELECT 1 FROM qso_confirmations c WHERE c.QsoId=q.Id AND c.Channel=@{param})";
        else if (st is "confirmed" or "y" or "yes" or "qsl" or "verified")
            sql += $" AND EXISTS (SELECT 1 FROM qso_confirmations c WHERE c.QsoId=q.Id AND c.Channel=@{param} AND c.Status IN ('confirmed','verified'))";
        else if (st is "uploaded" or "sent" or "queued" or "accepted")
            sql += $" AND EXISTS (SELECT 1 FROM qso_confirmations c WHERE c.QsoId=q.Id AND c.Channel=@{param} AND c.Status IN ('uploaded','accepted','sent','queued'))";
        else if (st is "none" or "n" or "no")
            sql += $" AND NOT EXISTS (SELECT 1 FROM qso_confirmations c WHERE c.QsoId=q.Id AND c.Channel=@{param} AND c.Status IN ('confirmed','verified'))";
        else throw new QsoQueryException("unknown QSL status");
    }

    /// <summary>
    /// Sort keys ignore case and surrounding spaces. An unknown or null key falls back to oldest
    /// first for export and newest first otherwise. The call and band sorts break ties by newest
    /// first.
    /// </summary>
    public static string OrderBy(string? sort, bool export) => (sort ?? "").Trim().ToLowerInvariant() switch
    {
        "utc_asc" or "start_asc" => " ORDER BY q.StartUtc ASC",
        "utc_desc" or "start_desc" => " ORDER BY q.StartUtc DESC",
        "call" or "call_asc" => " ORDER BY q.ContactedCall ASC, q.StartUtc DESC",
        "call_desc" => " ORDER BY q.ContactedCall DESC, q.StartUtc DESC",
        "band" => " ORDER BY q.Band ASC, q.StartUtc DESC",
        _ => export ? " ORDER BY q.StartUtc ASC" : " ORDER BY q.StartUtc DESC",
    };

    /// <summary>
    /// Copies tree-level paging and options into a flat query. For example, Offset -5 gives Skip 0,
    /// Limit 0 gives Take 200, Limit 1000 gives Take 500, and Limit 50 stays 50. Blank strings
    /// become null.
    /// </summary>
    public static QsoSearchQuery ToSearchQuery(QsoQueryNode node)
    {
        return new QsoSearchQuery
        {
            Tree = node,
            Skip = Math.Max(0, node.Offset),
            Take = node.Limit <= 0 ? 200 : Math.Clamp(node.Limit, 1, 500),
            Sort = node.Sort,
            Preset = Nz(node.Preset),
            AwardBand = Nz(node.AwardBand),
            AwardMode = Nz(node.AwardMode),
            Text = Nz(node.Q),
        };
    }

    private static string? Nz(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Only leaves are counted, never group nodes. A leaf with a Preset but no Field still counts
    /// toward MaxClauses, even though Compile turns a node without a Field into "1=1".
    /// </summary>
    private static void CountLeaves(QsoQueryNode node, ref int n)
    {
        if (node.Clauses is { Count: > 0 })
        {
            foreach (var c in node.Clauses) CountLeaves(c, ref n);
            return;
        }
        if (!string.IsNullOrWhiteSpace(node.Field) || !string.IsNullOrWhiteSpace(node.Preset)) n++;
    }

    /// <summary>
    /// Recursive: a group joins its children's SQL, and a leaf goes to its kind's Compile* method.
    /// Operator names are trimmed and lowercased; a group defaults to "and" and a leaf to "eq". A
    /// group reads Op before Operator, and a leaf reads Operator before Op.
    /// </summary>
    private static string Compile(QsoQueryNode node, DynamicParameters args, int depth)
    {
        if (depth > MaxDepth) throw new QsoQueryException("query is nested too deeply");
        if (node.Clauses is { Count: > 0 })
        {
            var op = (node.Op ?? node.Operator ?? "and").Trim().ToLowerInvariant();
            if (!GroupOps.Contains(op)) throw new QsoQueryException("group op must be and/or");
            var parts = new List<string>();
            foreach (var c in node.Clauses)
            {
                var s = Compile(c, args, depth + 1);
                // Each child is wrapped in parentheses so that mixed AND/OR levels keep their
                // precedence. Blank children are dropped, and a group with nothing left becomes
                // "1=1".
                if (!string.IsNullOrWhiteSpace(s)) parts.Add($"({s})");
            }
            if (parts.Count == 0) return "1=1";
            return string.Join(op == "or" ? " OR " : " AND ", parts);
        }
        // A leaf without a field is treated as always true rather than as an error.
        if (string.IsNullOrWhiteSpace(node.Field)) return "1=1";
        var name = node.Field.Trim().ToLowerInvariant();
        // Field names containing spaces, semicolons or quotes, or containing both a hyphen and
        // "drop", are rejected before the table lookup with the same error as an unknown field.
        if (name.Contains(' ') || name.Contains(';') || name.Contains('\'') || name.Contains('"') ||
            (name.Contains('-') && name.Contains("drop", StringComparison.Ordinal)))
            throw new QsoQueryException("unknown field");
        if (!Fields.TryGetValue(name, out var f)) throw new QsoQueryException("unknown field");
        var cmp = (node.Operator ?? node.Op ?? "eq").Trim().ToLowerInvariant();
        if (!CompareOps.Contains(cmp)) throw new QsoQueryException("unknown operator");
        // A fresh name per leaf keeps parameters distinct inside the shared DynamicParameters.
        // Methods that need more than one value derive names from it with suffixes such as "a",
        // "b" or an index.
        var p = "p" + Guid.NewGuid().ToString("N")[..10];
        return f.Kind switch
        {
            "call" => CompileCall(cmp, node, args, p),
            "text" => CompileText(f.Sql, cmp, node, args, p, f.Upper),
            "int" => CompileInt(f.Sql, cmp, node, args, p),
            "num" => CompileNum(f.Sql, cmp, node, args, p),
            "date" => CompileDate(cmp, node, args, p),
            "qsl" => CompileQsl(node, args, p),
            "program" => CompileProgram(f.Sql, cmp, node, args, p),
            "mode" => CompileMode(cmp, node, args, p),
            "band" => CompileBand(cmp, node, args, p),
            "sat" => CompileSat(cmp, node, args, p),
            "flag" => CompileFlag(f.Sql, cmp, node),
            "grid4" => CompileGrid4(cmp, node, args, p),
            "json" => CompileJson(f.Sql, cmp, node, args, p),
            "time" => CompileTime(cmp, node, args, p),
            "year" => CompileYear(cmp, node, args, p),
            "month" => CompileMonth(cmp, node, args, p),
            "weekday" => CompileWeekday(cmp, node, args, p),
            "since" => CompileSince(node, args, p),
            "freq" => CompileFreq(f.Sql, cmp, node, args, p),
            _ => throw new QsoQueryException("unknown field"),
        };
    }

    /// <summary>
    /// The value is uppercased and compared with the stored call as it is, without UPPER on the
    /// column. "empty" and "not_empty" ignore the value. A blank value turns every other operator
    /// except "in" into no constraint.
    /// </summary>
    private static string CompileCall(string cmp, QsoQueryNode node, DynamicParameters args, string p)
    {
        var v = (node.Value ?? "").Trim().ToUpperInvariant();
        if (cmp == "empty") return "(q.ContactedCall IS NULL OR q.ContactedCall = '')";
        if (cmp == "not_empty") return "q.ContactedCall <> ''";
        if (string.IsNullOrEmpty(v) && cmp != "in") return "1=1";
        // SQL || builds the patterns from one parameter. For the value V it matches V, V/x, x/V
        // and x/V/y.
        if (cmp == "portable") // equals call or call/TOKEN or TOKEN/call
        {
            args.Add(p, v);
            return $"(q.ContactedCall = @{p} OR q.ContactedCall LIKE @{p} || '/%' OR q.ContactedCall LIKE '%/' || @{p} OR q.ContactedCall LIKE '%/' || @{p} || '/%')";
        }
        if (cmp == "eq") { args.Add(p, v); return "q.ContactedCall = @" + p; }
        if (cmp == "ne") { args.Add(p, v); return "q.ContactedCall <> @" + p; }
        if (cmp == "prefix") { args.Add(p, v + "%"); return "q.ContactedCall LIKE @" + p; }
        if (cmp == "suffix") { args.Add(p, "%" + v); return "q.ContactedCall LIKE @" + p; }
        // Only "contains" escapes LIKE wildcards in the value, and it pairs the escaping with the
        // ESCAPE clause.
        if (cmp == "contains") { args.Add(p, "%" + EscapeLike(v) + "%"); return "q.ContactedCall LIKE @" + p + " ESCAPE '\\'"; }
        if (cmp == "in")
        {
            // Blank items are dropped. An "in" with no items left matches nothing.
            var parts = InValues(node).Select(x => x.Trim().ToUpperInvariant()).Where(x => x.Length > 0).ToArray();
            args.Add(p, parts);
            return parts.Length > 0 ? "q.ContactedCall IN @" + p : "1=0";
        }
        throw new QsoQueryException("operator not valid for call");
    }

    /// <summary>
    /// When upper is set, both the column and the value are uppercased and NULL is read as an empty
    /// string, so matching ignores case and "ne" also matches NULL rows.
    /// </summary>
    private static string CompileText(string col, string cmp, QsoQueryNode node, DynamicParameters args, string p, bool upper)
    {
        if (cmp == "empty") return $"({col} IS NULL OR {col} = '')";
        if (cmp == "not_empty") return $"COALESCE({col},'') <> ''";
        var raw = node.Value ?? "";
        var v = upper ? raw.Trim().ToUpperInvariant() : raw.Trim();
        var expr = upper ? $"UPPER(COALESCE({col},''))" : $"COALESCE({col},'')";
        if (cmp == "eq") { args.Add(p, v); return expr + " = @" + p; }
        if (cmp == "ne") { args.Add(p, v); return expr + " <> @" + p; }
        if (cmp == "prefix") { args.Add(p, v + "%"); return expr + " LIKE @" + p; }
        if (cmp == "suffix") { args.Add(p, "%" + v); return expr + " LIKE @" + p; }
        if (cmp == "contains") { args.Add(p, "%" + EscapeLike(v) + "%"); return expr + " LIKE @" + p + " ESCAPE '\\'"; }
        if (cmp == "in")
        {
            // Unlike in CompileCall, blank items are kept here, so an item that is only spaces
            // matches an empty or NULL column.
            var parts = InValues(node).Select(x => upper ? x.Trim().ToUpperInvariant() : x.Trim()).ToArray();
            args.Add(p, parts);
            return parts.Length > 0 ? expr + " IN @" + p : "1=0";
        }
        throw new QsoQueryException("operator not valid for this field");
    }

    /// <summary>
    /// For integer columns, "empty" covers NULL and 0. "between" is inclusive at both ends and
    /// takes its lower bound from From, or from Value when From is null.
    /// </summary>
    private static string CompileInt(string col, string cmp, QsoQueryNode node, DynamicParameters args, string p)
    {
        if (cmp == "empty") return $"({col} IS NULL OR {col} = 0)";
        if (cmp == "not_empty") return $"{col} IS NOT NULL AND {col} <> 0";
        if (cmp == "in")
        {
            var ints = InValues(node).Select(x => int.TryParse(x, out var n) ? (int?)n : null).Where(n => n.HasValue).Select(n => n!.Value).ToArray();
            args.Add(p, ints);
            return ints.Length > 0 ? col + " IN @" + p : "1=0";
        }
        if (cmp == "between")
        {
            if (!int.TryParse(node.From ?? node.Value, out var a) || !int.TryParse(node.To, out var b))
                throw new QsoQueryException("between requires numeric from/to");
            args.Add(p + "a", a); args.Add(p + "b", b);
            return $"{col} >= @{p}a AND {col} <= @{p}b";
        }
        // Single values are parsed with the invariant culture. A non-numeric value throws instead
        // of being ignored.
        if (!int.TryParse(node.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n0))
            throw new QsoQueryException("numeric value required");
        args.Add(p, n0);
        return cmp switch
        {
            "eq" => col + " = @" + p,
            "ne" => col + " <> @" + p,
            "gt" => col + " > @" + p,
            "gte" => col + " >= @" + p,
            "lt" => col + " < @" + p,
            "lte" => col + " <= @" + p,
            _ => throw new QsoQueryException("operator not valid for this field"),
        };
    }

    /// <summary>
    /// Same as CompileInt but with doubles parsed in the invariant culture. Here "empty" means NULL
    /// only; 0 counts as a value.
    /// </summary>
    private static string CompileNum(string col, string cmp, QsoQueryNode node, DynamicParameters args, string p)
    {
        if (cmp == "empty") return $"{col} IS NULL";
        if (cmp == "not_empty") return $"{col} IS NOT NULL";
        if (cmp == "between")
        {
            if (!double.TryParse(node.From ?? node.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) ||
                !double.TryParse(node.To, NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
                throw new QsoQueryException("between requires numeric from/to");
            args.Add(p + "a", a); args.Add(p + "b", b);
            return $"{col} >= @{p}a AND {col} <= @{p}b";
        }
        if (!double.TryParse(node.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
            throw new QsoQueryException("numeric value required");
        args.Add(p, n);
        return cmp switch
        {
            "eq" => col + " = @" + p,
            "ne" => col + " <> @" + p,
            "gt" => col + " > @" + p,
            "gte" => col + " >= @" + p,
            "lt" => col + " < @" + p,
            "lte" => col + " <= @" + p,
            _ => throw new QsoQueryException("operator not valid for this field"),
        };
    }

    /// <summary>
    /// Dates match at day level. A range is used for "between", or for any operator when both From
    /// and To are set. The end is moved one day forward and made exclusive, so the whole To day is
    /// included.
    /// </summary>
    private static string CompileDate(string cmp, QsoQueryNode node, DynamicParameters args, string p)
    {
        if (cmp == "empty") return "q.StartUtc IS NULL";
        if (cmp == "between" || (!string.IsNullOrWhiteSpace(node.From) && !string.IsNullOrWhiteSpace(node.To)))
        {
            if (!TryDate(node.From ?? node.Value, out var a) || !TryDate(node.To, out var b))
                throw new QsoQueryException("invalid date range");
            args.Add(p + "a", a); args.Add(p + "b", b.AddDays(1));
            return $"q.StartUtc >= @{p}a AND q.StartUtc < @{p}b";
        }
        if (!TryDate(node.Value, out var d)) throw new QsoQueryException("invalid date");
        // For a day D the values are D and D+1. "gt" behaves like "gte" and includes D, and "lt"
        // behaves like "lte", keeping all of D.
        args.Add(p, d); args.Add(p + "b", d.AddDays(1));
        return cmp switch
        {
            "eq" => $"q.StartUtc >= @{p} AND q.StartUtc < @{p}b",
            "gte" or "gt" => "q.StartUtc >= @" + p,
            "lte" or "lt" => "q.StartUtc < @" + p + "b",
            _ => throw new QsoQueryException("operator not valid for date"),
        };
    }

    /// <summary>
    /// The year is parsed before the operator is checked, except for "between", which reads From
    /// (or Value) and To instead.
    /// </summary>
    private static string CompileYear(string cmp, QsoQueryNode node, DynamicParameters args, string p)
    {
        if (!int.TryParse(node.Value, out var y) && cmp != "between") throw new QsoQueryException("year required");
        if (cmp == "between")
        {
            if (!int.TryParse(node.From ?? node.Value, out var a) || !int.TryParse(node.To, out var b))
                throw new QsoQueryException("year range required");
            args.Add(p + "a", new DateTimeOffset(a, 1, 1, 0, 0, 0, TimeSpan.Zero));
            args.Add(p + "b", new DateTimeOffset(b + 1, 1, 1, 0, 0, 0, TimeSpan.Zero));
            return $"q.StartUtc >= @{p}a AND q.StartUtc < @{p}b";
        }
        // Year Y becomes the half-open range from the start of Y to the start of Y+1 in UTC. "gt"
        // starts at Y+1, "lt" ends before Y, and "lte" ends before Y+1.
        args.Add(p + "a", new DateTimeOffset(y, 1, 1, 0, 0, 0, TimeSpan.Zero));
        args.Add(p + "b", new DateTimeOffset(y + 1, 1, 1, 0, 0, 0, TimeSpan.Zero));
        return cmp switch
        {
            "eq" => $"q.StartUtc >= @{p}a AND q.StartUtc < @{p}b",
            "ne" => $"NOT (q.StartUtc >= @{p}a AND q.StartUtc < @{p}b)",
            "gte" => "q.StartUtc >= @" + p + "a",
            "gt" => "q.StartUtc >= @" + p + "b",
            "lt" => "q.StartUtc < @" + p + "a",
            "lte" => "q.StartUtc < @" + p + "b",
            _ => throw new QsoQueryException("operator not valid for year"),
        };
    }

    /// <summary>
    /// SQLite strftime('%m') yields a two-digit month string, so it is cast to INTEGER before being
    /// compared with 1 to 12.
    /// </summary>
    private static string CompileMonth(string cmp, QsoQueryNode node, DynamicParameters args, string p)
    {
        if (!int.TryParse(node.Value, out var m) || m < 1 || m > 12) throw new QsoQueryException("month 1-12 required");
        args.Add(p, m);
        var extract = "CAST(strftime('%m', q.StartUtc) AS INTEGER)";
        return cmp switch
        {
            "eq" or "" => extract + " = @" + p,
            "ne" => extract + " <> @" + p,
            _ => throw new QsoQueryException("operator not valid for month"),
        };
    }

    /// <summary>
    /// strftime('%w') numbers days 0 to 6 with Sunday as 0. Every operator except "ne" is treated
    /// as equality.
    /// </summary>
    private static string CompileWeekday(string cmp, QsoQueryNode node, DynamicParameters args, string p)
    {
        if (!int.TryParse(node.Value, out var d) || d < 0 || d > 6) throw new QsoQueryException("weekday 0-6 required");
        args.Add(p, d);
        return "CAST(strftime('%w', q.StartUtc) AS INTEGER) " + (cmp == "ne" ? "<>" : "=") + " @" + p;
    }

    /// <summary>
    /// Times are normalised by CompactTime to four-digit HHMM strings. These compare correctly as
    /// text with strftime('%H%M') because both sides have a fixed width.
    /// </summary>
    private static string CompileTime(string cmp, QsoQueryNode node, DynamicParameters args, string p)
    {
        var a = CompactTime(node.From ?? node.Value);
        // To falls back to Value. In "between" a missing To reuses From, "ne" excludes the HHMM
        // and any other operator tests for the exact HHMM.
        var b = CompactTime(node.To ?? node.Value);
        if (a is null) throw new QsoQueryException("time required");
        args.Add(p + "a", a);
        if (cmp == "between")
        {
            args.Add(p + "b", b ?? a);
            return $"strftime('%H%M', q.StartUtc) >= @{p}a AND strftime('%H%M', q.StartUtc) <= @{p}b";
        }
        return "strftime('%H%M', q.StartUtc) " + (cmp == "ne" ? "<>" : "=") + " @" + p + "a";
    }

    /// <summary>
    /// The cutoff is computed once, at compile time, as the current UTC time minus d days; 0 days
    /// means from now on.
    /// </summary>
    private static string CompileSince(QsoQueryNode node, DynamicParameters args, string p)
    {
        if (!int.TryParse(node.Value, out var d) || d < 0) throw new QsoQueryException("days required");
        args.Add(p, DateTimeOffset.UtcNow.AddDays(-d));
        return "q.StartUtc >= @" + p;
    }

    /// <summary>
    /// Frequencies go through TryHz, so MHz or Hz input both end up in Hz. "between" is inclusive,
    /// and "ne" is not accepted.
    /// </summary>
    private static string CompileFreq(string col, string cmp, QsoQueryNode node, DynamicParameters args, string p)
    {
        if (cmp == "empty") return $"{col} IS NULL OR {col} = 0";
        if (cmp == "between")
        {
            if (!TryHz(node.From ?? node.Value, out var a) || !TryHz(node.To, out var b))
                throw new QsoQueryException("frequency range required");
            args.Add(p + "a", a); args.Add(p + "b", b);
            return $"{col} >= @{p}a AND {col} <= @{p}b";
        }
        if (!TryHz(node.Value, out var hz)) throw new QsoQueryException("frequency required");
        args.Add(p, hz);
        return cmp switch
        {
            "eq" => col + " = @" + p,
            "gte" => col + " >= @" + p,
            "lte" => col + " <= @" + p,
            "gt" => col + " > @" + p,
            "lt" => col + " < @" + p,
            _ => throw new QsoQueryException("operator not valid for frequency"),
        };
    }

    /// <summary>
    /// The operator is not checked against a list here. Negation depends only on whether the raw Op
    /// or Operator is exactly "ne". A bare channel name requires only that some confirmation row
    /// for that channel exists.
    /// </summary>
    private static string CompileQsl(QsoQueryNode node, DynamicParameters args, string p)
    {
        var v = (node.Value ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(v)) throw new QsoQueryException("QSL value required");
        var inner = "1=1";
        if (v is "y" or "yes" or "confirmed" or "qsl")
            inner = "EXISTS (SELECT 1 FROM qso_confirmations c WHERE c.QsoId=q.Id AND c.Status IN ('confirmed','verified'))";
        else if (v is "none" or "n" or "no")
            inner = "NOT EXISTS (SELECT 1 FROM qso_confirmations c WHERE c.QsoId=q.Id AND c.Status IN ('confirmed','verified'))";
        else if (v is "lotw" or "eqsl" or "qrz" or "clublog" or "card")
        {
            args.Add(p, v);
            inner = "EXISTS (SELECT 1 FROM qso_confirmations c WHERE c.QsoId=q.Id AND c.Channel=@" + p + ")";
        }
        else if (v.Contains(':'))
        {
            // channel:status token (qsl:eqsl:any, qsl:lotw:uploaded, …): reuse the shared status resolver.
            var tmp = "";
            // Passes an empty string, then removes the leading " AND " that ApplyQslStatus adds. A
            // wildcard channel with an unrecognised status leaves the string empty.
            ApplyQslStatus(ref tmp, args, v, p);
            inner = tmp.StartsWith(" AND ", StringComparison.Ordinal) ? tmp[5..] : tmp;
        }
        else throw new QsoQueryException("unknown QSL value");
        return node.Op == "ne" || node.Operator == "ne" ? "NOT (" + inner + ")" : inner;
    }

    /// <summary>
    /// The program name comes from the Fields table and is placed into the subquery as a literal.
    /// Only the role or reference value is bound as a parameter.
    /// </summary>
    private static string CompileProgram(string program, string cmp, QsoQueryNode node, DynamicParameters args, string p)
    {
        var v = (node.Value ?? "").Trim().ToUpperInvariant();
        if (cmp == "empty")
            return $"NOT EXISTS (SELECT 1 FROM qso_program_refs p WHERE p.QsoId=q.Id AND p.Program='{program}')";
        var not = cmp == "ne" ? "NOT " : "";
        // A yes-like value, or "not_empty", matches any reference in the program. "ne" turns this,
        // and the role and reference forms below, into NOT EXISTS.
        if (cmp == "not_empty" || v is "Y" or "YES" or "*" or "ANY")
            return not + $"EXISTS (SELECT 1 FROM qso_program_refs p WHERE p.QsoId=q.Id AND p.Program='{program}')";
        if (v is "MY" or "THEIR")
        {
            args.Add(p, v.ToLowerInvariant());
            return not + $"EXISTS (SELECT 1 FROM qso_program_refs p WHERE p.QsoId=q.Id AND p.Program='{program}' AND p.Role=@{p})";
        }
        // Any other value is matched as a substring of the reference, without escaping LIKE
        // wildcards.
        args.Add(p, "%" + v + "%");
        return not + $"EXISTS (SELECT 1 FROM qso_program_refs p WHERE p.QsoId=q.Id AND p.Program='{program}' AND p.Ref LIKE @{p})";
    }

    /// <summary>
    /// For "in", each item gets its own parameter (p0, p1, …) and the item matches are joined with
    /// OR. An empty list matches nothing.
    /// </summary>
    private static string CompileMode(string cmp, QsoQueryNode node, DynamicParameters args, string p)
    {
        var raw = (node.Value ?? "");
        if (cmp == "in")
        {
            var parts = new List<string>();
            var i = 0;
            foreach (var one in InValues(node))
                parts.Add(ModeSql(one, args, p + (i++)));
            return parts.Count > 0 ? "(" + string.Join(" OR ", parts) + ")" : "1=0";
        }
        var modeMatch = ModeSql(raw, args, p);
        // "ne" is not applied when the mode did not resolve, so an unknown mode adds no constraint
        // instead of becoming NOT (1=1).
        return cmp == "ne" && modeMatch != "1=1" ? "NOT (" + modeMatch + ")" : modeMatch;
    }

    /// <summary>
    /// Relies on Modes.ResolveQuery. A group result is matched against the stored ModeGroup.
    /// Otherwise the submode is preferred when there is one, and the value is tested against both
    /// the Mode and Submode columns.
    /// </summary>
    private static string ModeSql(string raw, DynamicParameters args, string p)
    {
        var filter = Modes.ResolveQuery(raw);
        if (filter.IsEmpty) return "1=1";
        if (filter.Kind == "group")
        {
            args.Add(p, filter.Value); // canonical grouping via q.ModeGroup
            return "q.ModeGroup = @" + p;
        }
        args.Add(p, string.IsNullOrEmpty(filter.Submode) ? filter.Value : filter.Submode);
        return $"(q.Mode = @{p} OR q.Submode = @{p})";
    }

    /// <summary>
    /// Values go through Bands.Canonical and uppercasing to match the space-free, uppercased
    /// column. Every operator other than "in", "empty" and "ne" is treated as equality.
    /// </summary>
    private static string CompileBand(string cmp, QsoQueryNode node, DynamicParameters args, string p)
    {
        if (cmp == "in")
        {
            var parts = InValues(node).Select(b => Bands.Canonical(b).ToUpperInvariant())
                .Where(b => b.Length > 0).ToArray();
            args.Add(p, parts);
            return parts.Length > 0 ? "UPPER(REPLACE(q.Band,' ','')) IN @" + p : "1=0";
        }
        if (cmp == "empty") return "(q.Band IS NULL OR q.Band = '')";
        var v = Bands.Canonical(node.Value).ToUpperInvariant();
        args.Add(p, v);
        return cmp == "ne"
            ? "UPPER(REPLACE(q.Band,' ','')) <> @" + p
            : "UPPER(REPLACE(q.Band,' ','')) = @" + p;
    }

    /// <summary>
    /// A QSO counts as a satellite contact when it has a satellite name or its propagation mode is
    /// SAT. "empty" is the opposite; "ne" negates the forms below.
    /// </summary>
    private static string CompileSat(string cmp, QsoQueryNode node, DynamicParameters args, string p)
    {
        var v = (node.Value ?? "").Trim().ToUpperInvariant();
        if (cmp == "empty") return "(q.SatName = '' AND UPPER(COALESCE(q.PropMode,'')) <> 'SAT')";
        var not = cmp == "ne" ? "NOT " : "";
        // Yes-like values, or "not_empty", mean any satellite contact. Any other value is matched
        // as a substring of the satellite name.
        if (v is "Y" or "YES" or "SAT" or "1" or "*" or "ANY" || cmp == "not_empty")
            return not + "(q.SatName <> '' OR UPPER(q.PropMode) = 'SAT')";
        args.Add(p, "%" + v + "%");
        return not + "(UPPER(q.SatName) LIKE @" + p + ")";
    }

    /// <summary>
    /// A missing value defaults to Y. A value that is not yes-like negates the flag, and so does
    /// "ne"; the two do not cancel, so "ne" with "N" still gives NOT.
    /// </summary>
    private static string CompileFlag(string sql, string cmp, QsoQueryNode node)
    {
        var v = (node.Value ?? "Y").Trim().ToUpperInvariant();
        var yes = v is "Y" or "YES" or "1" or "TRUE";
        if (cmp == "ne" || !yes) return "NOT (" + sql + ")";
        return sql;
    }

    /// <summary>String match on a JSON string field in RawADIF (trimmed, case-insensitive).</summary>
    private static string CompileJson(string extract, string cmp, QsoQueryNode node, DynamicParameters args, string p)
    {
        if (cmp == "empty") return $"({extract} IS NULL OR {extract} = '')";
        if (cmp == "not_empty") return $"COALESCE({extract},'') <> ''";
        var v = (node.Value ?? "").Trim().ToUpperInvariant();
        // Only contains, prefix and suffix get LIKE wildcards. Every other operator except ne falls
        // back to equality.
        args.Add(p, cmp is "contains" or "prefix" or "suffix" ? LikePat(cmp, v) : v);
        var expr = $"UPPER(COALESCE({extract},''))";
        return cmp switch
        {
            "eq" => expr + " = @" + p,
            "ne" => expr + " <> @" + p,
            "contains" => expr + " LIKE @" + p,
            "prefix" => expr + " LIKE @" + p,
            "suffix" => expr + " LIKE @" + p,
            _ => expr + " = @" + p,
        };
    }

    /// <summary>
    /// Wildcard placement: prefix gives "v%", suffix gives "%v", and anything else gives "%v%".
    /// </summary>
    private static string LikePat(string cmp, string v) => cmp switch
    {
        "prefix" => v + "%",
        "suffix" => "%" + v,
        _ => "%" + v + "%",
    };

    /// <summary>
    /// An explicit Values list wins. Otherwise Value is split on commas, with items trimmed and
    /// empty items dropped.
    /// </summary>
    private static IEnumerable<string> InValues(QsoQueryNode node)
    {
        if (node.Values is { Count: > 0 }) return node.Values;
        return (node.Value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Call modes are applied only when both Call and CallMode are set. "prefix" or a blank mode
    /// leaves the earlier prefix clause in place. The other named modes replace it with their own
    /// clause, and an unrecognised mode removes it and adds nothing.
    /// </summary>
    private static void ApplyCallMode(ref string sql, DynamicParameters args, QsoSearchQuery q)
    {
        if (string.IsNullOrWhiteSpace(q.Call) || string.IsNullOrWhiteSpace(q.CallMode)) return;
        var mode = q.CallMode.Trim().ToLowerInvariant();
        if (mode is "prefix" or "") return;
        // The replaced clause's "Call" parameter stays in args; only its SQL text is removed.
        sql = StripCallPrefix(sql);
        var v = q.Call.Trim().ToUpperInvariant();
        if (mode == "exact")
        {
            sql += " AND q.ContactedCall = @CallExact";
            args.Add("CallExact", v);
        }
        else if (mode == "contains")
        {
            sql += " AND q.ContactedCall LIKE @CallContains ESCAPE '\\'";
            args.Add("CallContains", "%" + EscapeLike(v) + "%");
        }
        else if (mode == "suffix")
        {
            sql += " AND q.ContactedCall LIKE @CallSuffix";
            args.Add("CallSuffix", "%" + v);
        }
        else if (mode == "portable")
        {
            sql += " AND (q.ContactedCall = @CallPort OR q.ContactedCall LIKE @CallPort || '/%' OR q.ContactedCall LIKE '%/' || @CallPort OR q.ContactedCall LIKE '%/' || @CallPort || '/%')";
            args.Add("CallPort", v);
        }
    }

    /// <summary>
    /// Removes only the text of the last matching clause, not its parameter.
    /// </summary>
    private static string StripCallPrefix(string sql)
    {
        var needle = " AND q.ContactedCall LIKE @Call";
        var i = sql.LastIndexOf(needle, StringComparison.Ordinal);
        return i < 0 ? sql : sql.Remove(i, needle.Length);
    }

    /// <summary>
    /// A list in which no entry has at least four characters matches nothing, the same as an empty
    /// list.
    /// </summary>
    private static void ApplyGrid4In(ref string sql, DynamicParameters args, string param, IReadOnlyList<string>? grids)
    {
        if (grids is null) return;
        var normalized = NormalizeGrid4(grids);
        if (normalized.Length == 0)
        {
            sql += " AND 1=0";
            return;
        }
        args.Add(param, normalized);
        sql += " AND " + ExistsGrid4In(param);
    }

    /// <summary>
    /// Each needed item pairs one band with grid squares. Items with no valid grid are skipped.
    /// Parameter names use the item's index, so skipped items leave gaps but names stay unique. The
    /// band and grid test inside an item is ANDed, and items are joined with OR.
    /// </summary>
    private static void ApplyVuccNeeded(ref string sql, DynamicParameters args, QsoSearchQuery q)
    {
        if (q.VuccNeeded is null) return;
        if (q.VuccNeeded.Count == 0)
        {
            sql += " AND 1=0";
            return;
        }
        var clauses = new List<string>();
        for (var i = 0; i < q.VuccNeeded.Count; i++)
        {
            var item = q.VuccNeeded[i];
            var grids = NormalizeGrid4(item.Grid4);
            if (grids.Length == 0) continue;
            var bp = $"VuccBand{i}";
            var gp = $"VuccGrid{i}";
            args.Add(bp, Bands.Canonical(item.Band).ToUpperInvariant().Replace(" ", "", StringComparison.Ordinal));
            args.Add(gp, grids);
            clauses.Add($"(UPPER(REPLACE(q.Band,' ','')) = @{bp} AND {ExistsGrid4In(gp)})");
        }
        // If every item was skipped, nothing matches.
        sql += clauses.Count == 0 ? " AND 1=0" : " AND (" + string.Join(" OR ", clauses) + ")";
    }

    /// <summary>
    /// Grid values are compared by their first four characters, uppercased, against each square
    /// stored for the row; a longer locator is cut to four characters.
    /// </summary>
    private static string CompileGrid4(string cmp, QsoQueryNode node, DynamicParameters args, string p)
    {
        if (cmp == "empty")
            return "(r.Gridsquare IS NULL OR r.Gridsquare = '' OR r.Gridsquare = '[]')";
        if (cmp == "not_empty")
            return "NOT (r.Gridsquare IS NULL OR r.Gridsquare = '' OR r.Gridsquare = '[]')";
        if (cmp == "in")
        {
            var grids = NormalizeGrid4(InValues(node));
            if (grids.Length == 0) return "1=0";
            args.Add(p, grids);
            return ExistsGrid4In(p);
        }
        var v = (node.Value ?? "").Trim().ToUpperInvariant();
        if (cmp is "eq" or "ne")
        {
            // A value shorter than four characters cannot form a square, so "eq" matches nothing
            // and "ne" matches everything.
            if (v.Length < 4) return cmp == "eq" ? "1=0" : "1=1";
            args.Add(p, v[..4]);
            var exists = ExistsGrid4Eq(p);
            return cmp == "eq" ? exists : "NOT " + exists;
        }
        if (cmp == "prefix")
        {
            if (string.IsNullOrEmpty(v)) return "1=1";
            args.Add(p, v + "%");
            return "EXISTS (SELECT 1 FROM " + JsonEachGrids() + " je WHERE UPPER(substr(je.value,1,4)) LIKE @" + p + ")";
        }
        throw new QsoQueryException("operator not valid for grid4");
    }

    /// <summary>
    /// Values are trimmed and uppercased. Entries shorter than four characters are dropped, the
    /// rest are cut to four, and duplicates are removed with ordinal comparison.
    /// </summary>
    private static string[] NormalizeGrid4(IEnumerable<string> values) =>
        values
            .Select(v => (v ?? "").Trim().ToUpperInvariant())
            .Where(v => v.Length >= 4)
            .Select(v => v[..4])
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    /// <summary>Parses <c>r.Gridsquare</c> as JSON array, with a CASE-fallback for legacy plain-text grids.</summary>
    private static string JsonEachGrids() =>
        "json_each(CASE WHEN json_valid(COALESCE(r.Gridsquare,'')) THEN r.Gridsquare ELSE json_array(COALESCE(r.Gridsquare,'')) END)";

    private static string ExistsGrid4In(string param) =>
        "EXISTS (SELECT 1 FROM " + JsonEachGrids() + " je WHERE UPPER(substr(je.value,1,4)) IN @" + param + ")";

    private static string ExistsGrid4Eq(string param) =>
        "EXISTS (SELECT 1 FROM " + JsonEachGrids() + " je WHERE UPPER(substr(je.value,1,4)) = @" + param + ")";

    /// <summary>
    /// Matching ignores case, and NULL is read as an empty string. The prefix flag chooses "v%"
    /// over "%v%", and the wildcards in the value are not escaped.
    /// </summary>
    private static void Like(ref string sql, DynamicParameters args, string col, string p, string? value, bool prefix)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var v = value.Trim().ToUpperInvariant();
        sql += " AND UPPER(COALESCE(" + col + ",'')) LIKE @" + p;
        args.Add(p, prefix ? v + "%" : "%" + v + "%");
    }

    /// <summary>
    /// Exact match ignoring case, with NULL read as an empty string. A blank value adds no filter.
    /// </summary>
    private static void EqUpper(ref string sql, DynamicParameters args, string col, string p, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        sql += " AND UPPER(COALESCE(" + col + ",'')) = @" + p;
        args.Add(p, value.Trim().ToUpperInvariant());
    }

    /// <summary>
    /// Only the roles "my" and "their" are applied; any other role is ignored. Programs whose own
    /// filter strings are set narrow the match: one program is compared with =, several with IN,
    /// and none means any program with that role.
    /// </summary>
    private static void ApplyProgramRole(ref string sql, DynamicParameters args, QsoSearchQuery q)
    {
        if (string.IsNullOrWhiteSpace(q.ProgramRole)) return;
        var role = q.ProgramRole.Trim().ToLowerInvariant();
        if (role is not ("my" or "their")) return;
        args.Add("ProgRole", role);
        var progs = new List<string>();
        if (!string.IsNullOrWhiteSpace(q.Pota)) progs.Add("pota");
        if (!string.IsNullOrWhiteSpace(q.Sota)) progs.Add("sota");
        if (!string.IsNullOrWhiteSpace(q.Wwff)) progs.Add("wwff");
        if (!string.IsNullOrWhiteSpace(q.Iota)) progs.Add("iota");
        if (progs.Count == 1)
        {
            sql += " AND EXISTS (SELECT 1 FROM qso_program_refs prr WHERE prr.QsoId=q.Id AND prr.Role=@ProgRole AND prr.Program=@ProgRoleP)";
            args.Add("ProgRoleP", progs[0]);
        }
        else if (progs.Count > 1)
        {
            sql += " AND EXISTS (SELECT 1 FROM qso_program_refs prr WHERE prr.QsoId=q.Id AND prr.Role=@ProgRole AND prr.Program IN @ProgRolePs)";
            args.Add("ProgRolePs", progs.ToArray());
        }
        else
        {
            sql += " AND EXISTS (SELECT 1 FROM qso_program_refs prr WHERE prr.QsoId=q.Id AND prr.Role=@ProgRole)";
        }
    }

    /// <summary>
    /// The compact 8-digit form is tried first and treated as UTC midnight. Any other text uses
    /// general invariant-culture parsing, which assumes UTC when no offset is given.
    /// </summary>
    public static bool TryDate(string? raw, out DateTimeOffset value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var s = raw.Trim();
        if (s.Length == 8 && DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var ymd))
        {
            value = new DateTimeOffset(ymd, TimeSpan.Zero);
            return true;
        }
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out value);
    }

    /// <summary>
    /// Values below 10,000 are read as MHz and rounded to Hz, so 14.074 gives 14,074,000. Values of
    /// 10,000 or more are taken as Hz and truncated. A result of zero or less reports failure.
    /// </summary>
    public static bool TryHz(string? raw, out int hz)
    {
        hz = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        if (!double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz)) return false;
        hz = mhz >= 10_000 ? (int)mhz : (int)Math.Round(mhz * 1_000_000);
        return hz > 0;
    }

    /// <summary>
    /// Keeps only digits. "9" gives null, "14" gives "1400", "930" gives "0930", and "14:30:15"
    /// gives "1430".
    /// </summary>
    private static string? CompactTime(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        if (digits.Length < 2) return null;
        if (digits.Length == 2) digits += "00";
        return digits.Length >= 4 ? digits[..4] : digits.PadLeft(4, '0');
    }

    /// <summary>
    /// Backslashes are doubled first so that the escape characters added for % and _ are not
    /// doubled themselves; for example, A_B% becomes A\_B\%. This pairs with ESCAPE '\'.
    /// </summary>
    private static string EscapeLike(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("%", "\\%", StringComparison.Ordinal)
             .Replace("_", "\\_", StringComparison.Ordinal);
}
