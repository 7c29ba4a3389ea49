/*
 * Runs one radio by starting a rigctld process through RigctldHost and sending it commands over
 * short TCP connections. It keeps a cached copy of frequency, VFO, mode and status for the public
 * getters. Apply checks the settings, namely model, serial ports and listen port, and then starts
 * the daemon. A watchdog timer running every two seconds restarts the daemon, with a doubling
 * delay, when it has exited or stops answering. A poll timer, armed only while the session is
 * wanted and visible, refreshes frequency and mode. Three locks split the state: _gate for radio
 * values and status, _ctl for lifecycle flags and backoff, and _io for every use of the single TCP
 * client.
 */
using HamCommandCenter.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// One radio controlled through a Hamlib rigctld daemon over TCP.
/// </summary>
public sealed class HamlibRigSession : IRigControl, IDisposable
{
    private readonly EngineLog _log;
    private readonly HamlibInstall? _install;
    /// <summary>
    /// Starts as the list passed in, or empty; Apply replaces an empty list with the install's
    /// cached catalog when HamlibCatalog has one.
    /// </summary>
    private IReadOnlyList<HamlibModel> _models;
    private readonly RigctldHost _host;
    /// <summary>
    /// Guards the cached radio values plus _type, _status and _detail, so each getter reads a
    /// consistent value from any thread.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Guards _applying, _wantRunning, _settingsVisible and the backoff fields, which both timer
    /// callbacks read.
    /// </summary>
    private readonly object _ctl = new();
    /// <summary>
    /// Serialises connect, command and disconnect on _tcp, so poll, watchdog, probe and property
    /// writes never share the connection at the same moment.
    /// </summary>
    private readonly object _io = new();
    private readonly HamlibTcpClient _tcp = new();
    /// <summary>
    /// Created stopped; only ArmPoll gives it a period, and StopInternal or ArmPoll stops it again.
    /// </summary>
    private readonly System.Threading.Timer _poll;
    private readonly System.Threading.Timer _watchdog;
    private RigSettings _settings = new();
    private HamlibModel? _model;
    private bool _wantRunning;
    private bool _applying;
    private bool _settingsVisible;
    /// <summary>
    /// Delay used for the next scheduled restart; ScheduleRestart doubles it up to 30000 ms and
    /// ResetBackoff returns it to 2000.
    /// </summary>
    private int _backoffMs = 2000;
    /// <summary>
    /// MinValue means Watch may restart at once; a later time makes Watch skip its ticks until
    /// then.
    /// </summary>
    private DateTime _nextRestart = DateTime.MinValue;
    /// <summary>
    /// 0 when idle and 1 while a poll runs, switched with Interlocked so overlapping timer
    /// callbacks return instead of polling side by side.
    /// </summary>
    private int _pollBusy;
    /// <summary>
    /// Count of poll failures in a row since the last success, passed to CatPollPolicy to decide
    /// when status drops to NotResponding.
    /// </summary>
    private int _failures;
    /// <summary>
    /// Set by Poll from the last two frequency readings; while true the mode read is skipped and
    /// the poll interval comes from the moving case.
    /// </summary>
    private bool _dialMoving;
    private string _type = "NONE";
    private string _detail = RigParamSets.StatusTextI18n(RigStatus.NotConfigured);
    private RigParam _vfo = RigParam.VfoA;
    private RigParam _split = RigParam.SplitOff;
    private RigParam _rit = RigParam.RitOff;
    private RigParam _xit = RigParam.XitOff;
    private RigParam _tx = RigParam.Rx;
    private RigParam _mode = RigParam.SSB_U;
    private RigStatus _status = RigStatus.NotConfigured;
    private long _freq;
    /// <summary>
    /// Zero means VFO A has not been read yet, and the FreqA getter then returns _freq instead.
    /// </summary>
    private long _freqA;
    private long _freqB;
    private int _ritOffset;

    public HamlibRigSession(
        int number,
        EngineLog log,
        HamlibInstall? install,
        IReadOnlyList<HamlibModel>? models = null)
    {
        Number = number;
        _log = log;
        _install = install;
        _models = models ?? Array.Empty<HamlibModel>();
        _host = new RigctldHost(log);
        // Each poll tick is wrapped so an exception is only logged and never escapes onto the
        // timer thread.
        _poll = new System.Threading.Timer(_ =>
        {
            try
            {
                Poll();
            }
            catch (Exception ex)
            {
                _log.Write("RIG{0} poll: {1}", Number, ex.Message);
            }
        }, null, Timeout.Infinite, Timeout.Infinite);
        // The watchdog is armed at construction: first tick after 2000 ms, then every 2000 ms
        // until Dispose.
        _watchdog = new System.Threading.Timer(_ =>
        {
            try
            {
                Watch();
            }
            catch (Exception ex)
            {
                _log.Write("RIG{0} watchdog: {1}", Number, ex.Message);
            }
        }, null, 2000, 2000);
    }

