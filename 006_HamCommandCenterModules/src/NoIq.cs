/*
 * An IQ feed that is never available, reporting source "none" and zero sample rate, center and
 * usable width.
 */
namespace HamCommandCenter.Modules;

public sealed class NoIq : IIqFeed
{
    public static readonly NoIq Instance = new();

    public bool Available => false;
    public string  Source     => "none";
    public int     SampleRate => 0;
    public long    CenterHz   => 0;
    public int     UsableHz   => 0;

    /// <summary>
    /// Ignores owner and sink; the one shared handle's Dispose does nothing.
    /// </summary>
    public IDisposable Request(string owner, IIqSink sink) => Nothing.Instance;

    private sealed class Nothing : IDisposable
    {
        public static readonly Nothing Instance = new();
        public void Dispose() { }
    }
}
