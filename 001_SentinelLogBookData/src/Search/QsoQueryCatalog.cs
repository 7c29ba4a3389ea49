/*
 * Builds the metadata a QSO query-builder UI needs for each field: the input control to show, the
 * group it sits in, the operators it allows and its selectable values. Field combines Control,
 * Group, Ops and Values into one anonymous object for a field id and kind. Control, Ops and Values
 * match specific ids first and fall back on the kind string only for unlisted ids, so a known id
 * overrides its kind. Value lists are rebuilt on every call, from HamLists labeled groups when
 * those are non-empty and otherwise from tables here, DxccSeed, Bands.Mhz or RacProvinces.Catalog.
 * Every option is an anonymous object with lowercase value and label properties.
 */
using System.Globalization;
using SentinelLogBook.Core.Awards;

namespace SentinelLogBook.Data.Search;

/// <summary>Field/op/control/value UI contract for the QSO query builder.</summary>
public static class QsoQueryCatalog
{
    /// <summary>
    /// The anonymous object's property names (id, kind, control, group, ops, values) come from the
    /// member names. Nothing is cached, so each call recomputes the value list, and lists such as
    /// Years follow the current clock.
    /// </summary>
    public static object Field(string id, string kind)
    {
        return new
        {
            id,
            kind,
            control = Control(id, kind),
            group = Group(id),
            ops = Ops(id, kind),
            values = Values(id, kind)
        };
    }

    /// <summary>
    /// Because ids are matched before kinds, "band" gives "select" whatever its kind, and "freq"
    /// gives "number" even though no kind maps to "number". "program" is likewise reached only
    /// through the four program ids. An unlisted id falls to the kind switch, and an unknown kind
    /// there yields "text".
    /// </summary>
    public static string Control(string id, string kind)
    {
        return id switch
        {
            "cont"
            or "band"
            or "mode"
            or "ituz"
            or "band_rx"
            or "weekday"
            or "mode_group"
            or "state"
            or "month"
            or "entity_status"
            or "qsl"
            or "sat"
            or "cqz" => "select",
            "dxcc"
            or "country"
            or "contest_id"
            or "sat_name" => "search",
            "start_utc" => "date",
            "time_utc" => "time",
            "year" => "year",
            "freq"
            or "freq_rx"
            or "since_days"
            or "tx_pwr"
            or "rx_pwr" => "number",
            "pota"
            or "sota"
            or "wwff"
            or "iota_ref" => "program",
            _ => kind switch
            {
                "flag" => "flag",
                "date" => "date",
                "time" => "time",
                "year" => "year",
                "month" => "month",
                "weekday" => "weekday",
                "qsl" => "select",
                "sat" => "select",
                "mode" or "band" => "select",
                _ => "text"
            }
        };
    }

    /// <summary>
    /// Depends on the id alone, with no kind fallback. Any id not listed, including an unknown or
    /// misspelled one, lands in "flags".
    /// </summary>
    public static string Group(string id) => id switch
    {
        "call"
        or "name"
        or "contacted_op"
        or "station"
        or "comment"
        or "operator"
        or "rst_sent"
        or "rst_rcvd"
        or "qth"
        or "source" => "qso",
        "band"
        or "mode"
        or "freq"
        or "prop"
        or "band_rx"
        or "submode"
        or "freq_rx"
        or "sat_name"
        or "sat"
        or "tx_pwr"
        or "rx_pwr"
        or "mode_group" => "radio",
        "cont"
        or "dxcc"
        or "cnty"
        or "grid"
        or "ituz"
        or "country"
        or "pfx"
        or "cqz"
        or "state"
        or "grid4"
        or "entity_status" => "place",
        "year"
        or "weekday"
        or "time_utc"
        or "since_days"
        or "month"
        or "start_utc" => "time",
        "qsl" => "qsl",
        "pota"
        or "sota"
        or "iota"
        or "wwff"
        or "iota_ref"
        or "stx"
        or "srx"
        or "contest_id" => "programs",
        _ => "flags"
    };

