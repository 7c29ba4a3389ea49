namespace HamCommandCenter.Modules;

/// One thing heard from someone else — the answer to "what am I hearing,
/// and where from".
public sealed record HeardReport
{
    public string Call { get; init; } = "";

    /// Empty when unknown.
    public string Grid { get; init; } = "";

    /// <summary>
    /// Whole hertz in a long, so frequencies past int range still fit.
    /// </summary>
    public long FreqHz { get; init; }

    public int Snr { get; init; }

    public string Mode { get; init; } = "";
}
