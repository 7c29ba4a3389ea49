using System.Globalization;

namespace HamCommandCenter.Core.Radio;

/// <summary>What a door's CAT reply said, in the terms a rigctld reply needs.</summary>
public sealed class ScuAnswer
{
    public bool Ok { get; set; }
    public string Line { get; set; } = "";
    public int Hz { get; set; }
    public string Mode { get; set; } = "";
    public int Width { get; set; }
    public bool On { get; set; }
    public string? Value { get; set; }
}

/// <summary>Shared helpers of the LAN doors: endpoint text, and rigctld reply lines for a door's answer.</summary>
public static class ScuLink
{
    /// <summary>"host", "host:port", "[v6]:port" or a URL such as ws://host:port/ as (host, port); the
    /// default port stands in where none is given.</summary>
    public static (string Host, int Port) ParseEndpoint(string? text, int defaultPort)
    {
        var t = (text ?? "").Trim();
        var scheme = t.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) t = t[(scheme + 3)..];
        var slash = t.IndexOf('/');
        if (slash >= 0) t = t[..slash];
        if (t.StartsWith('['))
        {
            var close = t.IndexOf(']');
            if (close > 0)
            {
                var host = t[1..close];
                var rest = t[(close + 1)..];
                return rest.StartsWith(':') && int.TryParse(rest[1..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var p6) && p6 is > 0 and < 65536
                    ? (host, p6) : (host, defaultPort);
            }
        }
        var colon = t.LastIndexOf(':');
        if (colon > 0 && t.IndexOf(':') == colon
            && int.TryParse(t[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) && port is > 0 and < 65536)
            return (t[..colon], port);
        return (t, defaultPort);
    }

    /// <summary>The rigctld extended reply lines for a command the door answered.</summary>
    public static List<string> ToHamlib(string command, ScuAnswer answer)
    {
        if (!answer.Ok) return ["RPRT -9"];
        var inv = CultureInfo.InvariantCulture;
        var head = command.TrimStart('+').Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        return head switch
        {
            "f" or "\\get_freq" => ["Frequency: " + answer.Hz.ToString(inv), "RPRT 0"],
            "i" or "\\get_split_freq" => ["TX Frequency: " + answer.Hz.ToString(inv), "RPRT 0"],
            "m" or "\\get_mode" => ["Mode: " + answer.Mode, "Passband: " + answer.Width.ToString(inv), "RPRT 0"],
            "t" or "\\get_ptt" => ["PTT: " + (answer.On ? "1" : "0"), "RPRT 0"],
            "\\get_powerstat" => ["Power Status: " + (answer.On ? "1" : "0"), "RPRT 0"],
            "u" or "\\get_func" => [answer.On ? "1" : "0", "RPRT 0"],
            "l" or "\\get_level" when answer.Value is not null => [answer.Value, "RPRT 0"],
            _ when char.IsLower(head.FirstOrDefault()) && answer.Value is not null => [answer.Value, "RPRT 0"],
            _ => ["RPRT 0"],
        };
    }
}
