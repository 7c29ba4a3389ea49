using System.Threading;

namespace HamCommandCenter.Core;

/// <summary>
/// One radio's audio card shared by any number of ports: one open stream, the head port reads the
/// card and every other port gets a copy of what was read; transmit audio passes only from a port
/// that may transmit and holds the key.
/// </summary>
public sealed class RadioAudio
{
    public const int RepeatLogMs = 60000;
    public const int KeyWaitMs = 100;
    public const int CopySeconds = 2;
    public const int StaleReaderMs = 150;

    private readonly Func<IFt8AudioIo> _open;
    private readonly object _gate = new();
    private readonly List<RadioAudioPort> _ports = new();
    private IFt8AudioIo? _src;
    private string _error = "";
    private long _dropped;
    private readonly CardSilence _silence = new();
    private string _lastLoggedError = "";
    private long _lastLoggedAt = long.MinValue / 2;

    public Func<string?>? KeyHolder { get; set; }
    public long DroppedTx => Interlocked.Read(ref _dropped);

    /// <summary>
    /// The factory runs each time the card has to be opened: on the first attach after all ports
    /// left, and on every rewire.
    /// </summary>
    public RadioAudio(Func<IFt8AudioIo> open) => _open = open;

    /// <summary>Percent the card's RX audio is scaled by before it is handed out; null means 100.</summary>
    public Func<int>? CardPercent { get; set; }

    /// <summary>Sink for the audio's log lines; null logs nothing.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>The same line is logged at most once per 30 s; the repeats in between are counted.</summary>
    private readonly object _noteGate = new();
    private readonly Dictionary<string, (long Tick, int Trimmed)> _notes = new(StringComparer.Ordinal);

    /// <summary>
    /// Suppression is keyed on the exact text, so lines that differ only in a number are logged
    /// separately. Past 64 distinct lines the whole table is cleared, which lets every line log
    /// again at once.
    /// </summary>
    private void Note(string text)
    {
        var now = Environment.TickCount64;
        string shown;
        lock (_noteGate)
        {
            if (_notes.TryGetValue(text, out var seen) && now - seen.Tick < 30_000)
            {
                _notes[text] = (seen.Tick, seen.Trimmed + 1);
                return;
            }
            if (_notes.Count > 64)
                _notes.Clear();
            // On a first sighting seen is the default tuple, so Trimmed is 0 and the text goes out
            // bare.
            shown = seen.Trimmed > 0 ? $"({seen.Trimmed} more in 30 s) {text}" : text;
            _notes[text] = (now, 0);
        }
        // Logging happens outside the note lock, so a slow or reentrant sink cannot block other
        // threads noting lines.
        try { Log?.Invoke("RADIO audio: " + shown); }
        catch { /* a log must not wreck the radio it's writing about */ }
    }

    /// <summary>
    /// Reopen the card if it is open and has ports, unless <paramref name="sameWiring"/> says the
    /// open one already fits.
    /// </summary>
    public void Rewire(Func<IFt8AudioIo, bool>? sameWiring = null)
    {
        IFt8AudioIo? old;
        // The new source is opened and started under the gate, so readers never see a null source
        // during the swap. The old one is stopped outside the gate.
        lock (_gate)
        {
            if (_src == null || _ports.Count == 0)
                return;
            if (sameWiring != null && sameWiring(_src))
                return;
            old = _src;
            _src = _open();
            _error = _src.TryStart(out var error) ? "" : error ?? "";
            Note($"rewired [{string.Join(", ", _ports.Select(p => p.Owner))}] {_src.Hint}"
                + (_error.Length > 0 ? " error: " + _error : ""));
        }
        try { old.Stop(); } catch { }
        try { old.Dispose(); } catch { }
    }

    public RadioAudioPort OpenPort(string owner, bool transmit) => new(this, owner, transmit);

