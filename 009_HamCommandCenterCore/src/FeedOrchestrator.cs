/*
 * Builds the two telnet cluster clients and four web feed services, then folds their events into a
 * few outward events. Spots from both clusters and the summit service leave through SpotReceived.
 * Updates from the web services and cluster connection changes collapse into a parameterless
 * Changed. The constructor only wires handlers; ConfigureClusters and ApplyStation push settings,
 * Start launches each source, and Dispose tears all six down.
 */
using System;

namespace HamCommandCenter.Core;

/// <summary>
/// Runs the live network feeds: the DX and RBN telnet clusters, the POTA, summit and field-hunt
/// services, and PSK Reporter, forwarding their spots and change notifications.
/// </summary>
public sealed class FeedOrchestrator : IDisposable
{
    public TelnetClusterClient Dxc { get; }
    public TelnetClusterClient Rbn { get; }
    public PotaFeedService Pota { get; }
    public SummitFeedService Summit { get; }
    public FieldHuntService Hunt { get; }
    public PskReporterService Psk { get; }

    public event Action<Spot> SpotReceived;
    public event Action Changed;
    public event Action<string> DxStatus, RbnStatus;

    public FeedOrchestrator(FieldCache cache)
    {
        // Built-in default endpoints; ConfigureClusters replaces them.
        Dxc = new TelnetClusterClient("DX", "dxc.w4mya.us", 7373);
        Rbn = new TelnetClusterClient("RBN", "telnet.reversebeacon.net", 7000);
        Pota = new PotaFeedService(cache);
        Summit = new SummitFeedService(cache);
        Hunt = new FieldHuntService(cache);
        Psk = new PskReporterService();
        Dxc.SpotReceived += ForwardSpot; Rbn.SpotReceived += ForwardSpot; Summit.SpotReceived += ForwardSpot;
        // The summit service feeds both streams: its spots go through SpotReceived and its updates
        // through Changed.
        Psk.Updated += ForwardChanged; Pota.Updated += ForwardChanged; Hunt.Updated += ForwardChanged; Summit.Updated += ForwardChanged;
        Dxc.StatusText += t => DxStatus?.Invoke(t); Rbn.StatusText += t => RbnStatus?.Invoke(t);
        // The connected flag is discarded; listeners only learn that something changed.
        Dxc.ConnectedChanged += _ => ForwardChanged(); Rbn.ConnectedChanged += _ => ForwardChanged();
    }

    public void ConfigureClusters(string dxHost, int dxPort, string rbnHost, int rbnPort)
    { Dxc.Configure(dxHost, dxPort); Rbn.Configure(rbnHost, rbnPort); }

    /// <summary>
    /// The callsign goes to both clusters and to the reporter service, and the position only to the
    /// reporter service.
    /// </summary>
    public void ApplyStation(string callsign, double latitude, double longitude)
    {
        Psk.SetStation(callsign, latitude, longitude);
        Dxc.SetCallsign(callsign);
        Rbn.SetCallsign(callsign);
    }

    public void Start() { Psk.Start(); Pota.Start(); Hunt.Start(); Summit.Start(); Dxc.Start(); Rbn.Start(); }

    public void Dispose() { Dxc.Dispose(); Rbn.Dispose(); Psk.Dispose(); Pota.Dispose(); Hunt.Dispose(); Summit.Dispose(); }

    private void ForwardSpot(Spot spot) => SpotReceived?.Invoke(spot);
    private void ForwardChanged() => Changed?.Invoke();
}
