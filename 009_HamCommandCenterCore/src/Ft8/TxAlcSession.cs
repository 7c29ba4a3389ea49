namespace HamCommandCenter.Core.Ft8;

// How a transmit session finds and holds its drive level. The profile is a property,
// not a code path.
public sealed class TxAlcProfile
{
    // When set, a changed level reaches the radio while on air; otherwise the level
    // keyed at the start of the transmission stays out until the next one.
    public bool CutOnAir { get; init; }

    // When set, ALC moving off the floor during the climb locks the level, unless
    // power is still starved below a target.
    public bool HoldNeedsQuietAlc { get; init; }

    // Larger cuts the hotter ALC reads, instead of one coarse step.
    public bool AggressiveCuts { get; init; }

    /// <summary>
    /// With aggressive cuts, ALC 0.8 drops the drive 16 levels, 0.5 drops 10, and anything lower
    /// drops 6.
    /// </summary>
    public int StepDown(double alc)
    {
        if (!AggressiveCuts) return CoarseStep;
        if (alc >= 0.7) return 16;
        if (alc >= 0.4) return 10;
        return 6;
    }

    // Drive the climb starts on, and the two step sizes.
    public int StartLevel { get; init; } = 35;
    public int CoarseStep { get; init; } = 2;
    public int FineStep { get; init; } = 1;

    // How long the carrier is measured before the climb, and how long each climb
    // step waits before it is judged, so ALC reads the new level and not the last one.
    public long MeasureMs { get; init; } = 5000;
    public long StepMs { get; init; } = 2000;

    // ALC this far above the floor counts as moving, and the climb takes the fine step.
    public double AlcMove { get; init; } = 0.06;

    // ALC that counts as hot before a floor is known, and once it is.
    public double HotAlc { get; init; } = 0.25;
    public double HoldHotAlc { get; init; } = 0.92;

    // The hard line, and the jump from where this session found the floor, so a
    // station that was hot at its starting point is not required to climb the full
    // line before it may step down.
    public double UnsafeAlc { get; init; } = 0.50;
    /// <summary>
    /// Example, Scu: a floor of 0.05 makes ALC 0.19 unsafe, well below the 0.28 hard line.
    /// </summary>
    public double FloorUnsafe { get; init; } = 0.18;

    public TxAlcProfile()
    {
    }

    public static TxAlcProfile Local { get; } = new();

    public static TxAlcProfile Scu { get; } = new()
    {
        StartLevel = 20,
        CoarseStep = 4,
        FineStep = 2,

        MeasureMs = 2500,
        StepMs = 700,

        AlcMove = 0.06,

        HotAlc = 0.18,
        HoldHotAlc = 0.32,

        UnsafeAlc = 0.28,
        FloorUnsafe = 0.14,

        CutOnAir = true,
        HoldNeedsQuietAlc = true,
        AggressiveCuts = true,
    };
}

// What a measurement that found a level is worth, as opposed to one that was restored.
public sealed class TxAlcRecall
{
    public int Level { get; init; }
    public double Power { get; init; }
    public double Target { get; init; }
}

// One session, one TX. The level, the ALC it saw, and whether that level was already
// locked; so a station that has proven itself is not dragged back by a momentary dip.
//
// Idle ticks (not transmitting) only end the on-air stretch: they must not restart
// the drive climb or erase the lock.
public sealed class TxAlcSession
{
    /// <summary>
    /// The profile's values are what the session uses; of these constants only MinLevel, MaxLevel
    /// and MinLockedPower are read.
    /// </summary>
    public const int StartLevel = 35;
    public const int MinLevel = 4;
    public const int MaxLevel = 100;
    public const int CoarseStep = 2;
    public const int FineStep = 1;
    public const long MeasureMs = 5000;
    public const long StepMs = 2000;
    /// <summary>
    /// A target or locked power under 8 is treated as unknown, and every power-based rule stays
    /// off.
    /// </summary>
    public const double MinLockedPower = 8;
    public const double AlcMove = 0.06;

