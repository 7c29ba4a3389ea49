using System.Collections.Generic;

namespace SentinelLogBook.Core.Wsjtx;

/// <summary>
/// A decoded WSJT-X message with the fields SLB acts on resolved out of the wire format.
/// Everything else in the datagram is discarded at decode time.
/// </summary>
public sealed record WsjtxMessage(
    uint Schema,
    WsjtxMessageType Type,
    string Id,
    // QsoLogged fields, keyed in SLB's vocabulary (Call, QsoDate, TimeOff, Band, Mode...)
    IReadOnlyDictionary<string, string>? Qso = null,
    WsjtxStatus? Status = null,
    string? Adif = null,        // populated only for LoggedAdif
    WsjtxDecode? Decode = null);

/// <summary>What the user's WSJT-X is sitting on right now: the dial and who it is talking to.</summary>
public sealed record WsjtxStatus(
    ulong DialHz,
    string Mode,
    string DxCall,
    string DeCall,
    string DxGrid,
    string DeGrid,
    bool Transmitting);

/// <summary>One decoded line from WSJT-X's band monitor: a station heard and its signal report.</summary>
public sealed record WsjtxDecode(
    int Snr,
    double DeltaTimeSeconds,
    uint DeltaFrequencyHz,
    string Mode,
    string Message,
    bool IsNew);