    public IReadOnlyList<string> Owners
    {
        get { lock (_gate) return _ports.Select(p => p.Owner).ToArray(); }
    }

    /// <summary>Whether the card is open.</summary>
    public bool IsOpen
    {
        get { lock (_gate) return _src != null; }
    }
    public bool SourceIsDoor
    {
        get { lock (_gate) return _src is ScuFt8Audio; }
    }

    /// <summary>For the door, whether it is connected; otherwise whether the card is open.</summary>
    public bool SourceReady
    {
        get { lock (_gate) return _src is ScuFt8Audio door ? door.Connected : _src != null; }
    }
    internal int SampleRate
    {
        get { lock (_gate) return _src?.SampleRate ?? 12000; }
    }
    internal string Hint
    {
        get { lock (_gate) return _src?.Hint ?? ""; }
    }

    /// <summary>
    /// Adding a port that is already listed does nothing. An open error stays on the shared state,
    /// so every later attach reports it until the card is reopened.
    /// </summary>
    internal bool Attach(RadioAudioPort port, out string error)
    {
        lock (_gate)
        {
            if (!_ports.Contains(port))
                _ports.Add(port);
            if (_src == null)
            {
                _silence.Opened(Environment.TickCount64);
                _src = _open();
                _error = _src.TryStart(out var e) ? "" : e ?? "";
            }
            error = _error;
            var now = Environment.TickCount64;
            // An attach that repeats the same error within RepeatLogMs is not logged, and the port
            // is marked so its detach is not logged either.
            var repeated = error.Length > 0 && error == _lastLoggedError && now - _lastLoggedAt < RepeatLogMs;
            port.QuietLog = repeated;
            if (!repeated)
            {
                Note($"+{port.Owner} [{string.Join(", ", _ports.Select(p => p.Owner))}] {_src?.Hint}"
                    + (error.Length > 0 ? " error: " + error : ""));
                _lastLoggedError = error;
                _lastLoggedAt = now;
            }
            return error.Length == 0;
        }
    }

    /// <summary>
    /// The last port to leave closes the card, and the next attach reopens it. Stop and Dispose run
    /// outside the gate because they may block.
    /// </summary>
    internal void Detach(RadioAudioPort port)
    {
        IFt8AudioIo? close = null;
        lock (_gate)
        {
            _ports.Remove(port);
            if (_ports.Count == 0)
            {
                close = _src;
                _src = null;
            }
            if (!port.QuietLog)
                Note($"-{port.Owner} [{string.Join(", ", _ports.Select(p => p.Owner))}]"
                    + (close != null ? " closed" : ""));
        }
        if (close == null)
            return;
        try { close.Stop(); } catch { }
        try { close.Dispose(); } catch { }
    }

