using System.Text.Json;

namespace HamCommandCenter.Modules;
public readonly record struct ModuleReply(string Error, string Flash)
{
    /// A change the hearer asked for and agreed to — nothing to tell.
    public static ModuleReply Ok => new("", "");

    /// <summary>
    /// Success that still has a message to show.
    /// </summary>
    public static ModuleReply Done(string flash) => new("", flash);
    public static ModuleReply Fail(string error) => new(error, "");

    /// <summary>
    /// Failure means a non-empty Error; Flash is ignored for this test.
    /// </summary>
    public bool Failed => Error.Length > 0;
}

/// What travels in front of every IQ frame: the center the bins are measured
/// from, the width they're measured across, and when the samples were taken.
public readonly record struct IqHeader(
    long Seq,
    long CenterHz,
    int SampleRate,
    int UsableHz,
    DateTimeOffset Utc,
    bool Gap,
    string Source)
{
    /// Interleaved floats → complex samples.
    public static int Samples(int floats) => floats / 2;
}
