/*
 * Immutable mail value: recipient, subject and plain-text body.
 */
namespace SentinelLogBook.Host.Mail;

public sealed record StationMailMessage(string To, string Subject, string Body);
