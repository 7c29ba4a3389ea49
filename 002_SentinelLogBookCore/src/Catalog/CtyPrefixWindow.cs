using System;

namespace SentinelLogBook.Core.Catalog;

/// <summary>
/// A prefix mapped to an entity between two UTC times; a null end is open.
/// </summary>
public readonly record struct CtyPrefixWindow(
    string Prefix,
    int Adif,
    DateTimeOffset? StartUtc,
    DateTimeOffset? EndUtc);