    /// <summary>
    /// Only the port at the head of the list reads the card; each other port drains its own copy
    /// queue.
    /// </summary>
    internal int Read(RadioAudioPort port, Span<short> dest, CancellationToken ct)
    {
        IFt8AudioIo? src;
        RadioAudioPort[] copies;
        lock (_gate)
        {
            src = _src;
            if (src == null)
                return port.TakeCopy(dest);         // no card open: hand out what was copied
            var first = _ports.Count > 0 ? _ports[0] : null;
            if (first != port)
            {
                // A port that is not at the head takes the head only when the head has not read
                // within StaleReaderMs, or when this port may transmit and the head may not.
                var now = Environment.TickCount64;
                // A transmitting port takes the head from a receive-only head at once. Otherwise a
                // port takes the head only after the head has been idle for StaleReaderMs, so two
                // live readers do not trade it back and forth.
                var demands = port.CanTransmit && first != null && !first.CanTransmit;
                if (!demands && first != null && now - first.LastReadTicks < StaleReaderMs)
                    return port.TakeCopy(dest);
                if (!_ports.Remove(port))
                    return 0;
                _ports.Insert(0, port);
                Note($"{port.Owner} reads (was {first?.Owner ?? "-"}{(demands ? ", desk" : ", quiet")})");
            }
            port.LastReadTicks = Environment.TickCount64;
            copies = _ports.Count > 1 ? _ports.Skip(1).ToArray() : Array.Empty<RadioAudioPort>();
        }
        // The card read runs outside the gate, so attach, detach and the other ports are not held
        // up while it blocks.
        var n = src.Read(dest, ct);
        string? missing;
        // The silence tracker has its own lock because the card read and the check both run
        // outside _gate.
        lock (_silence)
            missing = _silence.See(n > 0 ? dest[..n] : Span<short>.Empty, Environment.TickCount64);
        if (missing != null)
            Note(missing + " (" + src.Hint + ")");
        // The card's RX audio is scaled and metered here; the door's is not.
        if (n > 0 && src is not ScuFt8Audio)
        {
            // Gain below 100 percent is applied here, and RadioRxLevel then applies its dB gain.
            // The copies get the scaled audio, so every port hears the same level.
            var pct = CardPercent?.Invoke() ?? 100;
            if (pct < 100)
                Ft8AudioLevel.Scale(dest[..n], pct);
            RadioRxLevel.Process(dest[..n], src.SampleRate);
        }
        if (n > 0)
        {
            // each copy queue holds at most CopySeconds of audio, oldest dropped first
            foreach (var copy in copies)
                copy.PutCopy(dest[..n], CopySeconds * src.SampleRate);
        }
        return n;
    }

    internal void Write(RadioAudioPort port, ReadOnlySpan<short> pcm12k)
    {
        if (!port.CanTransmit)
            return;
        if (!HoldsKey(port))
        {
            // The drop is logged only when the counter goes from zero to this write's length,
            // which is once per run of the counter.
            if (Interlocked.Add(ref _dropped, pcm12k.Length) == pcm12k.Length)
                Note("TX from " + port.Owner + " without the PTT: dropped");
            return;
        }
        IFt8AudioIo? src;
        lock (_gate) src = _src;
        src?.Write(pcm12k);
    }

    /// <summary>
    /// With no KeyHolder set, every transmitting port counts as holding the key.
    /// </summary>
    private bool HoldsKey(RadioAudioPort port)
    {
        var holder = KeyHolder;
        if (holder == null)
            return true;
        // Wait up to KeyWaitMs for the holder to be known, unless this port was refused within the last second.
        var keyed = Environment.TickCount64 - Interlocked.Read(ref port.RefusedAt) > 1000;
        for (var waited = 0; ; waited += 5)
        {
            var h = holder();
            if (h != null)
            {
                // Owner names are matched without regard to case.
                if (string.Equals(h, port.Owner, StringComparison.OrdinalIgnoreCase))
                    return true;
                break;
            }
            if (!keyed || waited >= KeyWaitMs)
                break;
            Thread.Sleep(5);
        }
        Interlocked.Exchange(ref port.RefusedAt, Environment.TickCount64);
        return false;
    }

    internal void CancelTx(RadioAudioPort port)
    {
        if (!port.CanTransmit)
            return;
        IFt8AudioIo? src;
        lock (_gate) src = _src;
        src?.CancelTx();
    }
}

/// <summary>One party's claim on a shared <see cref="RadioAudio"/>.</summary>
public sealed class RadioAudioPort : IFt8AudioIo
{
    private readonly RadioAudio _radio;
    private readonly Queue<short> _copy = new();
    private bool _attached;
    /// <summary>
    /// Attach sets this to the current tick, so a new port counts as a fresh reader and is not
    /// taken over at once.
    /// </summary>
    internal long LastReadTicks;            // 0: no reader yet — claimable
    /// <summary>
    /// Starts far in the past so the first key check is allowed to wait, and the subtraction cannot
    /// overflow.
    /// </summary>
    internal long RefusedAt = long.MinValue / 2;

