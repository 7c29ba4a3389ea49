using System.Text.Json;

namespace HamCommandCenter.Core;

/// <summary>
///     One tuning memory: a named frequency with mode and note, grouped by chapter.
/// </summary>
public sealed record TuneMemory(
    string Id,
    string Name,
    double Khz,
    string Mode,
    string Note,
    string Chapter = "user");
