/*
 * Starts a Python loopback stub as a child process for each test instance, then drives the
 * console's feed clients against it. The constructor picks three free ports and a settings file
 * path. It passes them to the script and blocks until the script writes its first line. Each test
 * then connects to those same ports: the cluster over TCP, the POTA and PSK queries and the update
 * repository over HTTP, and the PSK upload to its own port. Dispose kills the process, so no stub
 * outlives its test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using HamCommandCenter.Core;
using HamCommandCenter.Core.Update;
using Xunit;

namespace HamCommandCenter.Tests.Core;

/// <summary>The feeds against the loopback stand-in (stubs/loopback_station.py): a cluster, the POTA/SOTA spots, the
/// PSK Reporter receiver and query, and the update repository.</summary>
public sealed class FeedTests : IDisposable
{
    /// <summary>
    /// Owned by this instance: started in the constructor, then killed and disposed in Dispose.
    /// </summary>
    private readonly Process _stub;
    /// <summary>A console's settings, pointed by the stand-in at itself.</summary>
    private readonly string _consoleDb = Path.Combine(ConsoleTestRoot.NewDir(), "console.sqlite");
    /// <summary>
    /// The three ports are fixed when the instance is built and go both to the script's arguments
    /// and to every client below, so the two sides agree without any discovery step.
    /// </summary>
    private readonly int _clusterPort = ConsoleTestRoot.FreePort(), _httpPort = ConsoleTestRoot.FreePort(), _pskPort = ConsoleTestRoot.FreePort();

    public FeedTests()
    {
        // Five parent steps up from the test output directory reach the folder that holds stubs;
        // the path only resolves from the usual build output layout.
        var script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/loopback_station.py"));
        // UseShellExecute must be false for RedirectStandardOutput to work, and ArgumentList
        // passes each value as its own argument, so paths with spaces need no quoting.
        _stub = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { script, "--cluster-port", _clusterPort.ToString(), "--http-port", _httpPort.ToString(), "--psk-port", _pskPort.ToString(),
                "--settings", _consoleDb, "--serve" },
            RedirectStandardOutput = true, UseShellExecute = false,
        })!;
        // ReadLine blocks until the script prints; without it a test could connect before the
        // listeners are bound. If the script dies first, ReadLine returns null and the tests fail
        // later at connect.
        _stub.StandardOutput.ReadLine();   // the stand-in says when it listens
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited; that case is
        // ignored so Dispose still releases the handle.
        try { _stub.Kill(); } catch (InvalidOperationException) { }
        _stub.Dispose();
    }


    [Fact]
    public async Task A_spot_sent_to_the_cluster_reaches_the_feeds_as_a_spot()
    {
        using var cache = new FieldCache(Path.Combine(ConsoleTestRoot.NewDir(), "feeds.sqlite"));
        using var feeds = new FeedOrchestrator(cache);
        var got = new TaskCompletionSource<Spot>();
        // TrySetResult rather than SetResult, because more spots may arrive after the first and a
        // second SetResult would throw inside the event handler.
        feeds.SpotReceived += s => got.TrySetResult(s);
        // Both host and port pairs point at the same stub cluster port.
        feeds.ConfigureClusters("127.0.0.1", _clusterPort, "127.0.0.1", _clusterPort);
        feeds.ApplyStation("EA4ABC", 40.4, -3.7);
        feeds.Dxc.Start();
        // Polls up to 100 times at 100 ms, about ten seconds, before the assertion decides.
        for (var i = 0; i < 100 && !feeds.Dxc.Connected; i++) await Task.Delay(100);
        Assert.True(feeds.Dxc.Connected);

        using (var spotter = new TcpClient("127.0.0.1", _clusterPort))
        {
            var stream = spotter.GetStream();
            // A line the stand-in cannot read costs neither the session nor the next line.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("EA1XYZ\r\nDX 14o25.0 K3ZZZ\r\nDX 14074.0 K1ABC FT8 -10dB POTA K-0001\r\n"));
            // The 15-second limit turns a spot that never arrives into a timeout rather than a
            // hung test.
            var spot = await got.Task.WaitAsync(TimeSpan.FromSeconds(15));
            Assert.Equal("K1ABC", spot.Callsign);
            Assert.Equal(14074.0, spot.FrequencyKhz);
            Assert.Equal("FT8", spot.Mode);
        }

        // The same spot comes back through the POTA feed; one naming no reference stays off it.
        feeds.Pota.SpotUrl = $"http://127.0.0.1:{_httpPort}/pota";
        // SpotUrl is set before Start so the first poll already goes to the stub.
        feeds.Pota.Start();
        for (var i = 0; i < 100 && feeds.Pota.Spots.Count == 0; i++) await Task.Delay(100);
        var pota = Assert.Single(feeds.Pota.Spots);
        Assert.Equal(("K1ABC", "K-0001", "FT8"), (pota.Call, pota.Park, pota.Mode));
    }

    [Fact]
    public void The_telnet_cluster_drops_a_spot_with_no_dial_or_a_two_letter_call()
    {
        Assert.Null(TelnetClusterClient.Parse("DX de EA1XYZ:     0.0  K2ZZZ  zero  1200Z", "DXC"));
        Assert.Null(TelnetClusterClient.Parse("DX de EA1XYZ: 14025.0  K2  short  1200Z", "DXC"));
        // Differs from the two lines above only in the dial and call fields, showing that those
        // fields alone cause the drops.
        Assert.NotNull(TelnetClusterClient.Parse("DX de EA1XYZ: 14025.0  K2ZZZ  ok  1200Z", "DXC"));
    }

    [Fact]
    public async Task A_heard_station_uploaded_to_the_psk_receiver_comes_back_in_the_query_and_on_the_heard_stations_map()
    {
        using var upload = new PskReporterUpload { TargetHost = "127.0.0.1", TargetPort = _pskPort };
        upload.SetStation("EA4ABC", "IN80DO");
        // The frequency is given in hertz, 14 075 500, and is expected back unchanged as the
        // string 14075500 in the query.
        upload.Note("K1ABC", 14_075_500, -12, "FT8", "FN42");
        // Flush sends the noted reports now instead of waiting for any batching, so the query loop
        // below can see them.
        upload.Flush();

        using var http = new HttpClient();
        var xml = "";
        // The delay sits in the loop's step clause, so the first query runs at once and each retry
        // waits 100 ms, up to 50 tries.
        for (var i = 0; i < 50 && !xml.Contains("K1ABC"); i++, await Task.Delay(100))
            xml = await http.GetStringAsync($"http://127.0.0.1:{_httpPort}/psk?senderCallsign=K1ABC&flowStartSeconds=-3600");
        var report = System.Xml.Linq.XDocument.Parse(xml).Descendants("receptionReport").Single();
        Assert.Equal(("EA4ABC", "14075500", "-12", "FN42"), ((string?)report.Attribute("receiverCallsign"),
            (string?)report.Attribute("frequency"), (string?)report.Attribute("sNR"), (string?)report.Attribute("senderLocator")));

        // K1ABC's console asks who heard it: the snapshot's map links carry EA4ABC where its grid lies.
        using var core = new CockpitService(_consoleDb);
        using (var setup = System.Text.Json.JsonDocument.Parse("""{ "call": "K1ABC", "grid": "FN42" }"""))
            Assert.Null(core.ApplySetup(setup.RootElement));
        core.StartStation();
        var links = "[]";
        // The links array is read as raw JSON text and compared to "[]", so the loop ends on the
        // first snapshot with any link.
        for (var i = 0; i < 100 && links == "[]"; i++, await Task.Delay(100))
            links = System.Text.Json.JsonDocument.Parse(core.SnapshotJson("")).RootElement.GetProperty("psk").GetProperty("links").GetRawText();
        // IN80DO is the locator the upload set at the top of this test, and the latitude must
        // begin with 40.
        Assert.Matches("\"role\":\"heardme\",\"call\":\"EA4ABC\",\"grid\":\"IN80DO\".*\"lat\":40\\.", links);
    }

    [Fact]
    public async Task The_update_repository_stand_in_signs_its_manifest_with_a_key_the_console_trusts()
    {
        using var http = new HttpClient();
        var root = $"http://127.0.0.1:{_httpPort}/updates/";
        var manifest = await http.GetByteArrayAsync(root + "releases.json");
        var signature = await http.GetStringAsync(root + "releases.sig");
        Assert.True(UpdateService.SignatureOk(manifest, signature));
        // Flipping the low bit of the second-to-last byte changes a single bit of the manifest,
        // and that alone must make the same signature fail.
        manifest[^2] ^= 1;
        Assert.False(UpdateService.SignatureOk(manifest, signature));
    }

    [Fact]
    public async Task An_update_check_finds_and_verifies_the_newer_console_release_of_the_stand_in()
    {
        var updates = new UpdateService(() => [], () => [$"http://127.0.0.1:{_httpPort}/updates/"], _ => { });
        await updates.CheckAsync(force: true);
        var ready = Assert.Single(updates.Ready);
        Assert.Equal(("core", "3.0.46"), (ready.Entry.Kind, ready.Entry.Version));
        Assert.Equal(ready.Entry.Sha256, UpdateService.Sha256Of(ready.LocalPath));
        // 3.0.46-beta.2 is a prerelease of 3.0.46, so the plan must still offer the 3.0.46 entry
        // as newer.
        Assert.Single(UpdateService.Plan([ready.Entry], "3.0.46-beta.2", []));
        Assert.Contains("tar -xzf", UpdateService.InstallShellScript(updates.Ready, 42, "/opt/hcc/HamCommandCenter", "/opt/hcc/"));
    }
}
