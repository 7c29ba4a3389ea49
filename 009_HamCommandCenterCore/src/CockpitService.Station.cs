/*
 * Gives each module its own view of the station: the ModuleStation implements most of the
 * module-facing interfaces itself and forwards each member to the owning CockpitService's CAT
 * link, settings, cluster, ATR and session state, tagging writes with the module's id. PTT and
 * gated audio are built lazily as one pair under a lock, so both always belong to the same keying.
 * CAT and spot change events reach module handlers through a per-station relay delegate, which
 * subscribes to the service's event once, on the first handler added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core;

// What one module sees of the station: every seam answers from the service, under the module's id.
public sealed partial class CockpitService
{
    /// <summary>
    /// Created on first read while the LOG module is on and then kept, so turning LOG off and on
    /// again reuses the same HamLogBook.
    /// </summary>
    private ILogBook? _logBook;

    /// <summary>The log the modules write to; OffBook while the LOG module is off.</summary>
    private ILogBook ModuleLogBook => _logOff ? OffBook.Instance : _logBook ??= new HamLogBook(this, _hamlog);

    private sealed partial class ModuleStation
    {
        /// <summary>
        /// A null ATR fails the property pattern, so this is false with no device as well as when
        /// the ATR is switched off.
        /// </summary>
        public bool AtrAvailable => !_core._atrOff && _core._atr is { Online: true };

        /// <summary>No rotator link is wired to this station.</summary>
        public bool RotorAvailable => false;

        public IStationInfo Info => this;
        public IStationClock Clock => SystemStationClock.Instance;
        public IModuleStore Store => this;
        public IModuleLog Log => this;
        public ILogBook LogBook => _core.ModuleLogBook;
        public ISpotFeed Spots => this;
        public IGeo Geo => StationGeo.Instance;
        public IStationMap Map => _core.MapLayer(_module);
        public IStationPanels Panels => _panels ??= new StationPanels(_core, _module, this);
        public IRadio Radio => this;
        void IStation.Changed() => _core.Changed?.Invoke();

        public IRig Cat => this;
        /// <summary>
        /// Ptt and Audio both come from the same Tx() pair, so the audio a module plays is gated by
        /// that module's own PTT.
        /// </summary>
        public IPttArbiter Ptt => Tx().Ptt;
        public IAudioBus Audio => Tx().Sound;
        public IBandPlan Bands => StationBands.Instance;
        public IScopeFeed Scope => this;
        public IMeters Meters => this;
        public ITuner Tuner => this;
        public IRotor Rotor => this;
        public IIqFeed Iq => _core.Iq;
        public IAfFeed Af => _core.Af;

        /// <summary>The module's PTT and its gated audio, made together so the gate follows the keying.</summary>
        private (DeskPtt Ptt, ModuleAudio Sound) Tx()
        {
            // The lock stops two concurrent first calls from building two PTT/audio pairs; once
            // stored, the same pair is returned every time.
            lock (_txLock)
            {
                if (_tx is { } tx) return tx;
                var ptt = new DeskPtt(_core, _module);
                // WorkAudio is read through a delegate, so the module audio follows whichever work
                // audio the service holds at the time it is used.
                var sound = new ModuleAudio(() => _core.WorkAudio, ptt.TxGate);
                // The keying callbacks are wired before the pair is published, so no caller can
                // key a PTT whose audio gate is not yet attached.
                ptt.Keyed = sound.Keyed;
                ptt.Released = sound.Released;
                _tx = (ptt, sound);
                return _tx.Value;
            }
        }

        // IRig
        public long FreqHz => _core._cat.FreqHz;
        public string Mode => _core._cat.Mode;

        public async Task HaltIfRadiatingAsync()
        {
            // The reason passed to ForceRx names the module, so the forced return to receive can
            // be traced to whoever moved the dial.
            if (_core._cat.PttOn) await _core.Modules.Ptt.ForceRxAsync(_module + " moves the dial").ConfigureAwait(false);
        }

        public async Task<string> TuneAsync(long hz, string? mode)
        {
            await HaltIfRadiatingAsync().ConfigureAwait(false);
            return await _core._cat.TuneAsync(hz, mode).ConfigureAwait(false);
        }

        public void ShowDial(long hz, string? mode)
        {
            // Hz becomes MHz with at least three and at most six decimals: 14074000 with "FT8"
            // shows "14.074 FT8", and 7030500 with no mode shows "7.0305".
            _core._session.CatFlash = (hz / 1e6).ToString("0.000###", CultureInfo.InvariantCulture)
                                      + (string.IsNullOrWhiteSpace(mode) ? "" : " " + mode);
            _core.Changed?.Invoke();
        }

        public Task<string> SetPhoneModeAsync(string mode) => _core._cat.SetPhoneModeAsync(mode);
        public Task<string> SetPassbandAsync(int hz) => _core._cat.SetPassbandAsync(hz);

        /// <summary>The CAT link's changes reach the module's handlers through one relay.</summary>
        event Action IRig.Changed
        {
            add
            {
                lock (_relayGate)
                {
                    _rigChanged += value;
                    // Only the first handler subscribes to the CAT event; later ones just join
                    // _rigChanged. Removing a handler leaves that single subscription in place.
                    if (_relayed) return;
                    _relayed = true;
                    _core._cat.Changed += () => _rigChanged?.Invoke();
                }
            }
            remove { lock (_relayGate) _rigChanged -= value; }
        }

        // IScopeFeed
        public string Source => _core.ScopeSourceName;
        public ScopeLine Latest => _core.ScopeLatest()!;

        // IModuleStore: each module keeps its own keys.
        public string Get(string key, string fallback = "") => _core._settings.Get("module." + _module + "." + key, fallback);
        /// <summary>
        /// Keys are namespaced per module: module "ft8" storing "band" writes the setting
        /// "module.ft8.band", so modules cannot read each other's keys.
        /// </summary>
        public void Set(string key, string value) => _core._settings.Set("module." + _module + "." + key, value);

        // IModuleLog
        void IModuleLog.Info(string text) => _core._moduleLog.Write(_module + ": " + text);
        public void Warn(string text) => _core._moduleLog.Write(_module + " warns: " + text);

        // IStationInfo
        public string MyCall => _core.EffectiveMyCall();
        public string MyGrid => _core.EffectiveMyGrid();
        public string DataRoot => AppInfo.DataRoot();
        public string UserAgent => AppInfo.UserAgent;

        // ISpotFeed
        public IReadOnlyList<SpotInfo> Current()
            => _core._cluster.Spots.Values
                .Select(s => new SpotInfo(s.Callsign, (long)Math.Round(s.FrequencyKhz * 1000), s.Band, s.Mode,
                    s.Spotter, s.Snr, s.Utc, s.Comment, s.Grid, s.Source))
                .ToList();

        public void ReportHeard(HeardReport report) => _core.NoteHeard(report);

        event Action ISpotFeed.Changed
        {
            add
            {
                lock (_spotGate)
                {
                    _spotChanged += value;
                    if (_spotRelayed) return;
                    _spotRelayed = true;
                    // Same single-subscription relay as the rig event, guarded by its own lock and
                    // flag.
                    _core.SpotsChanged += () => _spotChanged?.Invoke();
                }
            }
            remove { lock (_spotGate) _spotChanged -= value; }
        }

        // IRotor
        bool IRotor.Present => RotorAvailable;
        public int? AzimuthDeg => null;
        public int? ElevationDeg => null;
        public Task<string> PointAsync(int azimuthDeg, int elevationDeg) => Task.FromResult("ROTOR: none");
        public Task<string> StopAsync() => Task.FromResult("ROTOR: none");

        // IMeters: the rig's own meters, with the ATR-1000's SWR while it measures.
        public bool Capable => _core._cat.Connected;
        /// <summary>
        /// A sample counts while transmitting even when the rig gives no S-meter reading.
        /// </summary>
        public bool HasSample => _core._cat.Strength.HasValue || _core._cat.PttOn;
        public double? SDb => _core._cat.Strength;
        public double PoWatts => _core._cat.PoWatts;
        /// <summary>
        /// Power is reported against a fixed 100 W: 50 W gives 50, and 150 W is clamped to 100.
        /// </summary>
        public double PoPercent => MaxWatts > 0 ? Math.Clamp(PoWatts / MaxWatts * 100, 0, 100) : 0;
        public double MaxWatts => 100;
        public double Alc => _core._cat.Alc;
        /// <summary>
        /// While the ATR is measuring, its SWR replaces the rig's reading; otherwise the rig's CAT
        /// value is used.
        /// </summary>
        public double Swr => _core.AtrMetersLive ? _core._atr!.Swr : _core._cat.Swr;
        public double Comp => _core._cat.Comp;

        // ITuner: the rig's tuner, unless the ATR-1000 is there.
        bool ITuner.Present => AtrAvailable || _core._cat.Connected;
        public string Kind => AtrAvailable ? AtrPttOwner : "rig";
        public bool Busy => false;
        public Task<string> RequestTuneAsync() => _core._cat.SetTunerAsync(true);
    }
}
