namespace SentinelLogBook.Host.Auth;

/// <summary>
/// Who is at the keyboard. There may be no log yet — a logged-in operator starts on the
/// log-book choice.
/// </summary>
public sealed record OperatorSession(
    Guid SessionId,
    Guid UserId,
    string Username,
    string DisplayName,
    string Role,
    Guid LogId,
    string Slug,
    string Name,
    string SqlitePath,
    bool CanWrite,
    bool IsOwner,
    bool IsSuperAdmin = false)
{
    public bool HasLog => LogId != Guid.Empty && !string.IsNullOrWhiteSpace(SqlitePath);
}