    public int Number { get; }

    public string RigType
    {
        get { lock (_gate) return _type; }
    }

    public RigStatus Status
    {
        get { lock (_gate) return _status; }
    }

    public string StatusText
    {
        get { lock (_gate) return _detail; }
    }

    public int ListenPort { get; private set; }

    public string ClientEndpoint =>
        ListenPort <= 0
            ? string.Empty
            : $"{_settings.ConnectHost}:{ListenPort}";

    /// <summary>
    /// Reports the standard parameter set only while Online and 0 in every other status;
    /// WriteableParams mirrors it.
    /// </summary>
    public int ReadableParams => Status == RigStatus.Online ? HamlibModes.StandardParams : 0;

    public int WriteableParams => ReadableParams;

    public bool SetBothModes { get; set; }

    /// <summary>Main window tab — background rigctld threads stay free when off-screen.</summary>
    public bool SettingsVisible
    {
        get { lock (_ctl) return _settingsVisible; }
        set
        {
            lock (_ctl) _settingsVisible = value;
            // Re-arms or stops the poll timer at once, so hiding the tab stops polling without
            // waiting for another tick.
            ArmPoll();
        }
    }

    public event EventHandler? StatusChanged;
    public event EventHandler<int>? ParamsChanged;
    public event EventHandler? RigTypeChanged;

    public long Freq
    {
        get { lock (_gate) return _freq; }
        // The setter sends the value to the radio; the getter only changes after rigctld
        // acknowledges the write.
        set => WriteFreq(value, RigParam.Freq);
    }

    public long FreqA
    {
        get
        {
            lock (_gate) return _freqA != 0 ? _freqA : _freq;
        }
        set => WriteFreqA(value);
    }

    public long FreqB
    {
        get { lock (_gate) return _freqB; }
        set => WriteFreqB(value);
    }

    public int RitOffset
    {
        get { lock (_gate) return _ritOffset; }
        set => WriteRitOffset(value);
    }

    public RigParam Vfo
    {
        get { lock (_gate) return _vfo; }
        set => WriteVfo(value);
    }

    public RigParam Split
    {
        get { lock (_gate) return _split; }
        set => WriteSplit(value);
    }

    public RigParam Rit
    {
        get { lock (_gate) return _rit; }
        set => WriteRit(value);
    }

    public RigParam Xit
    {
        get { lock (_gate) return _xit; }
        set => WriteXit(value);
    }

    public RigParam Tx
    {
        get { lock (_gate) return _tx; }
        set => WriteTx(value);
    }

    public RigParam Mode
    {
        get { lock (_gate) return _mode; }
        set => WriteMode(value);
    }

