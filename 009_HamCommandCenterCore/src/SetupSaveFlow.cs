namespace HamCommandCenter.Core;

/// <summary>
/// Pure decision over two flags: only the false-to-true transition of the identity gate navigates;
/// true-to-true, true-to-false and false-to-false all stay put.
/// </summary>
public static class SetupSaveFlow
{
    /// <summary>
    /// True when a setup save flipped the identity gate open (the callsign
    /// and locator are now valid). At that moment the workspace leaves
    /// Settings and opens on the radio — the operator's first stop — instead
    /// of staying in the setup they just finished. A later save with the
    /// identity already valid does not navigate, so saving from Settings to
    /// change something else keeps the operator where they are.
    /// </summary>
    public static bool LeaveSettingsAfterSave(bool identityWasValid, bool identityIsValid)
        => !identityWasValid && identityIsValid;
}
