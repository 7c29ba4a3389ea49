namespace HamCommandCenter.Modules;

/// <summary>What a module gets from its app: the station's seams, one per need (ModuleNeeds), and
/// Changed to tell the app its snapshot moved.</summary>
public interface IStation
{
    /// <summary>Our call, grid and data folder (need "info").</summary>
    IStationInfo Info { get; }

    /// <summary>UTC time (need "clock").</summary>
    IStationClock Clock { get; }

    /// <summary>The module's own key/value memory.</summary>
    IModuleStore Store { get; }

    /// <summary>The module's lines in the app's log.</summary>
    IModuleLog Log { get; }

    /// <summary>The station's logbook (need "log").</summary>
    ILogBook LogBook { get; }

    /// <summary>The spot feed (need "spots").</summary>
    ISpotFeed Spots { get; }

    /// <summary>Grids, paths and DXCC entities.</summary>
    IGeo Geo { get; }

    /// <summary>The world map the module may draw on (need "map").</summary>
    IStationMap Map { get; }

    /// <summary>The radio panels the module declared.</summary>
    IStationPanels Panels { get; }

    /// <summary>The radio: CAT, PTT, audio and the feeds beside them.</summary>
    IRadio Radio { get; }

    /// <summary>The module's snapshot changed: the app sends it on.</summary>
    void Changed();
}

/// <summary>The shared radio as a module sees it.</summary>
public interface IRadio
{
    /// <summary>The CAT rig (need "rig").</summary>
    IRig Cat { get; }

    /// <summary>The one PTT the station shares (need "ptt").</summary>
    IPttArbiter Ptt { get; }

    /// <summary>Receive and transmit audio (needs "audio.rx", "audio.tx").</summary>
    IAudioBus Audio { get; }

    /// <summary>The band plan: band names, dials and segments.</summary>
    IBandPlan Bands { get; }

    IScopeFeed Scope { get; }

    IMeters Meters { get; }

    ITuner Tuner { get; }

    /// <summary>The rotator (need "rotor").</summary>
    IRotor Rotor { get; }

    IIqFeed Iq { get; }

    IAfFeed Af { get; }
}

/// <summary>The CAT rig: where the dial is, and the verbs that move it.</summary>
public interface IRig
{
    long FreqHz { get; }

    string Mode { get; }

    /// <summary>Drops PTT first when the rig transmits, before anything moves the dial.</summary>
    Task HaltIfRadiatingAsync();

    /// <summary>Tunes the dial (and mode, when one is given); "" on success, else why not.</summary>
    Task<string> TuneAsync(long hz, string? mode);

    /// <summary>Shows a dial on the desk at once, before the rig reports it.</summary>
    void ShowDial(long hz, string? mode);

    Task<string> SetPhoneModeAsync(string mode);

    Task<string> SetPassbandAsync(int hz);

    /// <summary>The rig's frequency or mode changed.</summary>
    event Action Changed;
}

/// <summary>The amateur band plan the station works to.</summary>
public interface IBandPlan
{
    IReadOnlyList<string> Bands { get; }

    /// <summary>The band a frequency lies in; "" outside every band.</summary>
    string NameOf(long hz);

    bool IsAmateur(long hz);

    /// <summary>The usual dial for a mode on a band; 0 when there is none.</summary>
    long DialHz(string band, string mode);

    /// <summary>The CW part of the band a frequency lies in.</summary>
    string CwSegment(long hz);
}

/// <summary>The radio panels beside a module's desk.</summary>
public interface IStationPanels
{
    /// <summary>The panels the module's manifest declares.</summary>
    IReadOnlyList<string> Declared { get; }

    bool IsAvailable(string panel);

    void Open(string panel);

    void Close(string panel);

    /// <summary>Marks the module wants shown on a panel (a scope's frequencies, say).</summary>
    void Marks(string panel, IReadOnlyList<PanelMark> marks);
}

/// <summary>One mark on a panel: a frequency and its label.</summary>
public sealed record PanelMark(long Hz, string Label);

/// <summary>One spot as a module sees it.</summary>
public sealed record SpotInfo(string Call, long FreqHz, string Band, string Mode, string Spotter, int Snr,
    DateTimeOffset Utc, string Comment, string Grid, string Source);

/// <summary>One RF scope line: the window it spans and its levels, 0-255 per bin.</summary>
public sealed record ScopeLine(long CenterHz, int SpanHz, long LowHz, long HighHz, byte[] Level, DateTimeOffset Utc);

/// <summary>One audio-spectrum line, numbered in the order it was made; bins span 0 to HighHz.</summary>
public sealed record AfLine(long Seq, int HighHz, byte[] Bins, DateTimeOffset Utc);