    /// <summary>
    /// Ops returns these shared arrays by reference rather than copying them, so callers must treat
    /// them as read-only or every later caller sees the change.
    /// </summary>
    static readonly string[] EqList = ["eq", "ne", "in", "empty", "not_empty"];
    static readonly string[] DateOps = ["eq", "between", "gte", "lte"];
    static readonly string[] YearOps = ["eq", "ne", "between", "gte", "lte"];
    static readonly string[] TimeOps = ["eq", "between"];
    static readonly string[] FlagOps = ["eq", "ne"];

    /// <summary>
    /// Id matches win over kind here too. For example, "ituz" and "cqz" get range operators but no
    /// gt or lt, while an unlisted id of kind "int", "num" or "freq" gets gt and lt as well. Kind
    /// "call" is the only set with "portable". An unknown kind gets the plain text operator set.
    /// </summary>
    public static string[] Ops(string id, string kind)
    {
        return id switch
        {
            "cont"
            or "band"
            or "mode"
            or "dxcc"
            or "prop"
            or "band_rx"
            or "country"
            or "mode_group"
            or "state"
            or "entity_status"
            or "sat_name" => EqList,
            "start_utc" => DateOps,
            "year" => YearOps,
            "time_utc" => TimeOps,
            "month" => ["eq", "ne"],
            "weekday" or "qsl" => ["eq"],
            "sat" => ["eq", "not_empty", "empty"],
            "ituz" or "cqz" => ["eq", "ne", "in", "between", "gte", "lte", "empty", "not_empty"],
            _ => kind switch
            {
                "flag" => FlagOps,
                "date" => DateOps,
                "year" => YearOps,
                "time" => TimeOps,
                "month" => ["eq", "ne"],
                "qsl" or "sat" => ["eq"],
                "mode" or "band" => EqList,
                "program" => ["eq", "not_empty", "empty"],
                "call" => ["eq", "ne", "prefix", "contains", "suffix", "portable", "in", "empty", "not_empty"],
                _ when kind == "int" || kind == "num" || kind == "freq"
                    => ["eq", "ne", "in", "between", "gt", "gte", "lt", "lte", "empty", "not_empty"],
                _ => ["eq", "ne", "prefix", "contains", "suffix", "in", "empty", "not_empty"]
            }
        };
    }

    /// <summary>
    /// Fields without a fixed choice list return an empty array. An unlisted id of kind "flag" gets
    /// a single Y/Yes option.
    /// </summary>
    public static object[] Values(string id, string kind)
    {
        return id switch
        {
            "cont" => Pair(Continents),
            "prop" => Pair(PropModes),
            "band" or "band_rx" => Bands(),
            "mode" => Modes(),
            "mode_group" => Pair(("CW", "CW"), ("PHONE", "PHONE"), ("DATA", "DATA")),
            "dxcc" => DxccNumbers(),
            "country" => Countries(),
            "state" => States(),
            "entity_status" => Pair(("current", "current"), ("deleted", "deleted")),
            "qsl" => Qsl(),
            "sat" => Pair(("Y", "Satellite QSO")),
            "sat_name" => LabeledOr("sats",
                ("SAT", "SAT · any satellite"),
                ("ISS", "ISS"),
                ("SO-50", "SO-50"),
                ("AO-91", "AO-91"),
                ("IO-117", "IO-117")),
            "contest_id" => LabeledOr("contests"),
            "year" => Years(),
            "month" => Months(),
            "weekday" => Weekdays(),
            "cqz" => Range(1, 40, "CQ"),
            "ituz" => Range(1, 90, "ITU"),
            "pota"
            or "sota"
            or "wwff"
            or "iota_ref" => Pair(("Y", "Any"), ("THEIR", "Hunter / their ref"), ("MY", "Activator / my ref")),
            _ => kind == "flag" ? Pair(("Y", "Yes")) : Array.Empty<object>()
        };
    }

