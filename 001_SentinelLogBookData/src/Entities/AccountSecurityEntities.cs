using System.ComponentModel.DataAnnotations;

namespace SentinelLogBook.Data.Entities;

/// <summary>Pending registration request, queued for admin approval. The
/// receipt token lets the requester re-open this row's state without
/// having to remember the request id.</summary>
public sealed class AccountRegistrationRequest
{
    public Guid Id { get; set; } = Guid.NewGuid();
    [MaxLength(32)] public string Callsign { get; set; } = "";
    [MaxLength(120)] public string DisplayName { get; set; } = "";
    [MaxLength(254)] public string Email { get; set; } = "";
    /// <summary>
    /// Only the hash of the receipt token is kept, like session tokens.
    /// </summary>
    [MaxLength(80)] public string ReceiptTokenHash { get; set; } = "";
    /// <summary>
    /// Starts as pending until an admin reviews it.
    /// </summary>
    [MaxLength(16)] public string Status { get; set; } = "pending";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Requests lapse after seven days by default.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; } = DateTimeOffset.UtcNow.AddDays(7);
    public Guid? ReviewedByUserId { get; set; }
    public DateTimeOffset? ReviewedAt { get; set; }
    /// <summary>
    /// Set once the approved request has produced an account.
    /// </summary>
    public Guid? CompletedUserId { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}

/// <summary>Password reset grant. Revocable: flipping a pending row to
/// revoked kills the link even while its token is still unexpired.</summary>
public sealed class AccountPasswordReset
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    /// <summary>
    /// Stored hashed; the plaintext link token exists only in the message sent.
    /// </summary>
    [MaxLength(80)] public string TokenHash { get; set; } = "";
    [MaxLength(16)] public string Status { get; set; } = "pending";   // pending | used | revoked | expired
    public Guid? IssuedByUserId { get; set; }                          // null = self-serve request
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Reset links default to 24 hours, shorter than the seven-day session.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; } = DateTimeOffset.UtcNow.AddHours(24);
    public AccountUser? User { get; set; }
}

/// <summary>One failed-login bucket, keyed on a user name or an
/// address.</summary>
public sealed class LoginLockout
{
    /// <summary>
    /// Either a user name or an address, so both can be throttled independently.
    /// </summary>
    [MaxLength(80)] public string Key { get; set; } = "";
    public int Count { get; set; }
    /// <summary>
    /// Count resets when a new window starts from this instant.
    /// </summary>
    public DateTimeOffset WindowStart { get; set; }
    /// <summary>
    /// Logins on this key are refused until this time passes.
    /// </summary>
    public DateTimeOffset LockedUntil { get; set; }
}

/// <summary>Append-only security event trail: access refusals, lockouts,
/// resets issued and completed, account create/delete.</summary>
public sealed class AccountSecurityEvent
{
    /// <summary>
    /// Database-generated sequence, so events sort in insert order.
    /// </summary>
    public long Id { get; set; }
    [MaxLength(64)] public string EventType { get; set; } = "";
    public Guid? ActorUserId { get; set; }
    public Guid? SubjectId { get; set; }
    [MaxLength(1000)] public string Detail { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
