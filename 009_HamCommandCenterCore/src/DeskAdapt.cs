/*
 * Decides how heavy the desk may run, then turns that decision into caps, poll intervals and
 * browser flags. Classify sorts RAM and core counts into lean, balanced or full. EffectiveTier
 * lets a lean or full operator preset override that result, and every cap and interval method
 * falls back to EffectiveTier when no tier is passed. The operator preset, map layer and the
 * heatmap and satellite arm flags sit in static fields behind one lock. Bind loads them from
 * settings and ResetPolicy clears them.
 */
using System.Globalization;

namespace HamCommandCenter.Core;

/// <summary>Adaptive desk: hardware classify + operator escape (auto | full | lean).</summary>
public static class DeskAdapt
{
    public const string Full = "full";
    public const string Balanced = "balanced";
    public const string Lean = "lean";

    public const string PresetAuto = "auto";
    public const string PresetShack = "shack";

    public const string SettingTier = "desk.tier";
    public const string SettingSat = "desk.sat";

    /// <summary>
    /// Guards the preset, the map layer and both arm flags; each accessor locks for one field only.
    /// </summary>
    private static readonly object Gate = new();
    private static string _operatorPreset = PresetAuto;
    private static string _mapLayer = "";
    private static bool _heatmapsArmed;
    private static bool _satelliteArmed;

    public static string OperatorPreset { get { lock (Gate) return _operatorPreset; } }

    public static bool HeatmapsArmed { get { lock (Gate) return _heatmapsArmed; } }
    public static bool SatelliteArmed { get { lock (Gate) return _satelliteArmed; } }
    public static string MapLayer { get { lock (Gate) return _mapLayer; } }
    /// <summary>
    /// Compares against the trimmed, lower-cased value that ArmMapLayer stored; PskLinkCap uses it
    /// to decide whether to apply PskDrawCap.
    /// </summary>
    public static bool MapIsPsk { get { lock (Gate) return _mapLayer == "psk"; } }

    /// <summary>Call on each desk nav — heavy layers need explicit arm.</summary>
    public static void ResetPolicy()
    {
        lock (Gate)
        {
            // Returns to a hardware-driven tier and disarms the heavy layers, so heatmaps and
            // satellite tiles stay off until something arms them again.
            _operatorPreset = PresetAuto;
            _mapLayer = "";
            _heatmapsArmed = false;
            _satelliteArmed = false;
        }
    }

    public static void Bind(SettingsStore settings)
    {
        // NormalizePreset turns a missing or unknown stored tier into auto; satellite arms only
        // when the stored value is exactly "1".
        SetOperatorPreset(settings.Get(SettingTier, PresetAuto));
        SetSatelliteArmed(settings.Get(SettingSat, "0") == "1");
    }

    public static string NormalizePreset(string? preset)
    {
        var p = (preset ?? "").Trim().ToLowerInvariant();
        // shack is an alias for lean. Balanced, empty and unknown text all become auto, so the
        // operator can never pin balanced; it only comes from hardware.
        if (p is Lean or PresetShack)
            return Lean;
        if (p == Full)
            return Full;
        return PresetAuto;
    }

    public static void SetOperatorPreset(string preset)
    {
        lock (Gate)
            _operatorPreset = NormalizePreset(preset);
    }

    public static void SetHeatmapsArmed(bool on)
    {
        lock (Gate)
            _heatmapsArmed = on;
    }

    public static void SetSatelliteArmed(bool on)
    {
        lock (Gate)
            _satelliteArmed = on;
    }

    public static void ArmMapLayer(string? layer)
    {
        var normalized = (layer ?? "").Trim().ToLowerInvariant();
        lock (Gate)
            _mapLayer = normalized;
        // This runs on every call, so arming any other layer disarms heatmaps. The satellite flag
        // is only raised here, never cleared: going from esri to psk keeps satellite armed.
        SetHeatmapsArmed(normalized is "voacap" or "tropo");
        if (normalized is "sat" or "satellite" or "esri")
            SetSatelliteArmed(true);
    }

    public static string Classify(long ramBytes, int cores)
    {
        // A zero or negative core count counts as 1, which lands in lean.
        cores = Math.Max(1, cores);
        // A ramBytes of 0 means unknown and does not force lean by itself. It also cannot reach
        // full, so 0 RAM with 12 cores gives balanced.
        if ((ramBytes > 0 && ramBytes < 8L * 1024 * 1024 * 1024) || cores <= 4)
            return Lean;
        // 16 GiB with 8 cores gives full, 16 GiB with 6 cores gives balanced, and 32 GiB with 4
        // cores gives lean through the core test above.
        if (ramBytes >= 15L * 1024 * 1024 * 1024 && cores >= 8)
            return Full;
        return Balanced;
    }

