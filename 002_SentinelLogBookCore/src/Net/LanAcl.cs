using System.Net;
using System.Net.Sockets;

namespace SentinelLogBook.Core.Net;

/// <summary>How far the API and the UDP listeners reach (the ApiListen setting).</summary>
public enum ListenScope
{
    /// <summary>This machine only.</summary>
    Local,
    /// <summary>This machine and the private networks around it.</summary>
    Lan,
    /// <summary>Any peer.</summary>
    Internet,
}

/// <summary>Which peers a listener takes, from the listen scope and an optional LAN CIDR.</summary>
public static class LanAcl
{
    /// <summary>"local" and "internet" name their scopes; anything else is the LAN default.</summary>
    public static ListenScope ParseScope(string? apiListen) => (apiListen ?? "").Trim().ToLowerInvariant() switch
    {
        "local" or "loopback" or "localhost" => ListenScope.Local,
        "internet" or "public" or "any" => ListenScope.Internet,
        _ => ListenScope.Lan,
    };

    /// <summary>The address a listener binds: loopback for the local scope, else the configured host.</summary>
    public static string BindHost(string? configuredHost, ListenScope scope) =>
        scope == ListenScope.Local ? "127.0.0.1"
            : string.IsNullOrWhiteSpace(configuredHost) ? "0.0.0.0" : configuredHost.Trim();

    /// <summary>Loopback always passes. A LAN scope takes private, link-local and unique-local peers,
    /// the internet scope any peer; a non-empty CIDR list (comma separated) then also has to hold the peer.</summary>
    public static bool IsAllowedPeer(IPAddress peer, ListenScope scope, string? cidr)
    {
        if (peer.IsIPv4MappedToIPv6) peer = peer.MapToIPv4();
        if (IPAddress.IsLoopback(peer)) return true;
        if (scope == ListenScope.Local) return false;
        if (scope == ListenScope.Lan && !IsPrivate(peer)) return false;
        var ranges = (cidr ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return ranges.Length == 0 || ranges.Any(r => IPNetwork.TryParse(r, out var net) && net.Contains(peer));
    }

    private static bool IsPrivate(IPAddress ip)
    {
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal;
        var b = ip.GetAddressBytes();
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254);
    }
}
