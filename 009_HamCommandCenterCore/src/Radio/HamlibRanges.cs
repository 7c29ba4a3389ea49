/*
 * Value records for probed transmit ranges, level min/max/step and AGC codes.
 */
namespace HamCommandCenter.Core.Radio;

public readonly record struct HamlibFrequencyRange(long MinHz, long MaxHz);

public readonly record struct HamlibLevelRange(double Min, double Max, double Step);

public readonly record struct HamlibAgcLevel(int Code, string Name);
