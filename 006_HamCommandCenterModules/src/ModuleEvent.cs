using System;

namespace HamCommandCenter.Modules;

public enum ActivationReason
{
    Startup,
    Operator,
}

public enum LogStatus
{
    Written,
    Queued,
    Duplicate,
    Off,
    Failed,
}

public enum RxSource
{
    Tee,
    Read,
    Tail,
}

public interface IStationClock
{
    DateTimeOffset UtcNow { get; }
}
