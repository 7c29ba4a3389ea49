using System.Diagnostics.CodeAnalysis;

namespace HamCommandCenter.Core.Radio;

/// <summary>Which spectrum collector supplies the rig and at what model span.</summary>
public enum RigScopeKind
{
    None,
    /// <summary>Kenwood scope unit, <c>SU5;</c> plus <c>SS…</c>.</summary>
    Scu,
    /// <summary>Kenwood audio spectrum, <c>SS030/SS050;</c>.</summary>
    Af,
    /// <summary>Icom receiver audio spectrum frame.</summary>
    Civ27,
    /// <summary>Icom IF panadapter, wave data <c>0x27 0x00</c>.</summary>
    IfPan,
    /// <summary>Kenwood S-scope, <c>SSS2</c> on NET SDR I/O.</summary>
    Sdr,
    /// <summary>Yaesu display unit over SCU-LAN on the SPI bridge (FT-710).</summary>
    Usb,
}

/// <summary>
/// Maps radio profile identity to a spectrum collector and model span. Pure, no ports or sockets.
/// </summary>
public static class RigScopeProfile
{
    /// <summary>Kenwood <c>SS03</c>/<c>SS05</c> span in Hz.</summary>
    public const int AfSpanHz = 3000;

    /// <summary>Highest span a Kenwood SCU model reports on this path.</summary>
    public const int ScuSpanMaxHz = 1000_000;

    /// <summary>Highest span an Icom receiver reports when command 0x15 0x0F succeeds.</summary>
    public const int CivSpanMaxHz = 1000_000;
    /// <summary>
    /// Token is matched against the normalized name; AmpMax per model is 160 or 200.
    /// </summary>
    private static readonly CivScopeModel[] CivScopeModels =
    {
        new("ic7300", 0x94, 160),
        new("ic705", 0xA4, 160),
        new("ic9700", 0xA2, 160),
        new("ic905", 0xAC, 160),
        new("ic7610", 0x98, 200),
        new("ic7851", 0x8E, 200),
    };

    /// <summary>
    /// Checks run in a fixed order, and the first match wins: SCU, then SDR, then panadapter flags
    /// beat any model name. An FT-710 is USB only when the profile is not Icom.
    /// </summary>
    public static RigScopeKind Resolve(RigSettings? settings)
    {
        if (settings is null) return RigScopeKind.None;
        if (settings.UsesScu) return RigScopeKind.Scu;
        if (settings.UsesSdr) return RigScopeKind.Sdr;
        if (settings.UsesPanadapter) return RigScopeKind.IfPan;

        string normalized = Normalize(settings.RigTypeName);
        // The Icom model stands in only when the rig type name normalizes to nothing, such as a
        // blank name or one made only of a bracketed suffix.
        if (normalized.Length == 0 && settings.UsesIcom) normalized = Normalize(settings.IcomModel);
        if (normalized.Length == 0) return RigScopeKind.None;
        if (ScopeOverUsb(normalized) && !settings.UsesIcom) return RigScopeKind.Usb;
        if (CivScope(normalized) is not null) return RigScopeKind.Civ27;
        // Any named rig that matches no rule below falls through to the audio spectrum unless it
        // is a no-radio placeholder.
        if (IsFt991(normalized) || IsIc756ProIii(normalized)) return RigScopeKind.Af;
        if (settings.UsesIcom && (IsIc910(normalized)
            || string.Equals(settings.IcomModel, "910", StringComparison.OrdinalIgnoreCase)))
            return RigScopeKind.Af;
        // IsIc746 rejects names containing ic746pro or ic7400, so only the plain 746 (or IcomModel
        // "746") gets the IF panadapter here.
        if (settings.UsesIcom && (IsIc746(normalized)
            || string.Equals(settings.IcomModel, "746", StringComparison.OrdinalIgnoreCase)))
            return RigScopeKind.IfPan;
        return IsNoRadio(normalized) ? RigScopeKind.None : RigScopeKind.Af;
    }

    /// <summary>
    /// Placeholder and network-proxy names report no scope rather than a default audio one.
    /// </summary>
    private static bool IsNoRadio(string normalized) => normalized is "none" or "dummy" or "hamlibdummy"
        or "netrigctl" || normalized.StartsWith("dummy", StringComparison.Ordinal)
        || normalized.StartsWith("hamlibnet", StringComparison.Ordinal);

    public static string SourceId(RigScopeKind kind) => kind switch
    {
        RigScopeKind.Scu => "scu",
        RigScopeKind.Af => "af",
        RigScopeKind.Civ27 => "civ",
        RigScopeKind.IfPan => "if",
        RigScopeKind.Sdr => "sdr",
        RigScopeKind.Usb => "usb",
        _ => "none",
    };

    /// <summary>Highest span this collector reports. The interval maps fractions to absolute Hz.</summary>
    public static int MaxSpanHz(RigScopeKind kind) => kind switch
    {
        RigScopeKind.Scu => ScuSpanMaxHz,
        RigScopeKind.Usb => ScuSpanMaxHz,
        RigScopeKind.Civ27 => CivSpanMaxHz,
        RigScopeKind.Af => AfScopeFrame.SpanTable[^1],
        RigScopeKind.IfPan => 48_000,
        RigScopeKind.Sdr => 1_000_000,
        _ => 0,
    };

    public static bool IsFt991(string normalized)
        => RigDataCapability.HasExactModel(normalized, "ft991");

    public static bool IsIc7300(string normalized)
        => RigDataCapability.HasExactModel(normalized, "ic7300");

    public static bool ScopeOverUsb(string normalized)
        => RigDataCapability.HasExactModel(normalized, "ft710");

    public static CivScopeModel? CivScope(string normalized)
    {
        // An empty name never matches a model.
        if (normalized.Length == 0) return null;
        foreach (CivScopeModel model in CivScopeModels)
            if (RigDataCapability.HasExactModel(normalized, model.Token)) return model;
        return null;
    }

    public static bool IsIc756ProIii(string normalized)
        => RigDataCapability.HasExactModel(normalized, "ic756proiii");

    public static bool IsIc910(string normalized)
        => RigDataCapability.HasExactModel(normalized, "ic910");

    public static bool IsIc746(string normalized)
        => RigDataCapability.HasExactModel(normalized, "ic746") && !normalized.Contains("ic746pro", StringComparison.Ordinal) && !normalized.Contains("ic7400", StringComparison.Ordinal);

    /// <summary>Drops a trailing bracketed suffix, then keeps letters and digits, lower-cased.</summary>
    public static string Normalize(string? rigTypeName)
    {
        // "FT-991A [COM3]" becomes "ft991a": the bracketed tail is dropped only when the text ends
        // in ']', then punctuation and spaces go.
        string text = (rigTypeName ?? "").Trim();
        int paren = text.LastIndexOf('[');
        if (paren >= 0 && text.EndsWith(']')) text = text[..paren].Trim();
        if (text.Length == 0) return "";
        var chars = new char[text.Length];
        int count = 0;
        foreach (char c in text)
            if (char.IsLetterOrDigit(c)) chars[count++] = char.ToLowerInvariant(c);
        return new string(chars, 0, count);
    }

    public sealed record CivScopeModel(string Token, byte Address, int AmpMax);
}
