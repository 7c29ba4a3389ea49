/*
 * Describes one log grant: grantee, write permission and creation time.
 */
using SentinelLogBook.Core.Logs;

namespace SentinelLogBook.Host.Services;

public sealed record LogGrantInfo(string Grantee, bool CanWrite, DateTimeOffset CreatedAt);