    internal RadioAudioPort(RadioAudio radio, string owner, bool transmit)
    {
        _radio = radio;
        Owner = owner;
        CanTransmit = transmit;
    }

    public string Owner { get; }

    /// <summary>Whether this port's writes may reach the card.</summary>
    public bool CanTransmit { get; }

    /// <summary>
    /// Set when the attach repeated the last logged error, so neither it nor its detach is logged.
    /// </summary>
    internal bool QuietLog { get; set; }

    public int SampleRate => _radio.SampleRate;
    public string Hint => _radio.Hint;

    public bool TryStart(out string error)
    {
        // Counted as a fresh reader whether or not the card comes up.
        _attached = true;
        LastReadTicks = Environment.TickCount64;
        return _radio.Attach(this, out error);
    }

    public void Stop()
    {
        if (!_attached)
            return;
        _attached = false;
        _radio.Detach(this);
        lock (_copy)
            _copy.Clear();
    }

    public int Read(Span<short> dest, CancellationToken ct)
    {
        if (!_attached)
            return 0;
        return _radio.Read(this, dest, ct);
    }

    public void Write(ReadOnlySpan<short> pcm12k) => _radio.Write(this, pcm12k);

    public void CancelTx() => _radio.CancelTx(this);

    public void Dispose() => Stop();

    /// <summary>
    /// Example: with a cap of 24000, holding 23900 and getting 200 more, the 100 oldest samples are
    /// dropped.
    /// </summary>
    internal void PutCopy(ReadOnlySpan<short> pcm, int cap)
    {
        lock (_copy)
        {
            foreach (var s in pcm)
                _copy.Enqueue(s);
            while (_copy.Count > cap)
                _copy.Dequeue();        // a listener that fell behind hears what is being said, not what was
        }
    }

    internal int TakeCopy(Span<short> dest)
    {
        var n = 0;
        lock (_copy)
            while (n < dest.Length && _copy.Count > 0)
                dest[n++] = _copy.Dequeue();
        return n;
    }
}

/// <summary>Tells, once per opening, when the card gives no samples or only zeros for five seconds.</summary>
internal sealed class CardSilence
{
    public const int AfterMs = 5000;
    public const string NoSamples = "the radio's audio gives no samples for 5 s: check the sound card is the radio's, is plugged in and not used by another program";
    public const string Zeros = "the radio's audio is digital silence (all zeros) for 5 s: check Windows Settings > Privacy > Microphone lets desktop apps use it, and the card's input is not muted or at 0";

    private long _openedAt = -1;
    private long _lastSample = -1;
    private long _lastNonZero = -1;
    private bool _saidNone;
    private bool _saidZeros;

    public void Opened(long now)
    {
        _openedAt = now;
        _lastSample = _lastNonZero = -1;
        _saidNone = _saidZeros = false;
    }

    /// <summary>
    /// Each message is returned at most once per opening. A non-zero sample re-arms the zeros
    /// message, but it cannot fire again while _lastNonZero is set.
    /// </summary>
    public string? See(ReadOnlySpan<short> pcm, long now)
    {
        // Covers See being called before Opened, so the five-second window counts from the first
        // look.
        if (_openedAt < 0)
            _openedAt = now;
        if (!pcm.IsEmpty)
        {
            _lastSample = now;
            foreach (var s in pcm)
            {
                if (s != 0)
                {
                    _lastNonZero = now;
                    _saidZeros = false;
                    break;
                }
            }
            var since = _lastNonZero >= 0 ? _lastNonZero : _openedAt;
            if (!_saidZeros && _lastNonZero < 0 && now - since >= AfterMs)
            {
                _saidZeros = true;
                return Zeros;
            }
            return null;
        }
        if (!_saidNone && _lastSample < 0 && now - _openedAt >= AfterMs)
        {
            _saidNone = true;
            return NoSamples;
        }
        return null;
    }
}