    /// <summary>
    /// Value is the code that is stored and Label is the display text; Pair turns each tuple into a
    /// value/label object.
    /// </summary>
    public static readonly (string Value, string Label)[] Continents =
    [
        ("NA", "NA · North America"),
        ("SA", "SA · South America"),
        ("EU", "EU · Europe"),
        ("AF", "AF · Africa"),
        ("AS", "AS · Asia"),
        ("OC", "OC · Oceania"),
        ("AN", "AN · Antarctica")
    ];

    public static readonly (string Value, string Label)[] PropModes =
    [
        ("AS", "AS · Aircraft scatter"),
        ("AUE", "AUE · Aurora-E"),
        ("AUR", "AUR · Aurora"),
        ("BS", "BS · Back scatter"),
        ("ECH", "ECH · EchoLink"),
        ("EME", "EME · Earth-Moon-Earth"),
        ("ES", "ES · Sporadic E"),
        ("F2", "F2 · F2 reflection"),
        ("FAI", "FAI · Field-aligned irregularities"),
        ("GWAVE", "GWAVE · Ground wave"),
        ("INTERNET", "INTERNET"),
        ("ION", "ION · Ionoscatter"),
        ("IRLP", "IRLP"),
        ("LOS", "LOS · Line of sight"),
        ("MS", "MS · Meteor scatter"),
        ("RS", "RS · Rain scatter"),
        ("SAT", "SAT · Satellite"),
        ("TEP", "TEP · Trans-equatorial"),
        ("TR", "TR · Tropospheric ducting")
    ];

    /// <summary>
    /// Wraps each (Value, Label) tuple as an anonymous { value, label } object, the shape every
    /// list in this class uses. An empty params call yields an empty array.
    /// </summary>
    static object[] Pair(params (string Value, string Label)[] items)
        => items.Select(x => (object)new { value = x.Value, label = x.Label }).ToArray();

    /// <summary>
    /// Uses the "bands" labeled list from HamLists when it has entries. Only when that list is
    /// empty does it fall back to the band names in Bands.Mhz, with each name serving as both value
    /// and label.
    /// </summary>
    static object[] Bands()
    {
        var labeled = Core.Catalog.HamLists.Labeled("bands");
        if (labeled.Count > 0)
            return labeled.Select(x => (object)new { value = x.Value, label = x.Label }).ToArray();
        return Core.Radio.Bands.Mhz.Select(b => (object)new { value = b.Name, label = b.Name }).ToArray();
    }

    /// <summary>
    /// Works the same way as Bands, with the "modes" group. The fallback strings from ModeFilters
    /// become both value and label.
    /// </summary>
    static object[] Modes()
    {
        var labeled = Core.Catalog.HamLists.Labeled("modes");
        if (labeled.Count > 0)
            return labeled.Select(x => (object)new { value = x.Value, label = x.Label }).ToArray();
        return Core.Catalog.HamLists.ModeFilters().Select(m => (object)new { value = m, label = m }).ToArray();
    }

    /// <summary>
    /// Applies the same labeled-list-first rule to any group. When no fallback is passed, as for
    /// "contests", an empty catalog group yields an empty array.
    /// </summary>
    static object[] LabeledOr(string group, params (string Value, string Label)[] fallback)
    {
        var labeled = Core.Catalog.HamLists.Labeled(group);
        if (labeled.Count > 0)
            return labeled.Select(x => (object)new { value = x.Value, label = x.Label }).ToArray();
        return Pair(fallback);
    }

