namespace HamCommandCenter.Core.Radio;

/// <summary>
/// The rig's state with a reason attached, rather than a bare open/closed boolean.
/// The UI localizes the member name and picks the remedy from it, so nothing here
/// may be an English sentence.
/// </summary>
public enum RigStatus
{
    /// <summary>No rig chosen.</summary>
    NotConfigured = 0,
    /// <summary>Switched off. Not an error; nothing is reported.</summary>
    Disabled = 1,
    /// <summary>The port is held by something else.</summary>
    PortBusy = 2,
    /// <summary>Configured, and the port did not answer.</summary>
    NotResponding = 3,
    /// <summary>Heard, recently. This is what the rig looks like when it is working.</summary>
    Online = 4,
}

/// <summary>How a COM port presents itself.</summary>
public enum SerialPortRole
{
    /// <summary>Presents no serial profile, or is not a serial port at all.</summary>
    Unknown = 0,
    /// <summary>The radio's high-rate transceive channel ("Enhanced Serial Port").</summary>
    Enhanced = 1,
    /// <summary>Ordinary CAT ("Standard Serial Port").</summary>
    Standard = 2,
}
