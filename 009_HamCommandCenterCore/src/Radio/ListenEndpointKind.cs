/*
 * Six kinds of listen endpoint, with Loopback as the zero default.
 */
namespace HamCommandCenter.Core.Radio
{
    public enum ListenEndpointKind
    {
        Loopback = 0,
        Tailscale = 1,
        Vpn = 2,
        Ethernet = 3,
        Wifi = 4,
        Other = 5
    }
}
