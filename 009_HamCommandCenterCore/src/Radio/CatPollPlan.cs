using System.Collections.Generic;

namespace HamCommandCenter.Core.Radio;

/// <summary>Dial-first tick with flag/memory reads.</summary>
public static class CatPollPlan
{
    /// <summary>Watch flags (<c>+i</c>/<c>+m</c>) every Nth tick.</summary>
    public const int WatchEvery = 25;

    /// <summary>
    /// With WatchEvery 25 this is true on ticks 1, 26, 51 and so on, and on every tick while
    /// sweeping.
    /// </summary>
    public static bool WatchDue(int tick, bool sweeping) =>
        sweeping || (tick > 0 && tick % WatchEvery == 1);

    /// <summary>
    /// RX: Hamlib STRENGTH. TX: COMP_METER, ALC, RFPOWER_METER_WATTS and SWR.
    /// Every 3rd tick adds freq (unless the scope has it) + +i +m; tick % 6 == 4 adds +v + split.
    /// </summary>
    public static IReadOnlyList<string> Commands(int tick, bool transmitting, bool haveScopeFreq)
    {
        // Ticks below 1 count as 1, so the first tick always includes the tick % 3 == 1 reads.
        if (tick < 1) tick = 1;
        var cmds = new List<string>(12) { "+t" };
        if (transmitting)
        {
            cmds.Add("+l COMP_METER");
            cmds.Add("+l ALC");
            cmds.Add("+l RFPOWER_METER_WATTS");
            cmds.Add("+l SWR");
        }
        else
        {
            cmds.Add("+l STRENGTH");
        }
        // Ticks 1, 4, 7 and so on; tick 4, 10, 16 also meet tick % 6 == 4.
        if (tick % 3 == 1)
        {
            if (!haveScopeFreq) cmds.Add("+f");
            cmds.Add("+i");
            cmds.Add("+m");
        }
        if (tick % 6 == 4)
        {
            cmds.Add("+v");
            cmds.Add(HamlibNet.GetSplit);
        }
        return cmds;
    }
}
