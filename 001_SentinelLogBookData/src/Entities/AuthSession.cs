using System.ComponentModel.DataAnnotations;

namespace SentinelLogBook.Data.Entities;

/// <summary>One bearer token. The token value is never stored — only its
/// hash.</summary>
public sealed class AuthSession
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    /// <summary>
    /// Stores only a hash; incoming tokens must be hashed the same way before lookup.
    /// </summary>
    [MaxLength(80)] public string TokenHash { get; set; } = "";
    public Guid SelectedLogId { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Sessions last seven days from creation unless the caller sets another value.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; } = DateTimeOffset.UtcNow.AddDays(7);
    public AccountUser? User { get; set; }
}
