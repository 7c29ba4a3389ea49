using System.Globalization;

namespace HamCommandCenter.Core;

/// <summary>
/// The digital protocols the station works: their usual dial on each band (kHz), how a mode label is
/// shown, and how it is logged (ADIF mode; a submode such as FT4 logs as MFSK).
/// </summary>
public static class DigiProtocol
{
    private static readonly Dictionary<string, Dictionary<string, double>> Dials = new(StringComparer.OrdinalIgnoreCase)
    {
        ["FT8"] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["160m"] = 1840, ["80m"] = 3573, ["60m"] = 5357, ["40m"] = 7074, ["30m"] = 10136, ["20m"] = 14074, ["17m"] = 18100,
            ["15m"] = 21074, ["12m"] = 24915, ["10m"] = 28074, ["6m"] = 50313, ["4m"] = 70154, ["2m"] = 144174,
        },
        ["FT4"] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["80m"] = 3575.5, ["40m"] = 7047.5, ["30m"] = 10140, ["20m"] = 14080, ["17m"] = 18104, ["15m"] = 21140,
            ["12m"] = 24919, ["10m"] = 28180, ["6m"] = 50318, ["2m"] = 144170,
        },
        ["WSPR"] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["160m"] = 1836.6, ["80m"] = 3568.6, ["40m"] = 7038.6, ["30m"] = 10138.7, ["20m"] = 14095.6, ["17m"] = 18104.6,
            ["15m"] = 21094.6, ["12m"] = 24924.6, ["10m"] = 28124.6, ["6m"] = 50293, ["2m"] = 144489,
        },
        ["JT65"] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["160m"] = 1838, ["80m"] = 3570, ["40m"] = 7076, ["30m"] = 10138, ["20m"] = 14076, ["17m"] = 18102,
            ["15m"] = 21076, ["12m"] = 24917, ["10m"] = 28076, ["6m"] = 50310,
        },
        ["Q65"] = new(StringComparer.OrdinalIgnoreCase) { ["6m"] = 50275, ["4m"] = 70102, ["2m"] = 144116 },
        ["MSK144"] = new(StringComparer.OrdinalIgnoreCase) { ["6m"] = 50260, ["2m"] = 144150 },
        ["JS8"] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["80m"] = 3578, ["40m"] = 7078, ["30m"] = 10130, ["20m"] = 14078, ["17m"] = 18104, ["15m"] = 21078, ["12m"] = 24922, ["10m"] = 28078,
        },
    };

    /// <summary>Submodes ADIF logs under a parent mode.</summary>
    private static readonly Dictionary<string, string> Parent = new(StringComparer.OrdinalIgnoreCase)
    {
        ["FT4"] = "MFSK", ["JS8"] = "MFSK", ["Q65"] = "MFSK", ["FST4"] = "MFSK", ["FST4W"] = "MFSK", ["JT9"] = "JT9",
        ["PSK31"] = "PSK", ["PSK63"] = "PSK", ["PSK125"] = "PSK",
    };

    /// <summary>Labels that only mark a spot as digital, naming no protocol.</summary>
    private static readonly HashSet<string> Markers = new(StringComparer.OrdinalIgnoreCase) { "DIGI", "DIGITAL", "DATA", "PKT", "PKTUSB", "PKTLSB" };

    /// <summary>A mode label as shown: trimmed, upper-case, engine suffixes such as " (SWL)" dropped.</summary>
    public static string DisplayName(string? mode)
    {
        var m = (mode ?? "").Trim().ToUpperInvariant();
        var paren = m.IndexOf(" (", StringComparison.Ordinal);
        return paren > 0 ? m[..paren] : m;
    }

    public static bool IsMarker(string? mode) => Markers.Contains((mode ?? "").Trim());

    /// <summary>The protocol name a label logs under: a marker stays as given, an engine label loses its suffix.</summary>
    public static string LogName(string? mode) => DisplayName(mode);

    /// <summary>The ADIF mode of a QSO: a known submode (given, or given as the mode) logs under its parent.</summary>
    public static string LogMode(string? mode, string? submode)
    {
        var sub = DisplayName(submode);
        if (sub.Length > 0 && Parent.TryGetValue(sub, out var p)) return p;
        var m = DisplayName(mode);
        return Parent.TryGetValue(m, out var parent) ? parent : m;
    }

    public static bool HasDial(string mode, string band) =>
        Dials.TryGetValue(DisplayName(mode), out var bands) && bands.ContainsKey((band ?? "").Trim());

    /// <summary>The usual dial of a protocol on a band, in kHz; 0 when it has none there.</summary>
    public static double DialKhz(string band, string mode) =>
        Dials.TryGetValue(DisplayName(mode), out var bands) && bands.TryGetValue((band ?? "").Trim(), out var khz) ? khz : 0;
}

