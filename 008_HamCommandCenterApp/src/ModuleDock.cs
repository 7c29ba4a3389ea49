// The module dock: the map, log and cluster windows opened next to the cockpit.
// Each one is a deck, served by the local cockpit server and shown in an
// ordinary window of its own.

using Avalonia.Controls;

namespace HamCommandCenter.App;

/// <summary>Owns the modules currently docked into the cockpit.</summary>
public sealed class ModuleDock
{
    /// <summary>
    /// Keys ignore case, so "Log" and "log" find the same open window.
    /// </summary>
    private readonly Dictionary<string, ModuleWindow> _open = new(StringComparer.OrdinalIgnoreCase);

    // Ids whose window is being built right now. Open is re-entrant: the first
    // show() can pump a nested message loop, the user's next click lands inside
    // it, and without this guard a second window for the same module is built.
    private readonly HashSet<string> _opening = new(StringComparer.OrdinalIgnoreCase);

    public ModuleWindow? Find(string id) => _open.TryGetValue(id, out var w) ? w : null;

    public void Open(string id)
    {
        // No-op when the module is already open or its window is still being built.
        if (_open.ContainsKey(id) || !_opening.Add(id)) return;
        try
        {
            var window = new ModuleWindow(id);
            // Registered before Show, so Find and Close already see the window while Show is still
            // running.
            _open[id] = window;
            window.Show();   // native window of its own: taskbar + split-screen
        }
        finally
        {
            // Runs even when building or showing throws, so a later Open for this id can try
            // again.
            _opening.Remove(id);
        }
    }

    public void Close(string id)
    {
        // Removed from the dock first; DockingClose then keeps the window's Closed handler from
        // reporting back to the shell.
        if (!_open.Remove(id, out var window)) return;
        window.DockingClose();
    }

    /// Drop bookkeeping for a window already gone (closed by its own X box).
    public void Forget(string id) => _open.Remove(id);

    public void CloseAll()
    {
        // DockingClose suppresses the Closed callback, so the dictionary is not changed while it
        // is being enumerated.
        foreach (var window in _open.Values) window.DockingClose();
        _open.Clear();
    }

    /// <summary>Retitle every open module for the current language.</summary>
    public void SetTitles(Func<string, string> title)
    {
        foreach (var (id, window) in _open)
            window.Title = title(id);
    }

    /// <summary>Give every open module a fresh look at the current state.</summary>
    public void PushEach(Action<ModuleWindow, string> push)
    {
        foreach (var (id, window) in _open)
            push(window, id);
    }
}
