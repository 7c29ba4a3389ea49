/*
 * Maps a UDP-received record to the OperatorSession that should own it, returning null when the
 * record must be dropped. In station mode every record goes to the local station's session.
 * Otherwise the STATION_CALLSIGN field is normalized, matched against account usernames in a
 * short-lived scope, and the matching user is hydrated into a background session.
 * FillLocalStationCallsign acts only in station mode, stamping a missing STATION_CALLSIGN.
 */
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Adif;
using SentinelLogBook.Data;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Settings;

namespace SentinelLogBook.Host.Services;

/// <summary>Resolves the owner of a UDP-received QSO from its STATION_CALLSIGN.
/// A record without a station callsign — or one that matches no enabled log —
/// is dropped, not attributed to someone else.</summary>
public sealed class UdpOperatorRouter(
    IServiceScopeFactory scopes,
    SettingsStore settings,
    ILogger log)
{
    public async Task<OperatorSession?> ResolveAsync(
        IReadOnlyDictionary<string, string> record, CancellationToken ct)
    {
        // Station mode skips callsign routing entirely, so the record's STATION_CALLSIGN is never
        // consulted here.
        if (StationMode.Enabled) return await ResolveLocalAsync(ct);

        var callsign = record.GetValueOrDefault("STATION_CALLSIGN");
        if (string.IsNullOrWhiteSpace(callsign))
        {
            log.LogWarning("UDP record for {Call} has no station callsign — dropped because UDP routing is user-scoped",
                record.GetValueOrDefault("CALL"));
            return null;
        }

        string normalized;
        // Normalization throws InvalidOperationException for callsigns it rejects; catching it
        // lets one bad record be logged and dropped instead of propagating to the caller.
        try { normalized = SentinelLogBook.Core.Security.PasswordHash.NormalizeCallsign(callsign); }
        catch (InvalidOperationException ex)
        {
            log.LogError(ex, "UDP station callsign '{Callsign}' is invalid — record dropped", callsign);
            return null;
        }

        // This lookup runs once per inbound QSO; keep the scope to the account read.
        await using var lookupScope = scopes.CreateAsyncScope();
        // The query compares Username exactly with the normalized callsign; the user is read
        // untracked and used only for its Id.
        var user = await lookupScope.ServiceProvider.GetRequiredService<AccountDbContext>().Users
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.Username == normalized, ct);
        if (user is null)
        {
            log.LogWarning("UDP station callsign '{Callsign}' does not match an enabled user — record dropped", callsign);
            return null;
        }

        // A matching user can still yield no session; that null is logged and returned, so the
        // record is dropped.
        var session = await lookupScope.ServiceProvider.GetRequiredService<AccountService>()
            .HydrateForBackgroundAsync(user.Id, ct);
        if (session is null)
            log.LogWarning("UDP station callsign '{Callsign}' has no enabled owned log — record dropped", callsign);
        return session;
    }

    public void FillLocalStationCallsign(Dictionary<string, string> record, OperatorSession session)
    {
        if (!StationMode.Enabled || !string.IsNullOrWhiteSpace(record.GetValueOrDefault("STATION_CALLSIGN"))) return;
        var bootstrap = settings.Current.BootstrapCallsign;
        // A blank bootstrap callsign falls back to the session username, which is then trimmed and
        // upper-cased before being stored.
        var callsign = string.IsNullOrWhiteSpace(bootstrap) ? session.Username : bootstrap;
        if (!string.IsNullOrWhiteSpace(callsign)) record["STATION_CALLSIGN"] = callsign.Trim().ToUpperInvariant();
    }

    private async Task<OperatorSession?> ResolveLocalAsync(CancellationToken ct)
    {
        await using var lookupScope = scopes.CreateAsyncScope();
        var session = await lookupScope.ServiceProvider.GetRequiredService<AccountService>().LocalStationSessionAsync(ct);
        if (session is null) log.LogWarning("UDP record dropped: the local station has no log yet");
        return session;
    }
}