    public void Apply(RigSettings settings)
    {
        // While Applying is set, Poll and Watch return early, so neither acts on a half-rebuilt
        // session; the finally block clears it on every early return.
        SetApplying(true);
        try
        {
            // Stopping with keepWanted false clears the running wish. Any validation failure below
            // therefore leaves the session idle, and the watchdog does not restart it.
            StopInternal(keepWanted: false);
            _settings = settings;
            // ListenPort is set before sweeping so SweepOwnedDaemons stops daemons on the new
            // port.
            ListenPort = settings.ResolvedListenPort();
            SweepOwnedDaemons();
            if (_models.Count == 0
                && _install != null
                && HamlibCatalog.TryCached(_install, out var cached))
            {
                _models = cached;
            }

            // Resolve is tried first, then Placeholder; if both give null the method ends below
            // with NotConfigured.
            _model = HamlibCatalog.Resolve(_models, settings)
                     ?? HamlibCatalog.Placeholder(settings);
            if (_model != null)
            {
                // The resolved model id and display name are written back into the caller's
                // settings object.
                settings.HamlibModelId = _model.Id;
                settings.RigTypeName = _model.DisplayName;
            }

            lock (_gate)
                _type = _model?.DisplayName
                        ?? (settings.IsConfigured ? settings.RigTypeName : "NONE");
            RigTypeChanged?.Invoke(this, EventArgs.Empty);

            if (_model == null)
            {
                SetStatus(RigStatus.NotConfigured, RigParamSets.StatusTextI18n(RigStatus.NotConfigured));
                return;
            }

            IReadOnlyList<SerialPortInfo> ports = Array.Empty<SerialPortInfo>();
            // Repair may rewrite the CAT and PTT port names in settings; the port list it returns
            // is reused by MustUseStandardPort below.
            if (YaesuDualPort.Repair(settings, _model, out ports))
            {
                _log.Write(
                    "RIG{0} dual COM: CAT {1}, Standard {2}",
                    Number,
                    settings.PortName ?? "-",
                    settings.PttPortName ?? "-");
            }

            // With a separate PTT port, RTS and DTR modes are zeroed in settings before the daemon
            // arguments are built.
            if (RigctldArgs.UsesSeparatePttPort(settings))
            {
                settings.RtsMode = 0;
                settings.DtrMode = 0;
            }

            if (_install == null)
            {
                SetStatus(RigStatus.NotResponding, I18n.T("radio.hamlibMissing"));
                return;
            }

            // A model that needs a serial port is rejected when it has neither a port name nor a
            // positive port number.
            if (HamlibCatalog.NeedsSerialPort(_model)
                && string.IsNullOrWhiteSpace(settings.PortName)
                && settings.Port <= 0)
            {
                SetStatus(RigStatus.NotConfigured, I18n.T("radio.serialNotConfigured"));
                return;
            }

            // A named port that is not currently present is rejected with a message listing the
            // ports that are present, or the "none" text when there are none.
            if (HamlibCatalog.NeedsSerialPort(_model))
            {
                var configured = settings.ResolvedPortName;
                if (!string.IsNullOrWhiteSpace(configured))
                {
                    var live = SerialPorts.IsPresent(configured);
                    if (!live)
                    {
                        var known = SerialPorts.List();
                        var list = known.Count == 0 ? I18n.T("radio.serialNone") : string.Join(", ", known);
                        var err = I18n.T("radio.serialMissing", SerialPorts.Normalize(configured), list);
                        _log.Write("RIG{0} {{!}} {1}", Number, err);
                        SetStatus(RigStatus.NotConfigured, err);
                        return;
                    }
                }
            }

            // In the dual-port case the PTT port must be set, must differ from the CAT port, and
            // must be present.
            if (YaesuDualPort.MustUseStandardPort(_model, settings, ports))
            {
                if (string.IsNullOrWhiteSpace(settings.PttPortName)
                    || SerialPorts.SameName(settings.PttPortName, settings.PortName))
                {
                    var err = I18n.T("radio.pttPortMissing");
                    _log.Write("RIG{0} {{!}} {1}", Number, err);
                    SetStatus(RigStatus.NotConfigured, err);
                    return;
                }

                if (!SerialPorts.IsPresent(settings.PttPortName))
                {
                    var known = SerialPorts.List();
                    var list = known.Count == 0 ? I18n.T("radio.serialNone") : string.Join(", ", known);
                    var err = I18n.T("radio.serialMissing", SerialPorts.Normalize(settings.PttPortName), list);
                    _log.Write("RIG{0} {{!}} {1}", Number, err);
                    SetStatus(RigStatus.NotConfigured, err);
                    return;
                }
            }
            else if (RigctldArgs.UsesSeparatePttPort(settings) && !SerialPorts.IsPresent(settings.PttPortName))
            {
                var known = SerialPorts.List();
                var list = known.Count == 0 ? I18n.T("radio.serialNone") : string.Join(", ", known);
                var err = I18n.T("radio.serialMissing", SerialPorts.Normalize(settings.PttPortName), list);
                _log.Write("RIG{0} {{!}} {1}", Number, err);
                SetStatus(RigStatus.NotConfigured, err);
                return;
            }

            // A busy listen port gets one sweep of owned daemons and a 250 ms wait, then one
            // recheck; if it is still busy the status becomes PortBusy and nothing starts.
            if (!RigctldHost.ListenPortIsFree(ListenPort))
            {
                SweepOwnedDaemons();
                Thread.Sleep(250);
            }

            if (!RigctldHost.ListenPortIsFree(ListenPort))
            {
                SetStatus(RigStatus.PortBusy, RigParamSets.StatusTextI18n(RigStatus.PortBusy));
                return;
            }

            // The wish to run is set before starting, so a failed StartHamlib still leaves a
            // restart scheduled. After ResetBackoff the first watchdog retry waits 2000 ms.
            SetWantRunning(true);
            _failures = 0;
            _dialMoving = false;
            ResetBackoff();
            if (!StartHamlib())
                ScheduleRestart();
        }
        finally
        {
            SetApplying(false);
        }
    }

