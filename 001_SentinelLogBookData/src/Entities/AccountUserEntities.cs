using System.ComponentModel.DataAnnotations;

namespace SentinelLogBook.Data.Entities;

/// <summary>An APNs device token registered by an iOS/macOS client after it
/// grants notification authorization.</summary>
public sealed class AccountDevice
{
    /// <summary>
    /// Rows are per device, so one user may have many tokens.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    /// <summary>
    /// The APNs device token pushes are addressed to.
    /// </summary>
    [MaxLength(200)] public string Token { get; set; } = "";
    [MaxLength(16)] public string Platform { get; set; } = "ios";
    [MaxLength(32)] public string Locale { get; set; } = "";
    [MaxLength(40)] public string AppVersion { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Refreshed as the device re-registers; stale values mark devices to prune.
    /// </summary>
    public DateTimeOffset LastSeenAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Cross-device saved search. QueryJson is an opaque blob.</summary>
public sealed class AccountSavedSearch
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    [MaxLength(80)] public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to an empty JSON object, and the server never parses it.
    /// </summary>
    public string QueryJson { get; set; } = "{}";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>A callsign this account signs logs from, with its sealed
/// certificate.</summary>
public sealed class AccountUserCertificate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    [MaxLength(32)] public string Callsign { get; set; } = "";
    /// <summary>
    /// Certificate kept only in sealed form.
    /// </summary>
    public string Sealed { get; set; } = "";
    public int? Dxcc { get; set; }
    public DateTimeOffset? ValidFrom { get; set; }
    public DateTimeOffset? ValidTo { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>One sealed JSON settings blob per account.</summary>
public sealed class AccountUserSettings
{
    /// <summary>
    /// Keyed by user, so each account has at most one settings row.
    /// </summary>
    public Guid UserId { get; set; }
    public string SealedJson { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
