/*
 * Names the WSJT-X UDP message types by their uint numbers, 0 through 12, so a read type value
 * casts straight to a member.
 */
namespace SentinelLogBook.Core.Wsjtx;

/// <summary>The WSJT-X UDP message numbering (NetworkMessage.hpp's Type).</summary>
public enum WsjtxMessageType : uint
{
    Heartbeat = 0,
    Status = 1,
    Decode = 2,
    Clear = 3,
    Reply = 4,
    QsoLogged = 5,
    Close = 6,
    Replay = 7,
    HaltTx = 8,
    FreeText = 9,
    WsprDecode = 10,
    Location = 11,
    LoggedAdif = 12,
}
