/*
 * Two result records for portable backups: one reports the outcome of a backup run, and one
 * describes an existing backup file by name, size and creation time.
 */
using SentinelLogBook.Core.Vault;

namespace SentinelLogBook.Host.Services;

/// <summary>Outcome of a portable backup operation.</summary>
public sealed record PortableBackupResult(
    bool Ok,
    string? Stamp,
    string? PackageType,
    string? FileName,
    string? Path,
    IReadOnlyList<VaultFile> Files,
    string? Reason = null);

public sealed record PortableBackupListItem(
    string FileName,
    long Bytes,
    DateTimeOffset CreatedUtc);
