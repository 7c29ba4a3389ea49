namespace HamCommandCenter.Core;

/// <summary>
///     One scheduled on-the-air net: name, frequency, mode and when it meets.
/// </summary>
public sealed record NetWindow(
    string Id,
    string Name,
    double Khz,
    string Mode,
    string When);
