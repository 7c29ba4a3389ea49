
namespace HamCommandCenter.Core.Radio;

/// <summary>
/// The TS-2000 profile keys by VOX; other models keep their Hamlib PTT.
/// </summary>
public static class RigPttPolicy
{
    public const int Ts2000ModelId = 2014;

    /// <summary>True unless the PTT is VOX or none.</summary>
    public static bool SoftwareKeys(string ptt) =>
        !string.Equals(ptt?.Trim(), "VOX", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(RigctldArgs.NormalizePtt(ptt), "NONE", StringComparison.Ordinal);

    /// <summary>Picker / Connect: model fixes PTT.</summary>
    public static string Choice(int modelId, string hamlibPtt) =>
        modelId == Ts2000ModelId ? "VOX" : RigctldArgs.NormalizePtt(hamlibPtt);
}
