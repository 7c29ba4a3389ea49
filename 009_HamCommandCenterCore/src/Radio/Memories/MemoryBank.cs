using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HamCommandCenter.Core.Radio.Memories;

/// <summary>One memory channel: what to tune, how to demodulate, and the two bits an operator scans with.
/// <c>Skip</c> keeps a channel in the list but out of a scan.</summary>
public sealed record MemChannel(string Id, string Name, long Hz, string Mode, int Width, bool Skip);

/// <summary>A named set of channels.</summary>
public sealed class MemBank
{
    /// <summary>
    /// Empty by default, never null, so serialisation and lookups need no null check.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<MemChannel> Channels { get; set; } = new();
}
