using System.Linq;
using HamCommandCenter.Core.Radio;             // YaesuMeter degree mappers

namespace HamCommandCenter.Core;

/// <summary>
/// Static projections of station state for the native Deck's panes: the identity
/// pane (with its direction fan) and the radio pane.
/// </summary>
public static class DeckSnapshotProjector
{
    /// <summary>Serialize the projected snapshot with the cockpit's own options.</summary>
    public static string ToJson(object payload) =>
        System.Text.Json.JsonSerializer.Serialize(payload, CockpitService.JsonOptions);

    /// <summary>The identity pane: call, grid and position, plus a fan of eight
    /// 3600 km spokes from the station, one every 45°.</summary>
    public static object Identity(StationState s)
    {
        // Stays empty, not null, when identity is unset or the position is exactly 0,0, so the
        // Deck always gets an array and draws no fan.
        object[] geo = [];
        if (s.IdentityOk && (s.Lat != 0 || s.Lon != 0))
        {
            var here = new LatLon(s.Lat, s.Lon);
            // Eight spokes at i * 45°: bearings 0, 45, ... 315. Each spoke is a two-point line,
            // [lon, lat] from the station to the point 3600 km out.
            geo = new object[8];
            for (var i = 0; i < 8; i++)
            {
                var p = Geo.Destination(here, 3600, i * 45d);
                geo[i] = new[] { new double[] { s.Lon, s.Lat }, new double[] { p.Lon, p.Lat } };
            }
        }
        // Lat and lon are sent even when identityOk is false, so the Deck must check identityOk
        // before trusting the position.
        return new
        {
            call = s.Call, grid = s.Grid, lat = s.Lat, lon = s.Lon, identityOk = s.IdentityOk,
            geo,
        };
    }

    /// <summary>The Deck's radio shape: CAT state, meter cluster, memory panel, SDR,
    /// gauge angles, antenna, scope source and rotor.</summary>
    public static object Radio(StationState s)
    {
        // Memory panel: banks + the active bank's channels + scan state + saved scan
        // settings. `null` while there is no panel.
        var panel = s.Mem;
        // Property names are the JSON keys the Deck reads. Renaming one changes the wire shape,
        // not just the C# side.
        return new
        {
            freq = s.Freq, band = s.Band, mode = s.Mode, dx = s.Dx, dxGrid = s.DxGrid, tx = s.Tx,
            catKind = s.CatKind, catHost = s.CatHost, catOn = s.CatOn,
            catHz = s.CatHz, freqB = s.FreqB, vfo = s.Vfo, split = s.Split, catStatus = s.CatStatus, cat = s.Cat,
            tuner = s.Tuner, tunerOn = s.TunerOn,
            rigMode = s.RigMode, passband = s.Passband,
            rigName = s.RigName,
            // Meter cluster.
            meters = s.Meters,
            meterHave = s.MetersHave, meterLive = s.MetersLive, swr = s.Swr,
            po = s.Po, poUnit = s.PoUnit, alc = s.Alc, comp = s.Comp,
            rxVu = s.RxVu, rxGainDb = s.RxGainDb,
            mem = panel is null ? null : new
            {
                banks = panel.Banks.Select(b => new { id = b.Item1, name = b.Item2, user = b.Item3 }).ToArray(),
                active = panel.Active,
                channels = panel.Channels.Select(c =>
                    new { id = c.Id, name = c.Name, hz = c.Hz, mode = c.Mode, width = c.Width, skip = c.Skip }).ToArray(),
                scan = panel.Scan, scanId = panel.ScanId,
                dwellMs = panel.Settings.DwellMs, thresholdDb = panel.Settings.ThresholdDb,
                resumeMs = panel.Settings.ResumeMs, stopOnSignal = panel.Settings.StopOnSignal,
            },
            // The SDR panel, `null` when there is none.
            sdr = s.Sdr is { } ss ? new
            {
                open = ss.Open, device = ss.Device, tuner = ss.Tuner, rateHz = ss.RateHz, loHz = ss.LoHz,
                gainsDb = ss.GainsDb, gainDb = ss.GainDb, auto = ss.Auto, rtlAgc = ss.RtlAgc,
                biasT = ss.BiasT, ppm = ss.Ppm, mode = ss.Mode, widthHz = ss.WidthHz,
            } : null,
            // Yaesu gauge angles (degrees).
            swrDeg  = YaesuMeter.SwrDegrees(s.Swr),
            poDeg   = YaesuMeter.PoDegrees(s.Po, s.PoUnit == "%"),
            alcDeg  = YaesuMeter.AlcDegrees(s.Alc),
            compDeg = YaesuMeter.AlcDegrees(s.Comp),
            rxDeg  = YaesuMeter.RxDegrees(s.RxVu),
            rxZone = YaesuMeter.RxZone(s.RxVu),
            ant = s.Ant, antN = s.AntN,
            scopeSrc = string.IsNullOrWhiteSpace(s.ScopeSrc) ? "none" : s.ScopeSrc,
            scopeMaxSpan = s.ScopeMaxSpan,
            rotor = s.Rotor, rotorAz = s.RotorAz, rotorEl = s.RotorEl, rotorKnown = s.RotorKnown,
        };
    }
}
