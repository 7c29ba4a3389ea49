namespace SentinelLogBook.Data.HotPath;

/// <summary>Per-QSO outcome of an upload ingest.</summary>
public sealed record IngestResult(string Action, Guid? QsoId, string IdentityKey, string Call);
