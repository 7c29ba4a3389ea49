namespace HamCommandCenter.Core.Radio;

/// <summary>
/// Owns source-priority selection for the RF-space trace across the four source kinds
/// (SCU1A → CI-V → IF pan → AF-space fallback) and emits the SINGLE monotonic LATEST frame.
/// Callers keep the source/gate policy and observe only this upward-strict stream.
/// </summary>
public sealed class RfScopeHub : IRfScopeSource
{
    private readonly object _gate = new();

    /// <summary>Optional — null until the SCU1A source is wired.</summary>
    private IRfScopeSource _scu;
    private IRfScopeSource _civ;
    /// <summary>Optional — the IF pan (<see cref="IfPanScopeSource"/>), null when not wired.</summary>
    private IRfScopeSource _if;
    private IRfScopeSource _af;
    private int _gen;            // hub-assigned, monotonic across source switches
    private RfScopeFrame _latest;
    /// <summary>
    /// PER-SOURCE generation tracking. Underlying sources may reset their own generation
    /// when their dial/center changes — so the hub keys its promotion decision off (source
    /// identity, source generation) rather than off the hub's own generation. <c>_lastSrcGen</c>
    /// = the last source generation the hub promoted. The initial <c>int.MinValue</c> sentinel
    /// makes the first frame always promote.
    /// </summary>
    private IRfScopeSource _lastSrc;
    private int _lastSrcGen = int.MinValue;

    public RfScopeFrame Latest { get { lock (_gate) return PickLocked(); } }
    /// <summary>
    /// Subscriptions are discarded, so observers must poll Latest.
    /// </summary>
    public event System.Action<RfScopeFrame> Frame { add { } remove { } }

    /// <summary>Bind the source slots. Called once when the source set is wired;
    /// SCU1A and the IF pan are optional.</summary>
    public void Bind(IRfScopeSource scu, IRfScopeSource civ, IRfScopeSource af, IRfScopeSource ifPan = null)
    {
        // Rebinding resets the promotion memo so the first read after it always issues a fresh hub
        // generation.
        lock (_gate) { _scu = scu; _civ = civ; _if = ifPan; _af = af; _lastSrc = null; _lastSrcGen = int.MinValue; }
    }

    /// <summary>Attach (or replace) the SCU1A source mid-session. The hub picks by priority on
    /// every read of <see cref="Latest"/>.</summary>
    public void AttachScu(IRfScopeSource scu)
    {
        lock (_gate)
        {
            _scu = scu;
            // If the last promoted source is no longer bound to any slot, drop the
            // _lastSrc memo so promotion re-fires regardless of (identity, gen) match.
            if (_lastSrc is not null
                && !ReferenceEquals(_lastSrc, _scu)
                && !ReferenceEquals(_lastSrc, _civ)
                && !ReferenceEquals(_lastSrc, _if)
                && !ReferenceEquals(_lastSrc, _af))
            {
                _lastSrc = null;
                _lastSrcGen = int.MinValue;
            }
        }
    }

    /// <summary>Source priority — SCU1A → CI-V → IF pan → AF-space; the first source with a
    /// LATEST frame wins.</summary>
    private RfScopeFrame PickLocked()
    {
        if (TryPromote(_scu, out var promoted)) return promoted;
        if (TryPromote(_civ, out promoted)) return promoted;
        if (TryPromote(_if, out promoted)) return promoted;
        // A lower-priority source is consulted only while every higher one has no frame, so a
        // stalled higher source that still holds a frame keeps winning.
        return TryPromote(_af, out promoted) ? promoted : null;
    }

    /// <summary>Pull <paramref name="src"/>'s latest and publish it under the next hub generation
    /// unless it is the same source and source generation as the last promotion, in which case
    /// the last hub LATEST is handed back. Returns false when <paramref name="src"/> is null or
    /// has no LATEST.
    ///
    /// <para><b>Per-source gen tracking, NOT hub gen tracking.</b> The underlying sources may
    /// reset their generation counters when their dial/center changes, so source identity +
    /// source generation is the promotion key, while the hub's own generation stays a single
    /// monotonic counter for observers. A frame without a known center is promoted too; the
    /// overlay suppresses itself via <see cref="RfScopeFrame.HasCenter"/>.</para></summary>
    private bool TryPromote(IRfScopeSource src, out RfScopeFrame frame)
    {
        frame = null;
        if (src is null) return false;
        var f = src.Latest;
        if (f is null) return false;
        // Same underlying source instance AND its generation hasn't advanced — no new
        // content to promote. Hand back the last hub LATEST so the caller still observes
        // a stable source until something genuinely changes.
        if (ReferenceEquals(src, _lastSrc) && f.Generation == _lastSrcGen && _latest is not null)
        { frame = _latest; return true; }
        _lastSrc = src; _lastSrcGen = f.Generation;
        // The record copy keeps the source frame untouched and only renumbers it; _gen never
        // resets, so switching sources cannot move the hub's generation backwards.
        var next = f with { Generation = ++_gen };
        _latest = next; frame = next; return true;
    }
}