    public static string HardwareTier() =>
        Classify(AvailableRamBytes(), Environment.ProcessorCount);

    public static string CurrentTier() => HardwareTier();

    /// <summary>Operator escape wins; else live hardware.</summary>
    public static string EffectiveTier()
    {
        // The preset is read once under the lock, so both comparisons see the same value; auto
        // falls through to a fresh hardware reading.
        var o = OperatorPreset;
        if (o == Lean) return Lean;
        if (o == Full) return Full;
        return HardwareTier();
    }

    public static long AvailableRamBytes()
    {
        try
        {
            var mem = GC.GetGCMemoryInfo();
            var avail = mem.TotalAvailableMemoryBytes;
            // A non-positive value or an exception is reported as 0, which Classify and
            // SnapshotEnvelope treat as unknown RAM.
            return avail > 0 ? avail : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Always returns 2000 ms; the tier argument does not change the result.
    /// </summary>
    public static TimeSpan PushInterval(string? tier = null) => TimeSpan.FromMilliseconds(2000);

    public static string WebViewArguments(string? tier = null)
    {
        tier ??= EffectiveTier();
        // Tiers match ordinally, so anything other than exactly lean or full gets the default
        // flags, which equal the full set. Lean adds low-end device mode, allows two renderer
        // processes and lowers the V8 heap from 256 MB to 160 MB.
        return tier switch
        {
            Lean => "--enable-low-end-device-mode"
                    + " --disable-smooth-scrolling"
                    + " --disable-background-networking"
                    + " --disable-extensions"
                    + " --disable-component-update"
                    + " --disable-features=TranslateUI,BackForwardCache,MediaRouter"
                    + " --enable-features=IntensiveWakeUpThrottling"
                    + " --renderer-process-limit=2"
                    + " --js-flags=--max-old-space-size=160"
                    + " --disk-cache-size=16777216",
            Full => "--disable-smooth-scrolling"
                    + " --disable-background-networking"
                    + " --disable-extensions"
                    + " --disable-component-update"
                    + " --disable-features=TranslateUI,BackForwardCache,MediaRouter"
                    + " --enable-features=IntensiveWakeUpThrottling"
                    + " --renderer-process-limit=1"
                    + " --js-flags=--max-old-space-size=256"
                    + " --disk-cache-size=16777216",
            _ => "--disable-smooth-scrolling"
                 + " --disable-background-networking"
                 + " --disable-extensions"
                 + " --disable-component-update"
                 + " --disable-features=TranslateUI,BackForwardCache,MediaRouter"
                 + " --enable-features=IntensiveWakeUpThrottling"
                 + " --renderer-process-limit=1"
                 + " --js-flags=--max-old-space-size=256"
                 + " --disk-cache-size=16777216",
        };
    }

    /// <summary>Last snapshot JSON size sent to webview (set by desk builder).</summary>
    private static int _lastSnapBytes;
    public static int LastSnapBytes => _lastSnapBytes;

    public static void NoteSnapBytes(int bytes)
    {
        // Zero or negative sizes are ignored, so the HUD keeps the last real size; before the
        // first call it shows 0 B.
        if (bytes > 0)
            _lastSnapBytes = bytes;
    }

    public static string HudLabel(string? tier = null)
    {
        tier ??= EffectiveTier();
        var push = (int)PushInterval(tier).TotalMilliseconds;
        // Balanced with 12600 bytes and a 35 ms build reads "balanced · 12.3 kB · 2000ms · 35ms".
        return $"{tier} · {FormatBytes(_lastSnapBytes)} · {push}ms · {DeskPerf.LastBuildMs}ms";
    }

    public static string FormatBytes(int bytes)
    {
        if (bytes < 1024) return bytes + " B";
        // The invariant culture keeps a dot as the decimal separator. 1536 bytes gives 1.5 kB,
        // while 1023 stays 1023 B.
        return (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " kB";
    }

    public static object SnapshotEnvelope(string? tier = null, string? deskSurface = null)
    {
        tier ??= EffectiveTier();
        var ram = AvailableRamBytes();
        var push = PushInterval(tier);
        // ramGb is rounded to one decimal, so 17179869184 bytes gives 16.0. satellite is true only
        // when armed and allowed for this tier, so it is never true on lean.
        return new
        {
            tier,
            preset = OperatorPreset,
            hardware = HardwareTier(),
            ramGb = ram > 0 ? Math.Round(ram / (1024.0 * 1024 * 1024), 1) : 0.0,
            cores = Environment.ProcessorCount,
            pushMs = (int)push.TotalMilliseconds,
            snapBytes = _lastSnapBytes,
            buildMs = DeskPerf.LastBuildMs,
            deskSurface = deskSurface ?? "",
            heatmaps = HeatmapsArmed,
            satellite = SatelliteArmed && AllowSatelliteTiles(tier),
        };
    }

    /// <summary>
    /// The caps below take the same shape: lean, full, then every other tier. An explicit tier must
    /// be an exact lower-case name to pick lean or full.
    /// </summary>
    public static int SpotCap(string? tier = null) => (tier ?? EffectiveTier()) switch
    {
        Lean => 40,
        Full => 80,
        _ => 60,
    };

    public static int DeskLinesCap(string? tier = null) => (tier ?? EffectiveTier()) switch
    {
        Lean => 200,
        Full => 400,
        _ => 300,
    };

    public static int PotaHuntCap(string? tier = null) => (tier ?? EffectiveTier()) switch
    {
        Lean => 60,
        Full => 120,
        _ => 90,
    };

    public static int PotaLiveCap(string? tier = null) => (tier ?? EffectiveTier()) switch
    {
        Lean => 100,
        Full => 200,
        _ => 150,
    };

    public static int PskLinkCap(string? tier = null)
    {
        var tierCap = (tier ?? EffectiveTier()) switch
        {
            Lean => 80,
            Full => 300,
            _ => 200,
        };
        // On the PSK layer, full's 300 and balanced's 200 both drop to 100, while lean stays at
        // 80.
        return MapIsPsk ? Math.Min(tierCap, PskDrawCap) : tierCap;
    }

    /// <summary>Max PSK paths drawn on interactive Leaflet (canvas + per-frame update).</summary>
    public const int PskDrawCap = 100;

    public static int EntityCap(string? tier = null) => (tier ?? EffectiveTier()) switch
    {
        Lean => 8,
        Full => 12,
        _ => 10,
    };

    /// <summary>HEATMAP/SPIDERWEB grid parsing — armed only, never lean.</summary>
    public static bool IncludeHeatmapGrids(string? tier = null)
    {
        if (!HeatmapsArmed)
            return false;
        // Both conditions are needed, so arming heatmaps on lean still returns false.
        return !string.Equals(tier ?? EffectiveTier(), Lean, StringComparison.Ordinal);
    }

    /// <summary>Esri tiles never on lean, always on full, else only when armed.</summary>
    public static bool AllowSatelliteTiles(string? tier = null)
    {
        tier ??= EffectiveTier();
        if (string.Equals(tier, Lean, StringComparison.Ordinal))
            return false;
        // Full allows tiles even when satellite is disarmed; only the non-lean, non-full tiers
        // depend on the arm flag.
        if (string.Equals(tier, Full, StringComparison.Ordinal))
            return true;
        return SatelliteArmed;
    }

    /// <summary>
    /// Lean polls less often here and in the intervals below: 75 s instead of 30 s.
    /// </summary>
    public static TimeSpan PotaInterval(string? tier = null) => (tier ?? EffectiveTier()) switch
    {
        Lean => TimeSpan.FromSeconds(75),
        _ => TimeSpan.FromSeconds(30),
    };

    public static TimeSpan SummitInterval(string? tier = null) => (tier ?? EffectiveTier()) switch
    {
        Lean => TimeSpan.FromSeconds(90),
        _ => TimeSpan.FromSeconds(50),
    };

    public static TimeSpan FieldHuntInterval(string? tier = null) => (tier ?? EffectiveTier()) switch
    {
        Lean => TimeSpan.FromSeconds(90),
        _ => TimeSpan.FromSeconds(60),
    };

    public static TimeSpan CatPollInterval(string? tier = null) => (tier ?? EffectiveTier()) switch
    {
        Lean => TimeSpan.FromSeconds(3),
        _ => TimeSpan.FromSeconds(2),
    };

    public static TimeSpan PowerLiveInterval(string? tier = null) => (tier ?? EffectiveTier()) switch
    {
        Lean => TimeSpan.FromSeconds(8),
        _ => TimeSpan.FromSeconds(5),
    };

    public static TimeSpan PowerFailInterval(string? tier = null) => (tier ?? EffectiveTier()) switch
    {
        Lean => TimeSpan.FromSeconds(30),
        _ => TimeSpan.FromSeconds(20),
    };
}
