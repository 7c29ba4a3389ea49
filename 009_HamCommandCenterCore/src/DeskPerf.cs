/*
 * Counts desk snapshot builds and pushes, and keeps the timing and size of the latest one for the
 * HUD and status snapshot. Each note also feeds an EventSource counter. Slow or periodic builds
 * are written to Trace.
 */
using System.Diagnostics;
using System.Diagnostics.Tracing;

namespace HamCommandCenter.Core;

/// <summary>Desk snapshot timing counters.</summary>
public static class DeskPerf
{
    private static long _builds;
    private static long _pushes;

    public static long Builds => Interlocked.Read(ref _builds);
    public static long Pushes => Interlocked.Read(ref _pushes);
    public static long LastBuildMs { get; private set; }
    public static long LastPushMs { get; private set; }
    public static int LastBytes { get; private set; }
    public static string LastView { get; private set; } = "";

    public static void NoteBuild(long milliseconds, int bytes, string view)
    {
        // Interlocked keeps the counts exact across threads; the returned n drives trace sampling.
        var n = Interlocked.Increment(ref _builds);
        LastBuildMs = milliseconds;
        LastBytes = bytes;
        LastView = view ?? "";
        DeskPerfSource.Log.Build(milliseconds, bytes);
        // Traces any build of 40 ms or more, plus every 30th build (30, 60, 90, ...) whatever its
        // time.
        if (milliseconds >= 40 || n % 30 == 0)
            Trace.WriteLine($"LORRALOR snap ms={milliseconds} bytes={bytes} view={LastView} n={n}");
    }

    public static void NotePush(long milliseconds, int bytes)
    {
        Interlocked.Increment(ref _pushes);
        LastPushMs = milliseconds;
        DeskPerfSource.Log.Push(milliseconds, bytes);
    }
}

/// <summary>EventSource for PerfView (lightweight).</summary>
internal sealed class DeskPerfSource : EventSource
{
    public static readonly DeskPerfSource Log = new();

    private EventCounter? _build;
    private EventCounter? _push;

    private DeskPerfSource() : base("HamCommandCenter.Desk") { }

    public void Build(long milliseconds, int bytes)
    {
        _build?.WriteMetric(milliseconds);
    }

    public void Push(long milliseconds, int bytes)
    {
        _push?.WriteMetric(milliseconds);
    }

    protected override void OnEventCommand(EventCommandEventArgs command)
    {
        if (command.Command != EventCommand.Enable)
            return;

        // The counters are created only when a listener enables the source. Until then the fields
        // stay null, and Build and Push write nothing.
        _build ??= new EventCounter("snap-build-ms", this) { DisplayName = "Snapshot build ms" };
        _push ??= new EventCounter("snap-push-ms", this) { DisplayName = "Snapshot push ms" };
    }
}
