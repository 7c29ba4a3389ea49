using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using HamCommandCenter.Core;
using HamCommandCenter.Core.Update;
using Xunit;

namespace HamCommandCenter.Tests.Core;

/// <summary>The feeds against the loopback stand-in (stubs/loopback_station.py): a cluster and the update repository.</summary>
public sealed class FeedTests : IDisposable
{
    private readonly Process _stub;
    private readonly int _clusterPort = ConsoleTestRoot.FreePort(), _httpPort = ConsoleTestRoot.FreePort();

    public FeedTests()
    {
        var script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/loopback_station.py"));
        _stub = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { script, "--cluster-port", _clusterPort.ToString(), "--http-port", _httpPort.ToString() },
            RedirectStandardOutput = true, UseShellExecute = false,
        })!;
        _stub.StandardOutput.ReadLine();   // the stand-in says when it listens
    }

    public void Dispose()
    {
        try { _stub.Kill(); } catch (InvalidOperationException) { }
        _stub.Dispose();
    }


    [Fact]
    public async Task A_spot_sent_to_the_cluster_reaches_the_feeds_as_a_spot()
    {
        using var cache = new FieldCache(Path.Combine(ConsoleTestRoot.NewDir(), "feeds.sqlite"));
        using var feeds = new FeedOrchestrator(cache);
        var got = new TaskCompletionSource<Spot>();
        feeds.SpotReceived += s => got.TrySetResult(s);
        feeds.ConfigureClusters("127.0.0.1", _clusterPort, "127.0.0.1", _clusterPort);
        feeds.ApplyStation("EA4ABC", 40.4, -3.7);
        feeds.Dxc.Start();
        for (var i = 0; i < 100 && !feeds.Dxc.Connected; i++) await Task.Delay(100);
        Assert.True(feeds.Dxc.Connected);

        using (var spotter = new TcpClient("127.0.0.1", _clusterPort))
        {
            var stream = spotter.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes("EA1XYZ\r\nDX 14074.0 K1ABC FT8 -10dB\r\n"));
            var spot = await got.Task.WaitAsync(TimeSpan.FromSeconds(15));
            Assert.Equal("K1ABC", spot.Callsign);
            Assert.Equal(14074.0, spot.FrequencyKhz);
            Assert.Equal("FT8", spot.Mode);
        }
    }

    [Fact]
    public async Task The_update_repository_stand_in_signs_its_manifest_with_a_key_the_console_trusts()
    {
        using var http = new HttpClient();
        var root = $"http://127.0.0.1:{_httpPort}/updates/";
        var manifest = await http.GetByteArrayAsync(root + "releases.json");
        var signature = await http.GetStringAsync(root + "releases.sig");
        Assert.True(UpdateService.SignatureOk(manifest, signature));
        manifest[^2] ^= 1;
        Assert.False(UpdateService.SignatureOk(manifest, signature));
    }
}
