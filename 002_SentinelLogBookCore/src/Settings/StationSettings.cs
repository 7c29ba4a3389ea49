/*
 * Holds the station configuration as mutable properties with defaults, plus static metadata:
 * snake_case setting keys, the subset holding secrets, legacy aliases and UI groups. SyncPolicy
 * reads one settings instance to decide whether a sync channel may pull or push. A channel is
 * enabled only when its credentials are non-blank and its flag allows that pass. Channel names
 * outside the six handled ones are never enabled.
 */
using SentinelLogBook.Core.Sync;

namespace SentinelLogBook.Core.Settings;

public sealed class StationSettings
{
    public string UiLanguage { get; set; } = "auto";
    public string BootstrapCallsign { get; set; } = "";
    public bool StartWithWindows { get; set; } = true;
    public bool LookupEnabled { get; set; } = true;

    public string LotwUsername { get; set; } = "";
    public string LotwPassword { get; set; } = "";
    public string TqslPath { get; set; } = "";
    public string TqslLocation { get; set; } = "";
    public string TqslPassword { get; set; } = "";

    public string ClublogEmail { get; set; } = "";
    public string ClublogPassword { get; set; } = "";
    public string ClublogCallsign { get; set; } = "";
    public string ClublogApiKey { get; set; } = "";
    public string QrzUsername { get; set; } = "";
    public string QrzPassword { get; set; } = "";
    public string QrzLogbookKey { get; set; } = "";
    public string HamqthUsername { get; set; } = "";
    public string HamqthPassword { get; set; } = "";
    public string EqslUser { get; set; } = "";
    public string EqslPassword { get; set; } = "";
    public string EqslQthNickname { get; set; } = "";
    public string HrdlogCallsign { get; set; } = "";
    public string HrdlogCode { get; set; } = "";

    /// <summary>
    /// Intervals are in minutes: by default, pulls run every 10 and pushes every 60.
    /// </summary>
    public int SyncPullMinutes { get; set; } = 10;
    public int SyncPushMinutes { get; set; } = 60;
    public bool PullLotw { get; set; } = true;
    public bool PullQrz { get; set; } = true;
    public bool PullEqsl { get; set; } = true;
    public bool PullClublog { get; set; } = true;
    public bool PushLotw { get; set; } = true;
    public bool PushQrz { get; set; } = true;
    public bool PushClublog { get; set; } = true;
    public bool PushEqsl { get; set; } = true;
    /// <summary>
    /// This defaults to false, unlike the other push flags, and HamQTH has no pull flag.
    /// </summary>
    public bool PushHamqth { get; set; }

    public bool SyncFlagsHonored { get; set; }
    public bool BackupAutoEnabled { get; set; } = true;
    public int BackupAutoHours { get; set; } = 6;
    public int BackupRetentionCount { get; set; } = 14;

    public string ApiUrl { get; set; } = "http://127.0.0.1:8000";
    public string UdpListenHost { get; set; } = "0.0.0.0";
    public int UdpListenPort { get; set; } = 2333;
    public string UdpLanCidr { get; set; } = "";
    public bool UdpAllowDelete { get; set; }
    public string UdpHmacSecret { get; set; } = "";
    public bool WsjtxUdpEnabled { get; set; } = true;
    public string WsjtxUdpHost { get; set; } = "127.0.0.1";
    /// <summary>
    /// Initialised from the constant below, so it is 2237 until changed.
    /// </summary>
    public int WsjtxUdpPort { get; set; } = DefaultWsjtxUdpPort;
    public const int DefaultWsjtxUdpPort = 2237;
    public string WsjtxMulticastGroup { get; set; } = "";
    public string BackupDir { get; set; } = "data/backups";
    public bool BackupRequireSeparateDevice { get; set; }
    public string DatabaseRoot { get; set; } = "";

    public string ApiListen { get; set; } = "lan";
    public string ApiHost { get; set; } = "0.0.0.0";
    public int ApiPort { get; set; } = 8000;
    public bool StrictPortBinding { get; set; } = true;
    public string DatabaseUrl { get; set; } = "";

    public string MailPublicOrigin { get; set; } = "https://station.example";
    public string MailFrom { get; set; } = "noreply@station.example";
    public string MailAdminTo { get; set; } = "noreply@station.example";
    public string MailSmtpHost { get; set; } = "127.0.0.1";
    public int MailSmtpPort { get; set; } = 587;
    public string MailSmtpUser { get; set; } = "noreply@station.example";
    public string MailSmtpPassword { get; set; } = "";
    public string MailDockerContainer { get; set; } = "dradeno-mail";

