using SentinelLogBook.Core;
using SentinelLogBook.Core.Contest;
using SentinelLogBook.Core.Radio;
using Xunit;

namespace SentinelLogBook.Tests.Core;

/// <summary>The band, mode, call and CQ WW RTTY exchange rules the jobs rest on.</summary>
public class RadioAndExchangeRulesTests
{
    [Theory]
    [InlineData("20M", null, "20m")]
    [InlineData("", "14.074", "20m")]
    [InlineData(null, "1000", "")]
    [InlineData("70 cm", null, "70cm")]
    [InlineData("junk", "7.074", "40m")]
    public void Band_text_or_frequency_gives_the_adif_band(string? band, string? freq, string expected) =>
        Assert.Equal(expected, Bands.Canonical(band, freq));

    [Fact]
    public void Band_frequencies_and_groups_convert()
    {
        Assert.Equal(14_074_000L, Bands.ToHz("14.074"));
        Assert.Null(Bands.ToHz("-1"));
        Assert.Equal("14.074", Bands.HzToMhz(14_074_000));
        Assert.Contains("30m", Bands.ResolveQuery("WARC"));
        Assert.Equal(["2m"], Bands.ResolveQuery("2M"));
        Assert.Equal("14", Bands.Normalize("14"));
    }

    [Fact]
    public void Modes_normalize_into_adif_mode_submode_and_group()
    {
        Assert.Equal(("SSB", "USB"), Modes.Normalize("usb"));
        Assert.Equal(("MFSK", "FT4"), Modes.Normalize("FT4"));
        Assert.Equal(("CW", "PHONE", "DATA", "DATA"), (Modes.Group("CW"), Modes.Group("FM"), Modes.Group("RTTY"), Modes.Group("MFSK", "FT4")));
        Assert.Equal(("CW", "PH", "RY", "DG"), (Modes.Cabrillo("CW"), Modes.Cabrillo("SSB"), Modes.Cabrillo("RTTY"), Modes.Cabrillo("FT8")));
        Assert.Equal(Modes.IdentityToken("MFSK", "FT4"), Modes.IdentityToken("FT4", null));
        Assert.Equal(Modes.IdentityToken("SSB", "LSB"), Modes.IdentityToken("SSB", null));
        var group = Modes.ResolveQuery("digital");
        Assert.Equal(("group", "DATA"), (group.Kind, group.Value));
        Assert.True(Modes.ResolveQuery(" ").IsEmpty);
    }

    [Fact]
    public void Calls_are_told_complete_and_matched_to_their_home_station()
    {
        Assert.True(AmateurCall.LooksComplete("1A0KM"));
        Assert.False(AmateurCall.LooksComplete("HC8"));
        Assert.False(AmateurCall.LooksComplete("P"));
        Assert.Equal("G3ABC", AmateurCall.Home("EA8/G3ABC/P"));
        Assert.True(AmateurCall.SameStation("k1abc/7", "K1ABC"));
        Assert.False(AmateurCall.SameStation("K1ABC", "K1ABCD"));
    }

    [Fact]
    public void Cq_ww_rtty_exchange_rules()
    {
        Assert.True(CqWwRttyExchange.IsContest("cq ww rtty"));
        Assert.Equal("05", CqWwRttyExchange.PadZone("5"));
        Assert.Equal("", CqWwRttyExchange.PadZone("41"));
        Assert.Equal("05 MA", CqWwRttyExchange.Combine("5", "ma"));
        Assert.True(CqWwRttyExchange.IsWveQth("ON"));
        Assert.False(CqWwRttyExchange.IsWveQth("HI"));

        string[] line = ["599", "05", "MA", "dl1xyz", "599", "14", "DX", "1"];
        Assert.True(CqWwRttyExchange.LooksLike(line));
        Assert.False(CqWwRttyExchange.LooksLike(["599", "001", "DL1XYZ", "599", "002"]));
        Assert.Equal(("DL1XYZ", "14", "DX", (int?)1), CqWwRttyExchange.SplitRest(line) is var s ? (s.Call, s.RcvdZone, s.RcvdQth, s.Tx) : default);

        var fields = new Dictionary<string, string> { ["CQZ"] = "4", ["STATE"] = "TX", ["STX_STRING"] = "5 MA" };
        Assert.Equal(("04", "TX"), CqWwRttyExchange.FromAdif(fields));
        Assert.Equal(("05", "MA"), CqWwRttyExchange.FromAdif(fields, true));
        Assert.Equal(("", "DX"), CqWwRttyExchange.FromAdif(new Dictionary<string, string>(), true));
    }
}
