namespace HamCommandCenter.Core;

/// <summary>Where a linked service (the logbook daemon, the CAT server) lives: on this machine ("local") or on another ("remote").</summary>
public static class StationLink
{
    public const int SentinelPort = 8000;

    /// <summary>"remote" or "local"; anything unknown is local.</summary>
    public static string Normalize(string? mode)
        => string.Equals((mode ?? "").Trim(), "remote", StringComparison.OrdinalIgnoreCase) ? "remote" : "local";

    public static bool IsRemote(string? mode) => Normalize(mode) == "remote";

    /// <summary>The host of a URL, or the text itself when it is a bare host; "" when there is none.</summary>
    public static string HostFromUrl(string? url)
    {
        var text = (url ?? "").Trim();
        if (text.Length == 0) return "";
        if (!text.Contains("://", StringComparison.Ordinal)) text = "http://" + text;
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri.Host : "";
    }

    /// <summary>A host name or IP address another machine can be reached at (not loopback, not a wildcard).</summary>
    public static bool IsUsableHost(string? host)
    {
        var h = (host ?? "").Trim();
        if (h.Length == 0 || h == "0.0.0.0" || h == "::" || BookNet.IsLoopbackHost(h)) return false;
        return Uri.CheckHostName(h) != UriHostNameType.Unknown;
    }

    /// <summary>The logbook daemon's URL on a host.</summary>
    public static string SentinelUrl(string host) => "http://" + host.Trim() + ":" + SentinelPort;
}

/// <summary>Text keys built in code rather than written where they are used.</summary>
public static class LabelKeys
{
    public const string SdrPpm = "radio.sdrPpm";
}

/// <summary>The desk's text size: the operator's UI scale, held to a readable range.</summary>
public static class DeskUiScale
{
    public const double Min = 0.75, Max = 2.0;

    public static double Render(double scale) => double.IsFinite(scale) && scale > 0 ? Math.Clamp(scale, Min, Max) : 1.0;
}
