namespace SentinelLogBook.Core.Radio;

/// <summary>A mode search term: a group (CW, PHONE, DATA) or one mode with its submode.</summary>
public sealed record ModeQuery(string Kind, string Value, string Submode)
{
    public bool IsEmpty => Value.Length == 0;
}

/// <summary>ADIF modes and submodes, their groups and the forms other formats want.</summary>
public static class Modes
{
    /// <summary>Submodes that arrive in a MODE field, with the ADIF mode they belong to.</summary>
    private static readonly Dictionary<string, string> Parent = new(StringComparer.OrdinalIgnoreCase)
    {
        ["USB"] = "SSB", ["LSB"] = "SSB",
        ["FT4"] = "MFSK", ["JS8"] = "MFSK", ["Q65"] = "MFSK", ["FST4"] = "MFSK", ["FST4W"] = "MFSK", ["JT9"] = "MFSK",
        ["PSK31"] = "PSK", ["PSK63"] = "PSK", ["PSK125"] = "PSK", ["QPSK31"] = "PSK", ["BPSK31"] = "PSK",
        ["VARA HF"] = "DYNAMIC", ["FREEDV"] = "DIGITALVOICE", ["C4FM"] = "DIGITALVOICE", ["DSTAR"] = "DIGITALVOICE",
        ["DMR"] = "DIGITALVOICE",
    };

    private static readonly HashSet<string> Phone = new(StringComparer.OrdinalIgnoreCase) { "SSB", "AM", "FM", "DIGITALVOICE", "PHONE" };

    /// <summary>Uppercased (mode, submode); a submode given as the mode moves under its ADIF mode.</summary>
    public static (string Mode, string Submode) Normalize(string? mode, string? submode = null)
    {
        var m = (mode ?? "").Trim().ToUpperInvariant();
        var s = (submode ?? "").Trim().ToUpperInvariant();
        if (Parent.TryGetValue(m, out var parent))
        {
            if (s.Length == 0) s = m;
            m = parent;
        }
        if (m.Length == 0 && s.Length > 0 && Parent.TryGetValue(s, out var ofSub)) m = ofSub;
        return (m, s);
    }

    /// <summary>CW, PHONE or DATA (every other mode); "" when no mode is known.</summary>
    public static string Group(string? mode, string? submode = null)
    {
        var (m, _) = Normalize(mode, submode);
        if (m.Length == 0) return "";
        if (m == "CW") return "CW";
        return Phone.Contains(m) ? "PHONE" : "DATA";
    }

    /// <summary>The signal report kind stored with a QSO: RST for every amateur mode.</summary>
    public static string RstKind(string? mode, string? submode = null) => "rst3";

    /// <summary>Cabrillo's mode column: CW, PH, FM, RY or DG.</summary>
    public static string Cabrillo(string? mode, string? submode = null)
    {
        var (m, _) = Normalize(mode, submode);
        return m switch
        {
            "CW" => "CW",
            "FM" => "FM",
            "RTTY" => "RY",
            _ => Group(m) == "DATA" ? "DG" : "PH",
        };
    }

    /// <summary>A group name (CW, PHONE, DATA, DIGITAL) becomes a group query, anything else a mode query.</summary>
    public static ModeQuery ResolveQuery(string? raw)
    {
        var q = (raw ?? "").Trim().ToUpperInvariant();
        if (q is "CW" or "PHONE" or "DATA" or "DIGITAL")
            return new ModeQuery("group", q == "DIGITAL" ? "DATA" : q, "");
        var (m, s) = Normalize(q);
        return new ModeQuery("mode", m, s);
    }

    /// <summary>The token two logs agree on for one QSO's mode: SSB for any sideband, else the submode, else the mode.</summary>
    public static string IdentityToken(string? mode, string? submode)
    {
        var (m, s) = Normalize(mode, submode);
        if (m == "SSB") return "SSB";
        return s.Length > 0 ? s : m;
    }

    /// <summary>The mode written into a LoTW upload: LoTW takes the submode's name where there is one.</summary>
    public static string ForLotw(string? mode, string? submode) => IdentityToken(mode, submode);
}
