/*
 * Five counters for a run; Skipped is optional, defaulting to zero.
 */
namespace SentinelLogBook.Core.Sync;

public sealed record IngestCounts(int Processed, int Created, int Updated, int Failed, int Skipped = 0);