    private readonly TxAlcProfile _profile;
    private int _keyedLevel;
    private Phase _phase;
    private bool _onAir;
    private long _lastTick;
    private long _measureMs;
    private long _sinceStep;
    private long _holdMs;
    private long _airMs;
    private bool _haveFloor;
    private double _floorAlc;
    private double _lateAlc;
    private double _latePower;
    private double _target;
    private double _lockedPower;
    private double _lockedTarget;
    private int _prevSafeLevel;
    private double _prevSafePower;
    private bool _searched;
    private bool _freshLock;
    private bool _actedThisTx;
    private LockWhy _lockWhy;

    public int Level { get; private set; }
    public bool Locked { get; private set; }
    public bool Settled => Locked && _searched;
    public double LockedPower => _lockedPower;
    public double LockedTarget => _lockedTarget;

    // The level the radio should be driven at now.
    public int OutputLevel
    {
        get
        {
            // Without CutOnAir the radio keeps the level keyed at the start of the transmission,
            // and a change only goes out on the next one.
            if (!_onAir || _profile.CutOnAir) return Level;
            return _keyedLevel;
        }
    }

    public TxAlcSession(int level, TxAlcProfile? profile = null, TxAlcRecall? recall = null)
    {
        _profile = profile ?? TxAlcProfile.Local;
        // A recalled level counts as searched and locked with a floor of 0, so the session holds
        // it instead of measuring again.
        if (recall != null && recall.Level >= MinLevel)
        {
            Level = Math.Clamp(recall.Level, MinLevel, MaxLevel);
            _keyedLevel = Level;
            _lockedPower = recall.Power;
            _lockedTarget = recall.Target;
            _lockWhy = LockWhy.Remembered;
            _searched = true;
            _freshLock = true;
            _haveFloor = true;
            _floorAlc = 0;
            Locked = true;
            return;
        }
        // Without a recall the drive never starts below the profile start level, e.g. level 10
        // with Local becomes 35.
        Level = Math.Clamp(Math.Max(level, _profile.StartLevel), MinLevel, MaxLevel);
        _keyedLevel = Level;
        Locked = true;
    }

    public void Note(double alc, double power, bool transmitting, double targetWatts = 0, long nowMs = long.MinValue)
    {
        if (double.IsNaN(alc) || alc < 0) alc = 0;
        if (double.IsNaN(power) || power < 0) power = 0;
        if (!double.IsNaN(targetWatts) && targetWatts > 0) _target = targetWatts;
        long now = nowMs == long.MinValue ? Environment.TickCount64 : nowMs;

        if (!transmitting)
        {
            _onAir = false;
            _actedThisTx = false;
            return;
        }

        long dt = 0;
        if (!_onAir)
        {
            _onAir = true;
            _actedThisTx = false;
            _keyedLevel = Level;
            _holdMs = 0;
            _airMs = 0;
            _lastTick = now;
        }
        else
        {
            dt = now - _lastTick;
            // A negative gap or one longer than 8 s is taken as a glitch and counts as zero time,
            // so a stale clock cannot jump a phase.
            if (dt < 0 || dt > 8000) dt = 0;
            _lastTick = now;
            _airMs += dt;
        }

        if (_phase == Phase.Hold)
        {
            Watch(dt, alc, power);
            return;
        }
        if (_phase == Phase.Measure)
        {
            Measure(dt, alc, power);
            return;
        }
        Climb(dt, alc, power);
    }

