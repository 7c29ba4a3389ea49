using System.Net;
using HamCommandCenter.Core;
using Xunit;

namespace HamCommandCenter.Tests.Core;

/// <summary>The rules of the console's small helpers that the jobs rest on.</summary>
public class HelperRulesTests
{
    [Fact]
    public void The_settings_store_keeps_a_value_across_reopen()
    {
        var db = Path.Combine(ConsoleTestRoot.NewDir(), "s.sqlite");
        using (var s = new SettingsStore(db)) s.Set("identity.call", "EA4ABC");
        using var again = new SettingsStore(db);
        Assert.Equal("EA4ABC", again.Get("identity.call"));
        Assert.Equal("none", again.Get("missing", "none"));
    }

    [Fact]
    public void Switching_the_language_changes_a_label_and_raises_changed()
    {
        var raised = 0;
        void Count() => raised++;
        I18n.Changed += Count;
        try
        {
            I18n.SetPreference("en");
            Assert.Equal("Help", I18n.T("nav.help"));
            I18n.SetPreference("es");
            Assert.Equal("Ayuda", I18n.T("nav.help"));
            Assert.Equal("unknown.key", I18n.T("unknown.key"));
            Assert.True(raised >= 1);
        }
        finally
        {
            I18n.SetPreference("en");
            I18n.Changed -= Count;
        }
    }

    [Theory]
    [InlineData(" us-1234 ", true, "POTA", "US-1234")]
    [InlineData("EA4/MD-001", true, "SOTA", "EA4/MD-001")]
    [InlineData("eaff-0012", true, "WWFF", "EAFF-0012")]
    [InlineData("US1234", false, "", "")]
    public void Field_references_are_read_by_program(string text, bool ok, string kind, string id)
    {
        Assert.Equal(ok, FieldRefs.TryParse(text, out var k, out var i));
        Assert.Equal((kind, id), (k, i));
    }

    [Fact]
    public void The_mercator_map_puts_a_latitude_where_its_inverse_and_tiles_read_it()
    {
        var (x, y) = MapProjection.Mercator(10, 50);
        Assert.Equal(50, MapProjection.InverseMercator(x, y).lat, 6);
        Assert.Equal(0, MapProjection.Mercator(0, 85.0511).y, 3);
    }

    [Fact]
    public void Ft8_has_its_dial_on_20m()
    {
        Assert.Equal(14074, DigiProtocol.DialKhz("20m", "FT8"));
        Assert.True(DigiProtocol.HasDial("FT8", "20m"));
    }

    [Fact]
    public void Psk_reporter_upload_hands_a_heard_station_to_its_transmit_hook()
    {
        var sent = new List<byte[]>();
        using var upload = new PskReporterUpload { Transmit = packet => { sent.Add(packet); return true; } };
        upload.SetStation("EA4ABC", "IN80do");
        upload.Note("K1ABC", 14_074_500, -12, "FT8", "FN42");
        upload.Note("EA4ABC", 14_074_500, -3, "FT8", "IN80");   // a self-spot is not a spot
        Assert.Equal(1, upload.Pending);
        upload.Flush();
        var packet = Assert.Single(sent);
        Assert.Contains("K1ABC", System.Text.Encoding.ASCII.GetString(packet));
        Assert.Equal(0, upload.Pending);
    }
}