    /// <summary>
    /// Handoff check: probe rigctld once for frequency and mode.
    /// </summary>
    public ConnectionProbe Probe()
    {
        // A NotConfigured session fails at once with its current status text and does no network
        // I/O.
        if (Status == RigStatus.NotConfigured)
            return ConnectionProbe.Fail(string.IsNullOrWhiteSpace(StatusText)
                ? RigParamSets.StatusTextI18n(RigStatus.NotConfigured)
                : StatusText);

        try
        {
            // Frequency and mode are read in one TCP session. A connect failure, which gives null,
            // or an unacknowledged frequency read gives NotResponding. A failed mode read is not
            // fatal, and m falls back to the cached Mode name.
            return WithTcp(tcp =>
                   {
                       var timeout = CommandTimeoutMs();
                       var freq = tcp.Execute("f", timeout);
                       if (!freq.Ok)
                           return ConnectionProbe.Fail(RigParamSets.StatusTextI18n(RigStatus.NotResponding));
                       ApplyProbe(freq);
                       var mode = tcp.Execute("m", timeout);
                       ApplyMode(mode);
                       // Frequency comes from the "Frequency" field, then from the first bare
                       // number in the reply, then from the cached value.
                       var f = freq.GetInt64("Frequency")
                               ?? ParseFirstNumber(freq)
                               ?? Freq;
                       var m = mode is { Ok: true }
                           ? mode["Mode"] ?? FirstNonHeader(mode) ?? ""
                           : "";
                       if (string.IsNullOrWhiteSpace(m))
                           m = Mode.ToString();
                       // For example 14074000 Hz prints as "14.074000 MHz".
                       var mhz = f / 1e6;
                       // A passing probe also sets status to Online as a side effect.
                       SetStatus(RigStatus.Online, RigParamSets.StatusTextI18n(RigStatus.Online));
                       return ConnectionProbe.Pass($"{_type}  {mhz:0.000000} MHz  {m}  ·  {ClientEndpoint}", f, m);
                   })
                   ?? ConnectionProbe.Fail(RigParamSets.StatusTextI18n(RigStatus.NotResponding));
        }
        catch (Exception ex)
        {
            _log.Write("RIG{0} {{!}} probe: {1}", Number, ex.Message);
            return ConnectionProbe.Fail(RigParamSets.StatusTextI18n(RigStatus.NotResponding));
        }
    }

    public void Stop() => StopInternal(keepWanted: false);

    public void Dispose()
    {
        // The wish to run is cleared first, so a Watch tick that runs during disposal returns
        // without restarting the daemon.
        SetWantRunning(false);
        _poll.Dispose();
        _watchdog.Dispose();
        StopInternal(keepWanted: false);
        _tcp.Dispose();
        _host.Dispose();
    }

    /// <summary>
    /// Drops the TCP link and stops this session's process, then has DaemonShutdown stop daemons
    /// for this install directory on the listen port. Before ListenPort is set it uses the
    /// settings' resolved port.
    /// </summary>
    private void SweepOwnedDaemons()
    {
        lock (_io)
            _tcp.Disconnect();
        _host.Stop();
        DaemonShutdown.StopOwned(_install?.Directory, ListenPort > 0 ? ListenPort : _settings.ResolvedListenPort());
    }

    /// <summary>
    /// Returns true only when the daemon is listening and has answered a frequency read; every
    /// failure sets a status and returns false so the caller can schedule a retry.
    /// </summary>
    private bool StartHamlib()
    {
        if (_install == null || _model == null)
            return false;

        try
        {
            SweepOwnedDaemons();

            var args = RigctldArgs.Build(_settings, _model, ListenPort);
            _log.Write(
                "Starting Hamlib model {0} on {1} (bind {2})",
                _model.Id,
                ClientEndpoint,
                _settings.ResolvedListenAddress);
            if (_settings.BindAllInterfaces)
            {
                foreach (var ep in NetworkListen.ListIPv4Endpoints())
                    _log.Write("RIG{0} NET {1}:{2}  {3}", Number, ep.Address, ListenPort, ep.Label);
            }

            _host.Start(_install, args);
            // Short pause after launch before polling for the listening socket.
            Thread.Sleep(400);

            // Waits up to 8 s. If the process has already exited, the last four startup lines are
            // logged and status is PortBusy. If it is still running but not listening, status is
            // NotResponding.
            if (!_host.WaitUntilListening(_settings.ConnectHost, ListenPort, TimeSpan.FromSeconds(8)))
            {
                var tail = string.Join(" | ", _host.StartupLines.TakeLast(4));
                if (!_host.IsRunning)
                {
                    if (!string.IsNullOrEmpty(tail))
                        _log.Write("RIG{0} {{!}} rigctld: {1}", Number, tail);
                    SetStatus(RigStatus.PortBusy, RigParamSets.StatusTextI18n(RigStatus.PortBusy));
                    return false;
                }

                SetStatus(RigStatus.NotResponding, RigParamSets.StatusTextI18n(RigStatus.NotResponding));
                return false;
            }

            // A daemon that listens but never reports a frequency is stopped, so the next watchdog
            // tick starts a fresh process instead of keeping it.
            if (!TryReadFreqAfterStart())
            {
                var tail = string.Join(" | ", _host.StartupLines.TakeLast(4));
                if (!string.IsNullOrEmpty(tail))
                    _log.Write("RIG{0} {{!}} rigctld: {1}", Number, tail);
                _log.Write("RIG{0} {{!}} no frequency after start — stopping wedged daemon", Number);
                _host.Stop();
                SetStatus(RigStatus.NotResponding, RigParamSets.StatusTextI18n(RigStatus.NotResponding));
                return false;
            }

            _failures = 0;
            ResetBackoff();
            SetStatus(RigStatus.Online, RigParamSets.StatusTextI18n(RigStatus.Online));
            ArmPoll();
            return true;
        }
        catch (Exception ex)
        {
            _log.Write("RIG{0} {{!}} {1}", Number, ex.Message);
            // Exception text is mapped by keywords, so permission or in-use errors show as
            // PortBusy.
            var mapped = MapStartError(ex.Message);
            SetStatus(mapped, RigParamSets.StatusTextI18n(mapped));
            return false;
        }
    }

