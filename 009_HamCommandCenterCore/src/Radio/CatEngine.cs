using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// The console's CAT link: polls the rig behind rigctld on the CatPollPlan beat and holds what it
/// last answered; the verbs write through the same link and answer "" on success, else why not.
/// </summary>
public sealed class CatEngine : IDisposable
{
    private const int TimeoutMs = 1500;
    private readonly HamlibTcpClient _link = new();
    private CancellationTokenSource? _cts;
    private string _host = "";
    private int _port;
    private int _tick;

    public long FreqHz { get; private set; }
    public string Mode { get; private set; } = "";
    public int PassbandHz { get; private set; }
    public bool PttOn { get; private set; }
    /// <summary>The transmit frequency: the dial, unless split puts it on VFO B.</summary>
    public long TxHz { get; private set; }
    public double Swr { get; private set; }
    public long SwrAtMs { get; private set; }
    public double? Strength { get; private set; }
    public double Alc { get; private set; }
    public double Comp { get; private set; }
    public double PoWatts { get; private set; }
    public bool Connected => _link.Connected;
    /// <summary>The rig's power as the link last set it or read it on connecting.</summary>
    public bool PowerOn { get; private set; }

    public event Action? Changed;

    /// <summary>Starts (or moves) the poll loop to rigctld at host:port.</summary>
    public void Start(string host, int port)
    {
        Stop();
        _host = host;
        _port = port;
        var cts = _cts = new CancellationTokenSource();
        _ = Task.Run(() => PollAsync(cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        _link.Disconnect();
    }

    private async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!_link.Connected)
                {
                    if (!_link.TryConnect(_host, _port, TimeoutMs))
                    {
                        await Task.Delay(2000, ct).ConfigureAwait(false);
                        continue;
                    }
                    Read(HamlibNet.GetPower, _link.Execute(HamlibNet.GetPower, TimeoutMs));
                    Changed?.Invoke();
                }
                var before = Reading();
                foreach (var command in CatPollPlan.Commands(++_tick, PttOn, false))
                    Read(command, _link.Execute(command, TimeoutMs));
                if (Reading() != before) Changed?.Invoke();
                await Task.Delay(200, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception)
            {
                _link.Disconnect();
            }
        }
    }

    /// <summary>What the desk shows of the rig: a poll that moves none of it raises no Changed.</summary>
    private (long, long, string, int, bool, double, double, double, double) Reading()
        => (FreqHz, TxHz, Mode, PassbandHz, PttOn, Swr, PoWatts, Alc, Comp);

    private void Read(string command, HamlibReply reply)
    {
        if (!reply.Ok) return;
        switch (command)
        {
            case "+f":
                if (reply.GetInt64("Frequency") is { } hz) { FreqHz = hz; if (TxHz == 0 || !PttOn) TxHz = hz; }
                break;
            case "+m":
                Mode = reply["Mode"] ?? Mode;
                if (reply.GetInt64("Passband") is { } pb) PassbandHz = (int)pb;
                break;
            case "+t":
                PttOn = reply["PTT"] is { } p && p != "0";
                break;
            case "+l STRENGTH":
                Strength = Level(reply);
                break;
            case "+l ALC":
                Alc = Level(reply) ?? Alc;
                break;
            case "+l COMP_METER":
                Comp = Level(reply) ?? Comp;
                break;
            case "+l RFPOWER_METER_WATTS":
                PoWatts = Level(reply) ?? PoWatts;
                break;
            case HamlibNet.GetPower:
                if (HamlibNet.TryParsePowerStat(reply.Lines, out var stat)) PowerOn = stat == PowerStat.On;
                break;
            case "+l SWR":
                if (Level(reply) is { } swr) { Swr = swr; SwrAtMs = Environment.TickCount64; }
                break;
        }
    }

    /// <summary>The number on the last "label: value" line of a level reply.</summary>
    private static double? Level(HamlibReply reply)
    {
        for (var i = reply.Lines.Count - 1; i >= 0; i--)
        {
            var line = reply.Lines[i];
            var colon = line.LastIndexOf(':');
            var text = colon >= 0 ? line[(colon + 1)..] : line;
            if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return v;
        }
        return null;
    }

    private Task<string> SendAsync(string command) => Task.Run(() =>
    {
        if (!_link.Connected) return "CAT: no rig";
        try
        {
            var reply = _link.Execute(command, TimeoutMs);
            return reply.Ok ? "" : "CAT: rig refused (" + reply.Code + ")";
        }
        catch (Exception e) { return "CAT: " + e.Message; }
    });

    public Task<string> SetFreqAsync(long hz) => SendAsync(HamlibNet.SetFreq(hz));

    /// <summary>The dial, then the mode when one is given; "" when both took.</summary>
    public async Task<string> TuneAsync(long hz, string? mode)
    {
        var r = await SetFreqAsync(hz).ConfigureAwait(false);
        if (r.Length == 0 && !string.IsNullOrWhiteSpace(mode)) r = await SetPhoneModeAsync(mode).ConfigureAwait(false);
        return r;
    }

    /// <summary>A new mode with that mode's default passband, not the width of the mode it leaves.</summary>
    public Task<string> SetPhoneModeAsync(string mode) => SetModeAsync(mode, Sdr.SdrDsp.DefaultWidth(mode));

    /// <summary>Mode and passband in one write; a passband of 0 leaves the width unchanged.</summary>
    public Task<string> SetModeAsync(string mode, int passbandHz) => SendAsync(HamlibNet.SetMode(mode, passbandHz));

    public Task<string> SetPassbandAsync(int hz) => SetModeAsync(Mode, hz);

    public async Task<string> SetPowerAsync(bool on)
    {
        var r = await SendAsync(HamlibNet.SetPower(on)).ConfigureAwait(false);
        if (r.Length == 0) PowerOn = on;
        return r;
    }

    public Task<string> SetTunerAsync(bool on) => SendAsync(HamlibNet.SetTuner(on));

    public Task<string> SetOperatorPttAsync(bool on) => SendAsync(HamlibNet.SetPtt(on));

    public void Dispose()
    {
        Stop();
        _link.Dispose();
    }
}
