namespace HamCommandCenter.Core;

using HamCommandCenter.Modules;

/// <summary>
/// One-time re-homing of the digiHunter's operator choices from the legacy
/// "ft8.*" settings keys into its module settings namespace ("digihunter.*").
/// The store is reached through get/set delegates.
/// </summary>
public static class DigiSettingsMigration
{
    /// <summary>
    /// Stored as "1" after the copy loop; only that exact value skips a later run, so any other
    /// stored text lets the migration run again.
    /// </summary>
    public const string MarkerKey = "migrated.d4.digiSettings";

    /// <summary>"ft8.*" settings key → module-settings key (without the module prefix).</summary>
    public static readonly IReadOnlyList<(string Legacy, string Module)> Map = new[]
    {
        ("ft8.mode", "mode"), ("ft8.autoSeq", "autoSeq"), ("ft8.answerAll", "answerAll"),
        ("ft8.skipTx1", "skipTx1"), ("ft8.txEven", "txEven"), ("ft8.holdTx", "holdTx"),
        ("ft8.callPick", "callPick"), ("ft8.txDf", "txDf"), ("ft8.rxDf", "rxDf"),
        ("ft8.lowHz", "lowHz"), ("ft8.highHz", "highHz"), ("ft8.autolog", "autolog"),
        ("ft8.cq", "activity"),
        ("ft8.opMode", "opMode"),
    };

    /// <summary>
    /// Example: "ft8.cq" lands in "digihunter.activity".
    /// </summary>
    public const string ModulePrefix = "digihunter.";

    /// <summary>Runs the migration ONCE: for each legacy key that HAS a value, copy it to the
    /// namespaced slot IF the slot is empty (never overwrite a value already present
    /// in the module store). Returns how many values were migrated.</summary>
    public static int RunOnce(Func<string, string?> get, Action<string, string> set)
    {
        // A marker is written even when nothing was copied, so a store with no legacy values still
        // never reruns.
        if (get(MarkerKey) == "1") return 0;
        int moved = 0;
        foreach (var (legacy, module) in Map)
        {
            var v = get(legacy);
            // Null and empty legacy values are treated alike and never written, so an empty new
            // slot stays empty.
            if (string.IsNullOrEmpty(v)) continue;
            var slot = ModulePrefix + module;
            // An empty string in the slot counts as unset and is overwritten.
            if (string.IsNullOrEmpty(get(slot))) { set(slot, v); moved++; }
        }
        set(MarkerKey, "1");
        return moved;
    }
}
