namespace HamCommandCenter.Core.Radio;

/// <summary>One supported Icom receiver: CI-V address and Hamlib rig number (<c>-m</c>).</summary>
public sealed record IcomRadioChoice(
    string Key,
    string Name,
    int HamlibId,
    byte Address,
    int Baud)
{
    /// <summary>Label for lists: model plus CI-V address, e.g. "Icom IC-7300  ·  0x94".</summary>
    public string ListName => $"{Name}  ·  0x{Address:X2}";
}

/// <summary>
/// The Icom receivers this app supports, storing the numeric CI-V address and Hamlib rig numbers.
/// Addresses follow Hamlib's <c>icom.c</c> (with a few community-documented values underneath).
/// </summary>
public static class IcomRadios
{
    /// <summary>Addresses are community-documented; where two revisions differ the more common one is used; change via CI-V if ever needed.</summary>
    public static readonly IcomRadioChoice[] All =
    [
        // HF rigs (Hamlib's icom.c: 7300/910/746/9100; the rest from community CI-V references). 7300 default first.
        new("7300", "Icom IC-7300", 3073, 0x94, 115200),
        new("910", "Icom IC-910", 3044, 0x60, 19200), // Hamlib: IC910_ADDR 0x60
        new("746", "Icom IC-746", 3023, 0x56, 19200), // rev A 0x56, rev B 0x66
        new("9100", "Icom IC-9100", 3068, 0x7C, 19200),
        // ...and newer models (community CI-V addresses)
        new("705", "Icom IC-705", 3085, 0xA4, 115200),
        new("9700", "Icom IC-9700", 3081, 0xA2, 115200),
        new("7610", "Icom IC-7610", 3078, 0x98, 115200),
        new("7100", "Icom IC-7100", 3070, 0x88, 19200),
        new("706", "Icom IC-706", 3009, 0x48, 9600),
    ];

    public static IcomRadioChoice Find(string key)
    {
        // Strips dashes and spaces so "IC-7300", "ic 7300" and "7300" all normalize the same way;
        // a null key becomes empty.
        var norm = (key ?? "").Trim().Replace("-", "").Replace(" ", "");
        // The Length > 2 guard keeps a bare "IC" from becoming an empty key; "IC7300" becomes
        // "7300".
        if (norm.StartsWith("IC", StringComparison.OrdinalIgnoreCase) && norm.Length > 2) norm = norm[2..];
        foreach (var ic in All)
            if (ic.Key.Equals(norm, StringComparison.OrdinalIgnoreCase)) return ic;
        // Unknown or empty keys never fail: they fall back to the first entry, so the IC-7300 must
        // stay first in All.
        return All[0];
    }

    /// <summary>
    /// Inherits Find's fallback, so an unrecognized model yields 0x94 rather than an error.
    /// </summary>
    public static int DoorAddress(string icomModel) => Find(icomModel).Address;
}