    /// <summary>
    /// keepWanted false also sets status to NotResponding, or NotConfigured when there is no model.
    /// Errors from the timer are swallowed so the stop always goes on to disconnect and stop the
    /// host.
    /// </summary>
    private void StopInternal(bool keepWanted)
    {
        SetWantRunning(keepWanted);
        try { _poll.Change(Timeout.Infinite, Timeout.Infinite); }
        catch { }
        lock (_io)
            _tcp.Disconnect();
        _host.Stop();
        if (!keepWanted)
            SetStatus(_model == null ? RigStatus.NotConfigured : RigStatus.NotResponding,
                RigParamSets.StatusTextI18n(_model == null ? RigStatus.NotConfigured : RigStatus.NotResponding));
        Thread.Sleep(300);
    }

    private void Poll()
    {
        // Polling needs the session to be wanted, visible and not being applied.
        if (Applying || !WantRunning || !SettingsVisible)
            return;
        if (!_host.IsRunning)
            return; // Watch() owns restart + NotResponding
        // Only one poll runs at a time; a tick that finds one in progress returns at once.
        if (Interlocked.CompareExchange(ref _pollBusy, 1, 0) != 0)
            return;

        var civ = UsesCiv();
        var tcpWait = CatPollPolicy.TcpWaitMs(_settings.TimeoutMs, _settings.Retry, civ);
        // Taken before the poll so the finally block can tell whether the dial state flipped and
        // the interval must change.
        var wasDialMoving = _dialMoving;
        try
        {
            var ok = WithTcp(tcp =>
            {
                HamlibReply freq;
                try
                {
                    freq = tcp.Execute("f", tcpWait);
                }
                catch (Exception ex)
                {
                    _log.Write("RIG{0} {{!}} poll get_freq: {1}", Number, ex.Message);
                    return false;
                }

                if (!freq.Ok)
                {
                    _log.Write("RIG{0} {{!}} poll get_freq RPRT {1}", Number, freq.Code);
                    return false;
                }

                long prev;
                lock (_gate)
                    prev = _freq;
                ApplyProbe(freq);
                long next;
                lock (_gate)
                    next = _freq;
                // While the dial is moving only the frequency is read, which keeps each poll
                // short.
                _dialMoving = CatPollPolicy.IsDialMoving(prev, next);
                if (!_dialMoving)
                    ApplyMode(Try(tcp, "m", tcpWait));
                return true;
            }, tcpWait);

            // A success clears the failure count and restores Online, for example after an earlier
            // demotion.
            if (ok)
            {
                _failures = 0;
                if (Status != RigStatus.Online)
                    SetStatus(RigStatus.Online, RigParamSets.StatusTextI18n(RigStatus.Online));
            }
            else
            {
                _failures++;
                _log.Write(
                    "RIG{0} {{!}} poll soft-fail {1}/{2}",
                    Number,
                    _failures,
                    12);
                // Demotion to NotResponding is left to CatPollPolicy, based on the failure count
                // and whether the process is running.
                if (CatPollPolicy.ShouldDemoteToNoResponse(_failures, _host.IsRunning))
                    SetStatus(RigStatus.NotResponding, RigParamSets.StatusTextI18n(RigStatus.NotResponding));
            }
        }
        catch (Exception ex)
        {
            _failures++;
            _log.Write("RIG{0} {{!}} poll failed: {1}", Number, ex.Message);
            if (CatPollPolicy.ShouldDemoteToNoResponse(_failures, _host.IsRunning))
                SetStatus(RigStatus.NotResponding, RigParamSets.StatusTextI18n(RigStatus.NotResponding));
        }
        finally
        {
            Interlocked.Exchange(ref _pollBusy, 0);
            // The timer is re-armed only when the dial state changed, because the interval depends
            // on it.
            if (wasDialMoving != _dialMoving)
                ArmPoll();
        }
    }

