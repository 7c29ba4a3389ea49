/*
 * Declares immutable row records for park, summit, Iota and Wwff reference lists, plus a bundle
 * grouping one list of each. A Dxcc value of null means the Iota row carries no entity number.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;

namespace SentinelLogBook.Core.Catalog;

public sealed record RefParkRow(string Ref, string Name, string Country, string Location);

public sealed record RefSummitRow(string Ref, string Name, string Association, int Points);

public sealed record RefIotaRow(string Ref, string Name, int? Dxcc);

public sealed record RefWwffRow(string Ref, string Name);

public sealed record RefsBundle(
    IReadOnlyList<RefParkRow> Parks,
    IReadOnlyList<RefSummitRow> Summits,
    IReadOnlyList<RefIotaRow> Iota,
    IReadOnlyList<RefWwffRow> Wwff);
