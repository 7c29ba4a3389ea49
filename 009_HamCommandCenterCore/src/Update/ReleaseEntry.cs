namespace HamCommandCenter.Core.Update;

/// <summary>One release a repository's signed manifest offers: the core or a module, its version, and the
/// installer file with its SHA-256 and size.</summary>
public sealed record ReleaseEntry(string Kind, string Id, string Name, string Version, string File, string Sha256, long Size);

/// <summary>A release downloaded and verified, waiting to be installed over the version it replaces.</summary>
public sealed record ReadyUpdate(ReleaseEntry Entry, string From, string LocalPath);
