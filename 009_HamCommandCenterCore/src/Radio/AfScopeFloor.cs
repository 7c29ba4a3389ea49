namespace HamCommandCenter.Core.Radio;
/// <summary>
/// Slow-moving reference level, estimated from the lower fifth of the
/// magnitudes and smoothed across frames.
/// </summary>
public sealed class AfScopeFloor
{
    double _db = -90;

    public double Observe(float[] mag)
    {
        if (mag.Length < 8)
            return _db;
        var ordered = mag.ToArray();
        Array.Sort(ordered);
        // The value one fifth up the sorted list sits at noise level; strong signals barely move
        // it.
        var pick = ordered[ordered.Length / 5];
        double estimate = 20 * Math.Log10(pick + 1e-12);
        // Exponential smoothing, 10% per frame, so one frame cannot jolt the reference.
        _db = _db * 0.9 + estimate * 0.1;
        return _db;
    }
}
