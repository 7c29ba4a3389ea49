using HamCommandCenter.Core.Radio.Sdr;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// PAN FROM THE IF ITSELF, THROUGH A SECOND SDR.
///
/// An RTL-SDR dongle is tuned <see cref="LoOffsetHz"/> below the radio's IF. Each I/Q block goes to the
/// <see cref="Iq"/> tap and into a spectrum; at most about fifteen times a second a 48 kHz, 850-bin line
/// around the IF is handed to the <see cref="IfPanScopeSource"/>.
/// </summary>
public sealed class LocalIfPan : System.IDisposable
{
    /// <summary>How far below the IF the dongle is tuned, Hz.</summary>
    public const int LoOffsetHz = 250000;

    private const int SampleRateHz = 1_536_000;

    private readonly IfPanScopeSource _sink;
    private RtlSdrDevice _dev;
    private SdrSpectrum _spec;
    private long _lo, _if;
    private bool _inverted;
    private long _lastMs;
    private readonly object _gate = new();
    private string _key = "";

    public string Status { get; private set; } = "";
    /// <summary>The tap's own channel, fed with every I/Q block.</summary>
    public RadioIq Iq { get; set; }
    public LocalIfPan(IfPanScopeSource sink) { _sink = sink; }

    public bool Running { get { lock (_gate) return _dev is not null; } }

    public void Start(int index, long ifHz, bool inverted, int ppm)
    {
        // The key covers every tuning input, so a repeat Start with the same settings keeps the
        // running device.
        string key = index + "|" + ifHz + "|" + inverted + "|" + ppm;
        lock (_gate) if (_dev is not null && key == _key) return;
        Stop();
        // An IF below 100 kHz is taken as unset and leaves the pan stopped.
        if (ifHz < 100_000L) { Status = "panadapter: no IF set"; return; }
        var dev = RtlSdrDevice.TryOpen(index, SampleRateHz, out string err);
        if (dev is null) { Status = "panadapter: " + err; return; }
        // The dongle tunes 250 kHz below the IF; for a 69,011,500 Hz IF it tunes 68,761,500 Hz.
        var lo = ifHz - LoOffsetHz;
        dev.SetPpm(ppm);
        dev.SetAutoGain();
        if (!dev.SetCenter(lo))
        {
            dev.Dispose();
            Status = "panadapter: the RTL-SDR cannot tune " + lo + " Hz";
            return;
        }
        lock (_gate)
        {
            _dev = dev; _spec = new SdrSpectrum(SampleRateHz); _lo = lo; _if = ifHz; _inverted = inverted; _key = key;
        }
        // Start is called after the fields are set under the lock, so the first OnIq already sees
        // _spec and _lo.
        dev.Start(new IqBlock(OnIq), e => Status = "panadapter: " + e);
        Status = "panadapter on IF " + (ifHz / 1000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " kHz";
    }

    private void OnIq(System.ReadOnlySpan<byte> iq)
    {
        SdrSpectrum sp; long lo, ifHz; bool inv; lock (_gate) { sp = _spec; lo = _lo; ifHz = _if; inv = _inverted; }
        // A null _spec means Stop ran, and late blocks from the device thread are dropped.
        if (sp is null) return;
        var lk = Iq;
        if (lk is not null)
        {
            try { lk.FromIf(iq, lo, ifHz, inv, _sink.RfCenterHz, _dev?.Dropped ?? 0L); }
            catch { /* a failing tap must not stop the pan */ }
        }
        sp.Feed(iq);
        long now = System.Environment.TickCount64;
        // Lines are emitted at most every 66 ms (about 15 per second), while every block still
        // goes into the spectrum.
        if (now - System.Threading.Interlocked.Read(ref _lastMs) < 66L) return;
        System.Threading.Interlocked.Exchange(ref _lastMs, now);
        // The check and the exchange are not atomic, so two concurrent callbacks could both emit;
        // this only gates the rate.
        _sink.NoteSpectrum(Trace(sp.Line(lo, ifHz, Ic746IfPan.SpanHz, Ic746IfPan.Bins), inv));
    }

    /// <summary>Reverses the line in place unless <paramref name="inverted"/> is set, and returns it.</summary>
    public static byte[] Trace(byte[] lowIfFirst, bool inverted)
    {
        // This mutates the caller's array; sp.Line is expected to return a fresh array each call.
        if (!inverted) System.Array.Reverse(lowIfFirst);
        return lowIfFirst;
    }

    public void Stop()
    {
        // The device is detached under the lock but disposed outside it, so an OnIq waiting on
        // _gate does not block teardown.
        RtlSdrDevice d; lock (_gate) { d = _dev; _dev = null; _spec = null; _key = ""; }
        d?.Dispose();
        _sink.Clear();
        Iq?.Lost("if");
    }

    public void Dispose() => Stop();
}
