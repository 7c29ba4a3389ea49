namespace HamCommandCenter.Core;

/// <summary>Routes shim actions to the spec desk shell (/cockpit.html), not the retired shack UI.</summary>
public sealed class HeadlessDeckHost : IDeckHost
{
    /// <summary>
    /// Logging is optional; with no sink every action below becomes a no-op.
    /// </summary>
    private readonly Action<string>? _log;

    public HeadlessDeckHost(Action<string>? log = null) => _log = log;

    /// <summary>Help menu — spec desk help lives at /cockpit.html?onboard=1.</summary>
    public void OpenHelp() => _log?.Invoke("open-help (headless: open /cockpit.html help in browser)");

    public void OpenSetup() => _log?.Invoke("open-setup (headless: use web desk Settings)");

    /// <summary>
    /// The section text is logged as given, with no check or normalisation.
    /// </summary>
    public void OpenHamLogSetup(string section) => _log?.Invoke("hamlog-setup " + section);

    public void SelectNav(string page) => _log?.Invoke("nav " + page);

    /// <summary>
    /// These members have no headless counterpart and do nothing, not even log.
    /// </summary>
    public void SyncPopWindows() { }

    public void Toast(string message) => _log?.Invoke("toast: " + message);

    public void PushLookup(string json) { }

    public void PushSweep(string json) { }

    public void OnIdentityApplied() => _log?.Invoke("identity applied");

    public void AfterOps() { }

    public void PickAdifImport() => _log?.Invoke("adif-import: use web desk or drop ADIF via API later");
}
