/*
 * Tests one Core component per test through its public static or instance entry points, with no
 * state shared between tests. Most tests build inputs in memory and check a round trip or a count.
 * Only the archive test touches disk, inside a temporary directory that its finally block deletes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SentinelLogBook.Core.Adif;
using SentinelLogBook.Core.Awards;
using SentinelLogBook.Core.Catalog;
using SentinelLogBook.Core.Contest;
using SentinelLogBook.Core.Lotw;
using SentinelLogBook.Core.N1mm;
using SentinelLogBook.Core.Vault;
using SentinelLogBook.Core.Wsjtx;
using Xunit;

namespace SentinelLogBook.Tests.Core;

/// <summary>One test a job of the Core part, through its own entry points.</summary>
public class CoreJobsTests
{
    [Fact]
    public void Adif_parses_and_serializes_back()
    {
        // Text before <EOH> is a header and yields no record; each field's length, such as CALL:4,
        // counts the characters of its value.
        var doc = AdifCodec.Parse("header <EOH>\n<CALL:4>K1AB <QSO_DATE:8>20240102 <TIME_ON:4>1234 <BAND:3>20m <MODE:3>FT8 <EOR>");
        var rec = Assert.Single(doc.Records).AsDict();
        Assert.Equal("K1AB", rec["CALL"]);

        // Serialize then Parse must keep every field; BAND is checked as one field that survives
        // the round trip.
        var again = AdifCodec.Parse(AdifCodec.Serialize([rec]));
        Assert.Equal("20m", Assert.Single(again.Records).Get("BAND"));
    }

    /// <summary>
    /// Builds an award contact on 20M CW; only the call, entity number, state and confirmations
    /// vary between callers.
    /// </summary>
    private static AwardQso Qso(string call, int dxcc, string state, params AwardConfirmation[] conf) =>
        new(Guid.NewGuid(), call, DateTimeOffset.UtcNow, "20M", "CW", "CW", "", null, dxcc, "", false, "current", "NA",
            state, "", [], "", "", null, conf, [], new Dictionary<string, string>());

    [Fact]
    public void Dxcc_and_was_count_worked_and_lotw_confirmed()
    {
        // W1AW is confirmed by LoTW, KH6AA only by eQSL and DL1AA not at all, so DXCC expects 3
        // worked, 2 confirmed by any source and 1 by LoTW.
        var qsos = new[]
        {
            Qso("W1AW", 291, "CT", new AwardConfirmation("lotw", "confirmed")),
            Qso("KH6AA", 110, "HI", new AwardConfirmation("eqsl", "confirmed")),
            Qso("DL1AA", 230, ""),
        };
        var entities = new Dictionary<int, (string Name, string Presence, bool Deleted)>
        {
            [291] = ("United States", "current", false), [110] = ("Hawaii", "current", false), [230] = ("Germany", "current", false),
        };
        var dxcc = AwardEngine.Dxcc(qsos, entities);
        Assert.Equal((3, 2, 1), (dxcc.Worked, dxcc.ConfirmedAny, dxcc.ConfirmedLotw));

        var was = AwardEngine.Was(qsos);
        // Only CT and HI carry a state, because DL1AA's is empty, giving 2 worked, 2 confirmed, 1
        // by LoTW (CT), and not complete.
        Assert.Equal((2, 2, 1, false), (was.Worked, was.ConfirmedAny, was.ConfirmedLotw, was.Complete));
        Assert.DoesNotContain("CT", AwardEngine.NeededWasStates(qsos));
    }

    [Fact]
    public void Cabrillo_goes_to_adif_and_back()
    {
        // The QSO line reads frequency 14085, mode RY, date, time, own call K1AB, sent 599 05 MA,
        // then DL1XYZ with received 599 14 DX.
        const string cabrillo = "START-OF-LOG: 3.0\nCONTEST: CQ-WW-RTTY\nCALLSIGN: K1AB\n" +
                                "QSO: 14085 RY 2024-09-28 1200 K1AB 599 05 MA DL1XYZ 599 14 DX\nEND-OF-LOG:\n";
        var rec = Assert.Single(AdifCodec.Parse(CabrilloCodec.ToAdif(cabrillo)).Records).AsDict();
        // Worked example: 14085 kHz becomes FREQ 14.085 in MHz, RY becomes RTTY, and the received
        // exchange 14 DX is kept whole in SRX_STRING while its 14 also fills CQZ.
        Assert.Equal(("DL1XYZ", "RTTY", "14.085", "14 DX", "14"), (rec["CALL"], rec["MODE"], rec["FREQ"], rec["SRX_STRING"], rec["CQZ"]));

        var back = CabrilloCodec.FromAdif(AdifCodec.Serialize([rec]), "CQ-WW-RTTY", "K1AB", new CabrilloExportOptions());
        Assert.Contains("QSO: 14085 RY 2024-09-28 1200 K1AB", back);
        // Whitespace between columns is matched loosely, so only the order of call, report and
        // exchange is pinned.
        Assert.Matches(@"DL1XYZ\s+599\s+14 DX", back);
    }

    [Fact]
    public void Dxcc_mapper_decides_entities_for_calls()
    {
        Assert.Equal(230, DxccMapper.Decide("DL1ABC").Adif);
        Assert.Equal(291, DxccMapper.Decide("W1AW").Adif);
        // With a KH6 prefix before the slash the contact maps to 110, not to 291 as the bare W1AW
        // does.
        Assert.Equal(110, DxccMapper.Decide("KH6/W1AW").Adif);
    }

    [Fact]
    public void Wsjtx_messages_read_back_as_written()
    {
        Assert.True(WsjtxCodec.TryRead(WsjtxCodec.WriteLoggedAdif("WSJT-X", "<CALL:4>K1AB <EOR>"), out var logged));
        // Id carries the client name given to the writer, so the read side sees which program sent
        // the message.
        Assert.Equal((WsjtxMessageType.LoggedAdif, "WSJT-X"), (logged!.Type, logged.Id));
        Assert.Contains("K1AB", logged.Adif);

        Assert.True(WsjtxCodec.TryRead(WsjtxCodec.WriteHeartbeat("WSJT-X", "2.6.1"), out var beat));
        Assert.Equal(WsjtxMessageType.Heartbeat, beat!.Type);
    }

    [Fact]
    public async Task Wsjtx_holds_keep_two_contacts_and_a_failed_save_fails_its_offer()
    {
        // This local helper hides the class-level Qso for the rest of the method and builds plain
        // ADIF field maps.
        static Dictionary<string, string> Qso(string call) => new() { ["CALL"] = call, ["BAND"] = "20m", ["MODE"] = "FT8" };
        var saved = new List<string>();
        // The save callback may run on another thread, so the list is locked; the second argument
        // is the 50 ms hold window.
        var coalescer = new QsoCoalescer(f => { lock (saved) saved.Add(f["CALL"]); }, TimeSpan.FromMilliseconds(50));
        await Task.WhenAll(coalescer.OfferLogged(Qso("K1AB")), coalescer.OfferLogged(Qso("DL1XY")));
        // Both contacts must be saved, not merged into one; the list is sorted because the save
        // order is not fixed.
        Assert.Equal(["DL1XY", "K1AB"], saved.Order());

        var failing = new QsoCoalescer(_ => throw new IOException("disk full"), TimeSpan.FromMilliseconds(50));
        // An exception from the save callback must surface through the awaited offer task rather
        // than being swallowed.
        await Assert.ThrowsAsync<IOException>(() => failing.OfferLogged(Qso("K1AB")));
    }

    [Fact]
    public void N1mm_contact_xml_becomes_an_adif_record()
    {
        var rec = N1mmParser.ParseXml("<contactinfo><call>dl1abc</call><mycall>K1AB</mycall><band>14</band>" +
                                      "<rxfreq>1407400</rxfreq><mode>USB</mode><timestamp>2024-01-02 03:04:05</timestamp></contactinfo>");
        Assert.NotNull(rec);
        // The lowercase call is upper-cased, band 14 becomes 20m, USB is logged as MODE SSB with
        // SUBMODE USB, and the timestamp's date becomes 20240102.
        Assert.Equal(("DL1ABC", "K1AB", "20m", "SSB", "USB", "20240102"),
            (rec!["CALL"], rec["STATION_CALLSIGN"], rec["BAND"], rec["MODE"], rec["SUBMODE"], rec["QSO_DATE"]));
        // XML whose root is not contactinfo yields null instead of a record.
        Assert.Null(N1mmParser.ParseXml("<other/>"));
    }

    [Fact]
    public async Task Slb_archive_round_trips_with_its_password_and_refuses_another()
    {
        // A fresh temporary directory per run, so archives from earlier runs cannot be read by
        // mistake.
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var db = Path.Combine(dir, "main.db");
            await File.WriteAllTextAsync(db, "log bytes");
            var manifest = new SlbManifest
            {
                SubjectCallsign = "K1AB",
                Logs = [new SlbLogEntry { OwnerCallsign = "K1AB", Slug = "main", Name = "Main", Database = "logs/main.db",
                    Bytes = new FileInfo(db).Length, Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(db))).ToLowerInvariant() }],
            };
            var slb = Path.Combine(dir, "pack.slb");
            // The map ties the pack-relative name logs/main.db to the file on disk that is stored
            // under it.
            await SlbArchive.CreateAsync(slb, manifest, new Dictionary<string, string> { ["logs/main.db"] = db }, "Correct-Horse-9");

            var (read, extracted) = await SlbArchive.ExtractAsync(slb, Path.Combine(dir, "out"), "Correct-Horse-9");
            Assert.Equal("K1AB", read.SubjectCallsign);
            // ResolvePackFile turns the pack-relative name into a path inside the extracted
            // output.
            Assert.Equal("log bytes", File.ReadAllText(SlbArchive.ResolvePackFile(extracted, "logs/main.db")!));

            // ThrowsAnyAsync accepts any exception type, so the test pins only that a wrong
            // password fails, not how.
            await Assert.ThrowsAnyAsync<Exception>(() => SlbArchive.ExtractAsync(slb, Path.Combine(dir, "bad"), "Wrong-Horse-9"));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Lotw_signs_a_qso_with_a_throwaway_certificate()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=K1AB", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The validity starts a day in the past so the certificate is already valid when the test
        // signs.
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // The certificate is exported and reloaded as PKCS#12 with the same password, the form
        // that LoadFromP12 accepts.
        var lotwCert = LotwCertificate.LoadFromP12(cert.Export(X509ContentType.Pkcs12, "pw"), "pw");

        var station = new LotwStationLocation { Callsign = "K1AB", Dxcc = 291, Gridsquare = "FN31" };
        var qso = new LotwQso { Call = "DL1ABC", Band = "20M", Mode = "CW", QsoTimeUtc = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero) };
        var signed = LotwSigner.Sign(lotwCert, station, [qso]);

        // The signed payload is compressed, so it is decompressed before searching for the
        // contacted call and a SIGN_ tag.
        var text = LotwSigner.Decompress(signed.Tq8);
        Assert.Contains("DL1ABC", text);
        Assert.Contains("<SIGN_", text, StringComparison.OrdinalIgnoreCase);
    }
}
