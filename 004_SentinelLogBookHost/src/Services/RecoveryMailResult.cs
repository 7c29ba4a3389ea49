/*
 * Holds whether the recovery mail was sent, its one-time key, and an optional error.
 */
namespace SentinelLogBook.Host.Services;

public sealed record RecoveryMailResult(bool MailSent, string OneTimeKey, string? MailError = null);
