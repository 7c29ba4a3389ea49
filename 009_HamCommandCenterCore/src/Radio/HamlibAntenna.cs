namespace HamCommandCenter.Core.Radio;

/// <summary>
/// Decides whether a rig belongs to the TS-2000 class (TS-2000 and TS-B2000),
/// by its rigctld model number or by its reported model name.
/// </summary>
public static class HamlibAntenna
{
    /// <param name="modelId">The selected rigctld model number (2014 for
    /// the TS-2000 class).</param>
    /// <param name="rigName">The daemon's model name, used when the model
    /// number is custom or unknown.</param>
    public static bool Supports(int modelId, string? rigName)
    {
        if (modelId == 2014) return true;
        // Case, spaces and punctuation are dropped, so "TS-2000", "ts 2000" and "TS-B2000" all
        // match.
        var name = Compact(rigName);
        return name.Contains("TS2000", StringComparison.Ordinal)
            || name.Contains("TSB2000", StringComparison.Ordinal);
    }

    private static string Compact(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        return new string(name.Trim().ToUpperInvariant()
            .Where(char.IsLetterOrDigit).ToArray());
    }
}