    /// <summary>
    /// CI-V is assumed when the settings give an address or the model uses one; this affects both
    /// command timeouts and the poll interval.
    /// </summary>
    private bool UsesCiv() => _settings.CivAddress > 0 || HamlibCatalog.UsesCivAddress(_model);

    /// <summary>
    /// Skipped while applying, when not wanted, or before NextRestart. If the process is running
    /// and Online, nothing is done. If it is running but not Online, one read attempt is made
    /// before restarting. If it is not running, it is restarted at once.
    /// </summary>
    private void Watch()
    {
        if (Applying || !WantRunning)
            return;
        if (DateTime.UtcNow < NextRestart)
            return;

        if (_host.IsRunning)
        {
            if (Status == RigStatus.Online)
                return;

            // Process running but CAT dead.
            if (TryReadFreqAfterStart())
            {
                SetStatus(RigStatus.Online, RigParamSets.StatusTextI18n(RigStatus.Online));
                ArmPoll();
                return;
            }

            _log.Write("RIG{0} restarting wedged rigctld", Number);
            lock (_io)
                _tcp.Disconnect();
            SetStatus(RigStatus.NotResponding, RigParamSets.StatusTextI18n(RigStatus.NotResponding));
            // Each failed start schedules the next try with a growing delay: 2 s, 4 s, 8 s, 16 s,
            // then 30 s for each later try.
            if (!StartHamlib())
                ScheduleRestart();
            return;
        }

        _log.Write("RIG{0} restarting rigctld", Number);
        lock (_io)
            _tcp.Disconnect();
        SetStatus(RigStatus.NotResponding, RigParamSets.StatusTextI18n(RigStatus.NotResponding));
        if (!StartHamlib())
            ScheduleRestart();
    }

    /// <summary>Gives slow radios several attempts to answer a frequency read after start.</summary>
    private bool TryReadFreqAfterStart()
    {
        // Up to 5 attempts with a 400 ms pause after each miss. A refused connection makes WithTcp
        // return default, so ok stays false without an exception.
        var timeout = CommandTimeoutMs();
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                var ok = false;
                WithTcp(tcp =>
                {
                    var freq = tcp.Execute("f", timeout);
                    if (!freq.Ok)
                        return false;
                    ApplyProbe(freq);
                    ok = true;
                    return true;
                }, timeout);
                if (ok)
                    return true;
            }
            catch (Exception ex)
            {
                _log.Write("RIG{0} {{!}} start probe {1}/5: {2}", Number, attempt, ex.Message);
            }

