using System;

namespace SentinelLogBook.Core.Catalog;

/// <summary>
/// A callsign mapped to an entity between two UTC times; a null end is open.
/// </summary>
public readonly record struct CtyCallWindow(
    string Call,
    int Adif,
    DateTimeOffset? StartUtc,
    DateTimeOffset? EndUtc);
