using HamCommandCenter.Core;
using Xunit;

namespace HamCommandCenter.Tests.Core;

/// <summary>The log engine's own memory and its reading of the daemon's files.</summary>
public class LogEngineTests
{
    [Fact]
    public void The_award_memory_answers_worked_by_call_band_and_mode_after_apply()
    {
        using var book = new FieldCache(Path.Combine(ConsoleTestRoot.NewDir(), "awards.sqlite"));
        var memory = new AwardMemory(new object(), book);
        memory.Apply([new HamLogRow { Call = "K1ABC", Band = "20m", Mode = "FT8", StartUtc = DateTimeOffset.UtcNow }], true, "main");

        Assert.True(memory.Digi.HasCallSlot("K1ABC", "20m", "FT8"));
        Assert.False(memory.Digi.HasCallSlot("K1ABC", "40m", "FT8"));
        // Without a country file the embedded prefix table names the entity.
        Assert.True(memory.Digi.HasEntity("United States"));
        Assert.False(memory.Digi.HasCall("EA4ABC"));
        Assert.Equal("main", book.GetKv("worked.slots-slug", ""));

        // A local ADIF file counts its non-ASCII values in bytes, as Write does; the next field and record stay whole.
        var rows = AdifIo.ParseAdif("<CALL:5>DL1AB<NAME:5>J\u00fcrg<BAND:3>40m<MODE:3>FT8<EOR><CALL:5>G3XYZ<EOR>");
        Assert.Equal(["DL1AB", "G3XYZ"], rows.Select(r => r.Call));
        memory.Apply(rows, true, "main");
        Assert.True(memory.Digi.HasCallSlot("DL1AB", "40m", "FT8"));
    }

    [Fact]
    public void The_daemons_url_and_pid_are_read_as_the_daemon_writes_them()
    {
        var root = ConsoleTestRoot.NewDir();
        Assert.Null(EmbeddedSentinel.ReadUrl(root));
        Assert.Equal(0, EmbeddedSentinel.ReadPid(root));

        var runtime = Directory.CreateDirectory(Path.Combine(root, "data", "runtime")).FullName;
        File.WriteAllText(Path.Combine(runtime, "host.url"), "http://127.0.0.1:8000/\n");
        File.WriteAllText(Path.Combine(runtime, "host.pid"), "4242\n");
        Assert.Equal("http://127.0.0.1:8000", EmbeddedSentinel.ReadUrl(root));
        Assert.Equal(4242, EmbeddedSentinel.ReadPid(root));

        File.WriteAllText(Path.Combine(runtime, "host.url"), "not a url");
        Assert.Null(EmbeddedSentinel.ReadUrl(root));
        EmbeddedSentinel.ForgetUrl(root);
        Assert.False(File.Exists(Path.Combine(runtime, "host.url")));
    }
}
