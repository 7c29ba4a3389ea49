/*
 * Carries the administrator credentials, server identity and storage roots for installation.
 */
namespace SentinelLogBook.Host.Services;

public sealed record InstallationRequest(
    string AdminUsername,
    string Password,
    string ServerName,
    string Address,
    string AdminEmail,
    string DatabaseRoot,
    string BackupRoot);
