/*
 * Holds every setting for reaching a radio: local serial CAT with a listen address and port,
 * remote SCU or Icom doors, an RTL-SDR receiver, a panadapter, and an ATR/rotor endpoint.
 * FromStore and ToStore map these properties to and from a SettingsStore under "rig." keys.
 * FromStore reads each key with a default and repairs blank or out-of-range values, while ToStore
 * writes every key back with similar fallbacks. Computed properties derive the active transport:
 * Wants* needs the chosen link plus a host, Uses* also needs the matching On flag, and
 * UsesRemoteDoor gates the panadapter. Serial settings are stored as indexes and converted to real
 * values when read.
 */
using System.Globalization;
using System.IO.Ports;
using System.Linq;

namespace HamCommandCenter.Core.Radio;

public sealed class RigSettings
{
    /// <summary>
    /// Only ReadInt and ReadBool prepend this; the other reads spell out full keys.
    /// </summary>
    private const string Prefix = "rig.";

    public string RigTypeName { get; set; } = "NONE";
    public int HamlibModelId { get; set; }
    public int ListenPort { get; set; }
    public string ListenAddress { get; set; } = "127.0.0.1";
    public int CivAddress { get; set; }
    public int Port { get; set; }
    public string? PortName { get; set; }

    /// <summary>Separate PTT port while CAT stays on its own port.</summary>
    public string? PttPortName { get; set; }
    /// <summary>
    /// Index into BaudRates; the default 6 is 9600 baud.
    /// </summary>
    public int BaudRateIndex { get; set; } = 6;
    /// <summary>
    /// DataBits adds 5, so the default index 3 means 8 data bits.
    /// </summary>
    public int DataBitsIndex { get; set; } = 3;
    public int ParityIndex { get; set; }
    public int StopBitsIndex { get; set; }
    public int RtsMode { get; set; } = 1;
    public int DtrMode { get; set; } = 1;
    public string PttType { get; set; } = "RIG";
    public int Retry { get; set; }
    public int WriteDelayMs { get; set; }
    public int PostWriteDelayMs { get; set; }
    public bool AutoPowerOn { get; set; }
    public bool BindAllInterfaces { get; set; }
    public int PollMs { get; set; } = 500;
    public int TimeoutMs { get; set; } = 4000;

    /// <summary>Data-mode override: "auto", else an explicit mode name ("USB-D", "PKTUSB"…).</summary>
    public string DigiCat { get; set; } = "auto";

    /// <summary>"direct" = CAT on this computer · "scu" = SCU door · "icom" = Icom CI-V door · "sdr" = RTL-SDR.</summary>
    public string Link { get; set; } = "direct";

    public int SdrIndex { get; set; }
    public int SdrPpm { get; set; }
    /// <summary>
    /// FromStore clamps this to -1..600; -1 is the default.
    /// </summary>
    public int SdrGain { get; set; } = -1;
    public bool SdrAgc { get; set; }
    public bool SdrBiasT { get; set; }
    public bool PanOn { get; set; }
    /// <summary>Radio IF in Hz for the panadapter.</summary>
    public long PanIfHz { get; set; }
    /// <summary>
    /// FromStore treats any stored value other than "0" as true, including a missing key.
    /// </summary>
    public bool PanInverted { get; set; } = true;
    public int PanSdrIndex { get; set; }

    /// <summary>
    /// Keeps only the digit characters and then parses them, so "455,000" becomes 455000 and is
    /// accepted, while "10.7" becomes 107 and returns 0. Accepted values run from 100 kHz to 1.8
    /// GHz.
    /// </summary>
    public static long ParseIfHz(string text) =>
        long.TryParse(new string((text ?? "").Where(char.IsDigit).ToArray()), NumberStyles.None, CultureInfo.InvariantCulture, out var hz)
        && hz >= 100_000 && hz <= 1_800_000_000 ? hz : 0;

    /// <summary>
    /// Requires an IF of at least 100 kHz, and it is off whenever an SCU door, an Icom door or the
    /// SDR link is in use.
    /// </summary>
    public bool UsesPanadapter => PanOn && PanIfHz >= 100_000 && !UsesRemoteDoor;