            Thread.Sleep(400);
        }

        return false;
    }

    private void WriteFreq(long value, RigParam param)
    {
        // Writes are dropped silently unless the session is Ready. A failed write leaves the cache
        // alone, so the next poll shows the radio's real value.
        if (!Ready)
            return;
        var reply = WithTcp(tcp => tcp.Execute("F " + value.ToString(CultureInfo.InvariantCulture), CommandTimeoutMs()));
        if (reply is { Ok: true })
        {
            lock (_gate)
                _freq = value;
            Notify(param);
        }
    }

    private void WriteFreqA(long value)
    {
        if (!Ready)
            return;
        WithTcp(tcp =>
        {
            // An acknowledged VFO switch updates the cached VFO; FreqA is stored only when the
            // following frequency write is acknowledged.
            SelectVfoA(tcp);
            var r = tcp.Execute("F " + value.ToString(CultureInfo.InvariantCulture), CommandTimeoutMs());
            if (r.Ok)
            {
                lock (_gate)
                {
                    _freq = value;
                    _freqA = value;
                }

                Notify(RigParam.FreqA);
            }

            return r;
        });
    }

    /// <summary>Selects VFO A; an acknowledged switch updates the cached VFO.</summary>
    private void SelectVfoA(HamlibTcpClient tcp)
    {
        if (!tcp.Execute("V VFOA", CommandTimeoutMs()).Ok)
            return;
        lock (_gate)
            _vfo = RigParam.VfoA;
        Notify(RigParam.VfoA);
    }

    private void WriteFreqB(long value)
    {
        if (!Ready)
            return;
        // "I" is Hamlib's set_split_freq command, which sets the transmit-side frequency, and its
        // result is cached as FreqB.
        var reply = WithTcp(tcp => tcp.Execute("I " + value.ToString(CultureInfo.InvariantCulture), CommandTimeoutMs()));
        if (reply is { Ok: true })
        {
            lock (_gate)
                _freqB = value;
            Notify(RigParam.FreqB);
        }
    }

    private void WriteRitOffset(int value)
    {
        if (!Ready)
            return;
        var reply = WithTcp(tcp => tcp.Execute("J " + value.ToString(CultureInfo.InvariantCulture), CommandTimeoutMs()));
        if (reply is { Ok: true })
        {
            lock (_gate)
                _ritOffset = value;
            Notify(RigParam.RitOffset);
        }
    }

    private void WriteVfo(RigParam value)
    {
        // Values outside the matching RigParamSets group are ignored, and so is any write while
        // not Ready; the same pattern holds in the writers below.
        if (!Ready || !RigParamSets.Vfo.Contains(value))
            return;
        var reply = WithTcp(tcp => tcp.Execute("V " + HamlibModes.ToHamlibVfo(value), CommandTimeoutMs()));
        if (reply is { Ok: true })
        {
            lock (_gate)
                _vfo = value;
            Notify(value);
        }
    }

    private void WriteSplit(RigParam value)
    {
        if (!Ready || !RigParamSets.Split.Contains(value))
            return;
        var on = value == RigParam.SplitOn;
        // Split on sends TX to VFO B; split off sends TX back to VFO A.
        var reply = WithTcp(tcp => tcp.Execute(on ? "S 1 VFOB" : "S 0 VFOA", CommandTimeoutMs()));
        if (reply is { Ok: true })
        {
            lock (_gate)
                _split = value;
            Notify(value);
        }
    }

    private void WriteRit(RigParam value)
    {
        if (!Ready || !RigParamSets.Rit.Contains(value))
            return;
        var reply = WithTcp(tcp => tcp.Execute(value == RigParam.RitOn ? "U RIT 1" : "U RIT 0", CommandTimeoutMs()));
        if (reply is { Ok: true })
        {
            lock (_gate)
                _rit = value;
            Notify(value);
        }
    }

    private void WriteXit(RigParam value)
    {
        if (!Ready || !RigParamSets.Xit.Contains(value))
            return;
        var reply = WithTcp(tcp => tcp.Execute(value == RigParam.XitOn ? "U XIT 1" : "U XIT 0", CommandTimeoutMs()));
        if (reply is { Ok: true })
        {
            lock (_gate)
                _xit = value;
            Notify(value);
        }
    }

    private void WriteTx(RigParam value)
    {
        if (!Ready || !RigParamSets.Tx.Contains(value))
            return;
        var reply = WithTcp(tcp => tcp.Execute(value == RigParam.Tx ? "T 1" : "T 0", CommandTimeoutMs()));
        if (reply is { Ok: true })
        {
            lock (_gate)
                _tx = value;
            Notify(value);
        }
    }

    private void WriteMode(RigParam value)
    {
        if (!Ready || !RigParamSets.Mode.Contains(value))
            return;
        var name = HamlibModes.ToHamlib(value);
        var ok = WithTcp(tcp =>
        {
            // A passband of 0 asks Hamlib for the radio's normal width for that mode.
            var r = tcp.Execute("M " + name + " 0", CommandTimeoutMs());
            if (r is not { Ok: true })
                return false;
            // With SetBothModes the same mode is set on VFO B and then VFO A is selected again.
            // Only the first mode reply decides the result.
            if (SetBothModes)
            {
                tcp.Execute("V VFOB", CommandTimeoutMs());
                tcp.Execute("M " + name + " 0", CommandTimeoutMs());
                SelectVfoA(tcp);
            }

            return true;
        });
        if (!ok)
            return;
        lock (_gate)
            _mode = value;
        Notify(value);
    }

    /// <summary>
    /// Ready needs both an Online status and a running process, so stale Online status after a
    /// crash blocks writes.
    /// </summary>
    private bool Ready => Status == RigStatus.Online && _host.IsRunning;

    private int CommandTimeoutMs() =>
        CatPollPolicy.TcpWaitMs(_settings.TimeoutMs, _settings.Retry, UsesCiv());

    /// <summary>Connects for a single call and disconnects afterwards.</summary>
    private T? WithTcp<T>(Func<HamlibTcpClient, T> body, int? timeoutMs = null)
    {
        // The connect timeout is at least 1000 ms. If the connection fails, default is returned,
        // meaning null for replies and false for bool, which the callers' pattern checks treat as
        // failure.
        var wait = timeoutMs ?? CommandTimeoutMs();
        lock (_io)
        {
            if (!_tcp.TryConnect(_settings.ConnectHost, ListenPort, Math.Max(1000, wait)))
                return default;
            try
            {
                return body(_tcp);
            }
            finally
            {
                _tcp.Disconnect();
            }
        }
    }

    /// <summary>
    /// Turns an exception from one command into a logged message and a null reply, which ApplyMode
    /// ignores.
    /// </summary>
    private HamlibReply? Try(
        HamlibTcpClient tcp,
        string command,
        int? timeoutMs = null)
    {
        try
        {
            return tcp.Execute(command, timeoutMs ?? CommandTimeoutMs());
        }
        catch (Exception ex)
        {
            _log.Write("RIG{0} {{!}} {1}: {2}", Number, command, ex.Message);
            return null;
        }
    }

    private void ApplyProbe(HamlibReply reply)
    {
        // Negative values are clamped to 0. VFO A's cached frequency is also updated when the
        // current VFO is one of the A-side values.
        var raw = reply.GetInt64("Frequency") ?? ParseFirstNumber(reply);
        if (raw is null)
            return;
        var hz = ClampHz(raw.Value);
        long prev;
        lock (_gate)
        {
            prev = _freq;
            _freq = hz;
            if (_vfo is RigParam.VfoA or RigParam.MemOn or RigParam.VfoAA or RigParam.VfoAB)
                _freqA = hz;
        }

        // ParamsChanged fires only when the frequency actually changed.
        if (prev != hz)
            Notify(RigParam.Freq);
    }

    private void ApplyMode(HamlibReply? reply)
    {
        if (reply is not { Ok: true })
            return;
        // The mode name comes from the "Mode" field, or from the first non-header line when that
        // field is missing.
        var mapped = HamlibModes.FromHamlib(reply["Mode"] ?? FirstNonHeader(reply));
        RigParam changed;
        lock (_gate)
        {
            changed = _mode;
            _mode = mapped;
        }

        if (changed != mapped)
            Notify(mapped);
    }

    private void SetStatus(RigStatus status, string detail)
    {
        var changed = false;
        lock (_gate)
        {
            // The event is raised outside the lock, and only when status or text changes, so
            // repeated identical calls stay silent.
            if (_status != status || _detail != detail)
            {
                _status = status;
                _detail = detail;
                changed = true;
            }
        }

        if (changed)
            StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Notify(params RigParam[] parameters)
    {
        // Parameters that map to no bits raise no event.
        var bits = RigParamSets.ToBits(parameters);
        if (bits != 0)
            ParamsChanged?.Invoke(this, bits);
    }

    private void ArmPoll()
    {
        try
        {
            // Stops the timer when the session is not wanted or the tab is hidden. Otherwise both
            // due time and period get the interval from CatPollPolicy.
            if (!WantRunning || !SettingsVisible)
            {
                _poll.Change(Timeout.Infinite, Timeout.Infinite);
                return;
            }

            var ms = CatPollPolicy.PollIntervalMs(_settings.PollMs, _dialMoving, UsesCiv());
            _poll.Change(ms, ms);
        }
        catch
        {
        }
    }

    private bool Applying
    {
        get { lock (_ctl) return _applying; }
    }

    private bool WantRunning
    {
        get { lock (_ctl) return _wantRunning; }
    }

    private DateTime NextRestart
    {
        get { lock (_ctl) return _nextRestart; }
    }

    private void SetApplying(bool value)
    {
        lock (_ctl)
            _applying = value;
    }

    private void SetWantRunning(bool value)
    {
        lock (_ctl)
            _wantRunning = value;
    }

    private void ResetBackoff()
    {
        lock (_ctl)
        {
            _backoffMs = 2000;
            _nextRestart = DateTime.MinValue;
        }
    }

    private void ScheduleRestart()
    {
        lock (_ctl)
        {
            // A scheduled restart also marks the session as wanted. Example: backoff 8000 gives a
            // restart 8 s from now and leaves 16000 for the next failure.
            _wantRunning = true;
            _nextRestart = DateTime.UtcNow.AddMilliseconds(_backoffMs);
            _backoffMs = Math.Min(30000, Math.Max(2000, _backoffMs) * 2);
        }
    }

    private static long ClampHz(long hz) => hz < 0 ? 0 : hz;

    /// <summary>
    /// Skips every line containing a colon, treating it as a label, and returns the first remaining
    /// line that parses as a whole number. For example "14074000" gives 14074000. It returns null
    /// when no line qualifies.
    /// </summary>
    private static long? ParseFirstNumber(HamlibReply reply)
    {
        foreach (var ln in reply.Lines)
        {
            var t = ln.Trim();
            if (t.EndsWith(':') || t.Contains(':'))
                continue;
            if (long.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return v;
        }

        return null;
    }

    private static string? FirstNonHeader(HamlibReply reply) =>
        reply.Lines.Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.EndsWith(':'));

    private static RigStatus MapStartError(string message)
    {
        // Matching ignores case, so a message such as "Access is denied" maps to PortBusy.
        if (message.Contains("busy", StringComparison.OrdinalIgnoreCase)
            || message.Contains("in use", StringComparison.OrdinalIgnoreCase)
            || message.Contains("access", StringComparison.OrdinalIgnoreCase)
            || message.Contains("permission", StringComparison.OrdinalIgnoreCase))
        {
            return RigStatus.PortBusy;
        }

        return RigStatus.NotResponding;
    }
}
