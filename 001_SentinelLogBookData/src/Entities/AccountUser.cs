using System.ComponentModel.DataAnnotations;

namespace SentinelLogBook.Data.Entities;

/// <summary>
/// One login per callsign; Role is scoped to the organization in OrgId while IsSuperAdmin spans the
/// installation.
/// </summary>
public sealed class AccountUser
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Identity = callsign, case-insensitive. Stored as typed.</summary>
    [MaxLength(32)] public string Username { get; set; } = "";
    [MaxLength(120)] public string DisplayName { get; set; } = "";
    [MaxLength(200)] public string PasswordHash { get; set; } = "";
    /// <summary>
    /// Each user has exactly one home organization through this key.
    /// </summary>
    public Guid OrgId { get; set; }
    [MaxLength(16)] public string Role { get; set; } = "op";   // org role: owner | admin | op
    public bool IsSuperAdmin { get; set; }                     // installation-wide
    public bool Disabled { get; set; }                         // per-user kill switch
    /// <summary>
    /// Null until the user picks a log.
    /// </summary>
    public Guid? SelectedLogId { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>Operator contact email; the lost-password destination.
    /// Empty until set.</summary>
    [MaxLength(254)] public string Email { get; set; } = "";
    /// <summary>Unconfirmed replacement email; empty when the username has
    /// nothing awaiting confirmation. The URL token is never stored — only
    /// its hash (same at-rest rule as AuthSession.TokenHash).</summary>
    [MaxLength(254)] public string PendingEmail { get; set; } = "";
    /// <summary>
    /// Holds a hash of the confirmation token, so a leaked database row cannot confirm the change.
    /// </summary>
    [MaxLength(80)] public string PendingEmailTokenHash { get; set; } = "";
    /// <summary>
    /// Past this instant the pending change should no longer be confirmed.
    /// </summary>
    public DateTimeOffset? PendingEmailExpiresAt { get; set; }
    /// <summary>Last successful sign-in. Null until the first login.</summary>
    public DateTimeOffset? LastLoginAt { get; set; }
    public AccountOrg? Org { get; set; }
    /// <summary>
    /// Logs where this user is OwnerUserId; access for others comes through AccountLogGrant rows.
    /// </summary>
    public List<AccountLog> OwnedLogs { get; set; } = [];
    public List<AuthSession> Sessions { get; set; } = [];
    public List<AccountPasswordReset> PasswordResets { get; set; } = [];
}

/// <summary>
/// A logbook owned by one user; others reach it only through grants.
/// </summary>
public sealed class AccountLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Stable URL segment; renaming a log never changes it.</summary>
    [MaxLength(64)] public string Slug { get; set; } = "";
    [MaxLength(80)] public string Name { get; set; } = "";
    [MaxLength(32)] public string Kind { get; set; } = "general";
    /// <summary>
    /// Filesystem location of the log data, up to 500 characters.
    /// </summary>
    [MaxLength(500)] public string Path { get; set; } = "";
    public Guid OwnerUserId { get; set; }
    public bool Locked { get; set; }                          // owner: grants read-only for everyone
    public bool Disabled { get; set; }                        // per-log kill switch
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public AccountUser? Owner { get; set; }
    public List<AccountLogGrant> Grants { get; set; } = [];
}

/// <summary>
/// Gives one user access to one log; CanWrite decides editor versus observer.
/// </summary>
public sealed class AccountLogGrant
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid LogId { get; set; }
    public Guid GranteeUserId { get; set; }
    /// <summary>
    /// New grants default to write access, so observers must be created with it off.
    /// </summary>
    public bool CanWrite { get; set; } = true;                // off = observer
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public AccountLog? Log { get; set; }
    public AccountUser? Grantee { get; set; }
}
