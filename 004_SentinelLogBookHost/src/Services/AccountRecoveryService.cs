/*
 * Handles password resets and email changes, delivering single-use keys by mail and storing only
 * their digests. A forgotten-password request passes rate limits, silently drops unknown, disabled
 * or mail-less accounts, and then shares IssueResetCoreAsync with the admin-issued reset. That
 * call replaces any older pending reset. ContinueResetAsync only checks a key, while
 * CompleteResetAsync consumes it, sets the password, revokes every session and signs the user in
 * again. Email changes hold the new address in pending fields on the user until VerifyEmailAsync
 * matches the key. It then promotes the address and copies it into the operator settings.
 */
using System.Collections.Concurrent;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Mail;
using SentinelLogBook.Host.Settings;
using Microsoft.EntityFrameworkCore;

namespace SentinelLogBook.Host.Services;

/// <summary>
/// Account recovery: mail-delivered password reset (Forgot password, or issued by a super-admin once
/// the operator has an email) and email change confirmed by the address owner. Tokens are single-use
/// and stored hashed.
/// </summary>
public sealed class AccountRecoveryService
{
    /// <summary>
    /// Sliding one-hour windows of request times, keyed by remote IP or by "call:" plus callsign.
    /// The field is static, so every instance in the process shares the counts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Queue<DateTimeOffset>> RequestRate = new();
    /// <summary>
    /// A single slot, so only one forgotten-password request runs at a time in the process,
    /// including its database lookup and mail send.
    /// </summary>
    private static readonly SemaphoreSlim RequestGate = new(1, 1);
    /// <summary>
    /// Both reset keys and email confirmation keys expire after this span.
    /// </summary>
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(24);
    private readonly AccountDbContext _db;
    private readonly AccountService _accounts;
    private readonly UserSecretsService _secrets;
    private readonly IStationMailer _mailer;
    private readonly SettingsStore _settings;
    private readonly ILogger<AccountRecoveryService> _log;
    public AccountRecoveryService(
        AccountDbContext db,
        AccountService accounts,
        UserSecretsService secrets,
        IStationMailer mailer,
        SettingsStore settings,
        ILogger<AccountRecoveryService> log)
    {
        _db = db;
        _accounts = accounts;
        _secrets = secrets;
        _mailer = mailer;
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Acts on a reset request only when an account exists and has a verified email, but returns
    /// without signalling either way so nothing discloses which callsigns are registered or which
    /// have mail.
    /// </summary>
    public async Task RequestForgotPasswordAsync(string callsign, string remoteIp, CancellationToken ct)
    {
        // The wait sits outside the try, so Release in the finally only runs when the slot was
        // actually taken.
        await RequestGate.WaitAsync(ct);
        try
        {
            string call;
            // The IP budget is charged before the callsign is parsed, so malformed callsigns still
            // count against the caller's address.
            EnforceRate(remoteIp);
            try
            {
                call = PasswordHash.NormalizeCallsign(callsign);
            }
            catch (InvalidOperationException)
            {
                // An unparseable callsign ends quietly, looking the same to the caller as an
                // unknown account.
                return;
            }

            // The prefix keeps callsign buckets apart from IP buckets in the shared dictionary, so
            // one callsign is capped however many addresses ask for it.
            EnforceRate("call:" + call);
            // Disabled accounts are treated like missing ones.
            var user = await _db.Users.FirstOrDefaultAsync(u => u.Username == call && !u.Disabled, ct);
            if (user is null || string.IsNullOrWhiteSpace(user.Email))
            {
                return;
            }

            // The returned result, including the plain key, is discarded here; on this path the
            // key leaves the service only inside the mail.
            await IssueResetCoreAsync(user, issuedBy: null, ct);
        }
        finally
        {
            RequestGate.Release();
        }
    }

    /// <summary>Super-admin issues a reset link to a user who has a verified email on file.</summary>
    public async Task<RecoveryMailResult> AdminResetPasswordAsync(Guid actorId, Guid userId, CancellationToken ct)
    {
        if (!await _db.Users.AnyAsync(u => u.Id == actorId && u.IsSuperAdmin && !u.Disabled, ct))
        {
            throw new InvalidOperationException("super-admin required");
        }

        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct)
                   ?? throw new InvalidOperationException("user not found");
        // The check is only that Email is non-blank; addresses get into Email through
        // VerifyEmailAsync.
        if (string.IsNullOrWhiteSpace(user.Email))
        {
            throw new InvalidOperationException("user has no verified email");
        }

        // Unlike the self-service path, the admin caller receives the plain key and the send
        // outcome, so a failed mail can still be relayed.
        return await IssueResetCoreAsync(user, actorId, ct);
    }

