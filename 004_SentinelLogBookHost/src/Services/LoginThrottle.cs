using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Host.Services;

/// <summary>Object LOGIN-2 — simple per-username and per-IP login/attempt throttle.
/// Five failed attempts against the same username, or the same source IP, within a 15-minute window
/// lock that key for 15 minutes. A successful sign-in clears the failure state of the username and,
/// when one is supplied, of the source IP.
/// The in-memory dictionaries stay the authoritative fast path; failures also persist to the account
/// database so a Host restart doesn't reopen a lockout.</summary>
internal static class LoginThrottle
{
    /// <summary>Failed attempts allowed inside <see cref="Window"/> before <see cref="LockoutDuration"/> kicks in.</summary>
    private const int MaxAttempts = 5;

    /// <summary>Window during which up to <see cref="MaxAttempts"/> failures count toward a lockout.
    /// The count restarts when a failure arrives after the window has elapsed since the first failure.</summary>
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(15);

    /// <summary>How long a username or IP stays locked once it has hit <see cref="MaxAttempts"/>.</summary>
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);

    private static readonly ConcurrentDictionary<string, State> UsernameAttempts = new();
    private static readonly ConcurrentDictionary<string, State> IpAttempts = new();

    /// <summary>
    /// LockedUntil of MinValue means never locked; a lock is in force only while LockedUntil is
    /// later than the current UTC time.
    /// </summary>
    private readonly record struct State(int Count, DateTimeOffset WindowStart, DateTimeOffset LockedUntil);

    /// <summary>Synchronous fast path — returns <c>true</c> if the username <em>or</em> the IP
    /// (when one is supplied) is currently locked.</summary>
    public static bool IsLocked(string username, string? ip = null)
    {
        // The username is always checked; the address only adds a second way to be locked.
        if (IsLockedIn(UsernameAttempts, NormalizeUsername(username))) return true;
        var ipKey = NormalizeIp(ip);
        return ipKey is not null && IsLockedIn(IpAttempts, ipKey);
    }

    /// <summary>Call after a failed sign-in attempt — increments the per-username failure count and,
    /// when an IP is supplied, the per-IP count too. Cheap, in-memory.</summary>
    public static void RecordFailure(string username, string? ip = null)
    {
        RecordFailureIn(UsernameAttempts, NormalizeUsername(username));
        var ipKey = NormalizeIp(ip);
        if (ipKey is not null) RecordFailureIn(IpAttempts, ipKey);
    }

    /// <summary>Call after a successful sign-in — clears the username's failure state and, when an IP is
    /// supplied, the IP's state too.</summary>
    public static void RecordSuccess(string username, string? ip = null)
    {
        UsernameAttempts.TryRemove(NormalizeUsername(username), out _);
        var ipKey = NormalizeIp(ip);
        if (ipKey is not null) IpAttempts.TryRemove(ipKey, out _);
    }

    /// <summary>Test-only helper — wipes both dictionaries so two tests don't see each other's lockouts.
    /// Not part of the auth flow.</summary>
    internal static void ForgetMemory()
    {
        // Only memory is cleared; rows in the lockout table stay.
        UsernameAttempts.Clear();
        IpAttempts.Clear();
    }

    /// <summary>Durable LOGIN-2 check. The in-memory dictionaries remain the fast path; when the account
    /// database is reachable, an older lockout is pulled in after a Host restart or process split.</summary>
    public static async Task<bool> IsLockedAsync(AccountDbContext db, string username, string? ip, CancellationToken ct)
    {
        // An in-memory lock settles the answer without touching the database.
        if (IsLocked(username, ip)) return true;
        var now = DateTimeOffset.UtcNow;
        var locked = false;
        // Both keys are always checked, not stopping at the first hit, so a stored IP lockout is
        // also brought into memory when the username is already locked.
        if (await RecallAsync(db, UsernameAttempts, NormalizeUsername(username), UserKey(username), now, ct))
            locked = true;
        var ipKey = NormalizeIp(ip);
        if (ipKey is not null && await RecallAsync(db, IpAttempts, ipKey, IpKey(ipKey), now, ct))
            locked = true;
        return locked;
    }

    /// <summary>Durable counterpart to <see cref="RecordFailure"/>. Records the failure in memory, then
    /// saves the resulting username (and IP) state to the lockout table.</summary>
    public static async Task RecordFailureAsync(AccountDbContext db, string username, string? ip, CancellationToken ct)
    {
        RecordFailure(username, ip);
        // Memory is updated before the save, so the stored row mirrors the in-memory state after
        // this failure, including any window restart.
        await SaveAsync(db, UsernameAttempts, NormalizeUsername(username), UserKey(username), ct);
        var ipKey = NormalizeIp(ip);
        if (ipKey is not null) await SaveAsync(db, IpAttempts, ipKey, IpKey(ipKey), ct);
    }

    /// <summary>Durable counterpart to <see cref="RecordSuccess"/>. Also removes every matching durable
    /// lockout row (account and/or IP key), which covers failures this process never observed.</summary>
    public static async Task RecordSuccessAsync(AccountDbContext db, string username, string? ip, CancellationToken ct)
    {
        RecordSuccess(username, ip);
        var keys = new List<string> { UserKey(username) };
        var ipKey = NormalizeIp(ip);
        if (ipKey is not null) keys.Add(IpKey(ipKey));
        // Rows are cleared by key even when this process holds no memory of them, so a lockout
        // from before a restart also ends on success.
        var rows = await db.LoginLockouts.Where(x => keys.Contains(x.Key)).ToListAsync(ct);
        // Skipping the save when there is nothing to remove avoids an empty database round trip.
        if (rows.Count == 0) return;
        db.LoginLockouts.RemoveRange(rows);
        await db.SaveChangesAsync(ct);
    }

    private static bool IsLockedIn(ConcurrentDictionary<string, State> table, string key)
    {
        if (!table.TryGetValue(key, out var state)) return false;
        return state.LockedUntil > DateTimeOffset.UtcNow;
    }

    private static void RecordFailureIn(ConcurrentDictionary<string, State> table, string key)
    {
        var now = DateTimeOffset.UtcNow;
        table.AddOrUpdate(
            key,
            _ => new State(Count: 1, WindowStart: now, LockedUntil: DateTimeOffset.MinValue),
            (_, existing) =>
            {
                // Outside the window? Fresh count.
                if (now - existing.WindowStart > Window)
                    return new State(Count: 1, WindowStart: now, LockedUntil: DateTimeOffset.MinValue);

                var count = existing.Count + 1;
                // The fifth failure inside the window sets the lock; later failures in the same
                // window push the lock end out again, to 15 minutes after the newest one.
                var lockedUntil = count >= MaxAttempts ? now + LockoutDuration : existing.LockedUntil;
                return new State(Count: count, WindowStart: existing.WindowStart, LockedUntil: lockedUntil);
            });
    }

    /// <summary>
    /// Database keys carry a "u:" or "ip:" prefix so a username and an address with the same text
    /// never share a row.
    /// </summary>
    private static string UserKey(string username) => "u:" + NormalizeUsername(username);
    private static string IpKey(string ip) => "ip:" + ip;

    private static async Task<bool> RecallAsync(
        AccountDbContext db,
        ConcurrentDictionary<string, State> table,
        string memoryKey,
        string dbKey,
        DateTimeOffset now,
        CancellationToken ct)
    {
        var row = await db.LoginLockouts.AsNoTracking().FirstOrDefaultAsync(x => x.Key == dbKey, ct);
        // A row whose lock has already run out is ignored, so an old failure count in the database
        // never locks on its own.
        if (row is null || row.LockedUntil <= now) return false;
        // Copying the stored row into memory lets the synchronous IsLocked answer for this key
        // without another database read until the lock runs out.
        table[memoryKey] = new State(row.Count, row.WindowStart, row.LockedUntil);
        return true;
    }

    private static async Task SaveAsync(
        AccountDbContext db,
        ConcurrentDictionary<string, State> table,
        string memoryKey,
        string dbKey,
        CancellationToken ct)
    {
        // With nothing in memory for the key, nothing is written.
        if (!table.TryGetValue(memoryKey, out var state)) return;
        var row = await db.LoginLockouts.FirstOrDefaultAsync(x => x.Key == dbKey, ct);
        if (row is null)
        {
            db.LoginLockouts.Add(new LoginLockout
            {
                Key = dbKey,
                Count = state.Count,
                WindowStart = state.WindowStart,
                LockedUntil = state.LockedUntil
            });
        }
        else
        {
            row.Count = state.Count;
            row.WindowStart = state.WindowStart;
            row.LockedUntil = state.LockedUntil;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// A null username becomes an empty key, so it is throttled as one shared key instead of
    /// throwing.
    /// </summary>
    private static string NormalizeUsername(string? username) =>
        (username ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Blank or whitespace addresses count as no address, so only username throttling applies.
    /// </summary>
    private static string? NormalizeIp(string? ip) =>
        string.IsNullOrWhiteSpace(ip) ? null : ip.Trim();
}
