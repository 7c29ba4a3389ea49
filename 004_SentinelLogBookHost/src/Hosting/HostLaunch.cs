namespace SentinelLogBook.Host;

/// <summary>
/// The daemon's command line: <c>--stop</c> stops the running instance of this state root,
/// <c>--wait-pid N</c> waits for process N to exit before starting (a restart), and
/// <c>--host</c>, which the console passes, starts the daemon as it would start anyway.
/// </summary>
public sealed record HostLaunch(bool Stop, int? WaitPid)
{
    public static HostLaunch Parse(string[] args)
    {
        var stop = false;
        int? waitPid = null;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i].Trim().ToLowerInvariant())
            {
                case "--stop": stop = true; break;
                case "--wait-pid" when i + 1 < args.Length && int.TryParse(args[i + 1], out var pid):
                    waitPid = pid;
                    i++;
                    break;
            }
        }
        return new HostLaunch(stop, waitPid);
    }
}
