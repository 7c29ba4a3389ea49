using System.ComponentModel.DataAnnotations;

namespace SentinelLogBook.Data.Entities;

/// <summary>
/// QSO table. Commonly queried fields are columns; everything else rides in Extra.
/// </summary>
public sealed class Qso
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid LogbookId { get; set; }
    public Guid? StationCallsignId { get; set; }
    public Guid? OperatorId { get; set; }
    public Guid? LocationId { get; set; }
    public Guid? ContestId { get; set; }

    /// <summary>
    /// Required; EndUtc stays null when only a start time is known.
    /// </summary>
    public DateTimeOffset StartUtc { get; set; }
    public DateTimeOffset? EndUtc { get; set; }

    // --- Indexed query path ---------------------------------------------
    [MaxLength(32)] public string StationCallsign { get; set; } = "";
    /// <summary>
    /// Denormalised call text kept beside StationCallsignId and OperatorId so queries can filter
    /// without joins.
    /// </summary>
    [MaxLength(32)] public string OperatorCall { get; set; } = "";
    [MaxLength(32)] public string ContactedCall { get; set; } = "";
    [MaxLength(32)] public string ContactedOp { get; set; } = "";

    // --- Tuning / mode --------------------------------------------------
    public long? FreqHz { get; set; }
    /// <summary>
    /// Set only for split operation; null means receive is on FreqHz.
    /// </summary>
    public long? FreqRxHz { get; set; }              // split
    [MaxLength(12)] public string Band { get; set; } = "";
    /// <summary>
    /// Pairs with FreqRxHz; empty when not split.
    /// </summary>
    [MaxLength(12)] public string BandRx { get; set; } = "";
    [MaxLength(24)] public string Mode { get; set; } = "";
    [MaxLength(24)] public string Submode { get; set; } = "";
    /// <summary>
    /// Coarse grouping used alongside the exact Mode and Submode.
    /// </summary>
    [MaxLength(12)] public string ModeGroup { get; set; } = ""; // CW/PHONE/RTTY/DIGI/OTHER

    // --- Exchange -------------------------------------------------------
    [MaxLength(16)] public string RstSent { get; set; } = "";
    [MaxLength(16)] public string RstRcvd { get; set; } = "";
    /// <summary>
    /// Tells how RstSent and RstRcvd are read: rst3 or sinpo.
    /// </summary>
    [MaxLength(8)]  public string RstKind { get; set; } = "rst3"; // rst3 | sinpo
    public double? TxPwrW { get; set; }
    public double? RxPwrW { get; set; }
    [MaxLength(16)] public string PropMode { get; set; } = "";
    [MaxLength(32)] public string SatName { get; set; } = "";
    [MaxLength(16)] public string SatMode { get; set; } = "";
    public double? DistanceKm { get; set; }
    public double? AntAz { get; set; }
    public double? AntEl { get; set; }
    /// <summary>
    /// Defaults to Y, so a contact counts as complete unless set otherwise.
    /// </summary>
    [MaxLength(8)] public string Complete { get; set; } = "Y"; // Y | N | ?

    // --- Free text --------------------------------------------------------
    public string Comment { get; set; } = "";
    [MaxLength(160)] public string Name { get; set; } = "";
    [MaxLength(160)] public string Qth { get; set; } = "";
    [MaxLength(64)]  public string QslVia { get; set; } = "";
    public string Notes { get; set; } = "";

    // --- Solar (for propagation display) --------------------------------
    public int? AIndex { get; set; }
    public int? Sfi { get; set; }

    // --- Station identity -----------------------------------------------
    public int? MyDxcc { get; set; }
    [MaxLength(12)] public string MyGrid { get; set; } = "";

    // --- Raw ADIF -------------------------------------------------------
    // Remote-station attributes live on the sidecar QsoRemote; run/contest
    // exchange lives on the optional sidecar QsoExchange.
    public Dictionary<string, string> RawAdif { get; set; } = new();

    // --- Everything else ------------------------------------------------
    [MaxLength(160)] public string IdentityKey { get; set; } = "";
    [MaxLength(24)]  public string Source { get; set; } = "api"; // adif | lotw | eqsl | api
    /// <summary>
    /// Null for contacts entered directly, which carry Source api.
    /// </summary>
    public Guid? SourceLogId { get; set; }
    public Dictionary<string, object> Extra { get; set; } = new();

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    // --- Navigation -----------------------------------------------------
    public List<QsoConfirmation> Confirmations { get; set; } = new();
    public List<QsoProgramRef> ProgramRefs { get; set; } = new();
    public QsoRemote? Remote { get; set; }
    public QsoExchange? Exchange { get; set; }
}

