/*
 * Declares the ActivationReason, LogStatus and RxSource enums and a clock interface exposing one
 * UtcNow property.
 */
using System;

namespace HamCommandCenter.Modules;

public enum ActivationReason
{
    Startup,
    Operator,
    Selected,
    Desk,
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
    Radio,
    RadioRecord,
}

public interface IStationClock
{
    DateTimeOffset UtcNow { get; }
}