    /// <summary>
    /// Current entities come before deleted ones, and each block is sorted by ADIF number. The
    /// value is the number as a string, so an entity numbered 291 with name N gives value "291" and
    /// label "291 · N". The list capacity is preallocated from both seed lengths.
    /// </summary>
    static object[] DxccNumbers()
    {
        var rows = new List<object>(Core.Catalog.DxccSeed.Current.Length + Core.Catalog.DxccSeed.Deleted.Length);
        foreach (var r in Core.Catalog.DxccSeed.Current.OrderBy(r => r.Adif))
            rows.Add(new { value = r.Adif.ToString(), label = $"{r.Adif} · {r.Name}" });
        foreach (var r in Core.Catalog.DxccSeed.Deleted.OrderBy(r => r.Adif))
            rows.Add(new { value = r.Adif.ToString(), label = $"{r.Adif} · {r.Name} · deleted" });
        return rows.ToArray();
    }

    /// <summary>
    /// Uses the same two blocks as DxccNumbers, but each is sorted by name ignoring case. Here the
    /// value is the entity name rather than its number, and the ADIF number appears only in the
    /// label.
    /// </summary>
    static object[] Countries()
    {
        var rows = new List<object>(Core.Catalog.DxccSeed.Current.Length + Core.Catalog.DxccSeed.Deleted.Length);
        foreach (var r in Core.Catalog.DxccSeed.Current.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
            rows.Add(new { value = r.Name, label = $"{r.Name}  ({r.Adif})" });
        foreach (var r in Core.Catalog.DxccSeed.Deleted.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
            rows.Add(new { value = r.Name, label = $"{r.Name}  ({r.Adif}, deleted)" });
        return rows.ToArray();
    }

    /// <summary>
    /// Holds the fifty US state codes. States emits them in this declared order rather than sorting
    /// them.
    /// </summary>
    static readonly (string Code, string Name)[] UsNames =
    [
        ("AL", "Alabama"), ("AK", "Alaska"), ("AZ", "Arizona"), ("AR", "Arkansas"),
        ("CA", "California"), ("CO", "Colorado"), ("CT", "Connecticut"), ("DE", "Delaware"),
        ("FL", "Florida"), ("GA", "Georgia"), ("HI", "Hawaii"), ("ID", "Idaho"),
        ("IL", "Illinois"), ("IN", "Indiana"), ("IA", "Iowa"), ("KS", "Kansas"),
        ("KY", "Kentucky"), ("LA", "Louisiana"), ("ME", "Maine"), ("MD", "Maryland"),
        ("MA", "Massachusetts"), ("MI", "Michigan"), ("MN", "Minnesota"), ("MS", "Mississippi"),
        ("MO", "Missouri"), ("MT", "Montana"), ("NE", "Nebraska"), ("NV", "Nevada"),
        ("NH", "New Hampshire"), ("NJ", "New Jersey"), ("NM", "New Mexico"), ("NY", "New York"),
        ("NC", "North Carolina"), ("ND", "North Dakota"), ("OH", "Ohio"), ("OK", "Oklahoma"),
        ("OR", "Oregon"), ("PA", "Pennsylvania"), ("RI", "Rhode Island"), ("SC", "South Carolina"),
        ("SD", "South Dakota"), ("TN", "Tennessee"), ("TX", "Texas"), ("UT", "Utah"),
        ("VT", "Vermont"), ("VA", "Virginia"), ("WA", "Washington"), ("WV", "West Virginia"),
        ("WI", "Wisconsin"), ("WY", "Wyoming"),
    ];

    /// <summary>
    /// Provides display names for RacProvinces.Catalog keys, with case-insensitive lookup. A key
    /// missing here shows its own code in place of a name.
    /// </summary>
    static readonly Dictionary<string, string> VeNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["AB"] = "Alberta", ["BC"] = "British Columbia", ["MB"] = "Manitoba",
            ["NB"] = "New Brunswick", ["NL"] = "Newfoundland and Labrador",
            ["NS"] = "Nova Scotia", ["NT"] = "Northwest Territories", ["NU"] = "Nunavut",
            ["ON"] = "Ontario", ["PE"] = "Prince Edward Island", ["QC"] = "Quebec",
            ["SK"] = "Saskatchewan", ["YT"] = "Yukon", ["GTA"] = "Greater Toronto Area",
            ["ONE"] = "Ontario East", ["ONN"] = "Ontario North", ["ONS"] = "Ontario South",
        };

