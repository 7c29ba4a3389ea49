using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Data;

/// <summary>A log database belongs to one organization: these find it.</summary>
public static class OrganizationQuery
{
    /// <summary>The log's one organization, or null when it has none or several.</summary>
    public static async Task<Organization?> FindSoloAsync(this IQueryable<Organization> organizations, CancellationToken ct = default)
    {
        var two = await organizations.Take(2).ToListAsync(ct);
        return two.Count == 1 ? two[0] : null;
    }

    /// <summary>The log's one organization; throws when it has none or several.</summary>
    public static async Task<Organization> RequireAsync(this IQueryable<Organization> organizations, CancellationToken ct = default) =>
        await organizations.FindSoloAsync(ct)
        ?? throw new InvalidOperationException("the log has no single organization");

    public static async Task<Guid> RequireIdAsync(this IQueryable<Organization> organizations, CancellationToken ct = default) =>
        (await organizations.RequireAsync(ct)).Id;
}