    /// <summary>
    /// FromStore falls back to this default when the stored frequency fails Geo.IsReceivableHz;
    /// negative stored values are raised to 0 before that check.
    /// </summary>
    public long SdrHz { get; set; } = 14_200_000;
    public string SdrMode { get; set; } = "USB";
    public int SdrWidth { get; set; }

    public string ScuHost { get; set; } = "";
    /// <summary>SCU door TCP port; 8765 is rejected on load.</summary>
    public int ScuPort { get; set; } = 50000;
    public string ScuToken { get; set; } = "";
    public string ScuUser { get; set; } = "hccdesk";
    public string ScuPass { get; set; } = "PLACEHOLDER_PASSWORD";
    public string IcomHost { get; set; } = "";
    public int IcomPort { get; set; } = 50101;
    public string IcomUser { get; set; } = "hccdesk";
    public string IcomPass { get; set; } = "PLACEHOLDER_PASSWORD";
    /// <summary>
    /// Kept as an IcomRadios key; both FromStore and ToStore pass it through IcomRadios.Find.
    /// </summary>
    public string IcomModel { get; set; } = "7300";

    /// <summary>Whether a configured SCU door is used.</summary>
    public bool ScuOn { get; set; } = true;
    /// <summary>
    /// UsesIcom requires this flag as well as WantsIcom.
    /// </summary>
    public bool IcomOn { get; set; } = true;
    public string CivProxyPath { get; set; } = "";

    public string AtrHost { get; set; } = "";
    public int AtrPort { get; set; } = 60001;
    public bool AtrOn { get; set; }
    public bool RotorOn { get; set; }

    /// <summary>
    /// Requires both the flag and a non-blank host.
    /// </summary>
    public bool UsesAtr => AtrOn && !string.IsNullOrWhiteSpace(AtrHost);
    /// <summary>
    /// A port that is not positive falls back to 60001 before ScuLink.ParseEndpoint sees it.
    /// </summary>
    public (string Host, int Port) AtrEndpoint => ScuLink.ParseEndpoint(AtrHost, AtrPort > 0 ? AtrPort : 60001);

