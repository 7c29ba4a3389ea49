namespace HamCommandCenter.Core.Radio;

/// <summary>
/// Bridges an IC-746 48 kHz IF fill + the DIAL into the LATEST <see cref="RfScopeFrame"/>. With
/// <see cref="PassbandCentred"/> set, the pan centres at <c>dial + <see cref="Ic746IfPan.CenterOffsetHz"/></c>;
/// otherwise at the dial.
///
/// <para><see cref="NoteSpectrum"/> stores the fill and reprojects it at the LATEST dial; <see cref="NoteDial"/>
/// reprojects the stored fill, so tuning repositions the pan immediately.</para>
/// </summary>
public sealed class IfPanScopeSource : IRfScopeSource
{
    private readonly object _gate = new();
    private readonly byte[] _if = new byte[Ic746IfPan.Bins];
    private uint _dial;
    private int _offset;
    private bool _have;
    private int _gen;
    private RfScopeFrame _latest;
    public RfScopeFrame Latest { get { lock (_gate) return _latest; } }
    public event System.Action<RfScopeFrame> Frame;

    /// <summary>When set (the default), the pan is centred on the mode's passband rather than on the dial.</summary>
    public bool PassbandCentred { get; set; } = true;

    /// <summary>The pan's RF centre — dial plus offset, or 0 with no valid dial.</summary>
    public long RfCenterHz { get { lock (_gate) return AfScopeFrame.DialOk(_dial) ? System.Math.Max(0L, _dial + _offset) : 0L; } }

    /// <summary>The session dial + mode. An invalid dial is ignored and keeps the last center rather
    /// than producing a false zero-frequency frame.</summary>
    public void NoteDial(uint dialHz, string mode = null)
    {
        if (!AfScopeFrame.DialOk(dialHz)) return;
        // The offset is computed outside the lock; only the state swap and the republish are
        // guarded.
        int off = PassbandCentred ? Ic746IfPan.CenterOffsetHz(mode) : 0; RfScopeFrame out_ = null;
        lock (_gate)
        {
            // An unchanged dial and offset returns early, so repeated reports raise no extra Frame
            // events.
            if (_dial == dialHz && _offset == off) return;
            _dial = dialHz; _offset = off; out_ = Publish();
        }
        // Frame is raised outside the lock so a handler cannot deadlock against Latest.
        if (out_ is not null) Frame?.Invoke(out_);
    }

    /// <param name="lowIfFirst">The 850 LEVELS, LOW IF FIRST, as <see cref="Ic746IfPan.TryLevels"/> yields them;
    /// <see cref="Ic746IfPan.Frame"/> reverses them into the pan's order.</param>
    public void NoteSpectrum(System.ReadOnlySpan<byte> lowIfFirst)
    {
        RfScopeFrame out_;
        lock (_gate)
        {
            int n = System.Math.Min(_if.Length, lowIfFirst.Length);
            // A short fill still copies what it has but clears _have, so no frame is built from a
            // partial buffer.
            lowIfFirst.Slice(0, n).CopyTo(_if); _have = n == _if.Length;
            out_ = Publish();
        }
        if (out_ is not null) Frame?.Invoke(out_);
    }

    /// <summary>
    /// _dial and _offset survive Clear, so the next full fill publishes at the last dial.
    /// </summary>
    public void Clear() { lock (_gate) { _have = false; _latest = null; } }

    /// <summary>→ LATEST.</summary>
    private RfScopeFrame Publish() => AfScopeFrame.DialOk(_dial) && _have
        ? _latest = Ic746IfPan.Frame(_dial, _if, ++_gen, _offset) : _latest;
}