    private void Watch(long dt, double alc, double power)
    {
        _holdMs += dt;
        // Before a floor is known the low hot threshold applies; after one is known only the
        // higher hold threshold does.
        bool hot = !_haveFloor ? alc >= _profile.HotAlc : alc >= _profile.HoldHotAlc;

        if (_searched && Locked)
        {
            WatchLocked(alc, power, hot);
            return;
        }
        if (_searched && _airMs < _profile.MeasureMs) return;

        if (_freshLock)
        {
            _freshLock = false;
            // The first look after a fresh lock leaves it alone unless ALC is hot or power has
            // collapsed.
            if (!hot && !Collapsed(power)) return;
        }

        if (hot)
        {
            TrimHot(alc, power);
            return;
        }
        // Waits until MeasureMs minus one second of hold time, 4 s with Local, before judging
        // whether to climb.
        if (_holdMs < _profile.MeasureMs - 1000) return;

        if (Level >= MaxLevel && !Collapsed(power))
        {
            if (!_searched) Lock(Level, power, LockWhy.MaxDrive);
            return;
        }

        bool quiet = Quiet(alc);
        bool collapsed = Collapsed(power);
        bool knobRaised = KnobRaised();
        bool room = !_searched && quiet && (_target >= MinLockedPower ? power + 12 < _target : Level < MaxLevel);
        bool starved = QuietStarved(alc, power);

        // Quiet ALC with power within 12 of the target locks here, e.g. 40 W against a 50 W
        // target.
        if (!_searched && quiet && _target >= MinLockedPower && power + 12 >= _target)
        {
            Lock(Level, power, LockWhy.TargetPower);
            return;
        }
        if (!(collapsed || knobRaised || room || starved)) return;

        // A station already searched, or quiet above its start level, climbs from where it is;
        // otherwise the floor is measured first.
        if (_searched || quiet && Level > _profile.StartLevel)
        {
            BeginClimb();
            return;
        }
        BeginMeasure();
    }

    // A locked level is judged at most once per transmission.
    private void WatchLocked(double alc, double power, bool hotNow)
    {
        if (_airMs < _profile.MeasureMs) return;
        // A flag reset on every key-up limits a locked level to one trim or climb per
        // transmission.
        if (_actedThisTx) return;
        _actedThisTx = true;
        _freshLock = false;

        if (hotNow)
        {
            TrimHot(alc, power);
            return;
        }
        if (_lockedPower < MinLockedPower && _target >= MinLockedPower && Level < MaxLevel)
        {
            BeginClimb();
            return;
        }
        // Collapsed means under 62% of the locked power: 100 W locked, 61 W now.
        if (Collapsed(power) || KnobRaised() || QuietStarved(alc, power))
            BeginClimb();
    }

    private bool KnobRaised() =>
        _searched && _target >= MinLockedPower && _lockedTarget >= MinLockedPower && _target > _lockedTarget + 10;

    private bool QuietStarved(double alc, double power) =>
        _searched && Quiet(alc) && Level < MaxLevel && _target >= MinLockedPower && power + 12 < _target
        && (_lockedPower < MinLockedPower || power < _lockedPower * 0.75);

    private bool Quiet(double alc)
    {
        if (_haveFloor) return alc < _floorAlc + _profile.AlcMove;
        return alc < _profile.HotAlc - 0.05;
    }

    private bool Collapsed(double power) =>
        _lockedPower > MinLockedPower && power < _lockedPower * 0.62 && Level < MaxLevel;

    private void TrimHot(double alc, double power)
    {
        // A hot reading before any search restarts the measurement instead of cutting a level that
        // was never found.
        if (!_searched)
        {
            BeginMeasure();
            return;
        }
        int level = Math.Max(MinLevel, Level - _profile.StepDown(alc));
        Lock(level, power, LockWhy.CutHot);
    }

    private void Measure(long dt, double alc, double power)
    {
        // The level is held at the start level throughout the measurement, whatever happened
        // before.
        Level = _profile.StartLevel;
        _measureMs += dt;
        if (_measureMs < _profile.StepMs) return;

        // The floor is the lowest ALC seen after the first StepMs, so the first readings after
        // keying up are left out.
        if (!_haveFloor || alc < _floorAlc) _floorAlc = alc;
        _haveFloor = true;
        _lateAlc = alc;
        _latePower = power;
        if (_measureMs < _profile.MeasureMs) return;

        _phase = Phase.Climb;
        _sinceStep = 0;
        _prevSafeLevel = 0;
        Decide(_lateAlc, _latePower);
    }

