/*
 * Keeps the radio's memory channels, runs the memory scan and builds the memory panel, and also
 * holds Dispose for the whole service. Memories are parsed lazily from the "radio.memories"
 * setting, changed by ApplyMemMessage and written back after each change that edits channels or
 * banks. Scan settings come from a JSON setting, clamped, cached in the scanner and updated by
 * "scan-set". StartScan picks the first channel and starts ScanLoopAsync on the thread pool; the
 * loop polls every 40 ms, reads a signal level, asks the scanner which channel comes next and
 * tunes it, until it is cancelled, the radio transmits or the scanner turns itself off. Most of
 * these paths raise Changed so the panel is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HamCommandCenter.Core.Radio.Memories;

namespace HamCommandCenter.Core;

// Memory channels: the bank store, the memory scan, and the memory panel.
//
// Every transition of the memory scan goes through _memGate.
public sealed partial class CockpitService : IDisposable
{
    public void Dispose()
    {
        // Waits at most three seconds for the module host; a hang or an exception there is
        // swallowed so every resource below is still released.
        try
        {
            var host = _moduleHost;
            host?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3));
        }
        catch { }
        try { _monitor?.Dispose(); } catch { }
        StopAfCapture();
        StopCivProxy();
        _workBus?.Stop();
        try { _localIf?.Dispose(); } catch { }
        try { _usbScope?.Dispose(); } catch { }
        try { _af?.Dispose(); } catch { }
        _feeds.Dispose();
        _prop.Dispose();
        _hamlog.Dispose();
        HamLogHost.Shared.Dispose();
        _atr?.Dispose();
        _atr = null;
        _cat.Dispose();
        _rig.Dispose();
        _cache.Dispose();
        _settings.Dispose();
        _http.Dispose();
        _pskUpload.Dispose();
    }

    /// <summary>
    /// Parsed on first read, with an empty string when the setting is missing. Callers that already
    /// hold _memGate can read this because a C# lock is re-entrant on the same thread.
    /// </summary>
    private RadioMemories Memories
    {
        get
        {
            lock (_memGate)
            {
                return _mem ??= RadioMemories.Load(_settings.Get("radio.memories", ""));
            }
        }
    }

    private void SaveMemories()
    {
        // The serialization stays under _memGate; the settings write does not.
        string text;
        lock (_memGate) { text = Memories.Save(); }
        _settings.Set("radio.memories", text);
    }

    /// <summary>
    /// An SDR gets a 150 ms settle and 300 ms dwell; any other rig gets 700 ms and 900 ms.
    /// </summary>
    private ScanSettings ScanDefaults()
        => _rig.Settings.UsesSdr
            ? new ScanSettings { SettleMs = 150, DwellMs = 300 }
            : new ScanSettings { SettleMs = 700, DwellMs = 900 };

    /// <summary>
    /// Each stored key that is missing or of the wrong type keeps the rig default, then values are
    /// clamped: {"dwell":50} gives DwellMs 100. "stop" is true only for a literal JSON true, so a
    /// missing key means false. SettleMs is never stored, so it always comes from ScanDefaults. Any
    /// parse failure returns the plain defaults.
    /// </summary>
    private ScanSettings LoadScanSettings()
    {
        var defaults = ScanDefaults();
        try
        {
            var json = _settings.Get(ScanSettingKey, "");
            if (json.Length == 0) return defaults;
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            int Int(string key, int fallback)
                => root.TryGetProperty(key, out var v) && v.TryGetInt32(out var i) ? i : fallback;
            double Dbl(string key, double fallback)
                => root.TryGetProperty(key, out var v) && v.TryGetDouble(out var d) ? d : fallback;

            return defaults with
            {
                DwellMs = Math.Clamp(Int("dwell", defaults.DwellMs), 100, 10000),
                ThresholdDb = Math.Clamp(Dbl("thr", defaults.ThresholdDb), -60d, 60d),
                ResumeMs = Math.Clamp(Int("resume", defaults.ResumeMs), 0, 30000),
                StopOnSignal = root.TryGetProperty("stop", out var s) && s.ValueKind == JsonValueKind.True
            };
        }
        catch
        {
            return defaults;
        }
    }

    /// <summary>
    /// Writes the four persisted values under the short keys LoadScanSettings reads back.
    /// </summary>
    private void SaveScanSettings(ScanSettings s)
        => _settings.Set(ScanSettingKey, JsonSerializer.Serialize(new
        {
            dwell = s.DwellMs,
            thr = s.ThresholdDb,
            resume = s.ResumeMs,
            stop = s.StopOnSignal
        }));

    /// <summary>Scan behaviour, loaded once and read under _memGate.</summary>
    private ScanSettings ScanSettingsNow()
    {
        lock (_memGate)
        {
            // The flag keeps a value set later by "scan-set" from being replaced by a fresh load
            // from storage.
            if (!_scanLoaded)
            {
                _scanner.Settings = LoadScanSettings();
                _scanLoaded = true;
            }
            return _scanner.Settings;
        }
    }

    /// <summary>
    /// With an SdrDoor link, the level is the first reply line parsed with the invariant culture;
    /// an empty or unparsable reply gives null. Other links use the CAT-polled strength.
    /// </summary>
    private double? ScanLevel()
    {
        if (_scuLink is HamCommandCenter.Core.Radio.Sdr.SdrDoor door)
        {
            var lines = door.Answer("+l STRENGTH");
            return lines.Count > 0 && double.TryParse(lines[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var level)
                ? level
                : null;
        }
        return _cat.Strength;
    }

    private async Task TuneMemoryAsync(MemChannel ch)
    {
        // One VFO write and, only if the mode or width differs, one mode write.
        ApplyFastVfo((ulong)ch.Hz);
        // A null polled mode compares as an empty string; a memory width of zero or less is never
        // enforced, so only a mode difference causes the write.
        var modeChanged = !string.Equals(HamlibNet.MapMode(_cat.Mode ?? ""), ch.Mode, StringComparison.OrdinalIgnoreCase);
        // The mode and the memory's width go out in one write: the polled mode may still be the
        // previous channel's, so a width written on its own would bring that mode back.
        if (modeChanged || (ch.Width > 0 && _cat.PassbandHz != ch.Width))
            await _cat.SetModeAsync(ch.Mode, ch.Width).ConfigureAwait(false);
    }

    private void StartScan()
    {
        MemChannel first;
        CancellationTokenSource cts;
        // Loads the saved scan settings into the scanner before Start uses it.
        ScanSettingsNow();
        lock (_memGate)
        {
            // Cancelling the previous token makes an older loop exit at its next check instead of
            // running beside the new one.
            _scanCts?.Cancel();
            var list = Memories.ScanList();
            // A null first channel means nothing to scan, so no loop is started.
            first = _scanner.Start(list, Environment.TickCount64, null);
            if (first == null) { _session.CatFlash = "SCAN: no channels"; return; }
            cts = new CancellationTokenSource();
            _scanCts = cts;
        }

        _session.CatFlash = "SCAN";
        // The first tune happens inside the loop on the thread pool, not on the caller's thread.
        _ = Task.Run(() => ScanLoopAsync(first, cts.Token));
    }

    private void StopScan(string why = "")
    {
        lock (_memGate)
        {
            // Nothing to cancel or announce on a scan that already stopped.
            if (!_scanner.Running && _scanCts == null) return;
            _scanCts?.Cancel();
            _scanCts = null;
            _scanner.Stop();
        }

        // An empty reason stops without a flash, as recall and the bank actions do; Changed is
        // still raised.
        if (why.Length > 0) _session.CatFlash = "SCAN " + why;
        Changed?.Invoke();
    }

    private async Task ScanLoopAsync(MemChannel first, CancellationToken ct)
    {
        try
        {
            await TuneMemoryAsync(first).ConfigureAwait(false);
            Changed?.Invoke();

            // Remembered so that, when no retune happens, Changed fires only when the scanner
            // state actually moves.
            var lastState = ScanState.Settling;
            while (!ct.IsCancellationRequested)
            {
                // Task.Delay throws OperationCanceledException once the token is cancelled; that
                // exception ends the loop quietly below.
                await Task.Delay(40, ct).ConfigureAwait(false);

                // Never tune over a transmission.
                if (_cat.PttOn) { StopScan("TX"); return; }

                // The level is read before taking _memGate, so the lock is held only for the
                // scanner decision.
                var level = ScanLevel();
                ScanState state;
                MemChannel? next;

                lock (_memGate)
                {
                    // StopScan may have run while this pass was tuning.
                    if (ct.IsCancellationRequested) return;
                    // The scan list is fetched on every pass, so channel or skip edits take effect
                    // in a running scan; a null result means stay on the current channel.
                    next = _scanner.Tick(
                        Memories.ScanList(),
                        Environment.TickCount64,
                        level);
                    state = _scanner.State;
                }

                // The scanner turned itself off, so the loop refreshes the panel one last time and
                // ends.
                if (state == ScanState.Off)
                {
                    Changed?.Invoke();
                    return;
                }

                if (next != null)
                {
                    await TuneMemoryAsync(next).ConfigureAwait(false);
                    Changed?.Invoke();
                }
                else if (state != lastState)
                {
                    Changed?.Invoke();
                }
                lastState = state;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Any other failure is logged and stops the scan with an "error" flash, which also
            // cancels this loop's token.
            _moduleLog.Write("RADIO scan: " + exception.Message);
            StopScan("error");
        }
    }

    /// <summary>
    /// touched marks actions that change stored channels or banks and therefore need SaveMemories.
    /// An unknown act returns without saving or raising Changed.
    /// </summary>
    private void ApplyMemMessage(JsonElement root)
    {
        var act = Js(root, "act", "").ToLowerInvariant();
        var id = Js(root, "id", "");
        var name = Js(root, "name", "");
        var touched = true;

        bool On() => Js(root, "on", false);
        int Int(string key, int fallback)
            => root.TryGetProperty(key, out var v) && v.TryGetInt32(out var i) ? i : fallback;
        double Dbl(string key, double fallback)
            => root.TryGetProperty(key, out var v) && v.TryGetDouble(out var d) ? d : fallback;

        switch (act)
        {
            case "store":
            {
                var hz = OperatorDialHz();
                // A negative dial is clamped to zero before the unsigned cast, so it fails the
                // receivable check instead of wrapping to a huge frequency.
                if (!Geo.IsReceivableHz((ulong)Math.Max(0L, hz)))
                { _session.CatFlash = "MEM: no dial"; touched = false; break; }
                var mode = HamlibNet.MapMode(_cat.Mode ?? "");
                // The passband the radio is using: a memory recalls what was on the air.
                var width = _cat.PassbandHz;
                // On an SDR the width is normalised for the mode, and a zero result falls back to
                // that mode's default width.
                if (_rig.Settings.UsesSdr)
                {
                    width = HamCommandCenter.Core.Radio.Sdr.SdrDoor.ChannelWidth(mode, width);
                    if (width == 0) width = HamCommandCenter.Core.Radio.Sdr.SdrDsp.DefaultWidth(mode);
                }
                MemChannel? ch;
                lock (_memGate) { ch = Memories.Store(name, hz, mode, width); }
                // A null channel from Store means the bank is full. Otherwise the flash shows MHz:
                // 14074000 Hz gives "MEM 14.074", and 7074500 Hz gives "MEM 7.0745".
                _session.CatFlash = ch == null
                    ? "MEM: bank full"
                    : "MEM " + (hz / 1e6).ToString("0.000###", CultureInfo.InvariantCulture);
                break;
            }
            case "recall":
            {
                MemChannel? ch;
                lock (_memGate) ch = Memories.Channel(id);
                // Recall stores nothing, so nothing is saved. A running scan is stopped silently
                // before the tune so the loop does not retune away from the recalled channel.
                touched = false;
                if (ch != null)
                {
                    StopScan();
                    _ = Task.Run(() => TuneMemoryAsync(ch));
                    _session.CatFlash = (ch.Name.Length > 0 ? ch.Name + " " : "")
                        + (ch.Hz / 1e6).ToString("0.000###", CultureInfo.InvariantCulture);
                }
                break;
            }
            case "del":     lock (_memGate) Memories.Delete(id); break;
            case "rename":  lock (_memGate) Memories.Rename(id, name); break;
            case "skip":    lock (_memGate) Memories.SetSkip(id, On()); break;
            // Adding, selecting or deleting a bank stops a running scan first; renaming a bank
            // does not.
            case "bank-add":  StopScan(); lock (_memGate) Memories.AddBank(name); break;
            case "bank-sel":  StopScan(); lock (_memGate) Memories.SelectBank(id); break;
            case "bank-ren":    lock (_memGate) Memories.RenameBank(id, name); break;
            case "bank-del":    StopScan(); lock (_memGate) Memories.DeleteBank(id); break;
            case "scan":
                touched = false;
                if (On()) StartScan(); else StopScan("OFF");
                break;
            // Unlike the stored form, a missing key here keeps the current value, "stop" included;
            // the same clamps apply. The scanner gets the new settings under the lock before they
            // are persisted.
            case "scan-set":
            {
                touched = false;
                var now = ScanSettingsNow();
                var next = now with
                {
                    DwellMs = Math.Clamp(Int("dwell", now.DwellMs), 100, 10000),
                    ThresholdDb = Math.Clamp(Dbl("thr", now.ThresholdDb), -60d, 60d),
                    ResumeMs = Math.Clamp(Int("resume", now.ResumeMs), 0, 30000),
                    StopOnSignal = root.TryGetProperty("stop", out var s) ? s.ValueKind == JsonValueKind.True : now.StopOnSignal
                };
                lock (_memGate) _scanner.Settings = next;
                SaveScanSettings(next);
                break;
            }
            default: return;
        }
        if (touched) SaveMemories();
        // Raised for every handled act, including a store that failed on an unreceivable dial or a
        // full bank.
        Changed?.Invoke();
    }

    /// <summary>
    /// Settings are read before taking the lock. The banks and channels are copied with ToList, so
    /// the panel does not share the live collections. Off maps to "off", Holding to "hold", and
    /// every other state to "scan".
    /// </summary>
    private MemPanel MemoryPanel()
    {
        var settings = ScanSettingsNow();
        lock (_memGate)
        {
            var memories = Memories;
            IReadOnlyList<(string, string, int)> banks = memories.Banks
                .Select(b => (b.Id, b.Name, b.Channels.Count))
                .ToList();
            var activeId = memories.Active.Id;
            IReadOnlyList<MemChannel> channels = memories.Active.Channels.ToList();
            var state = _scanner.State switch
            {
                ScanState.Off => "off",
                ScanState.Holding => "hold",
                _ => "scan"
            };
            return new MemPanel(banks, activeId, channels, state, _scanner.ChannelId, settings);
        }
    }
}
