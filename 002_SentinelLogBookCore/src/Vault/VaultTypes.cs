namespace SentinelLogBook.Core.Vault
{
    /// <summary>One file as embedded inside a vault container (hash recorded at create time).</summary>
    public sealed record VaultFile(
        string Kind,
        string Slug,
        string Path,
        long Bytes,
        string Sha256);

    /// <summary>Result of a backup or restore operation.</summary>
    public sealed record VaultResult(
        bool Ok,
        string Stamp,
        string Scope,
        IReadOnlyList<VaultFile> Files,
        string? Reason = null);

    /// <summary>A <c>*.sbak</c> vault listed under the runtime backups folder.</summary>
    public sealed record BackupListItem(
        string Stamp,
        string Path,
        IReadOnlyList<string> Files,
        long Bytes);

    /// <summary>Request shape for an encrypted backup restore.</summary>
    public sealed record RestoreRequest(
        string Path,
        string? Mode,
        string? Name,
        string? Slug);
}