    /// <summary>Remote door chosen and a host set.</summary>
    public bool WantsScu => Link.Equals("scu", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(ScuHost);
    public bool WantsIcom => Link.Equals("icom", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(IcomHost);
    /// <summary>
    /// ToStore saves the link from WantsScu and WantsIcom, so switching ScuOn or IcomOn off still
    /// keeps the door link saved.
    /// </summary>
    public bool UsesScu => WantsScu && ScuOn;
    public bool UsesIcom => WantsIcom && IcomOn;
    public bool UsesSdr => Link.Equals("sdr", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// SDR counts as a remote door even though it needs no host.
    /// </summary>
    public bool UsesRemoteDoor => UsesScu || UsesIcom || UsesSdr;
    public (string Host, int Port) ScuEndpoint => ScuLink.ParseEndpoint(ScuHost, ScuPort > 0 ? ScuPort : 50000);
    public (string Host, int Port) IcomEndpoint => ScuLink.ParseEndpoint(IcomHost, IcomPort > 0 ? IcomPort : 50101);

    /// <summary>
    /// The stored value is the position in this array, so inserting or reordering rates changes the
    /// meaning of saved settings.
    /// </summary>
    public static readonly int[] BaudRates =
        [110, 300, 600, 1200, 2400, 4800, 9600, 14400, 19200, 38400, 56000, 57600, 115200, 128000, 256000];

    public int BaudRate => IndexToBaud(BaudRateIndex);
    public int DataBits => DataBitsIndex + 5;
    /// <summary>
    /// Clamping to 0..4 keeps the cast within Parity.None through Parity.Space; for example, 7
    /// becomes Space.
    /// </summary>
    public Parity Parity => (Parity)Math.Clamp(ParityIndex, 0, 4);

    /// <summary>
    /// Index 0 and any unknown index give One, and StopBits.None is never produced.
    /// </summary>
    public StopBits StopBits => StopBitsIndex switch
    {
        1 => StopBits.OnePointFive,
        2 => StopBits.Two,
        _ => StopBits.One,
    };

    /// <summary>
    /// An explicit port name wins; otherwise the name comes from the COM number in Port.
    /// </summary>
    public string ResolvedPortName =>
        !string.IsNullOrWhiteSpace(PortName)
            ? PortName!
            : SerialPorts.FromComNumber(Port);

    public int ResolvedListenPort()
    {
        // A zero or negative ListenPort resolves to 4532.
        return ListenPort <= 0 ? 4532 : ListenPort;
    }

    public string ResolvedListenAddress => BindAllInterfaces || IsWildcard(ListenAddress)
        ? "0.0.0.0"
        : (string.IsNullOrWhiteSpace(ListenAddress) ? "127.0.0.1" : ListenAddress.Trim());

    /// <summary>
    /// A wildcard bind address is not a connect target, so clients are sent to loopback instead.
    /// </summary>
    public string ConnectHost => IsWildcard(ResolvedListenAddress) ? "127.0.0.1" : ResolvedListenAddress;
    /// <summary>
    /// Either a positive model id or a type name other than NONE counts as configured.
    /// </summary>
    public bool IsConfigured => HamlibModelId > 0 || (!string.IsNullOrWhiteSpace(RigTypeName) && !RigTypeName.Equals("NONE", StringComparison.OrdinalIgnoreCase));

    public void FromStore(SettingsStore store)
    {
        // ListenPort and Port default to their current values, so a missing key keeps what the
        // object already held; other keys reset to fixed defaults.
        RigTypeName = store.Get("rig.rigType", "NONE");
        HamlibModelId = ReadInt(store, "hamlibModel", 0);
        ListenPort = ReadInt(store, "listenPort", ListenPort);
        ListenAddress = store.Get("rig.listenAddress", "127.0.0.1");
        if (string.IsNullOrWhiteSpace(ListenAddress))
            ListenAddress = "127.0.0.1";
        CivAddress = ReadInt(store, "civAddress", 0);
        Port = ReadInt(store, "port", Port);
        PortName = store.Get("rig.portName", "");
        if (string.IsNullOrWhiteSpace(PortName))
            PortName = null;
        PttPortName = store.Get("rig.pttPortName", "");
        if (string.IsNullOrWhiteSpace(PttPortName))
            PttPortName = null;
        BaudRateIndex = ReadInt(store, "baudRate", 6);
        DataBitsIndex = ReadInt(store, "dataBits", 3);
        ParityIndex = ReadInt(store, "parity", 0);
        StopBitsIndex = ReadInt(store, "stopBits", 0);
        RtsMode = ReadInt(store, "rtsMode", 1);
        DtrMode = ReadInt(store, "dtrMode", 1);
        PttType = store.Get("rig.pttType", "RIG");
        if (string.IsNullOrWhiteSpace(PttType))
            PttType = "RIG";
        Retry = ReadInt(store, "retry", 0);
        WriteDelayMs = ReadInt(store, "writeDelayMs", 0);
        PostWriteDelayMs = ReadInt(store, "postWriteDelayMs", 0);
        AutoPowerOn = ReadBool(store, "autoPowerOn");
        // ListenAddress is read above, so a saved wildcard address turns bind-all on even if the
        // bindAll key is "0".
        BindAllInterfaces = ReadBool(store, "bindAll") || IsWildcard(ListenAddress);
        PollMs = ReadInt(store, "pollMs", 500);
        TimeoutMs = ReadInt(store, "timeoutMs", 4000);
        DigiCat = RigDataCapability.NormalizeOverride(store.Get("rig.digiCat", "auto"));
        // Unknown links become "direct". Known links keep their stored case, for example "SCU",
        // and later checks ignore case.
        Link = store.Get("rig.link", "direct");
        if (!Link.Equals("scu", StringComparison.OrdinalIgnoreCase)
            && !Link.Equals("icom", StringComparison.OrdinalIgnoreCase)
            && !Link.Equals("sdr", StringComparison.OrdinalIgnoreCase))
            Link = "direct";
        // Negative device indexes are raised to 0.
        SdrIndex = Math.Max(0, ReadInt(store, "sdrIndex", 0));
        SdrPpm = Math.Clamp(ReadInt(store, "sdrPpm", 0), -200, 200);
        PanOn = ReadBool(store, "panOn");
        // Any positive number is accepted here, unlike ParseIfHz; UsesPanadapter still needs at
        // least 100 kHz.
        PanIfHz = long.TryParse(store.Get("rig.panIfHz", ""), out var pif) && pif > 0 ? pif : 0;
        PanInverted = store.Get("rig.panInverted", "1") != "0";
        PanSdrIndex = Math.Max(0, ReadInt(store, "panSdrIndex", 0));
        SdrGain = Math.Clamp(ReadInt(store, "sdrGain", -1), -1, 600);
        SdrAgc = ReadBool(store, "sdrAgc");
        SdrBiasT = ReadBool(store, "sdrBiasT");
        SdrHz = long.TryParse(store.Get("rig.sdrHz", ""), out var hz) && Geo.IsReceivableHz((ulong)Math.Max(0L, hz)) ? hz : 14_200_000;
        // Only an empty mode falls back to USB; a whitespace-only mode is kept.
        SdrMode = store.Get("rig.sdrMode", "USB") is { Length: > 0 } m ? m : "USB";
        SdrWidth = Math.Clamp(ReadInt(store, "sdrWidth", 0), 0, 200_000);
        ScuHost = store.Get("rig.scuHost", "");
        ScuPort = ReadInt(store, "scuPort", 50000);
        // Ports outside 1..65535, and port 8765, revert to 50000.
        if (ScuPort is <= 0 or > 65535 or 8765)
            ScuPort = 50000;
        ScuToken = store.Get("rig.scuToken", "");
        ScuUser = store.Get("rig.scuUser", "hccdesk");
        if (string.IsNullOrWhiteSpace(ScuUser))
            ScuUser = "hccdesk";
        ScuPass = store.Get("rig.scuPass", "PLACEHOLDER_PASSWORD");
        if (string.IsNullOrWhiteSpace(ScuPass))
            ScuPass = "PLACEHOLDER_PASSWORD";
        IcomHost = store.Get("rig.icomHost", "");
        IcomPort = ReadInt(store, "icomPort", 50101);
        if (IcomPort is <= 0 or > 65535)
            IcomPort = 50101;
        IcomUser = store.Get("rig.icomUser", "hccdesk");
        if (string.IsNullOrWhiteSpace(IcomUser))
            IcomUser = "hccdesk";
        IcomPass = store.Get("rig.icomPass", "PLACEHOLDER_PASSWORD");
        if (string.IsNullOrWhiteSpace(IcomPass))
            IcomPass = "PLACEHOLDER_PASSWORD";
        // An unrecognized Icom model is normalized to whatever key IcomRadios.Find returns.
        IcomModel = IcomRadios.Find(store.Get("rig.icomModel", "7300")).Key;
        AtrOn = ReadBool(store, "atrOn");
        RotorOn = ReadBool(store, "rotorOn");
        AtrHost = store.Get("rig.atrHost", "");
        AtrPort = ReadInt(store, "atrPort", 60001);
        if (AtrPort is <= 0 or > 65535)
            AtrPort = 60001;
    }

    /// <summary>
    /// Writes every key, overwriting whatever the store held.
    /// </summary>
    public void ToStore(SettingsStore store)
    {
        store.Set("rig.rigType", RigTypeName);
        store.Set("rig.hamlibModel", HamlibModelId.ToString());
        store.Set("rig.listenPort", ListenPort.ToString());
        store.Set("rig.listenAddress", ListenAddress);
        store.Set("rig.civAddress", CivAddress.ToString());
        store.Set("rig.port", Port.ToString());
        store.Set("rig.portName", PortName ?? "");
        store.Set("rig.pttPortName", PttPortName ?? "");
        store.Set("rig.baudRate", BaudRateIndex.ToString());
        store.Set("rig.dataBits", DataBitsIndex.ToString());
        store.Set("rig.parity", ParityIndex.ToString());
        store.Set("rig.stopBits", StopBitsIndex.ToString());
        store.Set("rig.rtsMode", RtsMode.ToString());
        store.Set("rig.dtrMode", DtrMode.ToString());
        store.Set("rig.pttType", PttType);
        store.Set("rig.retry", Retry.ToString());
        store.Set("rig.writeDelayMs", WriteDelayMs.ToString());
        store.Set("rig.postWriteDelayMs", PostWriteDelayMs.ToString());
        store.Set("rig.autoPowerOn", AutoPowerOn ? "1" : "0");
        store.Set("rig.bindAll", BindAllInterfaces ? "1" : "0");
        store.Set("rig.pollMs", PollMs.ToString());
        store.Set("rig.timeoutMs", TimeoutMs.ToString());
        store.Set("rig.digiCat", RigDataCapability.NormalizeOverride(DigiCat));
        // The link is saved from Wants*, so an scu or icom link with no host is saved as "direct".
        // For example, Link "icom" with an empty IcomHost reloads as direct.
        store.Set("rig.link", WantsScu ? "scu" : WantsIcom ? "icom" : UsesSdr ? "sdr" : "direct");
        store.Set("rig.sdrIndex", SdrIndex.ToString());
        store.Set("rig.sdrPpm", SdrPpm.ToString());
        store.Set("rig.panOn", PanOn ? "1" : "0");
        // A zero IF is saved as blank, which FromStore reads back as 0.
        store.Set("rig.panIfHz", PanIfHz > 0 ? PanIfHz.ToString(CultureInfo.InvariantCulture) : "");
        store.Set("rig.panInverted", PanInverted ? "1" : "0");
        store.Set("rig.panSdrIndex", PanSdrIndex.ToString());
        store.Set("rig.sdrGain", SdrGain.ToString());
        store.Set("rig.sdrAgc", SdrAgc ? "1" : "0");
        store.Set("rig.sdrBiasT", SdrBiasT ? "1" : "0");
        store.Set("rig.sdrHz", SdrHz.ToString());
        store.Set("rig.sdrMode", SdrMode ?? "USB");
        store.Set("rig.sdrWidth", SdrWidth.ToString());
        store.Set("rig.scuHost", ScuHost ?? "");
        // Only non-positive ports are replaced here; FromStore applies the full range check on the
        // next load.
        store.Set("rig.scuPort", (ScuPort > 0 ? ScuPort : 50000).ToString());
        store.Set("rig.scuToken", ScuToken ?? "");
        store.Set("rig.scuUser", string.IsNullOrWhiteSpace(ScuUser) ? "hccdesk" : ScuUser);
        store.Set("rig.scuPass", string.IsNullOrWhiteSpace(ScuPass) ? "PLACEHOLDER_PASSWORD" : ScuPass);
        store.Set("rig.icomHost", IcomHost ?? "");
        store.Set("rig.icomPort", (IcomPort > 0 ? IcomPort : 50101).ToString());
        store.Set("rig.icomUser", string.IsNullOrWhiteSpace(IcomUser) ? "hccdesk" : IcomUser);
        store.Set("rig.icomPass", string.IsNullOrWhiteSpace(IcomPass) ? "PLACEHOLDER_PASSWORD" : IcomPass);
        store.Set("rig.icomModel", IcomRadios.Find(IcomModel).Key);
        store.Set("rig.atrOn", AtrOn ? "1" : "0");
        store.Set("rig.rotorOn", RotorOn ? "1" : "0");
        store.Set("rig.atrHost", AtrHost ?? "");
        // When ATR is in use, a positive port from AtrEndpoint is saved in place of AtrPort.
        var atrPort = AtrPort > 0 ? AtrPort : 60001;
        if (UsesAtr)
        {
            var ep = AtrEndpoint;
            if (ep.Port > 0)
                atrPort = ep.Port;
        }
        store.Set("rig.atrPort", atrPort.ToString());
    }

    public static int BaudToIndex(int baud)
    {
        // An unlisted rate falls back to index 6 (9600). For example, 4800 gives 5 and 250000
        // gives 6.
        var index = Array.IndexOf(BaudRates, baud);
        return index < 0 ? 6 : index;
    }

    public static int IndexToBaud(int index)
    {
        // An out-of-range index gives 9600, which matches BaudToIndex's fallback slot.
        return index >= 0 && index < BaudRates.Length ? BaudRates[index] : 9600;
    }

    private static bool IsWildcard(string address) =>
        address == "0.0.0.0" || address == "::" || address == "*";

    private static int ReadInt(SettingsStore store, string key, int fallback) =>
        !int.TryParse(store.Get(Prefix + key, fallback.ToString()), out var value) ? fallback : value;

    private static bool ReadBool(SettingsStore store, string key)
    {
        var raw = store.Get(Prefix + key, "0");
        // Only "1", "true" and "True" count as true, so "TRUE" or "yes" read as false.
        return raw == "1" || raw == "true" || raw == "True";
    }
}
