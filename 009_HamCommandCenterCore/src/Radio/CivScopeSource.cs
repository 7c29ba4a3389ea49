namespace HamCommandCenter.Core.Radio;
/// <summary>
/// CI-V half of scope acquisition: scope data packets go through the
/// assembler and each completed frame is published.
/// </summary>
public sealed class CivScopeSource : IRfScopeSource
{
    readonly object _gate = new();
    readonly CivScopeAssembler _asm = new();
    int _gen;
    RfScopeFrame? _latest;

    public RfScopeFrame? Latest { get { lock (_gate) return _latest; } }
    public event Action<RfScopeFrame>? Frame;

    public int AmpMax { set { lock (_gate) _asm.AmpMax = value; } }

    public void PushCiv(ReadOnlySpan<byte> packet)
    {
        RfScopeFrame? frame = null;
        lock (_gate)
        {
            // The next generation is offered, but the counter only advances when a frame
            // completes.
            if (!_asm.TryPush(packet, _gen + 1, out var f))
                return;
            _gen++;
            _latest = f;
            frame = f;
        }

        if (frame is not null)
            Frame?.Invoke(frame);
    }
}