    private void Climb(long dt, double alc, double power)
    {
        _sinceStep += dt;
        if (_sinceStep < _profile.StepMs) return;
        _sinceStep = 0;
        Decide(alc, power);
    }

    private void Decide(double alc, double power)
    {
        bool moving = Moving(alc);
        bool nearTarget = _target >= MinLockedPower && power + 12 >= _target;
        bool atTarget = _target >= MinLockedPower && power + 4 >= _target;
        bool rising = power > _latePower + 2;
        int step = moving || nearTarget ? _profile.FineStep : _profile.CoarseStep;

        if (Unsafe(alc))
        {
            // Going unsafe right after a safe step locks back at that last safe level and its
            // power instead of cutting further.
            if (_prevSafeLevel >= MinLevel && _prevSafeLevel < Level)
            {
                Lock(_prevSafeLevel, _prevSafePower, LockWhy.CutHot);
                return;
            }
            Level = Math.Max(MinLevel, Level - _profile.StepDown(alc));
            _latePower = power;
            return;
        }

        _prevSafeLevel = Level;
        _prevSafePower = power;

        if (_profile.HoldNeedsQuietAlc && moving)
        {
            if (atTarget || !rising)
            {
                // A power reading under 8 W with a real target keeps climbing even with moving
                // ALC, since no usable output is present yet.
                if (_target >= MinLockedPower && power < MinLockedPower && Level < MaxLevel)
                {
                    _latePower = power;
                    Level = Math.Min(MaxLevel, Level + step);
                    return;
                }
                Lock(Level, power, LockWhy.AlcTick);
                _latePower = power;
                return;
            }
        }

        if (atTarget)
        {
            Lock(Level, power, LockWhy.TargetPower);
            _latePower = power;
            return;
        }
        if (Level >= MaxLevel)
        {
            Lock(Level, power, LockWhy.MaxDrive);
            _latePower = power;
            return;
        }

        _latePower = power;
        Level = Math.Min(MaxLevel, Level + step);
    }

    private void BeginMeasure()
    {
        _phase = Phase.Measure;
        _measureMs = 0;
        _sinceStep = 0;
        _haveFloor = false;
        // Starting at 1 means the first floor reading always replaces it.
        _floorAlc = 1;
        _prevSafeLevel = 0;
        _freshLock = false;
        _lockWhy = LockWhy.None;
        Locked = false;
        Level = _profile.StartLevel;
    }

    private void BeginClimb()
    {
        _phase = Phase.Climb;
        _sinceStep = 0;
        _freshLock = false;
        Locked = false;
    }

    private void Lock(int level, double power, LockWhy why)
    {
        Level = Math.Clamp(level, MinLevel, MaxLevel);
        _lockedPower = power;
        _lockedTarget = _target;
        _lockWhy = why;
        _searched = true;
        _freshLock = true;
        _actedThisTx = true;
        _phase = Phase.Hold;
        Locked = true;
    }

    private bool Moving(double alc) => _haveFloor && alc >= _floorAlc + _profile.AlcMove;

    private bool Unsafe(double alc) =>
        alc >= _profile.UnsafeAlc || _haveFloor && alc >= _floorAlc + _profile.FloorUnsafe;

    // Why the last lock stopped here: one event, one cause.
    private enum LockWhy
    {
        None,
        AlcTick,
        TargetPower,
        MaxDrive,
        CutHot,
        Remembered,
    }

    private enum Phase
    {
        Hold,
        Measure,
        Climb,
    }
}

public static class TxAlcScale
{
    public static double PowerPercent(double meter, bool watts, double fullScaleWatts)
    {
        if (double.IsNaN(meter) || meter < 0) return 0;
        if (!watts) return meter * 100;
        double full = fullScaleWatts > 1 ? fullScaleWatts : 100;
        return meter / full * 100;
    }

    // Target as a percentage of full transmit power.
    public static double TargetPercent(double rfPower)
    {
        if (double.IsNaN(rfPower) || rfPower <= 0) return 0;
        return Math.Clamp(rfPower, 0.0, 1.0) * 100.0;
    }
}
