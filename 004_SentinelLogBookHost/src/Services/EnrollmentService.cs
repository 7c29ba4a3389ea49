/*
 * Runs the access-request workflow for new operators: an applicant files a request, an
 * administrator approves or rejects it, and an approved applicant completes it by setting a
 * password, which creates the account through AccountService. Each request row keeps one token
 * digest whose meaning changes over time: first a receipt token made at request time, after
 * approval the access key sent by mail, and after completion a random token that is thrown away.
 * Every state change writes a security event and is saved before any mail goes out, so a mail
 * failure only clears the reported delivery flag.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Mail;
using SentinelLogBook.Host.Settings;

namespace SentinelLogBook.Host.Services;

public sealed class EnrollmentService
{
    /// <summary>
    /// Timestamps of recent request attempts per remote address, shared by every instance of the
    /// service; EnforceRate trims and checks a queue while holding a lock on that queue.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Queue<DateTimeOffset>> RequestRate = new();
    /// <summary>
    /// Static single-slot gate, so RequestAsync calls in this process run one at a time and the
    /// duplicate checks cannot interleave with another request's insert.
    /// </summary>
    private static readonly SemaphoreSlim RequestGate = new(1, 1);
    private readonly AccountDbContext db;
    private readonly AccountService accounts;
    private readonly IStationMailer mailer;
    private readonly SettingsStore settings;
    private readonly ILogger<EnrollmentService> log;
    /// <summary>
    /// Optional; when it is null, new requests send no push notice to admins.
    /// </summary>
    private readonly PushDispatcher? push;

    public EnrollmentService(AccountDbContext db, AccountService accounts, IStationMailer mailer, SettingsStore settings, ILogger<EnrollmentService> log, PushDispatcher? push = null)
    {
        this.db = db;
        this.accounts = accounts;
        this.mailer = mailer;
        this.settings = settings;
        this.log = log;
        this.push = push;
    }

    public async Task<AccessRequestAck> RequestAsync(string callsign, string displayName, string email, string? remoteIp, CancellationToken ct)
    {
        await RequestGate.WaitAsync(ct);
        try
        {
        // Registration is refused until at least one enabled super administrator exists.
        var superAdminExists = await db.Users.AnyAsync(u => u.IsSuperAdmin && !u.Disabled, ct);
        if (!superAdminExists)
            throw new InvalidOperationException("server registration is not available yet");

        // The attempt is counted before any field is validated, so attempts that fail validation
        // also use up the hourly allowance for that address.
        EnforceRate(remoteIp);
        var call = PasswordHash.NormalizeCallsign(callsign);
        var name = (displayName ?? "").Trim();
        if (name.Length < 2 || name.Length > 120)
            throw new InvalidOperationException("display name must be 2–120 characters");

        // Email is trimmed and lower-cased before both validation and the duplicate lookup, so
        // addresses differing only in case count as the same.
        var mail = (email ?? "").Trim().ToLowerInvariant();
        if (mail.Length > 254 || !new EmailAddressAttribute().IsValid(mail))
            throw new InvalidOperationException("valid email required");

        if (await db.Users.AnyAsync(u => u.Username == call, ct))
            throw new InvalidOperationException("callsign is already registered");

        // Prior requests matching either the callsign or the email; only an unexpired pending or
        // approved one blocks a new request, while rejected, completed or expired ones do not.
        var existing = await db.RegistrationRequests.AsNoTracking()
            .Where(r => r.Callsign == call || r.Email == mail)
            .ToListAsync(ct);
        if (existing.Any(r => (r.Status is "pending" or "approved") && r.ExpiresAt > DateTimeOffset.UtcNow))
            throw new InvalidOperationException("an active request already exists");

        // Only the digest of the receipt token is stored on the row.
        var receipt = PasswordHash.NewSessionToken();
        var row = new AccountRegistrationRequest
        {
            Callsign = call,
            DisplayName = name,
            Email = mail,
            ReceiptTokenHash = PasswordHash.TokenDigest(receipt),
        };
        db.RegistrationRequests.Add(row);
        db.SecurityEvents.Add(new AccountSecurityEvent { EventType = "registration.requested", SubjectId = row.Id, Detail = $"callsign={call}" });
        await db.SaveChangesAsync(ct);

        if (push != null)
            await push.NotifyAdminsAsync(new PushNotice("enrollment", "Access request", $"{call} asked for access"), ct);

        // A failure of either mail is logged by TrySendAsync and sets the returned flag to false,
        // but the saved request stays in place.
        var origin = PublicOrigin();
        var applicantSent = await TrySendAsync(EnrollmentMail.ApplicantReceived(mail, call, name, origin), ct);
        var adminSent = await TrySendAsync(EnrollmentMail.AdminNewRequest(AdminInbox(), call, name, mail, origin, row.CreatedAt), ct);
        return new AccessRequestAck(row.Id, row.ExpiresAt, applicantSent && adminSent);
        }
        finally { RequestGate.Release(); }
    }

    public async Task<object> ContinueAsync(string callsign, string accessKey, CancellationToken ct)
    {
        // Matches on callsign plus the digest of the access key; after approval the row's digest
        // is the access key's, so the original receipt no longer matches.
        var row = await FindByKeyAsync(callsign, accessKey, ct) ?? throw new InvalidOperationException("callsign or access key is not valid");
        // EffectiveStatus reports an approved request past its ExpiresAt as "expired", so only
        // unexpired approved requests get through.
        var status = EffectiveStatus(row);
        if (status != "approved")
            throw new InvalidOperationException("access key is not valid");
        return new { ok = true, id = row.Id, callsign = row.Callsign, displayName = row.DisplayName, status, expiresAt = row.ExpiresAt };
    }

    public async Task<object> GetStatusAsync(Guid id, string? receiptToken, CancellationToken ct)
    {
        // A null token is hashed as an empty string, and a wrong token gives the same "not found"
        // as an unknown id.
        var digest = PasswordHash.TokenDigest(receiptToken ?? "");
        var row = await db.RegistrationRequests.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == id && r.ReceiptTokenHash == digest, ct);
        if (row is null)
            throw new InvalidOperationException("request not found");
        var status = EffectiveStatus(row);
        return new { ok = true, id = row.Id, callsign = row.Callsign, status, expiresAt = row.ExpiresAt };
    }

    public async Task<IReadOnlyList<object>> ListAsync(CancellationToken ct)
    {
        // Loads every request and sorts in memory by newest first, with expiry applied per row
        // through EffectiveStatus.
        var rows = await db.RegistrationRequests.AsNoTracking().ToListAsync(ct);
        return rows.OrderByDescending(r => r.CreatedAt).Select(r => (object)new
        {
            r.Id, r.Callsign, r.DisplayName, r.Email,
            status = EffectiveStatus(r),
            r.CreatedAt, r.ExpiresAt, r.ReviewedAt
        }).ToArray();
    }

    public async Task<AccessReviewResult> ReviewAsync(Guid id, Guid reviewerId, bool approve, CancellationToken ct)
    {
        var row = await db.RegistrationRequests.FirstOrDefaultAsync(r => r.Id == id, ct)
            ?? throw new InvalidOperationException("request not found");
        // Only unexpired pending requests can be reviewed; a second review of the same request is
        // refused here.
        if (row.Status != "pending" || row.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException("request is no longer pending");
        row.Status = approve ? "approved" : "rejected";
        row.ReviewedByUserId = reviewerId;
        row.ReviewedAt = DateTimeOffset.UtcNow;
        string? key = null;
        // Approval replaces the stored digest with that of a new access key, which is returned to
        // the caller and mailed; a rejection keeps the old digest.
        if (approve)
        {
            key = PasswordHash.NewSessionToken();
            row.ReceiptTokenHash = PasswordHash.TokenDigest(key);
        }
        db.SecurityEvents.Add(new AccountSecurityEvent
        {
            EventType = approve ? "registration.approved" : "registration.rejected",
            ActorUserId = reviewerId,
            SubjectId = row.Id,
            Detail = $"callsign={row.Callsign}",
        });
        await db.SaveChangesAsync(ct);
        // Mail goes out after the save, so the decision stands even if sending fails; the key is
        // returned either way.
        var sent = await SendDecisionMailAsync(row, key, ct);
        return new AccessReviewResult(approve, sent, key);
    }

    public async Task<AccessReviewResult> ResendAccessKeyAsync(Guid id, Guid reviewerId, CancellationToken ct)
    {
        var row = await db.RegistrationRequests.FirstOrDefaultAsync(r => r.Id == id, ct)
            ?? throw new InvalidOperationException("request not found");
        if (row.Status != "approved" || row.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException("request is not waiting for completion");
        // Overwriting the digest makes any earlier access key for this request stop matching.
        var key = PasswordHash.NewSessionToken();
        row.ReceiptTokenHash = PasswordHash.TokenDigest(key);
        db.SecurityEvents.Add(new AccountSecurityEvent
        {
            EventType = "registration.key_resent",
            ActorUserId = reviewerId,
            SubjectId = row.Id,
            Detail = $"callsign={row.Callsign}",
        });
        await db.SaveChangesAsync(ct);
        var sent = await SendDecisionMailAsync(row, key, ct);
        return new AccessReviewResult(true, sent, key);
    }

    public Task<OperatorSession> CompleteAsync(Guid id, string receiptToken, string password, string? logName, CancellationToken ct) =>
        CompleteCoreAsync(id, receiptToken, password, logName, ct);

    public async Task<OperatorSession> CompleteByCallsignAsync(string callsign, string accessKey, string password, string? logName, CancellationToken ct)
    {
        var row = await FindByKeyAsync(callsign, accessKey, ct) ?? throw new InvalidOperationException("callsign or access key is not valid");
        // CompleteCoreAsync checks id and key digest again inside its transaction.
        return await CompleteCoreAsync(row.Id, accessKey, password, logName, ct);
    }

    private async Task<OperatorSession> CompleteCoreAsync(Guid id, string receiptToken, string password, string? logName, CancellationToken ct)
    {
        // Password strength is checked before any database work starts.
        PasswordHash.EnsureStrongPassword(password);
        var digest = PasswordHash.TokenDigest(receiptToken ?? "");
        // If anything throws before CommitAsync, the transaction is disposed without a commit and
        // its work is rolled back.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var row = await db.RegistrationRequests.FirstOrDefaultAsync(r => r.Id == id && r.ReceiptTokenHash == digest, ct)
            ?? throw new InvalidOperationException("request not found");
        if (row.Status != "approved")
            throw new InvalidOperationException("request has not been approved");
        if (row.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException("request has expired");

        // The account is created from the request's callsign; profile fields are copied from the
        // request afterwards.
        var session = await accounts.RegisterAsync(row.Callsign, password, logName, ct);
        var user = await db.Users.FirstAsync(u => u.Id == session.UserId, ct);
        user.DisplayName = row.DisplayName;
        user.Email = row.Email;
        row.Status = "completed";
        row.CompletedUserId = user.Id;
        row.CompletedAt = DateTimeOffset.UtcNow;
        // The digest of a new random token that is thrown away replaces the access key's, so the
        // same key cannot complete the request again.
        row.ReceiptTokenHash = PasswordHash.TokenDigest(PasswordHash.NewSessionToken());
        db.SecurityEvents.Add(new AccountSecurityEvent
        {
            EventType = "registration.completed",
            ActorUserId = user.Id,
            SubjectId = row.Id,
            Detail = $"callsign={row.Callsign}",
        });
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // Returns a copy of the session with the request's display name filled in.
        return session with { DisplayName = row.DisplayName };
    }

    private async Task<AccountRegistrationRequest?> FindByKeyAsync(string callsign, string accessKey, CancellationToken ct)
    {
        var call = PasswordHash.NormalizeCallsign(callsign);
        // A null key is hashed as an empty string; the tracked copy is not needed because callers
        // either read the row or reload it by id.
        var digest = PasswordHash.TokenDigest(accessKey ?? "");
        return await db.RegistrationRequests.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Callsign == call && r.ReceiptTokenHash == digest, ct);
    }

    private async Task<bool> SendDecisionMailAsync(AccountRegistrationRequest row, string? key, CancellationToken ct)
    {
        var origin = PublicOrigin();
        // Approval mail is sent only when a key was produced; with status approved but no key,
        // nothing is sent.
        if (row.Status == "approved" && !string.IsNullOrEmpty(key))
            return await TrySendAsync(EnrollmentMail.ApplicantApproved(row.Email, row.Callsign, row.DisplayName, origin, key, row.ExpiresAt), ct);
        if (row.Status == "rejected")
            return await TrySendAsync(EnrollmentMail.ApplicantRejected(row.Email, row.Callsign, row.DisplayName, origin), ct);
        // Any other status leaves nothing to send, and the result reads as not delivered.
        return false;
    }

    private async Task<bool> TrySendAsync(StationMailMessage message, CancellationToken ct)
    {
        try
        {
            await mailer.SendAsync(message, ct);
            return true;
        }
        catch (Exception ex)
        {
            // Every mailer exception is swallowed here, so callers see only true or false.
            log.LogWarning(ex, "enrollment mail not sent to {To}", message.To);
            return false;
        }
    }

    private string PublicOrigin()
    {
        // Whitespace and trailing slashes are removed, so the origin joins cleanly with paths; if
        // nothing is left, a fixed default origin is used.
        var origin = (settings.Current.MailPublicOrigin ?? "").Trim().TrimEnd('/');
        return string.IsNullOrWhiteSpace(origin) ? "https://logbook.station.example" : origin;
    }

    private string AdminInbox()
    {
        var inbox = (settings.Current.MailAdminTo ?? "").Trim();
        // An empty or blank setting falls back to a fixed default admin address.
        return string.IsNullOrWhiteSpace(inbox) ? "admin@logbook.station.example" : inbox;
    }

    private static string EffectiveStatus(AccountRegistrationRequest row)
    {
        // The is-pattern binds before &&, so this reads as past expiry and status pending or
        // approved; for example, an approved row whose ExpiresAt has passed reports "expired",
        // while a rejected or completed row keeps its stored status.
        var expired = row.ExpiresAt <= DateTimeOffset.UtcNow && row.Status is "pending" or "approved";
        return expired ? "expired" : row.Status;
    }

    private static void EnforceRate(string? ip)
    {
        // Every request without a remote address shares the single "unknown" bucket.
        var key = string.IsNullOrWhiteSpace(ip) ? "unknown" : ip;
        var now = DateTimeOffset.UtcNow;
        var q = RequestRate.GetOrAdd(key, _ => new Queue<DateTimeOffset>());
        lock (q)
        {
            while (q.Count > 0 && q.Peek() < now.AddHours(-1)) q.Dequeue();
            if (q.Count >= 5)
                throw new InvalidOperationException("too many requests; try again later");
            q.Enqueue(now);
        }
    }
}
