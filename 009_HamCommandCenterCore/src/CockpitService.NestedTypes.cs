/*
 * Nested types that let CockpitService hand a loaded module access to the desk: records describing
 * panels and modules, a per-module panel gate, a PTT wrapper, a transmit-audio gate and the
 * module's station facade. DeskPtt forwards to the shared arbiter and records which owners this
 * module keyed with. Its TxGate result tells ModuleAudio whether outgoing samples play, are held
 * or are dropped. ModuleAudio banks samples written before an owner exists, flushes them on Keyed
 * when the gate says Play, and discards them on Released, CancelTx, a Drop gate or expiry.
 */
using System.Collections.Concurrent;
using HamCommandCenter.Core.Radio.Memories;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core;

public sealed partial class CockpitService : IDisposable
{
    public sealed record MemPanel(
        IReadOnlyList<(string, string, int)> Banks,
        string Active,
        IReadOnlyList<MemChannel> Channels,
        string Scan,
        string ScanId,
        ScanSettings Settings);

    public sealed record ModuleRow(
        string Id,
        string Name,
        string Version,
        string Kind,
        string Source,
        bool Loaded,
        string? Problem);

    public sealed record ModuleCatalogEntry(
        ModuleRow Row,
        bool On,
        bool CanTurnOff,
        bool CanRemove,
        bool NeedsRestart);

    private sealed class StationPanels(CockpitService core, string id, ModuleStation station) : IStationPanels
    {
        private CockpitService _core = core;
        private string _module = id;
        private ModuleStation _station = station;

        public IReadOnlyList<string> Declared =>
            _core._moduleHost?.Find(_module)?.Manifest.Panels ?? System.Array.Empty<string>();

        public bool IsAvailable(string panel)
        {
            // Null becomes empty, then the name is trimmed and lowercased. Declared.Contains
            // compares ordinally, so a manifest entry matches only if it is lowercase with no
            // surrounding spaces.
            panel = (panel ?? "").Trim().ToLowerInvariant();
            var side = _core._moduleHost?.Find(_module)?.Manifest.Ui?.Side;
            // The manifest's side-panel key counts as available even when Panels does not list it,
            // and it skips the hardware checks below.
            if (side is not null && string.Equals(side.Key.Trim(), panel, StringComparison.OrdinalIgnoreCase)) return true;
            if (!Declared.Contains(panel)) return false;
            // A declared panel named AtrPttOwner or "rotor" also needs the station to report that
            // hardware; any other declared panel is available.
            return panel switch
            {
                AtrPttOwner => _station.AtrAvailable,
                "rotor" => _station.RotorAvailable,
                _ => true,
            };
        }

        public void Open(string panel) => Ask(panel, true);
        public void Close(string panel) => Ask(panel, false);
        public void Marks(string panel, IReadOnlyList<PanelMark> marks) { }

        private void Ask(string panel, bool open)
        {
            // Only opening is checked for availability, so a close request is forwarded even for a
            // panel that is no longer available.
            if (open && !IsAvailable(panel)) return;
            // Changed fires only when the host reports the request took effect; a missing host
            // counts as false.
            if (_core._moduleHost?.RequestPanel(_module, panel, open) ?? false) _core.Changed?.Invoke();
        }
    }

    private sealed class DeskPtt(CockpitService core, string id) : IPttArbiter
    {
        private CockpitService _core = core;
        private string _module = id;
        /// <summary>
        /// Used as a set of owner names; the byte value is ignored. Nothing here removes entries,
        /// so a recorded owner keeps a Play gate whenever it holds the arbiter.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _owners = new(StringComparer.Ordinal);

        private IPttArbiter Arbiter => _core.Modules.Ptt;

        public string? Owner => Arbiter.Owner;
        public event Action<string, string>? Dropped
        {
            // Handlers attach to the shared arbiter itself, so they hear drops for every owner,
            // not just this module's.
            add => Arbiter.Dropped += value;
            remove => Arbiter.Dropped -= value;
        }

        public async Task<string?> KeyAsync(string owner, TimeSpan maxOn)
        {
            // A module not on the desk gets a message back, and its owner is neither recorded nor
            // passed to the arbiter.
            if (!_core.Modules.IsDesk(_module)) return "PTT: " + _module + " is not on the desk";
            // The owner is recorded before the arbiter answers, so it stays recorded even if
            // keying fails; a null owner is stored as "".
            _owners[owner ?? ""] = 1;
            var problem = await Arbiter.KeyAsync(owner, maxOn).ConfigureAwait(false);
            if (string.IsNullOrEmpty(problem)) Keyed?.Invoke();
            return problem;
        }

        /// <summary>
        /// Released fires first, whatever the release returns, with no desk check.
        /// </summary>
        public Task<string?> ReleaseAsync(string owner)
        {
            Released?.Invoke();
            return Arbiter.ReleaseAsync(owner);
        }

        public Task ForceRxAsync(string reason) => Arbiter.ForceRxAsync(reason);

        public System.Action? Keyed { get; set; }
        public System.Action? Released { get; set; }

        /// <summary>
        /// For example, no owner gives Hold; an owner keyed through this wrapper gives Play; an
        /// owner keyed by another module gives Drop.
        /// </summary>
        public ModuleAudio.Gate TxGate()
        {
            var owner = Arbiter.Owner;
            if (owner is null) return ModuleAudio.Gate.Hold;
            return _owners.ContainsKey(owner) ? ModuleAudio.Gate.Play : ModuleAudio.Gate.Drop;
        }
    }


