using System.Collections.Generic;

namespace HamCommandCenter.Core;

/// <summary>
/// LoTW sync state as the log status reports it.
/// </summary>
public sealed class HamLogLotw
{
    public bool Found { get; set; }

    public bool Configured { get; set; }

    public int Pending { get; set; }

    public int Matched { get; set; }

    public int Created { get; set; }

    public bool FirstTime { get; set; }

    public string Version { get; set; } = "";
    /// <summary>
    /// Before any sync job reports in, the state reads "idle" and the other job fields are empty.
    /// </summary>
    public string JobState { get; set; } = "idle";
    public string JobPhase { get; set; } = "";
    public string JobReason { get; set; } = "";
    public string JobMode { get; set; } = "";
    public string QsoCursor { get; set; } = "";
    public string QslCursor { get; set; } = "";
    public string DownloadMode { get; set; } = "";
}

/// <summary>
/// One log database: its slug, name and kind, whether it is locked, active or
/// selected, and its QSO count when known.
/// </summary>
public sealed class HamLogDb
{
    public string Slug { get; set; } = "";

    public string Name { get; set; } = "";

    public string Kind { get; set; } = "general";

    public bool Locked { get; set; }

    public bool Active { get; set; }

    public bool Selected { get; set; }

    /// <summary>
    /// Null means the count is unknown. It does not mean zero.
    /// </summary>
    public int? QsoCount { get; set; }
}

/// <summary>Log status snapshot: reachability, active database, counts and LoTW state.</summary>
public sealed class HamLogState
{
    public bool Ok { get; set; }
    /// <summary>
    /// Starts as offline and not ok until a status check succeeds.
    /// </summary>
    public string Status { get; set; } = "offline";
    public string Station { get; set; } = "";
    public string Org { get; set; } = "";
    /// <summary>The active database's slug.</summary>
    public string LogSlug { get; set; } = "main";

    /// <summary>Active database display name.</summary>
    public string LogName { get; set; } = LogText.T("log.defaultDb");

    /// <summary>Active database kind.</summary>
    public string LogKind { get; set; } = "general";

    /// <summary>Which log host this record describes.</summary>
    public string Url { get; set; } = LogEngineHost.DefaultUrl;

    /// <summary>
    /// Count and PendingOut describe the live log. The SlotCount block below comes from the local
    /// cache.
    /// </summary>
    public int Count { get; set; }

    public int PendingOut { get; set; }

    public HamLogLotw Lotw { get; set; } = new();

    public IReadOnlyList<HamLogRow> Qsos { get; set; } = System.Array.Empty<HamLogRow>();

    /// <summary>Every log database the console may present.</summary>
    public IReadOnlyList<HamLogDb> Logs { get; set; } = System.Array.Empty<HamLogDb>();

    /// <summary>Local-cache totals, independent of the live log.</summary>
    public int SlotCount { get; set; }

    /// <summary>
    /// Award totals. They are set independently of each other.
    /// </summary>
    public int Worked { get; set; }

    public int ConfirmedLotw { get; set; }

    public int Needed { get; set; }
}
