/*
 * Immutable records carrying an access request's acknowledgment and its review outcome.
 */
namespace SentinelLogBook.Host.Services;

public sealed record AccessRequestAck(Guid RequestId, DateTimeOffset ExpiresAt, bool MailSent);
public sealed record AccessReviewResult(bool Approved, bool MailSent, string? OneTimeKey);
