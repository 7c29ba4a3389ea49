/*
 * Hooks both the synchronous and asynchronous save paths of LogbookDbContext so that, just before
 * changes are written, one AuditLog row is queued for each added, modified or deleted entity.
 * Append collects the pending entries once and works out a fallback organization for the whole
 * save. For each entry it then combines an action name, a shortened key string and before/after
 * property snapshots. Saves on any other context type are passed through untouched.
 */
using System.Text.Json;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;

using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Data.Interceptors;

/// <summary>
/// Records an audit row for every added, modified or deleted entity
/// (other than audit rows themselves) whenever changes are saved, with
/// snapshots of the values before and after the change.
/// </summary>
public sealed class AuditSaveChangesInterceptor : SaveChangesInterceptor
{
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public override InterceptionResult<int> SavingChanges(
        DbContextEventData eventData, InterceptionResult<int> result)
    {
        Append(eventData.Context);
        // The result goes back unchanged, so the save proceeds as normal and this interceptor only
        // adds rows.
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        Append(eventData.Context);
        return ValueTask.FromResult(result);
    }

    static void Append(DbContext? context)
    {
        if (context is not LogbookDbContext db)
        {
            return;
        }

        // Resolved once per save and used only when an entry has no OrganizationId of its own.
        var orgId = ResolveOrg(db);

        // Audit every pending change except the audit rows themselves.
        var tracked = db.ChangeTracker.Entries()
            .Where(e => e.Entity is not AuditLog
                && e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .ToList();

        // The list was materialized above, so the audit rows added in this loop are not themselves
        // visited.
        foreach (var entry in tracked)
        {
            // Organization precedence is the entity's own OrganizationId, then the save-wide org,
            // then Guid.Empty. Added entries get an empty Before and deleted ones an empty After,
            // since they have no prior or resulting values.
            db.AuditLogs.Add(new AuditLog
            {
                OrganizationId = TryOrgFrom(entry)
                    ?? orgId
                    ?? Guid.Empty,
                Action = ActionName(entry),
                EntityType = entry.Metadata.ClrType.Name,
                EntityId = Key(entry),
                Before = entry.State == EntityState.Added
                    ? new Dictionary<string, object>()
                    : Snapshot(entry, original: true),
                After = entry.State == EntityState.Deleted
                    ? new Dictionary<string, object>()
                    : Snapshot(entry, original: false),
            });
        }
    }

    static Guid? ResolveOrg(LogbookDbContext db)
    {
        // If we're tracking an Organization row directly (rename, create,
        // delete), always prefer it — the state of the world we're about to
        // commit is what the audit trail should reflect.
        var orgEntry = db.ChangeTracker.Entries<Organization>().FirstOrDefault();
        if (orgEntry is not null)
        {
            return orgEntry.Entity.Id;
        }

        // Otherwise fall back to the first Organization stored in the database.
        return db.Organizations.AsNoTracking().Select(o => (Guid?)o.Id).FirstOrDefault();
    }

    static Guid? TryOrgFrom(EntityEntry entry)
    {
        var prop = entry.Properties.FirstOrDefault(p => p.Metadata.Name == "OrganizationId");
        // The current value wins, and the original value is tried when it is null. Entities
        // without an OrganizationId property yield null.
        return prop?.CurrentValue as Guid? ?? prop?.OriginalValue as Guid?;
    }

    static string ActionName(EntityEntry entry)
    {
        var isQso = entry.Entity is Qso;
        // Modified, the only other state that reaches here, maps to the update names.
        return entry.State switch
        {
            EntityState.Added => isQso ? "qso_inserted" : "insert",
            EntityState.Deleted => isQso ? "qso_delete" : "delete",
            _ => isQso ? "qso_updated" : "update",
        };
    }

    static string Key(EntityEntry entry)
    {
        // Key parts are joined with "|", so parts 7 and "abc" give "7|abc". A part that is null in
        // both current and original values becomes an empty string.
        var keyValues = string.Join("|", entry.Properties
            .Where(p => p.Metadata.IsPrimaryKey())
            .Select(p => (p.CurrentValue ?? p.OriginalValue)?.ToString() ?? ""));
        // Capped at 64 characters, so a longer key string loses its tail.
        return keyValues.Length > 64 ? keyValues[..64] : keyValues;
    }

    static Dictionary<string, object?> Snapshot(EntityEntry entry, bool original)
    {
        var dict = new Dictionary<string, object?>();
        foreach (var prop in entry.Properties)
        {
            if (prop.Metadata.IsShadowProperty())
            {
                continue;
            }
            var value = original ? prop.OriginalValue : prop.CurrentValue;
            if (value is DateTimeOffset dto)
            {
                // The "O" round-trip format keeps the offset and full precision as text.
                value = dto.ToString("O");
            }
            dict[prop.Metadata.Name] = value;
        }
        // Serializing and then deserializing turns each non-null value into a JsonElement, which
        // detaches the snapshot from live entity objects.
        return JsonSerializer.Deserialize<Dictionary<string, object?>>(
            JsonSerializer.Serialize(dict, Json),
            Json) ?? [];
    }
}
