using System.Collections.Concurrent;

namespace HamCommandCenter.Core;

/// <summary>
/// ClusterModel — the DX-cluster spot map and a snapshot of the cluster connection settings.
/// </summary>
public sealed class ClusterModel
{
    private readonly SettingsStore _settings;
    /// <summary>
    /// Called on each snapshot, so the value reflects the current setting rather than one fixed at
    /// construction.
    /// </summary>
    private readonly Func<int> _relMin;

    /// <summary>
    /// Keys are matched case-sensitively.
    /// </summary>
    public ConcurrentDictionary<string, Spot> Spots { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Raised only through NoteChanged; changes to Spots do not fire it on their own.
    /// </summary>
    public event Action? ClusterChanged;

    public ClusterModel(SettingsStore settings, Func<int> relMin)
    {
        _settings = settings;
        _relMin = relMin;
    }

    /// <summary>
    /// An anonymous object, so its shape is known only by the member names host, port, relMin and
    /// clusters.
    /// </summary>
    public object Snapshot()
    {
        string host = _settings.Get("clusterHost", "dxc.cluster.example");
        // An empty stored port falls back to 7373.
        int port = ParseInt(_settings.Get("clusterPort", ""), 7373);
        return new { host, port, relMin = _relMin(), clusters = ClusterDirectory.Snapshot() };
    }

    public void NoteChanged() => ClusterChanged?.Invoke();

    // Empty or unparseable input falls back to the default.
    private static int ParseInt(string raw, int fallback)
        => int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : fallback;
}
