using System.Net.Sockets;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// One sentence per door state, written once behind a translation key.
/// </summary>
public static class DoorText
{
    /// <summary>
    /// Only the single most recent entry is remembered, so two alternating errors are each logged
    /// again every time.
    /// </summary>
    private static string _last = "";

    public static string Of(Exception ex, string door, string host)
    {
        var key = Key(ex);
        // Unrecognised failures get plain text instead and are logged inside Plain.
        var text = key is not null ? Core.I18n.T(key, door, host) : Plain(ex);

        // Logged once per distinct answer so repeated polling does not flood the log.
        if (key is not null) NoteOnce($"{door} {host}: {text}", ex);
        return text;
    }

    private static string? Key(Exception ex)
    {
        // Walks the inner exceptions so a wrapped transport failure still finds its cause.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            switch (e)
            {
                case SocketException se:
                    // Unreachable or slow hosts read as no answer; a refused or reset connection
                    // means the host is up but nothing listens.
                    return se.SocketErrorCode switch
                    {
                        SocketError.NetworkUnreachable or SocketError.TimedOut or SocketError.HostDown
                            or SocketError.HostUnreachable or SocketError.HostNotFound or SocketError.TryAgain
                            => "door.noAnswer",
                        SocketError.ConnectionReset or SocketError.ConnectionRefused => "door.notRunning",
                        _ => "door.netError",
                    };
                case TimeoutException:
                case OperationCanceledException:
                    return "door.noAnswer";
            }
        }
        return null;
    }

    private static string Plain(Exception ex)
    {
        // The session's own words, only for messages nobody else could have written.
        if (ex is IOException io && io.Message.Contains("session is busy", StringComparison.OrdinalIgnoreCase))
        { NoteOnce("door busy", ex); return Core.I18n.T("door.busy", "OpenSCU", ""); }
        // A bare IOException message with no inner cause is shown as-is; subclasses and wrapped
        // errors get the generic text.
        if (ex is IOException i && !string.IsNullOrWhiteSpace(i.Message) && i.InnerException is null
            && i.GetType() == typeof(IOException)) return i.Message;

        NoteOnce("door error", ex);
        return Core.I18n.T("door.netError", "", "");
    }

    // Writes the exception type and message, skipping an entry identical to the last one.
    private static void NoteOnce(string what, Exception ex)
    {
        var entry = $"{what} | {ex.GetType().Name}: {ex.Message}";
        if (entry == _last) return;
        _last = entry;
        try { new EngineLog().Write(entry); } catch { }
    }
}
