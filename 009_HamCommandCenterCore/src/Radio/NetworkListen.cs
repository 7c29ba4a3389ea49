/*
 * Enumerates the machine's usable IPv4 addresses, sorts them into kinds from adapter names,
 * descriptions and interface types, and turns them into a bind hint for clients. ListIPv4Endpoints
 * walks every network interface that is up, drops loopback, non-IPv4, duplicate and 169.254
 * link-local addresses, runs Classify on each address, and sorts the result with Order.
 * FormatClientHint reads that list, or a list the caller passes in, and builds a newline-joined
 * text for display. Classify works on plain strings and the interface type, so its heuristics can
 * be tested without real adapters.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// Display rank comes from the switch in Order, not from these declared values, so reordering
/// members here does not reorder lists.
/// </summary>
public enum ListenEndpointKind
{
    Loopback,
    Tailscale,
    Vpn,
    Ethernet,
    Wifi,
    Other,
}

/// <summary>One IPv4 address on this machine that hamlib-lab can bind to.</summary>
public sealed record ListenEndpoint(string Address, string Adapter, ListenEndpointKind Kind)
{
    /// <summary>
    /// Kinds that may span several adapters show the adapter name when it is not blank and fall
    /// back to a generic word when it is.
    /// </summary>
    public string Label => Kind switch
    {
        ListenEndpointKind.Loopback => "this PC",
        ListenEndpointKind.Tailscale => "Tailscale",
        ListenEndpointKind.Vpn => FirstNonEmpty(Adapter, "VPN"),
        ListenEndpointKind.Wifi => FirstNonEmpty(Adapter, "Wi-Fi"),
        ListenEndpointKind.Ethernet => FirstNonEmpty(Adapter, "Ethernet"),
        _ => FirstNonEmpty(Adapter, "interface"),
    };

    private static string FirstNonEmpty(string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;
}

/// <summary>Helpers for hamlib-lab's embedded rigctld listen socket (same join syntax as external rigctld).</summary>
public static class NetworkListen
{
    public const string WildcardV4 = "0.0.0.0";
    public const string LoopbackV4 = "127.0.0.1";

    /// <summary>IPv4 endpoints this host can bind to, ordered for display and a heuristic "best" pick.</summary>
    public static IReadOnlyList<ListenEndpoint> ListIPv4Endpoints()
    {
        // Loopback is added by hand first, so the list is never empty even when interface
        // enumeration fails.
        var list = new List<ListenEndpoint>
        {
            new(LoopbackV4, "Loopback", ListenEndpointKind.Loopback),
        };

        var seen = new HashSet<string>(StringComparer.Ordinal) { LoopbackV4 };

        NetworkInterface[] nics;
        try
        {
            nics = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch
        {
            // If the platform cannot enumerate interfaces, the caller still gets the loopback-only
            // list.
            return list;
        }

        foreach (var nic in nics)
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

            IPInterfaceProperties props;
            try
            {
                props = nic.GetIPProperties();
            }
            catch
            {
                continue;
            }

            foreach (var unicast in props.UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(unicast.Address)) continue;
                // 169.254.x.x addresses are self-assigned when no DHCP answers, so they are not
                // offered as bind targets.
                if (IsLinkLocalV4(unicast.Address)) continue;

                var text = unicast.Address.ToString();
                // The same address seen on a second adapter is skipped, and the first adapter seen
                // keeps it.
                if (!seen.Add(text)) continue;

                list.Add(new ListenEndpoint(text, DisplayAdapter(nic), Classify(nic, unicast.Address)));
            }
        }

        // Sorting happens only on this path; the early return above has a single entry, so it
        // needs none.
        return Order(list);
    }

    public static string FormatClientHint(int port, bool bindAll, IReadOnlyList<ListenEndpoint>? endpoints = null)
    {
        // A port of zero or less falls back to 4532, so a hint is still shown before a port is
        // configured.
        port = port > 0 ? port : 4532;
        if (!bindAll) return $"this PC only   {LoopbackV4}:{port}";

        endpoints ??= ListIPv4Endpoints();
        var shown = new List<string> { $"all IPv4 interfaces   {WildcardV4}:{port}" };
        foreach (var endpoint in endpoints.Take(8))
            shown.Add($"{endpoint.Address}:{port}  {endpoint.Label}");

        // For example, 11 endpoints show the first 8 and then a line reading "+3 more"; with 8 or
        // fewer, no extra line is added.
        var hidden = endpoints.Count - 8;
        if (hidden > 0) shown.Add($"+{hidden} more");

        return string.Join('\n', shown);
    }

    public static ListenEndpointKind Classify(NetworkInterface nic, IPAddress address) =>
        Classify(nic.Name, nic.Description, nic.NetworkInterfaceType, address);

    public static ListenEndpointKind Classify(string name, string description, NetworkInterfaceType type, IPAddress address)
    {
        // Name, description and interface type are joined into one text so every heuristic below
        // can match on any of the three.
        var blob = $"{name} {description} {type}";
        if (LooksLikeTailscale(blob, address)) return ListenEndpointKind.Tailscale;
        if (LooksLikeVpn(blob, type)) return ListenEndpointKind.Vpn;
        if (LooksLikeWifi(blob, type)) return ListenEndpointKind.Wifi;
        if (LooksLikeEthernet(blob, type)) return ListenEndpointKind.Ethernet;
        // A 100.64/10 address is only a fallback guess: an adapter already matched as VPN, Wi-Fi
        // or Ethernet by name or type keeps that kind.
        if (IsCgnatV4(address)) return ListenEndpointKind.Tailscale;
        return ListenEndpointKind.Other;
    }

    public static bool IsLinkLocalV4(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var bytes = address.GetAddressBytes();
        return bytes[0] == 169 && bytes[1] == 254;
    }

    /// <summary>Carrier-grade NAT 100.64.0.0/10 (RFC 6598); Tailscale lives here but so do some mobile-carrier links.</summary>
    public static bool IsCgnatV4(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var bytes = address.GetAddressBytes();
        return bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127;
    }

    private static IReadOnlyList<ListenEndpoint> Order(IEnumerable<ListenEndpoint> endpoints) => endpoints
        .OrderBy(e => e.Kind switch
        {
            ListenEndpointKind.Loopback => 0,
            ListenEndpointKind.Tailscale => 1,
            ListenEndpointKind.Vpn => 2,
            ListenEndpointKind.Ethernet => 3,
            ListenEndpointKind.Wifi => 4,
            _ => 5,
        })
        .ThenBy(e => e.Address, StringComparer.Ordinal)
        .ToArray();

    private static string DisplayAdapter(NetworkInterface nic)
    {
        var label = string.IsNullOrWhiteSpace(nic.Description) ? nic.Name : nic.Description;
        label = label.Trim();
        // Labels over 36 characters keep their first 33 characters plus an ellipsis, so the result
        // is at most 34 characters.
        return label.Length <= 36 ? label : label[..33] + "…";
    }

    private static bool LooksLikeTailscale(string blob, IPAddress address)
    {
        if (ContainsInsensitive(blob, "tailscale")) return true;
        // Without "tailscale" in the text, a tunnel-like adapter name counts here only when the
        // address is also in 100.64/10.
        return IsCgnatV4(address)
               && (ContainsInsensitive(blob, "wintun")
                   || StartsWithToken(blob, "tailscale")
                   || ContainsInsensitive(blob, "tun"));
    }

    private static bool LooksLikeVpn(string blob, NetworkInterfaceType type)
    {
        // PPP, SLIP and tunnel interface types count as VPN before any name check.
        if (type is NetworkInterfaceType.Ppp or NetworkInterfaceType.Slip or NetworkInterfaceType.Tunnel) return true;
        return ContainsInsensitive(blob, "wireguard")
               || ContainsInsensitive(blob, "zerotier")
               || ContainsInsensitive(blob, "openvpn")
               || ContainsInsensitive(blob, "nordlynx")
               || ContainsInsensitive(blob, "hamachi")
               || ContainsInsensitive(blob, "globalprotect")
               || ContainsInsensitive(blob, "anyconnect")
               || ContainsInsensitive(blob, "cloudflare warp")
               || ContainsInsensitive(blob, "mullvad")
               || ContainsInsensitive(blob, "protonvpn")
               || StartsWithToken(blob, "wg")
               || StartsWithToken(blob, "tun")
               || StartsWithToken(blob, "tap");
    }

    private static bool LooksLikeWifi(string blob, NetworkInterfaceType type)
    {
        if (type == NetworkInterfaceType.Wireless80211) return true;
        return ContainsInsensitive(blob, "wi-fi")
               || ContainsInsensitive(blob, "wifi")
               || ContainsInsensitive(blob, "wlan")
               || StartsWithToken(blob, "wlp")
               || StartsWithToken(blob, "wlx");
    }

    private static bool LooksLikeEthernet(string blob, NetworkInterfaceType type)
    {
        if (type is NetworkInterfaceType.Ethernet
            or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx
            or NetworkInterfaceType.GigabitEthernet)
            return true;
        return ContainsInsensitive(blob, "ethernet")
               || StartsWithToken(blob, "eth")
               || StartsWithToken(blob, "enp")
               || StartsWithToken(blob, "ens")
               || StartsWithToken(blob, "eno");
    }

    private static bool ContainsInsensitive(string haystack, string needle) =>
        haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    private static readonly char[] TokenSeparators = [' ', '\t', '/', '\\', '(', ')', '[', ']'];

    private static bool StartsWithToken(string blob, string token)
    {
        foreach (var part in blob.Split(TokenSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!part.StartsWith(token, StringComparison.OrdinalIgnoreCase)) continue;
            // The character right after the token must not be a letter: "eth0" matches "eth", but
            // "tunnel" does not match "tun".
            if (part.Length == token.Length || !char.IsLetter(part[token.Length])) return true;
        }

        return false;
    }
}