/// <summary>Field program references: POTA (XX-0000), SOTA (ASSOC/RR-000) and WWFF (XXFF-0000).</summary>
public static class FieldRefs
{
    private static readonly System.Text.RegularExpressions.Regex Pota = new(@"^[A-Z0-9]{1,4}-\d{4,5}$");
    private static readonly System.Text.RegularExpressions.Regex Sota = new(@"^[A-Z0-9]{1,4}/[A-Z0-9]{2}-\d{3}$");
    private static readonly System.Text.RegularExpressions.Regex Wwff = new(@"^[A-Z0-9]{1,3}FF-\d{4}$");

    /// <summary>Reads a reference: its program ("POTA", "SOTA" or "WWFF") and its normalized id; false when it is none of them.</summary>
    public static bool TryParse(string? text, out string kind, out string id)
    {
        id = (text ?? "").Trim().ToUpperInvariant();
        kind = Wwff.IsMatch(id) ? "WWFF" : Sota.IsMatch(id) ? "SOTA" : Pota.IsMatch(id) ? "POTA" : "";
        if (kind.Length == 0) id = "";
        return kind.Length > 0;
    }
}

/// <summary>Which settings are secrets: never shown, exported or copied between profiles.</summary>
public static class SecretProtector
{
    private static readonly string[] SecretWords = ["pass", "password", "secret", "token", "apikey", "api_key", "key"];
    public const string ProtectedPrefix = "enc:";

    /// <summary>A setting key naming a password, token or key.</summary>
    public static bool IsSecret(string? key)
    {
        var k = (key ?? "").Trim().ToLowerInvariant();
        var last = k.Split('.').Last();
        return SecretWords.Any(w => last == w || last.EndsWith(w, StringComparison.Ordinal));
    }

    /// <summary>A value stored protected (encrypted) rather than in the clear.</summary>
    public static bool IsProtected(string? value) => (value ?? "").StartsWith(ProtectedPrefix, StringComparison.Ordinal);
}

/// <summary>The build as the console shows it.</summary>
public static class AppBuild
{
    public static string UiVersion => AppInfo.Version;
}

/// <summary>One DX cluster node the operator can pick.</summary>
public sealed record ClusterNode(string Label, string Host, int Port);

/// <summary>The DX cluster nodes the settings page offers.</summary>
public static class ClusterDirectory
{
    public static readonly IReadOnlyList<ClusterNode> Nodes =
    [
        new($"{AppInfo.DefaultClusterHost}:{AppInfo.DefaultClusterPort}", AppInfo.DefaultClusterHost, AppInfo.DefaultClusterPort),
        new("Reverse Beacon Network (CW/RTTY)", AppInfo.DefaultRbnHost, AppInfo.DefaultRbnPort),
        new("This computer (127.0.0.1:7300)", "127.0.0.1", 7300),
    ];

    public static object Snapshot() => Nodes.Select(n => new { label = n.Label, host = n.Host, port = n.Port }).ToArray();

    /// <summary>"host:port" as its parts.</summary>
    public static bool TryParseEndpoint(string? text, out string host, out int port)
    {
        host = "";
        port = 0;
        var t = (text ?? "").Trim();
        var colon = t.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(t[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out port) || port is <= 0 or > 65535)
            return false;
        host = t[..colon];
        return true;
    }
}
