using System.ComponentModel.DataAnnotations;

namespace SentinelLogBook.Data.Entities;

/// <summary>The single installation profile row. DatabaseRoot/BackupRoot
/// let an installation place the data tree elsewhere on disk.
/// APNs config (TeamId/KeyId/BundleId + a sealed .p8) lets the APNs
/// provider sign sends.</summary>
public sealed class InstallationProfile
{
    /// <summary>
    /// Only one row is expected for the whole installation.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    [MaxLength(160)] public string ServerName { get; set; } = "";
    [MaxLength(500)] public string Address { get; set; } = "";
    [MaxLength(254)] public string AdminEmail { get; set; } = "";
    /// <summary>
    /// Empty leaves the data tree in its default place.
    /// </summary>
    [MaxLength(500)] public string DatabaseRoot { get; set; } = "";
    [MaxLength(500)] public string BackupRoot { get; set; } = "";
    [MaxLength(16)] public string ApnsTeamId { get; set; } = "";
    [MaxLength(16)] public string ApnsKeyId { get; set; } = "";
    [MaxLength(160)] public string ApnsBundleId { get; set; } = "";
    /// <summary>
    /// The .p8 signing key is kept only in sealed form, never as plain text.
    /// </summary>
    public string ApnsP8Sealed { get; set; } = "";
    /// <summary>
    /// CompletedAt records setup completion; UpdatedAt changes on later edits.
    /// </summary>
    public DateTimeOffset CompletedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
