/*
 * Users each belong to one organization, hold a role string that defaults to "op", and can own
 * several API keys. An ApiKey keeps a token hash, a short token prefix, a label and a list of
 * scope strings; the class has no property for the raw token.
 */
using System.ComponentModel.DataAnnotations;

namespace SentinelLogBook.Data.Entities;

public sealed class User
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid OrganizationId { get; set; }
    public Organization Organization { get; set; } = null!;

    [MaxLength(80)]
    public string Username { get; set; } = "";

    [MaxLength(120)]
    public string DisplayName { get; set; } = "";

    [MaxLength(32)]
    public string Role { get; set; } = "op"; // admin | op | ro

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public List<ApiKey> ApiKeys { get; set; } = new();
}

public sealed class ApiKey
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid UserId { get; set; }
    /// <summary>
    /// The null! initializer leaves this reference null until something assigns the owning user.
    /// </summary>
    public User User { get; set; } = null!;

    [MaxLength(128)]
    public string TokenHash { get; set; } = "";

    [MaxLength(12)]
    public string TokenPrefix { get; set; } = "";

    public List<string> Scopes { get; set; } = new(); // read | write | import | sync

    [MaxLength(80)]
    public string Label { get; set; } = "";

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// LastUsedAt stays null until it is assigned; nothing in this class sets it.
    /// </summary>
    public DateTimeOffset? LastUsedAt { get; set; }
}
