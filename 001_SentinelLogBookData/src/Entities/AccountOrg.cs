using System.ComponentModel.DataAnnotations;

namespace SentinelLogBook.Data.Entities;

/// <summary>Organization / club / ops-team sharing unit. A club is an
/// organization like any other — a user may belong to many; shared logs
/// are org logs.</summary>
public sealed class AccountOrg
{
    public Guid Id { get; set; } = Guid.NewGuid();
    [MaxLength(120)] public string Name { get; set; } = "";
    /// <summary>
    /// URL-friendly handle, capped at 64 characters, separate from the display Name.
    /// </summary>
    [MaxLength(64)] public string Slug { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Members whose OrgId points at this organization.
    /// </summary>
    public List<AccountUser> Users { get; set; } = [];
    /// <summary>Disables every member login + sync of this org.</summary>
    public bool Disabled { get; set; }
}
