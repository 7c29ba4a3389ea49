/*
 * Declares a positional record of integer counts plus an optional error text.
 */
namespace SentinelLogBook.Host.Services;

/// <summary>
/// Callers may omit FirstError and AlreadyDone, which default to null and zero.
/// </summary>
public sealed record CallbookEnrichResult(int Scanned, int Skipped, int Filled, int Sealed, int Empty, int Failed,
    string? FirstError = null, int AlreadyDone = 0);
