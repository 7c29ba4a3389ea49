/*
 * Holds a rig model's serial and timing defaults, which start from fixed values and are
 * overwritten by whatever Parse finds in rigctl's dump-caps text. Each setting is matched by its
 * own regex, so a line missing from the dump leaves that default in place. Load runs rigctl with a
 * 12 second limit and returns the plain defaults on any failure. The index properties turn the
 * values into positions in RigSettings' choice lists.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace HamCommandCenter.Core.Radio;

/// <summary>A rig model's own serial and timing defaults, as Hamlib's capabilities state them.</summary>
public sealed class HamlibModelDefaults
{
    public int Baud { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    /// <summary>None, Odd, Even, Mark or Space.</summary>
    public string Parity { get; set; } = "None";
    public int StopBits { get; set; } = 1;
    /// <summary>Hamlib's PTT capability text ("Rig capable", "DTR", "RTS", "None").</summary>
    public string Ptt { get; set; } = "RIG";
    public int TimeoutMs { get; set; } = 4000;
    public int Retry { get; set; }
    public int WriteDelayMs { get; set; }
    public int PostWriteDelayMs { get; set; }
    public int CivAddress { get; set; }
    /// <summary>RigSettings' RTS mode: 0 off, 1 on, 2 hardware handshake.</summary>
    public int RtsMode { get; set; } = 1;
    public int DtrMode { get; set; } = 1;

    /// <summary>
    /// This is the position of Baud in RigSettings.BaudRates. A rate not in the list falls back to
    /// 9600's position, and to 0 if 9600 is missing as well.
    /// </summary>
    public int BaudRateIndex => Math.Max(0, Array.IndexOf(RigSettings.BaudRates, Baud) is var i && i >= 0 ? i : Array.IndexOf(RigSettings.BaudRates, 9600));
    /// <summary>
    /// Data bits 5 to 8 map to 0 to 3, and anything outside that range is clamped: 8 gives 3, and 9
    /// also gives 3.
    /// </summary>
    public int DataBitsIndex => Math.Clamp(DataBits - 5, 0, 3);
    public int ParityIndex => Parity switch { "Odd" => 1, "Even" => 2, "Mark" => 3, "Space" => 4, _ => 0 };
    /// <summary>
    /// Two stop bits give index 2; every other value gives 0.
    /// </summary>
    public int StopBitsIndex => StopBits == 2 ? 2 : 0;
    public string NormalizedPtt => RigctldArgs.NormalizePtt(Ptt);
}

/// <summary>Reads a model's defaults from <c>rigctl -m N --dump-caps</c>.</summary>
public static class HamlibModelDefaultsParser
{
    public static HamlibModelDefaults Load(HamlibInstall install, int modelId)
    {
        try
        {
            return Parse(HamlibLocator.Run(install.RigctlPath, ["-m", modelId.ToString(CultureInfo.InvariantCulture), "--dump-caps"], 12_000));
        }
        catch
        {
            return new HamlibModelDefaults();
        }
    }

    public static HamlibModelDefaults Parse(string dump)
    {
        var d = new HamlibModelDefaults();
        // A group that fails to parse gives 0, and that 0 then replaces the default.
        int Int(string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

        // "Serial speed: 4800..38400 baud, 8N2, ctrl=CTS/RTS": the highest speed, the frame, the handshake.
        var serial = Regex.Match(dump, @"Serial speed:\s*(\d+)\.\.(\d+)\s*baud,\s*(\d)([NOEMS])(\d)(?:,\s*ctrl=(\S+))?");
        if (serial.Success)
        {
            d.Baud = Int(serial.Groups[2].Value);
            d.DataBits = Int(serial.Groups[3].Value);
            d.Parity = serial.Groups[4].Value switch { "O" => "Odd", "E" => "Even", "M" => "Mark", "S" => "Space", _ => "None" };
            d.StopBits = Int(serial.Groups[5].Value);
            // A handshake naming RTS selects hardware handshake; otherwise RtsMode keeps its
            // default of on.
            if (serial.Groups[6].Value.Contains("RTS", StringComparison.OrdinalIgnoreCase)) d.RtsMode = 2;
        }
        // The unit may be written ms or s, but the number is stored as milliseconds either way:
        // "Write delay: 0ms, timeout 2000ms, 3 retries" gives 0, 2000 and 3.
        var timing = Regex.Match(dump, @"Write delay:\s*(\d+)\s*m?s,\s*timeout\s*(\d+)\s*m?s,\s*(\d+)\s*retr", RegexOptions.IgnoreCase);
        if (timing.Success)
        {
            d.WriteDelayMs = Int(timing.Groups[1].Value);
            d.TimeoutMs = Int(timing.Groups[2].Value);
            d.Retry = Int(timing.Groups[3].Value);
        }
        var post = Regex.Match(dump, @"Post write delay:\s*(\d+)", RegexOptions.IgnoreCase);
        if (post.Success) d.PostWriteDelayMs = Int(post.Groups[1].Value);
        var ptt = Regex.Match(dump, @"PTT type:\s*(.+)");
        if (ptt.Success)
        {
            var text = ptt.Groups[1].Value.Trim();
            // "Rig capable" becomes "RIG"; any other text keeps its first word, so "DTR (pin 4)"
            // gives "DTR".
            d.Ptt = text.StartsWith("Rig", StringComparison.OrdinalIgnoreCase) ? "RIG" : text.Split(' ')[0];
        }
        var civ = Regex.Match(dump, @"CI-V address:\s*0x([0-9A-Fa-f]+)", RegexOptions.IgnoreCase);
        // The address is read as hex: "CI-V address: 0x94" gives 148.
        if (civ.Success) d.CivAddress = int.Parse(civ.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return d;
    }
}
