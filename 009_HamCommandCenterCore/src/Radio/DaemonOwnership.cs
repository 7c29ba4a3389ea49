using System.Globalization;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// Decides whether a discovered external rigctld process belongs to this install.
/// </summary>
public static class DaemonOwnership
{
    public static bool IsHamlibDaemonPath(string? path)
    {
        // Only the file name is tested, so both separators are folded first; a leading dot, as in
        // ".rigctl", is not treated as an extension.
        if (string.IsNullOrWhiteSpace(path)) return false;
        var name = path.Replace('\\', '/');
        var slash = name.LastIndexOf('/');
        if (slash >= 0) name = name[(slash + 1)..];
        var dot = name.LastIndexOf('.');
        var general = (dot > 0 ? name[..dot] : name).StartsWith("rigctl", StringComparison.OrdinalIgnoreCase);
        // A rigctl-like name alone is not enough; the full path must also contain the app's folder
        // name.
        return general && path.Contains("HamCommandCenter", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ownership proof is an install path (a rigctl* under this app, or any path
    /// under the install directory) or an exact "-t &lt;our listen port&gt;" argument
    /// pair. A daemon that merely opens the same serial port is not ours.
    /// </summary>
    public static bool Owns(string? path, string? commandLine, string installDirectory, int listenPort)
    {
        if (IsHamlibDaemonPath(path)) return true;
        // The install-directory test is a plain prefix match, so it also matches any sibling
        // folder whose name begins with the same text.
        if (!string.IsNullOrWhiteSpace(installDirectory) && !string.IsNullOrWhiteSpace(path)
            && path.StartsWith(installDirectory, StringComparison.OrdinalIgnoreCase)) return true;
        return listenPort > 0 && CommandLineUsesListenPort(commandLine, listenPort);
    }

    public static bool CommandLineUsesListenPort(string? commandLine, int listenPort)
    {
        if (string.IsNullOrWhiteSpace(commandLine) || listenPort <= 0) return false;
        var expected = listenPort.ToString(CultureInfo.InvariantCulture);
        // Tokens are split on whitespace only, so "-t4532" or "--port=4532" is not recognised as
        // our port.
        var tokens = commandLine.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < tokens.Length - 1; i++)
        {
            if (tokens[i] == "-t" && tokens[i + 1] == expected) return true;
        }
        return false;
    }

    public static bool CommandLineUsesSerialPort(string? commandLine, string? serialPort)
    {
        if (string.IsNullOrWhiteSpace(commandLine) || string.IsNullOrWhiteSpace(serialPort)) return false;
        var port = serialPort.Trim();
        // The Windows device prefix is stripped so a "\\.\COM10" setting matches a command line
        // that says COM10.
        if (port.StartsWith(@"\\.\", StringComparison.Ordinal)) port = port[4..];
        return commandLine.Contains(port, StringComparison.OrdinalIgnoreCase);
    }
}
