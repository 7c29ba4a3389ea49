using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace HamCommandCenter.Core.Radio;

public sealed class SerialPortInfo
{
    /// <summary>Port name for SerialPort / OpenPort (e.g. <c>COM5</c>, <c>/dev/ttyUSB0</c>, <c>/dev/cu.usbserial-xxx</c>).</summary>
    public string Name { get; init; } = "";

    /// <summary>Windows PnP caption when available (e.g. "Silicon Labs CP210x USB to UART Bridge (COM5)").</summary>
    public string Caption { get; init; } = "";

    public SerialPortRole Role { get; init; }

    /// <summary>Friendly label shown in the combo when one is set.</summary>
    public string? Label { get; init; }

    /// <summary>What the combo box shows: the friendly label when one exists,
    /// otherwise the port name with an Enhanced/Standard tag.</summary>
    public string Display => !string.IsNullOrWhiteSpace(Label) ? Label! : Role switch
    {
        SerialPortRole.Enhanced => Name + " · Enhanced",
        SerialPortRole.Standard => Name + " · Standard",
        _ => Name
    };

    public override string ToString() => Display;
}

public static class SerialPorts
{
    /// <summary>
    /// True when the named serial port is currently attached; false when
    /// nothing is named.
    /// </summary>
    public static bool IsPresent(string? name)
    {
        // Null, empty or blank names are never present.
        if (string.IsNullOrWhiteSpace(name))
            return false;
        var want = Normalize(name);
        foreach (var p in List())
            if (string.Equals(Normalize(p), want, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Trims the name and strips the <c>\\.\</c> device prefix, so
    /// <c>\\.\COM5</c> and <c>COM5</c> are one entry.
    /// </summary>
    public static string Normalize(string? name)
    {
        var n = (name ?? "").Trim();
        // Only the exact prefix is stripped, and only once; case matters here.
        if (n.StartsWith(@"\\.\", StringComparison.Ordinal)) return n[4..];
        return n;
    }
    public static IReadOnlyList<string> List()
    {
        var set = new List<string>();

        try
        {
            // On Windows this is the only source of names; a failure leaves the list empty and no
            // error reaches the caller.
            set.AddRange(System.IO.Ports.SerialPort.GetPortNames());
        }
        catch
        {
            // Registry access denied or driver quirks.
        }

        // Linux and macOS also scan /dev, because GetPortNames can miss USB adapters.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            set.AddRange(DiscoverUnixDevices("/dev", DefaultUnixPatterns()));

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // Every tty.* is mapped to its cu.* twin before filtering, so the pair becomes one
            // entry after Distinct. Names outside /dev pass through unchanged.
            set = set.Select(PreferMacCallout)
                .Where(p => !p.StartsWith("/dev/", StringComparison.Ordinal)
                    || IsMacCalloutName(Path.GetFileName(p)))
                .ToList();
        }

        // Distinct is ordinal, so names differing only in case stay separate here, while IsPresent
        // compares them case-insensitively.
        return set
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(NameOrder)
            .ToList();
    }

    public static string[] DefaultUnixPatterns()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return
            [
                "cu.usb*",
                "cu.wchusbserial*",
                "cu.SLAB_USBtoUART*",
                "cu.Repleo*"
            ];
        }

        return
        [
            // Linux USB-UART (FT232 / CP210x / PL2303 / CH340).
            "ttyUSB*",
            "ttyACM*"
        ];
    }

    /// <summary>
    /// Scan a device directory for cross-platform serial nodes
    /// (Linux <c>/dev/ttyUSB*</c>, macOS <c>/dev/cu.usb*</c>). Exposed so tests
    /// can exercise a fake device directory instead of the real <c>/dev</c>.
    /// </summary>
    public static IReadOnlyList<string> DiscoverUnixDevices(string deviceDir, params string[] patterns)
    {
        // A missing directory or no patterns gives an empty list instead of an exception.
        if (string.IsNullOrWhiteSpace(deviceDir) || !Directory.Exists(deviceDir) || patterns.Length == 0)
            return [];

        var paths = new List<string>();
        foreach (var pattern in patterns)
        {
            if (string.IsNullOrWhiteSpace(pattern))
                continue;

            try
            {
                // Directory.GetFiles returns full paths under deviceDir, and one name may match
                // several patterns; List removes the repeats.
                paths.AddRange(Directory.GetFiles(deviceDir, pattern));
            }
            catch
            {
                // A bad pattern or permissions on one path should not hide other ports.
            }
        }

        return paths;
    }

    /// <summary>Like List(), but keeps <paramref name="current"/> as the first choice when set.</summary>
    public static IReadOnlyList<string> ListPreferring(string current)
    {
        var ports = List().ToList();
        if (string.IsNullOrWhiteSpace(current))
            return ports;

        // The match is case-insensitive but skips Normalize, unlike ListDetailedPreferring.
        if (ports.Any(p => string.Equals(p, current, StringComparison.OrdinalIgnoreCase)))
            return ports;

        // Keep a previously selected device (e.g. /dev/cu.SLAB… when it was temporarily missing).
        ports.Insert(0, current);
        return ports;
    }

    /// <summary>Legacy serial setting: 1 → platform-appropriate first port.</summary>
    public static string FromComNumber(int port)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return port > 0 ? $"COM{port}" : "COM1";

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return port > 0 ? $"/dev/cu.usbserial-{port}" : "/dev/cu.usbserial";

        // Linux numbering starts at zero, so port 1 maps to ttyUSB0; zero or a negative value also
        // gives ttyUSB0.
        return port > 0 ? $"/dev/ttyUSB{Math.Max(0, port - 1)}" : "/dev/ttyUSB0";
    }

    /// <summary>Extract COM number for legacy REST/CLI use (0 if not a COM port).</summary>
    public static int ExtractComNumber(string name)
    {
        // Every digit in the name is joined, so "/dev/ttyUSB1" gives 1 and "COM10" gives 10. A
        // digit string too long for int, or no digits, gives 0.
        var digits = new string(name.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var n) ? n : 0;
    }

    /// <summary>Names are equal, ignoring the <c>\\.\</c> device prefix
    /// and letter case; two blank names are equal too.</summary>
    public static bool SameName(string? a, string? b)
    {
        var x = string.IsNullOrWhiteSpace(a);
        var y = string.IsNullOrWhiteSpace(b);
        if (x && y)
            return true;
        if (x || y)
            return false;
        return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
    }

    public static IReadOnlyList<SerialPortInfo> ListDetailed()
    {
        // Captions exist only on Windows, so elsewhere every role starts Unknown and the link
        // roles below fill it in.
        var ports = WithCaptions(List(), CaptionMap());

        // On Linux/macOS the enhanced port hides behind a symlink —
        // /dev/serial/by-id knows the driver, ttyUSB1 says nothing.
        if (!OperatingSystem.IsWindows())
            ports = WithLinkRoles(ports, ReadUnixSerialLinks());
        return ports;
    }

    /// <summary>Detailed list, keeping <paramref name="current"/> first when missing from the scan.</summary>
    public static IReadOnlyList<SerialPortInfo> ListDetailedPreferring(string current)
    {
        var ports = ListDetailed().ToList();
        if (string.IsNullOrWhiteSpace(current))
            return ports;

        if (ports.Any(p => SameName(p.Name, current)))
            return ports;

        // The placeholder keeps Role Unknown, so it shows as the bare name.
        ports.Insert(0, new SerialPortInfo { Name = Normalize(current) });
        return ports;
    }

    public static IReadOnlyList<SerialPortInfo> WithCaptions(IEnumerable<string> names, IReadOnlyDictionary<string, string> captions)
    {
        var list = new List<SerialPortInfo>();
        foreach (var rawName in names)
        {
            if (string.IsNullOrWhiteSpace(rawName))
                continue;

            // Captions are looked up under the normalized name.
            var name = Normalize(rawName);
            // Case-insensitive map keys already cover case; the scan below only adds the
            // prefix-tolerant comparison in SameName.
            if (!captions.TryGetValue(name, out var caption))
            {
                // Map keys are normalized; keep a case-insensitive match for odd OS names.
                foreach (var (key, value) in captions)
                {
                    if (SameName(key, name))
                    {
                        caption = value;
                        break;
                    }
                }
            }

            list.Add(new SerialPortInfo
            {
                Name = rawName,
                Caption = caption ?? "",
                Role = ClassifyCaption(caption)
            });
        }

        return list;
    }

    /// <summary>Use kernel symlink targets (Linux/macOS) to tag Silicon Labs Enhanced vs Standard.</summary>
    public static IReadOnlyList<SerialPortInfo> WithLinkRoles(
        IReadOnlyList<SerialPortInfo> ports,
        IEnumerable<(string Caption, string Target)> links)
    {
        // Target device basename → role, from by-id style captions
        // (".if00" = Enhanced MCU, ".if01" = Standard MCU).
        var roleByFile = new Dictionary<string, SerialPortRole>(StringComparer.OrdinalIgnoreCase);
        foreach (var (caption, target) in links)
        {
            // Links without an if00/if01 or Enhanced/Standard marker give no role and are skipped.
            var role = ClassifyCaption(caption);
            if (role == SerialPortRole.Unknown || string.IsNullOrWhiteSpace(target))
                continue;
            var file = Path.GetFileName(target.Replace('\\', '/'));
            if (file.Length > 0)
                roleByFile[file] = role;
        }

        return ports.Select(p =>
        {
            // A role already found from the caption is kept and never overridden by a link.
            if (p.Role != SerialPortRole.Unknown)
                return p;
            var file = Path.GetFileName(p.Name.Replace('\\', '/'));
            // The match is by basename only, so /dev/ttyUSB1 matches a target ending in ttyUSB1.
            return roleByFile.TryGetValue(file, out var role)
                ? new SerialPortInfo { Name = p.Name, Caption = p.Caption, Role = role, Label = p.Label }
                : p;
        }).ToList();
    }

    public static SerialPortRole ClassifyCaption(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return SerialPortRole.Unknown;

        // Enhanced is tested first, so text holding both words is classed Enhanced.
        if (text.Contains("Enhanced", StringComparison.OrdinalIgnoreCase))
            return SerialPortRole.Enhanced;
        if (text.Contains("-if00", StringComparison.OrdinalIgnoreCase)
            || text.Contains(".if00", StringComparison.OrdinalIgnoreCase))
            return SerialPortRole.Enhanced;

        if (text.Contains("Standard", StringComparison.OrdinalIgnoreCase))
            return SerialPortRole.Standard;
        if (text.Contains("-if01", StringComparison.OrdinalIgnoreCase)
            || text.Contains(".if01", StringComparison.OrdinalIgnoreCase))
            return SerialPortRole.Standard;

        return SerialPortRole.Unknown;
    }

    public static string? ComNameFromCaption(string? caption)
    {
        if (string.IsNullOrWhiteSpace(caption))
            return null;

        // "(COM3)" in Device Manager captions; use the last match (COM10+).
        var matches = ComCaptionRegex.Matches(caption);
        // Upper-cased so a lowercase "(com3)" gives the same map key.
        return matches.Count > 0 ? matches[^1].Groups[1].Value.ToUpperInvariant() : null;
    }

    static readonly object CaptionGate = new();
    static Dictionary<string, string> CaptionCache =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    static long CaptionAt;

    static IReadOnlyDictionary<string, string> CaptionMap()
    {
        if (!OperatingSystem.IsWindows())
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        lock (CaptionGate)
        {
            var now = Environment.TickCount64;
            // A cached result is reused for 3 s. CaptionAt 0 means never queried, and the failure
            // path below stores its time too, so a failed query is not retried within the window.
            if (CaptionAt != 0 && now - CaptionAt < 3000)
                return CaptionCache;

            try
            {
                // The reference is swapped, never mutated, so callers holding the old map see no
                // changes.
                CaptionCache = QueryWindowsCaptions();
            }
            catch
            {
                CaptionCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            CaptionAt = now;
            return CaptionCache;
        }
    }

    [SupportedOSPlatform("windows")]
    static Dictionary<string, string> QueryWindowsCaptions()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var searcher = new System.Management.ManagementObjectSearcher(
            "SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
        using var results = searcher.Get();
        foreach (System.Management.ManagementBaseObject obj in results)
        {
            using (obj)
            {
                var name = obj["Name"] as string;
                var com = ComNameFromCaption(name);
                if (com == null || string.IsNullOrWhiteSpace(name))
                    continue;
                // Two devices on the same COM name: the later one replaces the earlier.
                map[com] = name;
            }
        }

        return map;
    }

    /// <summary>
    /// Pairs each <c>/dev/serial/by-id</c> link name with the device it resolves to.
    /// </summary>
    static IEnumerable<(string Caption, string Target)> ReadUnixSerialLinks()
    {
        // The driver name is not in the kernel tty name — `/dev/serial/by-id/` has it
        // (e.g. Silicon_Labs_Enhanced_USB_to_UART_Controller_…-port0). Read those
        // and pair the basenames with symlink targets.
        var byIdDir = "/dev/serial/by-id";
        if (!Directory.Exists(byIdDir))
            yield break;

        string[] byIdLinks;
        try
        {
            byIdLinks = Directory.GetFiles(byIdDir);
        }
        catch
        {
            yield break;
        }

        foreach (var link in byIdLinks)
        {
            string? target = null;
            try
            {
                // Resolves the whole link chain to the device node so its basename matches the
                // names from /dev.
                target = File.ResolveLinkTarget(link, returnFinalTarget: true)?.FullName;
            }
            catch
            {
                // Skip unreadable links.
            }

            if (string.IsNullOrWhiteSpace(target))
                continue;

            // The by-id file name becomes the caption, and it carries the interface suffix that
            // ClassifyCaption reads.
            var driverCaption = Path.GetFileName(link);
            // Caller (ListDetailed) folds these into WithLinkRoles so the
            // driver role (Enhanced / Standard) shows in the dropdown row.
            yield return (driverCaption, target);
        }
    }

    /// <summary>
    /// macOS: prefer the call-out <c>/dev/cu.*</c> device over its
    /// dial-in <c>/dev/tty.*</c> twin.
    /// </summary>
    public static string PreferMacCallout(string path)
    {
        // Only the /dev/tty. prefix is rewritten; other paths are returned as given.
        if (path.StartsWith("/dev/tty.", StringComparison.Ordinal))
            return "/dev/cu." + path["/dev/tty.".Length..];
        return path;
    }

    /// <summary>
    /// True for <c>cu.*</c> devices, false for the macOS built-in ones
    /// (Bluetooth, iPhone/iPad/Watch, debug-console, SOC, MALS, Apple*).
    /// </summary>
    public static bool IsMacCalloutName(string fileName)
    {
        var name = Path.GetFileName(fileName);
        // The cu. prefix check is case-sensitive; the exclusion checks below are not.
        if (!name.StartsWith("cu.", StringComparison.Ordinal))
            return false;

        var rest = name[3..];
        if (rest.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase))
            return false;
        if (rest.Contains("iPhone", StringComparison.OrdinalIgnoreCase))
            return false;
        if (rest.Contains("iPad", StringComparison.OrdinalIgnoreCase))
            return false;
        if (rest.Contains("Watch", StringComparison.OrdinalIgnoreCase))
            return false;
        if (rest.Equals("debug-console", StringComparison.OrdinalIgnoreCase))
            return false;
        if (rest.Equals("SOC", StringComparison.OrdinalIgnoreCase))
            return false;
        if (rest.Equals("MALS", StringComparison.OrdinalIgnoreCase))
            return false;
        if (rest.StartsWith("Apple", StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    static string NameOrder(string name)
    {
        // COM10 after COM2 in the dropdown.
        var key = ExtractComNumber(name);
        // Zero-padding sorts COM2 before COM10. Any name with digits gets this key, so
        // /dev/ttyUSB1 and COM1 tie.
        return key > 0 ? $"COM{key:D4}" : name;
    }

    static readonly Regex ComCaptionRegex = new(
        @"\((COM\d+)\)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
}
