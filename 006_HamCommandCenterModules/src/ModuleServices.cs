/*
 * Declares the service contracts modules use: spot feed, grid and path geography, scope, meters,
 * tuner, transmit drive, push-to-talk arbitration and rotor. Tune, drive, keying and rotor
 * commands return a string or Task<string>, and the spot feed, drive and push-to-talk services
 * report changes through events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace HamCommandCenter.Modules;

public interface ISpotFeed
{
    IReadOnlyList<SpotInfo> Current();

    void ReportHeard(HeardReport report);

    /// <summary>
    /// Changed carries no data, so a handler has to call Current to see the new list.
    /// </summary>
    event Action Changed;
}

public interface IGeo
{
    bool IsGrid(string grid);

    /// <summary>
    /// Center and Path are declared nullable, so callers must handle a grid or pair with no result.
    /// </summary>
    GeoPoint? Center(string grid);

    GeoPath? Path(string fromGrid, string toGrid);

    DxccInfo Dxcc(string call);
}

public interface IScopeFeed
{
    string Source { get; }

    ScopeLine Latest { get; }
}

public interface IMeters
{
    bool Capable { get; }

    bool HasSample { get; }

    /// <summary>
    /// SDb is the only nullable meter reading, so callers must handle it being absent while the
    /// other readings are plain doubles.
    /// </summary>
    double? SDb { get; }

    double PoWatts { get; }

    double PoPercent { get; }

    double MaxWatts { get; }

    double Alc { get; }

    double Swr { get; }

    double Comp { get; }
}

public interface ITuner
{
    bool Present { get; }

    string Kind { get; }

    bool Busy { get; }

    Task<string> RequestTuneAsync();
}

public interface ITxDrive
{
    string Band { get; }

    int Level { get; }

    bool Auto { get; }

    bool AutoAllowed { get; }

    bool Locked { get; }

    string SetLevel(int level);

    string SetAuto(bool on);

    void Use(string owner, bool on);

    event Action<int> LevelChanged;
}

public interface IPttArbiter
{
    string Owner { get; }

    /// <summary>
    /// Keying is tied to an owner string and a caller-supplied maximum on-time, and ReleaseAsync
    /// takes the same owner.
    /// </summary>
    Task<string> KeyAsync(string owner, TimeSpan maxOn);

    Task<string> ReleaseAsync(string owner);

    Task ForceRxAsync(string reason);

    event Action<string, string> Dropped;
}

public interface IRotor
{
    bool Present { get; }

    int? AzimuthDeg { get; }

    int? ElevationDeg { get; }

    Task<string> PointAsync(int azimuthDeg, int elevationDeg);

    Task<string> StopAsync();
}
