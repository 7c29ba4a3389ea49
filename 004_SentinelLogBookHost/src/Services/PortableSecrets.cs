namespace SentinelLogBook.Host.Services;

/// <summary>One decrypted TQSL <c>.p12</c> carried inside a <see cref="PortableUserSecrets"/> bundle.</summary>
public sealed record PortableUserCertificate(string FileName, byte[] P12Bytes);

/// <summary>
/// The user's logging-secret set in portable form: the per-user settings document plus every uploaded TQSL
/// <c>.p12</c>, both decrypted so the receiving host can re-seal them under its own key.
/// </summary>
public sealed record PortableUserSecrets(UserPlatformSettings? Settings, IReadOnlyList<PortableUserCertificate> Certificates);
