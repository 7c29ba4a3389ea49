namespace HamCommandCenter.Core.Radio;

/// <summary>A saved radio setup: its name, the identity of the radio it drives, and the rig.* settings it restores.</summary>
public sealed class RigProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Identity { get; set; } = "";
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Whether a rig model keys digital modes through its DATA mode, and the operator's override.</summary>
public static class RigDataCapability
{
    /// <summary>Models with a USB audio codec and a DATA (packet) mode on CAT.</summary>
    private static readonly string[] DataModels =
        ["ft991", "ft710", "ft891", "ftdx10", "ftdx101", "ic7300", "ic7610", "ic705", "ic9700", "ic7100", "ts590", "ts890", "ts990"];

    /// <summary>Whether a normalized model name (lowercase letters and digits) names the model token, not a longer number beside it.</summary>
    public static bool HasExactModel(string normalized, string token)
    {
        for (var at = normalized.IndexOf(token, StringComparison.Ordinal); at >= 0; at = normalized.IndexOf(token, at + 1, StringComparison.Ordinal))
        {
            var end = at + token.Length;
            if (end >= normalized.Length || !char.IsDigit(normalized[end])) return true;
        }
        return false;
    }

    /// <summary>"analog" or "data" as chosen; anything else is "auto".</summary>
    public static string NormalizeOverride(string? value)
    {
        var v = (value ?? "").Trim().ToLowerInvariant();
        return v is "analog" or "data" ? v : "auto";
    }

    public static bool SupportsData(RigSettings settings)
    {
        var normalized = RigScopeProfile.Normalize(settings.RigTypeName);
        return DataModels.Any(m => HasExactModel(normalized, m));
    }

    /// <summary>The text key explaining the digital path the settings lead to.</summary>
    public static string HintKey(RigSettings settings) => NormalizeOverride(settings.DigiCat) switch
    {
        "analog" => "radio.digiCat.hint.analog",
        "data" => "radio.digiCat.hint.data",
        _ => SupportsData(settings) ? "radio.digiCat.hint.autoData" : "radio.digiCat.hint.autoAnalog",
    };
}
