namespace SentinelLogBook.Host.Services;

/// <summary>Validity information about a stored user certificate.</summary>
public sealed record AccountUserCertificateInfo(
    Guid Id,
    string Callsign,
    int? Dxcc,
    DateTimeOffset? ValidFrom,
    DateTimeOffset? ValidTo,
    DateTimeOffset CreatedAt);
