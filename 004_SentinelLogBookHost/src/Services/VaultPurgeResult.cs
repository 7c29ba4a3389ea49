namespace SentinelLogBook.Host.Services;

/// <param name="Purged">Sidecars eliminados.</param>
/// <param name="FreedBytes">Bytes liberados aprox.</param>
public sealed record VaultPurgeResult(
    bool Ok,
    int Purged,
    long FreedBytes);