    /// <summary>
    /// US rows come first, then every RacProvinces.Catalog entry sorted ordinally by key. When an
    /// entry's key differs from its value, the label adds an arrow to the value. For example, a key
    /// "ONE" mapped to "ON" would give the label "ONE · Ontario East (VE) → ON".
    /// </summary>
    static object[] States()
    {
        var rows = new List<object>();
        foreach (var (code, name) in UsNames)
            rows.Add(new { value = code, label = $"{code} · {name} (US)" });
        foreach (var kv in RacProvinces.Catalog.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var name = VeNames.GetValueOrDefault(kv.Key, kv.Key);
            var alias = kv.Key != kv.Value ? $" → {kv.Value}" : "";
            rows.Add(new { value = kv.Key, label = $"{kv.Key} · {name} (VE){alias}" });
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Catalog "qsl" entries come first, and the fixed service:status pseudo values are always
    /// appended after them. This means the pseudo options are offered even when the catalog group
    /// is empty.
    /// </summary>
    static object[] Qsl()
    {
        var labeled = Core.Catalog.HamLists.Labeled("qsl");
        var pseudo = new (string Value, string Label)[]
        {
            ("lotw:confirmed", "LoTW confirmed"),
            ("lotw:uploaded", "LoTW uploaded"),
            ("lotw:none", "LoTW not confirmed"),
            ("eqsl:confirmed", "eQSL confirmed"),
            ("qrz:confirmed", "QRZ confirmed"),
            ("card:confirmed", "Card confirmed"),
            ("none", "No QSL confirmed")
        };
        if (labeled.Count == 0)
            return Pair(pseudo);
        return labeled.Select(x => (object)new { value = x.Value, label = x.Label })
            .Concat(Pair(pseudo)).ToArray();
    }

    /// <summary>
    /// The count current - 1944 + 1 makes the list start one year after the current UTC year and
    /// end at 1945, newest first. Values and labels are the same year string.
    /// </summary>
    static object[] Years()
    {
        var current = DateTime.UtcNow.Year;
        return Enumerable.Range(1945, current - 1944 + 1).Reverse()
            .Select(y => (object)new { value = y.ToString(), label = y.ToString() }).ToArray();
    }

    /// <summary>
    /// Values are unpadded 1 to 12, while labels are zero-padded and use the invariant-culture
    /// month name. For example, value "3" has label "03 · March".
    /// </summary>
    static object[] Months()
        => Enumerable.Range(1, 12).Select(m =>
                (object)new
                {
                    value = m.ToString(),
                    label = m.ToString("00") + " · " + CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(m)
                }).ToArray();

    /// <summary>
    /// Numbering starts at 0 for Sunday, which matches the numeric values of DayOfWeek.
    /// </summary>
    static object[] Weekdays()
        =>
        [
            new { value = "0", label = "0 · Sunday" },
            new { value = "1", label = "1 · Monday" },
            new { value = "2", label = "2 · Tuesday" },
            new { value = "3", label = "3 · Wednesday" },
            new { value = "4", label = "4 · Thursday" },
            new { value = "5", label = "5 · Friday" },
            new { value = "6", label = "6 · Saturday" }
        ];

    /// <summary>
    /// Both ends are inclusive. Range(1, 40, "CQ") gives 40 options labeled "CQ 1" through "CQ 40",
    /// with bare numbers as values.
    /// </summary>
    static object[] Range(int from, int to, string prefix)
        => Enumerable.Range(from, to - from + 1)
            .Select(n => (object)new { value = n.ToString(), label = $"{prefix} {n}" }).ToArray();
}