    /// <summary>
    /// Checks that the reset link still resolves to a pending, unexpired reset of an enabled account
    /// before anyone is asked to choose a password.
    /// </summary>
    public async Task<object> ContinueResetAsync(string callsign, string resetKey, CancellationToken ct)
    {
        // Read-only lookup through FindResetAsync; nothing is tracked or changed, so the key stays
        // usable for CompleteResetAsync.
        var pending = await FindResetAsync(callsign, resetKey, ct)
                      ?? throw new InvalidOperationException("callsign or reset key is not valid");
        // Rows marked "used" or "replaced" are rejected, and a key is already invalid at the exact
        // instant ExpiresAt is reached.
        if (pending.Status != "pending" || pending.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            throw new InvalidOperationException("reset key is not valid");
        }
        if (pending.User.Disabled)
        {
            throw new InvalidOperationException("account disabled");
        }

        return new { ok = true, callsign = pending.User.Username, expires_at = pending.ExpiresAt };
    }

    public async Task<OperatorSession> CompleteResetAsync(
        string callsign, string resetKey, string password, CancellationToken ct)
    {
        // Strength is checked before any database work, so a weak password fails without touching
        // the reset row.
        PasswordHash.EnsureStrongPassword(password);
        var digest = PasswordHash.TokenDigest(resetKey ?? "");
        var call = PasswordHash.NormalizeCallsign(callsign);
        // The lookup, the status check and the marking as used commit together, so two concurrent
        // completions cannot both pass on the same row.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        var row = await _db.PasswordResets
                      .Include(r => r.User)
                      .FirstOrDefaultAsync(r => r.TokenHash == digest && r.User.Username == call, ct)
                  ?? throw new InvalidOperationException("callsign or reset key is not valid");
        // Repeated here because ContinueResetAsync ran an earlier, separate read and the row may
        // have changed since.
        if (row.Status != "pending" || row.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            throw new InvalidOperationException("reset key is not valid");
        }
        if (row.User.Disabled)
        {
            throw new InvalidOperationException("account disabled");
        }

        row.User.PasswordHash = PasswordHash.Hash(password);
        row.Status = "used";
        // The consumed key's hash is overwritten with the hash of a fresh random token, so the
        // original key no longer matches the row.
        row.TokenHash = PasswordHash.TokenDigest(PasswordHash.NewSessionToken());
        // Every session of the user is revoked, and the count goes into the audit detail.
        var sessions = await _db.Sessions.Where(s => s.UserId == row.UserId).ToListAsync(ct);
        _db.Sessions.RemoveRange(sessions);
        _db.SecurityEvents.Add(new AccountSecurityEvent
        {
            EventType = "account.password_reset",
            ActorUserId = row.IssuedByUserId ?? row.UserId,
            SubjectId = row.UserId,
            Detail = $"username={row.User.Username};sessions_revoked={sessions.Count}"
        });
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // Runs after the commit, so the new session is created with the new password; if login
        // throws, the reset itself stays committed.
        return await _accounts.LoginAsync(row.User.Username, password, ct, null);
    }

    /// <summary>Super-admin changes the recorded email and sends it a confirmation link.</summary>
    public async Task<RecoveryMailResult> AdminChangeEmailAsync(
        Guid actorId, Guid userId, string? email, CancellationToken ct)
    {
        if (!await _db.Users.AnyAsync(u => u.Id == actorId && u.IsSuperAdmin && !u.Disabled, ct))
        {
            throw new InvalidOperationException("super-admin required");
        }

        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct)
                   ?? throw new InvalidOperationException("user not found");
        // Throws for a blank, over-long or malformed address before anything is stored.
        var next = NormalizeEmail(email);
        // Compared after normalization against the stored verified address; a differing
        // PendingEmail does not block the request.
        if (string.Equals(user.Email, next, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("that is already the verified email");
        }

        return await IssueEmailChangeAsync(user, next, actorId, ct);
    }

