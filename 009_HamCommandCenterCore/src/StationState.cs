using HamCommandCenter.Core.Radio.Sdr;

namespace HamCommandCenter.Core;

/// <summary>One pass's view of the station for the desk's panes: identity, the rig and its meters, the
/// memory and SDR panels, the antenna, scope and rotor. DeckSnapshotProjector shapes it.</summary>
public sealed class StationState
{
    public string Call { get; init; } = "";
    public string Grid { get; init; } = "";
    public double Lat { get; init; }
    public double Lon { get; init; }
    public bool IdentityOk { get; init; }

    public long Freq { get; init; }
    public string Band { get; init; } = "";
    public string Mode { get; init; } = "";
    public string Dx { get; init; } = "";
    public string DxGrid { get; init; } = "";
    public bool Tx { get; init; }
    public string CatKind { get; init; } = "";
    public string CatHost { get; init; } = "";
    public bool CatOn { get; init; }
    public long CatHz { get; init; }
    public long FreqB { get; init; }
    public string Vfo { get; init; } = "";
    public bool Split { get; init; }
    public string CatStatus { get; init; } = "";
    public string Cat { get; init; } = "";
    public string Tuner { get; init; } = "";
    public bool TunerOn { get; init; }
    public string RigMode { get; init; } = "";
    public int Passband { get; init; }
    public string RigName { get; init; } = "";

    public object? Meters { get; init; }
    public bool MetersHave { get; init; }
    public bool MetersLive { get; init; }
    public double Swr { get; init; }
    public double Po { get; init; }
    public string PoUnit { get; init; } = "W";
    public double Alc { get; init; }
    public double Comp { get; init; }
    public int RxVu { get; init; }
    public double RxGainDb { get; init; }

    public CockpitService.MemPanel? Mem { get; init; }
    public SdrDoor.Panel? Sdr { get; init; }

    public string Ant { get; init; } = "";
    public int AntN { get; init; }
    public string ScopeSrc { get; init; } = "";
    public int ScopeMaxSpan { get; init; }
    public bool Rotor { get; init; }
    public int? RotorAz { get; init; }
    public int? RotorEl { get; init; }
    public bool RotorKnown { get; init; }
}

/// <summary>The keys of one log search, by name.</summary>
public struct SearchArgs
{
    public Dictionary<string, string> keys;

    public SearchArgs() => keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>A callbook answer from QRZ.com, as the desk shows it.</summary>
public sealed class QrzLookup
{
    public string Call { get; init; } = "";
    public string FullName { get; init; } = "";
    public string City { get; init; } = "";
    public string Grid { get; init; } = "";
    public string Country { get; init; } = "";
    public string State { get; init; } = "";
}

/// <summary>What the desk's page asks of the window that shows it.</summary>
public interface IDeckHost
{
    void OpenHelp();
    void OpenSetup();
    void OpenHamLogSetup(string section);
    void SelectNav(string page);
    void SyncPopWindows();
    void Toast(string message);
    void PushLookup(string json);
    void PushSweep(string json);
    void OnIdentityApplied();
    void AfterOps();
    void PickAdifImport();
}

/// <summary>
/// The radio's speaker monitor: the receive audio a door taps is played (unless muted) and handed on
/// to whoever listens — the audio spectrum (AfTap) and a module recording it (Tee).
/// </summary>
internal sealed class RadioMonitor : IDisposable
{
    private readonly CockpitService _core;
    private readonly Ft8RxMonitor _speaker = new();
    private Action<short[], int>? _af, _tee;

    public RadioMonitor(CockpitService core)
    {
        _core = core;
        Muted = core.Settings.Get("radio.muted") == "1";
        _speaker.Tap = Fan;
        _speaker.Arm();
    }

    /// <summary>The monitor a door writes its receive audio into.</summary>
    public Ft8RxMonitor Speaker => _speaker;

    public bool Muted { get; private set; }

    public bool TeeArmed => Volatile.Read(ref _tee) is not null;

    private void Fan(short[] pcm, int rate)
    {
        Volatile.Read(ref _af)?.Invoke(pcm, rate);
        Volatile.Read(ref _tee)?.Invoke(pcm, rate);
    }

    public void SetMuted(bool on)
    {
        Muted = on;
        _core.Settings.Set("radio.muted", on ? "1" : "0");
        if (on) _speaker.Stop();
        else _speaker.Start();
    }

    public void SetAfTap(Action<short[], int>? tap) => Volatile.Write(ref _af, tap);

    public void SetTee(Action<short[], int>? tee) => Volatile.Write(ref _tee, tee);

    public string Diag() => (Muted ? "muted " : "") + _speaker.TakeDiag();

    public void Dispose() => _speaker.Dispose();
}
