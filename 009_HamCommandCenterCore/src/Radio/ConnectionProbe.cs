namespace HamCommandCenter.Core.Radio;

/// <summary>
/// Result of one cheap control query, used as a connection check.
/// </summary>
public sealed class ConnectionProbe
{
    public bool Ok { get; init; }
    public string Summary { get; init; } = "";
    public long FrequencyHz { get; init; }
    public string Mode { get; init; } = "";

    /// <summary>
    /// A failed probe always carries zero frequency and an empty mode, so callers should read
    /// FrequencyHz and Mode only when Ok is true.
    /// </summary>
    public static ConnectionProbe Fail(string summary) => new() { Ok = false, Summary = summary };

    /// <summary>
    /// Frequency and mode stay optional because a passing check may come from a query that reports
    /// neither.
    /// </summary>
    public static ConnectionProbe Pass(string summary, long hz = 0, string mode = "") =>
        new() { Ok = true, Summary = summary, FrequencyHz = hz, Mode = mode };
}