    public async Task<RecoveryMailResult> AdminResendEmailAsync(Guid actorId, Guid userId, CancellationToken ct)
    {
        if (!await _db.Users.AnyAsync(u => u.Id == actorId && u.IsSuperAdmin && !u.Disabled, ct))
        {
            throw new InvalidOperationException("super-admin required");
        }

        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct)
                   ?? throw new InvalidOperationException("user not found");
        // Resending reuses the pending address, but IssueEmailChangeAsync writes a new key hash,
        // so the earlier link stops matching.
        if (string.IsNullOrWhiteSpace(user.PendingEmail))
        {
            throw new InvalidOperationException("no pending email to confirm");
        }

        return await IssueEmailChangeAsync(user, user.PendingEmail!, actorId, ct);
    }

    /// <summary>
    /// Confirms the pending address: only holding the mailbox that received the link makes it the
    /// verified email, and no session is changed so the user stays signed in.
    /// </summary>
    public async Task VerifyEmailAsync(string callsign, string verifyKey, CancellationToken ct)
    {
        var call = PasswordHash.NormalizeCallsign(callsign);
        var digest = PasswordHash.TokenDigest(verifyKey ?? "");
        // The key only matches for the callsign it was issued to.
        var user = await _db.Users
                   .FirstOrDefaultAsync(u => u.Username == call && u.PendingEmailTokenHash == digest, ct)
                   ?? throw new InvalidOperationException("callsign or confirmation key is not valid");
        // A missing or reached expiry rejects the key even when the hash matched.
        if (string.IsNullOrWhiteSpace(user.PendingEmail)
            || user.PendingEmailExpiresAt is null
            || user.PendingEmailExpiresAt <= DateTimeOffset.UtcNow)
        {
            throw new InvalidOperationException("confirmation key is not valid");
        }

        var next = user.PendingEmail!;
        user.Email = next;
        // Clearing all three pending fields together ends the link, so it cannot confirm a second
        // time.
        user.PendingEmail = "";
        user.PendingEmailTokenHash = "";
        user.PendingEmailExpiresAt = null;
        _db.SecurityEvents.Add(new AccountSecurityEvent
        {
            EventType = "account.email_verified",
            ActorUserId = user.Id,
            SubjectId = user.Id,
            Detail = "username=" + user.Username
        });
        // Saved before the settings sync, so if that sync throws the verified email is already
        // committed.
        await _db.SaveChangesAsync(ct);
        // Station mail reads the operator-settings email directly, so mail would otherwise keep
        // going to the old address after a verified change until the operator edited settings.
        await SyncOperatorEmailAsync(user.Id, next, ct);
    }

    private async Task<RecoveryMailResult> IssueResetCoreAsync(AccountUser user, Guid? issuedBy, CancellationToken ct)
    {
        var key = PasswordHash.NewSessionToken();
        var expires = DateTimeOffset.UtcNow.Add(TokenLifetime);
        // Earlier pending resets become "replaced", so only the newest link can complete.
        var stale = await _db.PasswordResets
            .Where(r => r.UserId == user.Id && r.Status == "pending")
            .ToListAsync(ct);
        foreach (var row in stale)
        {
            row.Status = "replaced";
        }
        _db.PasswordResets.Add(new AccountPasswordReset
        {
            UserId = user.Id,
            TokenHash = PasswordHash.TokenDigest(key),
            IssuedByUserId = issuedBy,
            ExpiresAt = expires
        });
        _db.SecurityEvents.Add(new AccountSecurityEvent
        {
            EventType = issuedBy is null ? "account.password_reset_requested" : "account.password_reset_issued",
            ActorUserId = issuedBy ?? user.Id,
            SubjectId = user.Id,
            Detail = "username=" + user.Username
        });
        // Persisted before the send, so a failed mail still leaves a valid pending reset whose key
        // the admin path returns.
        await _db.SaveChangesAsync(ct);

        // The last argument tells the mail builder whether an admin issued the reset.
        var (sent, error) = await TrySendAsync(AccountRecoveryMail.PasswordReset(
            user.Email!, user.Username, user.DisplayName, PublicOrigin(), key, expires, issuedBy is not null), ct);
        return new RecoveryMailResult(sent, key, error);
    }

    private async Task<RecoveryMailResult> IssueEmailChangeAsync(
        AccountUser user, string next, Guid actorId, CancellationToken ct)
    {
        var key = PasswordHash.NewSessionToken();
        var expires = DateTimeOffset.UtcNow.Add(TokenLifetime);
        // Captured before the change; Email itself stays unchanged until the new address is
        // confirmed.
        var previous = user.Email;
        user.PendingEmail = next;
        user.PendingEmailTokenHash = PasswordHash.TokenDigest(key);
        user.PendingEmailExpiresAt = expires;
        _db.SecurityEvents.Add(new AccountSecurityEvent
        {
            EventType = "account.email_change_requested",
            ActorUserId = actorId,
            SubjectId = user.Id,
            Detail = "username=" + user.Username
        });
        await _db.SaveChangesAsync(ct);
        _log.LogInformation("email change pending for {User} → {Email}", user.Username, next);

        var origin = PublicOrigin();
        var (verifySent, mailError) = await TrySendAsync(AccountRecoveryMail.VerifyEmail(
            next, user.Username, user.DisplayName, origin, key, expires), ct);
        // The old address only learns about the change from this notice; confirmation goes to
        // the new address, which the admin may have typed wrongly.
        if (!string.IsNullOrWhiteSpace(previous) && !string.Equals(previous, next, StringComparison.Ordinal))
        {
            // The notice's send outcome is ignored; only the confirmation mail's result is
            // reported.
            await TrySendAsync(AccountRecoveryMail.EmailChangeNotice(
                previous, user.Username, user.DisplayName, origin, next), ct);
        }

        return new RecoveryMailResult(verifySent, key, mailError);
    }

    private async Task<AccountPasswordReset?> FindResetAsync(string callsign, string resetKey, CancellationToken ct)
    {
        var call = PasswordHash.NormalizeCallsign(callsign);
        var digest = PasswordHash.TokenDigest(resetKey ?? "");
        // The user is included so callers can check Disabled and read the canonical username.
        return await _db.PasswordResets.AsNoTracking()
            .Include(r => r.User)
            .FirstOrDefaultAsync(r => r.TokenHash == digest && r.User.Username == call, ct);
    }

    private async Task SyncOperatorEmailAsync(Guid userId, string email, CancellationToken ct)
    {
        // When the user has no stored settings, a default record is built so the email can still
        // be written.
        var current = await _secrets.GetSettingsAsync(userId, ct) ?? new UserPlatformSettings(
            "auto", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
            null, null, "", "", "", "", "");
        await _secrets.PutSettingsAsync(userId, current with { OperatorEmail = email }, ct);
    }

    /// <summary>Recovery mail is best-effort; a failed send is logged and reported, not thrown.</summary>
    private async Task<(bool Sent, string? Error)> TrySendAsync(StationMailMessage message, CancellationToken ct)
    {
        try
        {
            await _mailer.SendAsync(message, ct);
            return (true, null);
        }
        catch (Exception ex)
        {
            // The exception message goes back to the caller in the result instead of being
            // rethrown.
            _log.LogWarning(ex, "account recovery mail not sent to {To}", message.To);
            return (false, ex.Message);
        }
    }

    private string PublicOrigin()
    {
        // The trailing slash is trimmed so the mail builders can append paths without doubling it.
        var configured = (_settings.Current.MailPublicOrigin ?? "").Trim().TrimEnd('/');
        return string.IsNullOrWhiteSpace(configured) ? "https://logbook.example" : configured;
    }

    internal static string NormalizeEmail(string? email)
    {
        var next = (email ?? "").Trim().ToLowerInvariant();
        // Trimmed and lower-cased before the checks, so surrounding spaces don't count toward the
        // 254-character cap and case differences compare equal.
        if (next.Length > 254 || next.Length == 0 || !new System.ComponentModel.DataAnnotations.EmailAddressAttribute().IsValid(next))
        {
            throw new InvalidOperationException("valid email required");
        }

        return next;
    }

    private static void EnforceRate(string key)
    {
        // Blank keys share a single "unknown" bucket.
        var id = string.IsNullOrWhiteSpace(key) ? "unknown" : key;
        var now = DateTimeOffset.UtcNow;
        var bucket = RequestRate.GetOrAdd(id, _ => new Queue<DateTimeOffset>());
        // Each bucket is locked on its own, so different keys don't block one another.
        lock (bucket)
        {
            // For example, with five requests between 10:00 and 10:20, a sixth at 10:30 throws. At
            // 11:01 the 10:00 entry is older than an hour and is dropped, so one more request is
            // allowed.
            while (bucket.Count > 0 && bucket.Peek() < now.AddHours(-1))
            {
                bucket.Dequeue();
            }

            // A rejected request is not enqueued, so refusals don't extend the lockout.
            if (bucket.Count >= 5)
            {
                throw new InvalidOperationException("too many requests; try again later");
            }

            bucket.Enqueue(now);
        }
    }
}
