namespace HamCommandCenter.Core.Radio;

/// <summary>
/// Which source the panadapter draws on.
/// </summary>
public enum RigScopeKind
{
    /// <summary>
    /// None is zero, so an unset kind means no source.
    /// </summary>
    None = 0,
    Scu = 1,
    Af = 2,
    Civ27 = 3,
    IfPan = 4,
    Sdr = 5,
    Usb = 6,
}
