namespace HamCommandCenter.Core.Radio;

public sealed partial class AfScopeSource
{
    /// <summary>Builds a frame from the ring, oldest sample first, and makes it the latest; null when
    /// the mode has no audio window or too little audio is in. Called under the gate.</summary>
    RfScopeFrame? TryPublishLocked()
    {
        if (_fill < 64) return null;
        var pcm = new short[_fill];
        var start = (_at - _fill + _ring.Length) % _ring.Length;
        for (var i = 0; i < _fill; i++) pcm[i] = _ring[(start + i) % _ring.Length];
        if (!AfScopeFrame.TryBuild(pcm, _dialHz, _mode, _spanHz, _pitchHz, _gen + 1, _floor, out var frame) || frame is null)
            return null;
        _gen++;
        _latest = frame;
        return frame;
    }
}