/// <summary>
/// Per-(QSO, service) confirmation/credit status.
/// </summary>
public sealed class QsoConfirmation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// One row per contact per Channel.
    /// </summary>
    public Guid QsoId { get; set; }

    /// <summary>lotw | eqsl | qrz | clublog | hrdlog</summary>
    [MaxLength(24)] public string Channel { get; set; } = "";

    /// <summary>Confirmation status; "none" when nothing is known.</summary>
    [MaxLength(24)] public string Status { get; set; } = "none";

    /// <summary>
    /// Each stays null until that direction has taken place.
    /// </summary>
    public DateTimeOffset? SentAt { get; set; }
    public DateTimeOffset? RcvdAt { get; set; }

    /// <summary>The service's own record id for the matched contact.</summary>
    [MaxLength(80)] public string RemoteId { get; set; } = "";

    /// <summary>Award credits granted by the service.</summary>
    public List<string> CreditGranted { get; set; } = new();

    /// <summary>
    /// Credits asked for, kept beside CreditGranted so the two lists can be compared.
    /// </summary>
    public List<string> CreditSubmitted { get; set; } = new();

    /// <summary>Full parsed record as received from the service.</summary>
    public Dictionary<string, object> Raw { get; set; } = new();

    public Qso Qso { get; set; } = null!;
}

/// <summary>
/// Award/activity program reference attached to a QSO.
/// </summary>
public sealed class QsoProgramRef
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid QsoId { get; set; }

    /// <summary>pota | wwff | sota | waj | jotw | jota | qrp | invitational | custom</summary>
    [MaxLength(16)] public string Program { get; set; } = "";

    /// <summary>sig | objective | origin | custom</summary>
    [MaxLength(16)] public string Role { get; set; } = "";

    /// <summary>
    /// Program reference code; Role says which side of the contact it belongs to.
    /// </summary>
    [MaxLength(40)] public string Ref { get; set; } = "";

    /// <summary>Per-role extras.</summary>
    public Dictionary<string, object> Extra { get; set; } = new();

    public Qso Qso { get; set; } = null!;
}

/// <summary>
/// Zero-or-one 1:1 sidecar for remote-station attributes.
/// </summary>
public sealed class QsoRemote
{
    /// <summary>
    /// Shares its key with the Qso, which is what makes the relation one-to-one.
    /// </summary>
    public Guid QsoId { get; set; }
    public int? Dxcc { get; set; }
    [MaxLength(80)] public string CountryName { get; set; } = "";
    [MaxLength(16)] public string EntityStatus { get; set; } = "";
    [MaxLength(4)] public string Cont { get; set; } = "";
    public int? Cqz { get; set; }
    public int? Ituz { get; set; }
    [MaxLength(8)] public string State { get; set; } = "";
    [MaxLength(64)] public string Cnty { get; set; } = "";
    /// <summary>
    /// A list because one contact can span several grids.
    /// </summary>
    public List<string> Gridsquare { get; set; } = new();         // multi-value
    [MaxLength(16)] public string Iota { get; set; } = "";
    public int? IotaIslandId { get; set; }
    [MaxLength(16)] public string Pfx { get; set; } = "";
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    [MaxLength(16)] public string WaeEntity { get; set; } = "";

    /// <summary>
    /// Set when remote data conflicts with local data instead of overwriting it.
    /// </summary>
    public bool ResolutionBlocked { get; set; }

    /// <summary>
    /// Where the remote entity data came from; "" when never set.
    /// </summary>
    [MaxLength(32)] public string ResolutionSource { get; set; } = "";

    public Qso Qso { get; set; } = null!;
}

/// <summary>
/// Zero-or-one per-QSO run/contest exchange sidecar.
/// </summary>
public sealed class QsoExchange
{
    /// <summary>
    /// Keyed by the Qso id in the same way as QsoRemote.
    /// </summary>
    public Guid QsoId { get; set; }
    [MaxLength(32)] public string Stx { get; set; } = "";
    [MaxLength(32)] public string Srx { get; set; } = "";
    [MaxLength(80)] public string StxString { get; set; } = "";
    [MaxLength(80)] public string SrxString { get; set; } = "";
    /// <summary>
    /// Marks a contact that stays logged but is excluded from contest scoring.
    /// </summary>
    public bool XQso { get; set; }
    public int? TransmitterId { get; set; }
    /// <summary>
    /// Non-nullable, so an exchange row with no scoring keeps zero points and zero multipliers.
    /// </summary>
    public int Points { get; set; }
    public int Multipliers { get; set; }
    public string Raw { get; set; } = "";                         // uncapped

    public Qso Qso { get; set; } = null!;
}
