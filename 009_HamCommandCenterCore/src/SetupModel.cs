namespace HamCommandCenter.Core;

/// <summary>The Setup pane's settings model — the band-policy switches and the
/// Deck's display settings.</summary>
public static class SetupModel
{
    /// <summary>
    /// Stored as the strings "0" and "1". Any other value reads as false.
    /// </summary>
    public const string SettingExperimentalBands = "bands.experimental";
    public const string SettingSixMeters = "bands.6m";

    public static bool ExperimentalBands(SettingsStore settings) =>
        settings.Get(SettingExperimentalBands, "0") == "1";
    /// <summary>
    /// Defaults differ: experimental bands default off, while 6 m defaults on when unset.
    /// </summary>
    public static bool SixMeters(SettingsStore settings) =>
        settings.Get(SettingSixMeters, "1") == "1";

    /// <summary>
    /// Projects the Deck's live Setup settings (DeskAdapt values + stored options).
    /// </summary>
    public static object Desk(SettingsStore settings)
    {
        // The stored preset is normalized before it is sent, so the Deck never sees a raw or
        // unknown tier string.
        var preset = DeskAdapt.NormalizePreset(settings.Get("desk.tier", "auto"));
        var effective = DeskAdapt.EffectiveTier();
        var hw = DeskAdapt.HardwareTier();
        return new
        {
            // preset = the picked tier; effectiveTier = the tier in effect.
            preset, satellites = settings.Get("desk.sat", "0") == "1",
            experimentalBands = ExperimentalBands(settings),
            sixMeters = SixMeters(settings),
            effectiveTier = effective, hardwareTier = hw,
            lastSnapBytes = DeskAdapt.LastSnapBytes,
            pushMs = (int)DeskAdapt.PushInterval().TotalMilliseconds,
            hud = DeskAdapt.HudLabel()
        };
    }
}
