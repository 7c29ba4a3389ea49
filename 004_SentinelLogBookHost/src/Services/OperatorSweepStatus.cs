/*
 * Immutable snapshots of a sweep's progress, where each step builds a new instance instead of
 * changing the old one, so a reader holding a snapshot never sees it change. Start marks a run as
 * in progress with its reason and start time. WithCurrent names the user being worked on and
 * carries the rows finished so far. Finish and Complete clear Running and stamp FinishedAt.
 */
namespace SentinelLogBook.Host.Services;

/// <summary>Per-user result of a sweep.</summary>
public sealed record OperatorSweepUser(
    Guid UserId,
    string Username,
    bool Ok,
    string Summary);

/// <summary>Snapshot of the most recent sweep.</summary>
public sealed class OperatorSweepStatus
{
    public bool Running { get; init; }
    public string Reason { get; init; } = "";
    public string? Current { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? FinishedAt { get; init; }
    /// <summary>
    /// Defaults to an empty list, so readers can enumerate Users without a null check, even on the
    /// initial blank snapshot.
    /// </summary>
    public IReadOnlyList<OperatorSweepUser> Users { get; init; } = Array.Empty<OperatorSweepUser>();

    public static OperatorSweepStatus Start(string reason, DateTimeOffset? started = null) =>
        new() { Running = true, Reason = reason, StartedAt = started ?? DateTimeOffset.UtcNow };

    /// <summary>
    /// Copies users into a new array, so rows the caller adds later do not change this snapshot.
    /// </summary>
    public OperatorSweepStatus WithCurrent(string username, IReadOnlyList<OperatorSweepUser> users) =>
        new()
        {
            Running = true,
            Reason = Reason,
            Current = username,
            StartedAt = StartedAt,
            Users = users.ToArray(),
        };

    public OperatorSweepStatus Finish(bool ok) =>
        new()
        {
            Running = false,
            Reason = Reason,
            StartedAt = StartedAt,
            FinishedAt = DateTimeOffset.UtcNow,
            Users = Users,
        };

    /// <summary>
    /// Builds a finished snapshot in one step from the reason, start time and collected rows,
    /// without needing an earlier snapshot.
    /// </summary>
    public static OperatorSweepStatus Complete(
        string reason,
        DateTimeOffset started,
        IReadOnlyList<OperatorSweepUser> users) =>
        new()
        {
            Running = false,
            Reason = reason,
            StartedAt = started,
            FinishedAt = DateTimeOffset.UtcNow,
            Users = users.ToArray(),
        };
}
