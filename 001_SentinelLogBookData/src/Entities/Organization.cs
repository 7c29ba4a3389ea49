/*
 * Top-level tenant record with a generated Id, a capped name and slug, a creation time, and lists
 * of its users and logbooks, both of which start empty.
 */
using System.ComponentModel.DataAnnotations;

namespace SentinelLogBook.Data.Entities;

public sealed class Organization
{
    public Guid Id { get; set; } = Guid.NewGuid();

    [MaxLength(120)]
    public string Name { get; set; } = "";

    [MaxLength(64)]
    public string Slug { get; set; } = "";

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public List<User> Users { get; set; } = new();
    public List<Logbook> Logbooks { get; set; } = new();
}
