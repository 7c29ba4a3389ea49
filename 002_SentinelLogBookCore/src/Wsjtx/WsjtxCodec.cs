using System;
using System.Buffers.Binary;
using System.Text;

namespace SentinelLogBook.Core.Wsjtx;

/// <summary>
/// Off-air decoding and encoding of WSJT-X's UDP messages: the NetworkMessage magic, schema and
/// type envelope followed by a Qt QDataStream body. Everything here is offline and unit-testable;
/// the network plumbing only moves these byte arrays.
/// </summary>
public static class WsjtxCodec
{
    public const uint Magic = 0xADBCCBDA;
    public const uint DefaultSchema = 3;

    /// <summary>
    /// Decodes one datagram into a WsjtxMessage. Returns false for a foreign magic, a buffer
    /// shorter than the envelope, or a body the reader cannot parse. Unknown message types decode
    /// envelope-only rather than failing, so a newer WSJT-X never takes the listener down.
    ///
    /// A Status or Decode body cut short keeps the fields it carries and defaults only the
    /// trailing fields which are absent.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> buffer, out WsjtxMessage? message)
    {
        message = null;
        // Sixteen bytes is the shortest envelope: magic, schema and type at four bytes each, plus
        // the four-byte length prefix of the Id string.
        if (buffer.Length < 16) return false;
        var r = new QtReader(buffer);
        try
        {
            if (r.ReadU32() != Magic) return false;
            uint schema = r.ReadU32();
            // The raw u32 is cast without a range check; values outside the enum fall to the
            // default branch.
            var type = (WsjtxMessageType)r.ReadU32();
            // A null Id string becomes empty so the record's Id is never null.
            string id = r.ReadUtf8() ?? "";
            switch (type)
            {
                case WsjtxMessageType.Heartbeat:
                    // Max schema (u32), version (utf8), revision (utf8). A heartbeat whose
                    // trailing schema u32 is there is still useful; the strings are optional.
                    if (!r.AtEnd) r.ReadU32();
                    if (!r.AtEnd) r.ReadUtf8();
                    if (!r.AtEnd) r.ReadUtf8();
                    message = new WsjtxMessage(schema, type, id);
                    return true;
                case WsjtxMessageType.Status:
                    message = new WsjtxMessage(schema, type, id, Status: ReadStatus(r));
                    return true;
                case WsjtxMessageType.Decode:
                {
                    // Parse in chunks so a decode cut short still yields the fields it carries.
                    var decode = ReadDecode(r);
                    message = new WsjtxMessage(schema, type, id, Decode: decode);
                    return true;
                }
                case WsjtxMessageType.QsoLogged:
                    message = new WsjtxMessage(schema, type, id, Qso: WsjtxQsoMapper.FromLogged(r));
                    return true;
                case WsjtxMessageType.LoggedAdif:
                    // A null ADIF string is turned into an empty one so FromAdif and the Adif
                    // field never see null.
                    string adif = r.ReadUtf8() ?? "";
                    message = new WsjtxMessage(schema, type, id, Qso: WsjtxQsoMapper.FromAdif(adif), Adif: adif);
                    return true;
                case WsjtxMessageType.Close:
                    message = new WsjtxMessage(schema, type, id);
                    return true;
                default:
                    message = new WsjtxMessage(schema, type, id);
                    return true; // envelope only; not an error
            }
        }
        catch (InvalidOperationException)
        {
            return false; // truncated or malformed body: drop
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when the buffer is WSJT-X's other transport: separate, newline-terminated plain-text
    /// ADIF records with no binary envelope. Such a frame must be dropped without being treated
    /// as corruption or counted against the listener.
    /// </summary>
    public static bool IsPlainAdif(ReadOnlySpan<byte> buffer)
    {
        // Eight bytes is a floor below which no ADIF record tag can fit, so short noise is
        // rejected without decoding.
        if (buffer.Length < 8) return false;
        // Anything starting with the binary magic is the framed protocol, never plain ADIF, even
        // if its strings contain ADIF tags.
        if (buffer.Length >= 4 && BinaryPrimitives.ReadUInt32BigEndian(buffer) == Magic) return false;
        // Invalid UTF-8 sequences are replaced rather than thrown on, so arbitrary binary input
        // only yields a false match test.
        var text = Encoding.UTF8.GetString(buffer);
        return text.Contains("<EOR>", StringComparison.OrdinalIgnoreCase)
            || text.Contains("<CALL:", StringComparison.OrdinalIgnoreCase);
    }

    // ---- writers: the opt-in control path (used only when Sentinel is configured as primary) ----

    /// <summary>
    /// The Heartbeat handshake. WSJT-X arms its reply sender only after it has seen a heartbeat on
    /// the address it will reply to, so the first datagram SlbHub transmits when configured as the
    /// primary is one of these. Its Id is the configured reply Id (the same string the Id filter
    /// matches on) so WSJT-X accepts the reply as for the right peer.
    ///
    /// The heartbeat write body carries: Max schema (the highest NetworkMessage schema this
    /// sender speaks), Version string, Revision string. These trailing strings are optional on
    /// the wire but are always written so the peer's parser sees a complete frame.
    /// </summary>
    public static byte[] HeartbeatReply(
        string id,
        uint schema = DefaultSchema,
        string? productName = null,
        string? productVersion = null) =>
        new QtWriter()
            .WriteU32(Magic)
            .WriteU32(schema == 0 ? DefaultSchema : schema)
            .WriteU32((uint)WsjtxMessageType.Heartbeat)
            .WriteUtf8(string.IsNullOrEmpty(id) ? (productName ?? "Sentinel LogBook") : id)
            .WriteU32(DefaultSchema)
            .WriteUtf8(string.IsNullOrEmpty(productVersion) ? "1.5.74" : productVersion)
            .WriteUtf8("")
            .ToArray();

    /// <summary>
    /// The periodic Heartbeat SlbHub broadcasts itself so the peer does not declare it dead.
    /// Same Qt4 body shape as HeartbeatReply (max schema, version, revision); the distinct helper
    /// exists so the heartbeat loop reads clearly.
    /// </summary>
    public static byte[] WriteHeartbeat(string id, string version, string revision = "", uint schema = DefaultSchema)
    {
        // Unlike HeartbeatReply, the schema and strings are written exactly as given, with no
        // fallbacks for zero or empty values.
        var w = new QtWriter()
            .WriteU32(Magic)
            .WriteU32(schema)
            .WriteU32((uint)WsjtxMessageType.Heartbeat)
            .WriteUtf8(id)
            .WriteU32(DefaultSchema)
            .WriteUtf8(version)
            .WriteUtf8(revision);
        return w.ToArray();
    }

    /// <summary>
    /// Field order mirrors WSJT-X's QsoLogged body and must not be reordered; the off time comes
    /// first and the on time follows the name.
    /// </summary>
    public static byte[] WriteQsoLogged(
        string id, DateTimeOffset off, string dxCall, string dxGrid, ulong freqHz, string mode,
        string rstSent, string rstRcvd, string txPower, string comments, string name, DateTimeOffset on,
        string operatorCall, string myCall, string myGrid, string exchangeSent = "", string exchangeReceived = "",
        string propMode = "", uint schema = DefaultSchema) =>
        new QtWriter()
            .WriteU32(Magic)
            .WriteU32(schema)
            .WriteU32((uint)WsjtxMessageType.QsoLogged)
            .WriteUtf8(id)
            .WriteDateTime(off)
            .WriteUtf8(dxCall)
            .WriteUtf8(dxGrid)
            .WriteU64(freqHz)
            .WriteUtf8(mode)
            .WriteUtf8(rstSent)
            .WriteUtf8(rstRcvd)
            .WriteUtf8(txPower)
            .WriteUtf8(comments)
            .WriteUtf8(name)
            .WriteDateTime(on)
            .WriteUtf8(operatorCall)
            .WriteUtf8(myCall)
            .WriteUtf8(myGrid)
            .WriteUtf8(exchangeSent)
            .WriteUtf8(exchangeReceived)
            .WriteUtf8(propMode)
            .ToArray();

    /// <summary>
    /// A LoggedADIF body carrying a single ADIF record string: the same QSO as the QsoLogged
    /// message but in ADIF shape. After the common envelope and Id the body is just one UTF-8
    /// string, the record.
    /// </summary>
    public static byte[] WriteLoggedAdif(string id, string adif, uint schema = DefaultSchema) =>
        new QtWriter()
            .WriteU32(Magic)
            .WriteU32(schema)
            .WriteU32((uint)WsjtxMessageType.LoggedAdif)
            .WriteUtf8(id)
            .WriteUtf8(adif)
            .ToArray();

    public static byte[] WriteClose(string id, uint schema = DefaultSchema) =>
        new QtWriter()
            .WriteU32(Magic)
            .WriteU32(schema)
            .WriteU32((uint)WsjtxMessageType.Close)
            .WriteUtf8(id)
            .ToArray();

    /// <summary>
    /// A Status SlbHub can itself emit. It carries dial, mode, DX call and DE call with the rest
    /// of the tail empty or false. Emitted over UDP, not any serial CAT path, so it cannot key a
    /// transmitter.
    /// </summary>
    public static byte[] WriteStatus(string id, ulong dialHz, string mode, string dxCall, string deCall,
        uint schema = DefaultSchema) =>
        new QtWriter()
            .WriteU32(Magic)
            .WriteU32(schema)
            .WriteU32((uint)WsjtxMessageType.Status)
            .WriteUtf8(id)
            .WriteU64(dialHz)
            .WriteUtf8(mode)
            .WriteUtf8(dxCall)
            .WriteUtf8("")  // report
            .WriteUtf8(mode) // transmit mode
            .WriteBool(false) // transmit enabled
            .WriteBool(false) // transmitting
            .WriteBool(false) // decoding
            .WriteI32(0)    // rx df
            .WriteI32(0)    // tx df
            .WriteUtf8(deCall)
            .WriteUtf8("")  // de grid
            .WriteUtf8("")  // dx grid
            .WriteBool(false) // tx watchdog
            .WriteUtf8("")  // sub-mode
            .WriteBool(false) // fast mode
            .ToArray();

    /// <summary>
    /// A decode reply SlbHub transmits when configured as the primary application: WSJT-X's Reply
    /// message (type 4) tells it "click this line" for an ordinary CQ, which arms it to TX the
    /// next interval toward the named station.
    ///
    /// Body after the common Id (all Qt4 / schema 3):
    ///   time: quint32 ms since midnight UTC; snr: qint32; dt: double; df: quint32; mode: utf8;
    ///   message: utf8; low-confidence: bool; modifiers: quint8.
    /// </summary>
    public static byte[] WriteReply(
        string id,
        TimeSpan timeOfDay,
        int snr,
        double deltaTimeSec,
        uint deltaFrequencyHz,
        string mode,
        string message,
        byte modifiers = 0,
        uint schema = DefaultSchema)
    {
        // TotalMilliseconds is truncated to a u32; a time of day under 24 hours is at most
        // 86,399,999 ms, well inside range, e.g. 13:45:00 gives 49,500,000.
        var w = new QtWriter()
            .WriteU32(Magic)
            .WriteU32(schema)
            .WriteU32((uint)WsjtxMessageType.Reply)
            .WriteUtf8(id)
            .WriteU32((uint)timeOfDay.TotalMilliseconds)
            .WriteI32(snr)
            .WriteF64(deltaTimeSec)
            .WriteU32(deltaFrequencyHz)
            .WriteUtf8(mode)
            .WriteUtf8(message)
            .WriteBool(false) // low confidence
            .WriteU8(modifiers);
        return w.ToArray();
    }

    /// <summary>
    /// A HaltTx message (type 8): WSJT-X stops transmitting, the lever for pausing an auto-follow
    /// when the local operator engages PTT on the same rig.
    /// </summary>
    public static byte[] WriteHaltTx(string id, bool autoTxOnly = false, uint schema = DefaultSchema) =>
        new QtWriter()
            .WriteU32(Magic)
            .WriteU32(schema)
            .WriteU32((uint)WsjtxMessageType.HaltTx)
            .WriteUtf8(id)
            .WriteBool(autoTxOnly)
            .ToArray();

    /// <summary>
    /// A FreeText message (type 9): loads text into WSJT-X's free-text box, optionally sending it
    /// on its next transmit window.
    /// </summary>
    public static byte[] WriteFreeText(string id, string text, bool send, uint schema = DefaultSchema) =>
        new QtWriter()
            .WriteU32(Magic)
            .WriteU32(schema)
            .WriteU32((uint)WsjtxMessageType.FreeText)
            .WriteUtf8(id)
            .WriteUtf8(text)
            .WriteBool(send)
            .ToArray();

    /// <summary>
    /// Window selects which WSJT-X window to clear; 0 is the default passed when none is given.
    /// </summary>
    public static byte[] WriteClear(string id, byte window = 0, uint schema = DefaultSchema) =>
        new QtWriter()
            .WriteU32(Magic)
            .WriteU32(schema)
            .WriteU32((uint)WsjtxMessageType.Clear)
            .WriteUtf8(id)
            .WriteU8(window)
            .ToArray();

    /// <summary>
    /// Parses as much of a Decode body as the buffer carries, field by field, so a body cut short
    /// yields the fields it does have and a zero or empty value for the tail, instead of
    /// discarding the whole message.
    /// </summary>
    private static WsjtxDecode ReadDecode(QtReader r)
    {
        // Field order is fixed by the wire format: new flag, time, snr, dt, df, mode, message.
        // Each read is guarded by AtEnd so a body cut short keeps what it carries; a read that
        // runs past the end mid-field still throws and TryRead drops the datagram.
        bool isNew = !r.AtEnd && r.ReadBool();
        if (!r.AtEnd) r.ReadU32(); // time ms-of-day, not needed
        int snr = r.AtEnd ? 0 : r.ReadI32();
        // Early returns mark the points where the remaining fields default to zero or empty, e.g.
        // a body holding only new, time and snr yields dt 0, df 0 and empty mode and message.
        if (r.AtEnd) return new WsjtxDecode(snr, 0, 0, "", "", isNew);
        double dt = r.ReadF64();
        if (r.AtEnd) return new WsjtxDecode(snr, dt, 0, "", "", isNew);
        uint df = r.ReadU32();
        string mode = r.AtEnd ? "" : r.ReadUtf8() ?? "";
        string message = r.AtEnd ? "" : r.ReadUtf8() ?? "";
        return new WsjtxDecode(snr, dt, df, mode, message, isNew);
    }

    /// <summary>
    /// Parses as much of a Status body as the buffer carries, field by field, in WSJT-X's fixed
    /// order (dial, mode, DX call, report, transmit mode, transmit-enabled, transmitting,
    /// decoding, RX/TX DF, DE call, DE grid, DX grid). A body cut short yields the fields it does
    /// have and defaults the tail, rather than discarding the whole message on any underrun.
    /// </summary>
    private static WsjtxStatus ReadStatus(QtReader r)
    {
        ulong dial = r.AtEnd ? 0 : r.ReadU64();
        string mode = r.AtEnd ? "" : r.ReadUtf8() ?? "";
        string dx = r.AtEnd ? "" : r.ReadUtf8() ?? "";
        if (!r.AtEnd) r.ReadUtf8();  // report
        if (!r.AtEnd) r.ReadUtf8();  // transmit mode
        if (!r.AtEnd) r.ReadBool();  // transmit enabled
        // Defaults to false when absent, so a cut-short Status never reports the rig as
        // transmitting.
        bool transmitting = !r.AtEnd && r.ReadBool();
        if (!r.AtEnd) r.ReadBool();  // decoding
        // After the grid strings the body carries further fields (tx watchdog, sub-mode, fast mode
        // and more); they are left unread, so trailing bytes never cause a failure.
        if (!r.AtEnd) r.ReadI32();   // rx df
        if (!r.AtEnd) r.ReadI32();   // tx df
        string de = r.AtEnd ? "" : r.ReadUtf8() ?? "";
        string deGrid = r.AtEnd ? "" : r.ReadUtf8() ?? "";
        string dxGrid = r.AtEnd ? "" : r.ReadUtf8() ?? "";
        return new WsjtxStatus(dial, mode, dx, de, dxGrid, deGrid, transmitting);
    }
}