    // While no module owns the PTT the voice must not reach the radio.
    // The few frames that precede the broker's Keyed are held so an
    // early talker is released cleanly; anything still held past
    // HoldMs is dropped, and HoldCap bounds how much can be banked.
    internal sealed class ModuleAudio : IAudioBus
    {
        public enum Gate { Play, Hold, Drop }

        public  const  int HoldMs  =   2000;
        /// <summary>
        /// Counted in samples. At the 12 kHz rate named by WriteTx12k that is 20 seconds, ten times
        /// HoldMs.
        /// </summary>
        public  const  int HoldCap = 240000;
        private readonly object _lock = new();
        private readonly List<short> _held = [];
        /// <summary>
        /// _heldSince is the clock time at which the current batch started. _dropped is a running
        /// total of discarded samples and is read through Interlocked.
        /// </summary>
        private long _heldSince, _dropped;
        private readonly Func<IAudioBus> _bus;
        private readonly Func<Gate> _gate;
        /// <summary>
        /// A test clock can be injected; otherwise Environment.TickCount64 milliseconds are used.
        /// </summary>
        private readonly Func<long>? _clock;

        public ModuleAudio(Func<IAudioBus> bus, Func<Gate> gate, Func<long>? clock = null)
        {
            _bus = bus; _gate = gate; _clock = clock;
        }

        private long Now() => _clock?.Invoke() ?? Environment.TickCount64;

        public long DroppedTx => Interlocked.Read(ref _dropped);
        public int HeldTx { get { lock (_lock) return _held.Count; } }

        /// <summary>
        /// The bus factory is called on each use, so calls reach whichever bus is current.
        /// </summary>
        public string? Attach(string owner, IRxSink sink, bool tee) => _bus().Attach(owner, sink, tee);
        public void Detach(string owner) => _bus().Detach(owner);
        public string? EnsureOpen() => _bus().EnsureOpen();
        public bool IsOpen => _bus().IsOpen;
        public bool Hear => _bus().Hear;

        public void WriteTx12k(ReadOnlySpan<short> pcm12k)
        {
            if (pcm12k.IsEmpty) return;
            lock (_lock)
            {
                var gate = _gate();
                if (gate == Gate.Play)
                {
                    // Held samples go out first so the radio gets speech in the order it was
                    // spoken.
                    FlushLocked();
                    _bus().WriteTx12k(pcm12k);
                    return;
                }
                if (gate == Gate.Drop) { DropHeldLocked(); Interlocked.Add(ref _dropped, pcm12k.Length); return; }
                // Hold. Track the span, not the clock: a caller that
                // writes every ~2s would otherwise reset the window
                // forever and bank 4 minutes of dead microphone.
                if (_held.Count > 0 && Now() - _heldSince > HoldMs) DropHeldLocked();
                if (_held.Count == 0) _heldSince = Now();
                // For example, with 239000 held and 2400 written, room is 1000 and the other 1400
                // samples are added to the dropped count.
                int room = Math.Min(Math.Max(0, HoldCap - _held.Count), pcm12k.Length);
                for (int i = 0; i < room; i++) _held.Add(pcm12k[i]);
                if (room < pcm12k.Length) Interlocked.Add(ref _dropped, pcm12k.Length - room);
            }
        }

        // Broker says keyed and allowed: the voice earns the radio.
        public void Keyed() { lock (_lock) if (_gate() == Gate.Play) FlushLocked(); }

        // Released: held opening words would arrive late and confusing.
        public void Released() { lock (_lock) DropHeldLocked(); }

        private void FlushLocked()
        {
            if (_held.Count == 0) return;
            // Expiry is checked again here, so audio older than HoldMs is discarded instead of
            // being transmitted late.
            if (Now() - _heldSince > HoldMs) { DropHeldLocked(); return; }
            var taken = _held.ToArray();
            _held.Clear();
            _bus().WriteTx12k(taken);
        }
        private void DropHeldLocked()
        {
            if (_held.Count == 0) return;
            Interlocked.Add(ref _dropped, _held.Count);
            _held.Clear();
        }
        /// <summary>
        /// The bus is cancelled after the lock is released.
        /// </summary>
        public void CancelTx() { lock (_lock) DropHeldLocked(); _bus().CancelTx(); }

        // "txNoPtt=" counts samples refused or expired while the module
        // did not hold the PTT.
        public string Diag()
        {
            var k = _bus().Diag();
            var d = DroppedTx;
            return d > 0 ? (k + " txNoPtt=" + d) : k;
        }
    }

    private sealed partial class ModuleStation(CockpitService core, string id)
        : IStation, IRadio, IRig, IScopeFeed, IModuleStore, IModuleLog, IStationInfo, ISpotFeed, IRotor, IMeters, ITuner
    {
        private CockpitService _core = core;
        private string _module = id;
        private readonly object _spotGate = new();
        private Action? _spotChanged;
        private bool _spotRelayed;
        private readonly object _relayGate = new();
        private Action? _rigChanged;
        private bool _relayed;
        private (DeskPtt Ptt, ModuleAudio Sound)? _tx;
        private readonly object _txLock = new();

        private StationPanels? _panels;
    }
}
