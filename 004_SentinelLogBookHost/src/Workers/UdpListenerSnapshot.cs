/*
 * Immutable record holding a UDP listener's state, counters, last activity time and detail text.
 */
using System;
using System.Net.Sockets;
using System.Threading.Channels;

namespace SentinelLogBook.Host.Workers;

/// <summary>
/// Positional record, so equality compares all seven values; LastSeen may be null.
/// </summary>
public sealed record UdpListenerSnapshot(
    bool Enabled,
    bool Listening,
    string Endpoint,
    long Accepted,
    long Dropped,
    DateTimeOffset? LastSeen,
    string Detail);