    /// <summary>
    /// Matching ignores case, so "LOTW_PASSWORD" counts as secret. Each of the 11 entries also
    /// appears in SettingsFieldKeys, while usernames and emails are not listed.
    /// </summary>
    public static readonly HashSet<string> SecretKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "lotw_password", "tqsl_password", "clublog_password", "clublog_api_key",
        "qrz_password", "qrz_logbook_key", "hamqth_password", "eqsl_password",
        "hrdlog_code", "udp_hmac_secret", "mail_smtp_password",
    };

    /// <summary>
    /// Follows property declaration order in snake_case, with the contest keys last to match the
    /// contest properties. StartWithWindows, UdpLanCidr and SyncFlagsHonored have no entry.
    /// </summary>
    public static readonly string[] SettingsFieldKeys =
    [
        "ui_language", "bootstrap_callsign", "lookup_enabled",
        "lotw_username", "lotw_password", "tqsl_path", "tqsl_location", "tqsl_password",
        "clublog_email", "clublog_password", "clublog_callsign", "clublog_api_key",
        "qrz_username", "qrz_password", "qrz_logbook_key", "hamqth_username", "hamqth_password",
        "eqsl_user", "eqsl_password", "eqsl_qth_nickname", "hrdlog_callsign", "hrdlog_code",
        "sync_pull_minutes", "sync_push_minutes", "pull_lotw", "pull_qrz", "pull_eqsl", "pull_clublog",
        "push_lotw", "push_qrz", "push_clublog", "push_eqsl", "push_hamqth",
        "backup_auto_enabled", "backup_auto_hours", "backup_retention_count",
        "api_url", "udp_listen_host", "udp_listen_port", "udp_allow_delete", "udp_hmac_secret",
        "wsjtx_udp_enabled", "wsjtx_udp_host", "wsjtx_udp_port", "wsjtx_multicast_group",
        "backup_dir", "backup_require_separate_device",
        "database_root", "api_listen", "api_host", "api_port", "strict_port_binding", "database_url",
        "mail_public_origin", "mail_from", "mail_admin_to", "mail_smtp_host", "mail_smtp_port",
        "mail_smtp_user", "mail_smtp_password", "mail_docker_container",
        "contest_operator_name", "contest_address", "contest_club",
    ];

    public static readonly string[] LegacyKeyAliases = ["hamlog_api_url", "sentinel_api_url"];
/// <summary>
/// Each tuple is an id, a UI title and a subtitle; the ids are section names, not entries of
/// SettingsFieldKeys.
/// </summary>
public static readonly (string Id, string Title, string Subtitle)[] Groups =
[
    ("estacion", "Servidor", "Identidad de este servidor de la organización. No es la estación de un operador."),
    ("logs", "Bases de datos", "Logs separados (concurso, año, actividad)."),
    ("lotw", "LoTW / TQSL", "Cuenta LoTW y firma local con TQSL."),
    ("clublog", "Club Log", "Email registrado (nunca el indicativo), Application Password e indicativo del log. La API key de la app ya va incluida."),
    ("qrz", "QRZ.com", "XML lookup y Logbook API."),
    ("hamqth", "HamQTH", "Lookup opcional."),
    ("eqsl", "eQSL", "Usuario/contraseña para Sync."),
    ("sync", "Sincronización", "SYNC ALL recorre los canales con credenciales del usuario."),
    ("red", "Red y backups", "UDP N1MM (localhost o CIDR LAN) y copias."),
    ("avanzado", "Avanzado", "Host, puerto y base de datos."),
];

    public string ContestOperatorName { get; set; } = "";
    public string ContestAddress { get; set; } = "";
    public string ContestClub { get; set; } = "";
}
public static class SyncPolicy
{
    /// <summary>
    /// A pass other than pull or push, such as "any", is true when either direction is enabled.
    /// Channel and pass are matched case-sensitively, so "LoTW" is never enabled. Example: lotw
    /// with username and password set, PullLotw true and PushLotw false gives pull true, push false
    /// and "any" true.
    /// </summary>
    public static bool Enabled(StationSettings s, string channel, string pass)
    {
        if (pass is not ("pull" or "push"))
            return Enabled(s, channel, "pull") || Enabled(s, channel, "push");
        return HasCredentials(s, channel) && Allows(s, channel, pass);
    }

    /// <summary>
    /// hrdlog has no flags, so its credentials alone decide both directions. hamqth can only push.
    /// </summary>
    private static bool Allows(StationSettings s, string channel, string pass) => channel switch
    {
        "lotw" => pass == "pull" ? s.PullLotw : s.PushLotw,
        "qrz" => pass == "pull" ? s.PullQrz : s.PushQrz,
        "eqsl" => pass == "pull" ? s.PullEqsl : s.PushEqsl,
        "clublog" => pass == "pull" ? s.PullClublog : s.PushClublog,
        "hamqth" => pass == "push" && s.PushHamqth,
        "hrdlog" => true,
        _ => false,
    };

    /// <summary>
    /// qrz needs only the logbook key, not username or password. clublog needs an email-shaped
    /// address plus a password, and its API key is not required.
    /// </summary>
    private static bool HasCredentials(StationSettings s, string channel) => channel switch
    {
        "lotw" => Has(s.LotwUsername, s.LotwPassword),
        "qrz" => Has(s.QrzLogbookKey),
        "eqsl" => Has(s.EqslUser, s.EqslPassword),
        "clublog" => ClubLogConfigured(s),
        "hamqth" => Has(s.HamqthUsername, s.HamqthPassword),
        "hrdlog" => Has(s.HrdlogCallsign, s.HrdlogCode),
        _ => false,
    };

    private static bool ClubLogConfigured(StationSettings s) =>
        ClubLogLogin.LooksLikeEmail(s.ClublogEmail) && !string.IsNullOrWhiteSpace(s.ClublogPassword);

    /// <summary>
    /// Whitespace-only counts as missing; every given value must be non-blank.
    /// </summary>
    private static bool Has(params string[] values) => values.All(v => !string.IsNullOrWhiteSpace(v));
}
