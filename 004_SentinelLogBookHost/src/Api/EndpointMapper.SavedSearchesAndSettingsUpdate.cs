/*
 * Serves two API handlers: one lists the calling key's saved searches, and the other applies a
 * JSON object of setting changes to the station settings. The update maps each JSON key to a
 * StationSettings property by reflection, writes only values it can read for that property's type,
 * saves the result once after the loop, and returns the masked settings.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Core.Settings;
using SentinelLogBook.Data;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Settings;

namespace SentinelLogBook.Host.Api;

public static partial class EndpointMapper
{
    private static async Task<IResult> ListSavedSearches(HttpContext http, AccountDbContext accounts, CancellationToken ct)
    {
        // The principal returned for a key with read scope supplies the UserId that limits the
        // query to that user's own rows.
        var p = ApiKeyAuth.Require(http, "read");
        // The query is read-only, so it skips change tracking; results come newest-updated first,
        // and QueryJson is renamed to query in the output.
        var list = await accounts.SavedSearches.AsNoTracking()
            .Where(s => s.UserId == p.UserId)
            .OrderByDescending(s => s.UpdatedAt)
            .Select(s => new { s.Id, s.Name, query = s.QueryJson, s.UpdatedAt })
            .ToListAsync(ct);
        return Results.Json(new { data = list, count = list.Count });
    }

    private static async Task<IResult> UpdateSettings(HttpContext http, SettingsStore store, CancellationToken ct)
    {
        // Changing settings requires an admin key with write scope.
        ApiKeyAuth.RequireAdmin(http, "write");

        try
        {
            using var body = await System.Text.Json.JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
            var current = store.Current;
            foreach (var prop in body.RootElement.EnumerateObject())
            {
                // These keys are skipped before the reflection lookup, so they cannot change even
                // when ToSnake would match them.
                if (prop.NameEquals("bootstrap_api_key") || prop.NameEquals("tqsl_path") || prop.NameEquals("tqslPath"))
                {
                    continue; // not runtime-editable
                }
                // A key matches when its exact, case-sensitive text equals ToSnake of a property
                // name; keys with no match are ignored.
                var reflected = typeof(StationSettings).GetProperties()
                    .FirstOrDefault(x => ToSnake(x.Name) == prop.Name);
                if (reflected is null || reflected.Name == "TqslPath")
                {
                    continue;
                }
                if (reflected.Name == "TqslLocation")
                {
                    // The chosen string must name an existing TQSL station location.
                    // An unknown name falls back to the first known location; with no
                    // locations at all the setting is cleared.
                    var intended = prop.Value.ValueKind == System.Text.Json.JsonValueKind.String
                        ? prop.Value.GetString() ?? ""
                        : "";
                    var locations = SentinelLogBook.Core.Tqsl.TqslStationData.ReadLocations();
                    if (locations.Count == 0)
                    {
                        current.TqslLocation = "";
                    }
                    else
                    {
                        // With locations ["Home","Portable"], "home" matches "Home", while "Field"
                        // has no match and falls back to "Home".
                        var match = locations.FirstOrDefault(n =>
                            string.Equals(n, intended, StringComparison.OrdinalIgnoreCase));
                        current.TqslLocation = match ?? locations[0];
                    }
                    continue;
                }
                // A bool or int value that fails to parse is skipped, so the property keeps its
                // previous value.
                if (reflected.PropertyType == typeof(bool))
                {
                    if (TryReadBool(prop.Value, out var parsed))
                    {
                        reflected.SetValue(current, parsed);
                    }
                    continue;
                }
                if (reflected.PropertyType == typeof(int))
                {
                    if (TryReadInt32(prop.Value, out var parsed))
                    {
                        reflected.SetValue(current, parsed);
                    }
                    continue;
                }
                // Every other property is set only from a JSON string, and a non-string value is
                // ignored.
                if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var value = prop.Value.GetString();
                    if (value is "********")
                    {
                        continue; // unchanged secret mask
                    }
                    if (value is not null)
                    {
                        reflected.SetValue(current, value);
                    }
                }
            }
            // Nothing is saved if an exception occurs earlier, because the catch returns a 400
            // response with that exception's message.
            store.Save(current);
            return Results.Json(store.Masked());
        }
        catch (Exception ex)
        {
            return Results.Json(new { error = ex.Message }, statusCode: 400);
        }
    }
}
