/*
 * An immutable, value-compared snapshot of a listener's status, counters and latest station
 * activity.
 */
namespace SentinelLogBook.Host.Workers;

/// <summary>
/// The nullable timestamps let a snapshot show that no heartbeat or QSO has been seen yet.
/// </summary>
public sealed record WsjtxSnapshot(
    bool Enabled,
    bool Listening,
    string Endpoint,
    long Accepted,
    long Dropped,
    DateTimeOffset? LastHeartbeat,
    string ClientId,
    string Mode,
    string DxCall,
    ulong DialHz,
    string LastQso,
    DateTimeOffset? LastQsoAt);
