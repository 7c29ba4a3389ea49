using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using SentinelLogBook.Core;
using SentinelLogBook.Host;
using Xunit;

namespace SentinelLogBook.Tests.Host;

/// <summary>The daemon's syncs against stubs/outside_services.py, the daemon pointed at it with SENTINEL_SERVICES_URL.</summary>
[Collection("daemon")]
public class OutsideServicesTests
{
    /// <summary>Starts the stand-in and the daemon pointed at it, signs the station user in to the services with
    /// <paramref name="logins"/>, runs the body, and clears the logins again.</summary>
    private static async Task WithServicesAsync(object logins, Func<HttpClient, HttpClient, Task> body)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "outside_services.py"))) root = Path.GetDirectoryName(root)!;
        var servicesPort = DaemonTests.FreePort();
        using var services = Process.Start(new ProcessStartInfo("python3",
            $"stubs/outside_services.py --http-port {servicesPort} --smtp-port 0 --store {Directory.CreateTempSubdirectory("services-").FullName}")
            { WorkingDirectory = root, RedirectStandardOutput = true })!;
        await services.StandardOutput.ReadLineAsync();
        using var servicesHttp = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{servicesPort}") };

        RuntimePaths.EnsureRuntime();
        File.WriteAllText(RuntimePaths.SettingsFile, JsonSerializer.Serialize(new { api_port = DaemonTests.FreePort() }));
        Environment.SetEnvironmentVariable("SENTINEL_SERVICES_URL", servicesHttp.BaseAddress.ToString());
        var app = SentinelHost.Build([]);
        await SentinelHost.StartAsync(app, CancellationToken.None);
        using var http = new HttpClient { BaseAddress = new Uri(SentinelHost.BindUrl) };
        try
        {
            (await http.PutAsJsonAsync("/v1/me/settings", logins)).EnsureSuccessStatusCode();
            await body(http, servicesHttp);
        }
        finally
        {
            await http.PutAsJsonAsync("/v1/me/settings", new { });
            await app.StopAsync();
            SentinelHost.ClearAdvertise();
            Environment.SetEnvironmentVariable("SENTINEL_SERVICES_URL", null);
            services.Kill();
        }
    }

    private static async Task<JsonElement> PostAsync(HttpClient http, string route) =>
        await (await http.PostAsync(route, null)).Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public Task A_qso_uploaded_to_qrz_comes_back_confirmed_once_the_other_station_uploads_it() =>
        WithServicesAsync(new { qrzLogbookKey = "DL1A-BC0D-E123-4567" }, async (http, services) =>
        {
            (await http.PostAsJsonAsync("/v1/qsos", new
            {
                fields = new { CALL = "K1ABC", QSO_DATE = "20240305", TIME_ON = "0930", BAND = "40m", MODE = "CW", STATION_CALLSIGN = "DL1ABC" },
            })).EnsureSuccessStatusCode();

            var first = await PostAsync(http, "/v1/sync/run/qrz");
            Assert.True(first.GetProperty("ok").GetBoolean(), first.ToString());
            Assert.True(first.GetProperty("uploaded").GetInt32() >= 1, first.ToString());

            var theirs = await services.PostAsync("/logbook.qrz.com/api", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["KEY"] = "K1AB-C0DE-1234-5678", ["ACTION"] = "INSERT",
                ["ADIF"] = "<CALL:6>DL1ABC <QSO_DATE:8>20240305 <TIME_ON:4>0935 <BAND:3>40m <MODE:2>CW <EOR>",
            }));
            Assert.StartsWith("RESULT=OK", await theirs.Content.ReadAsStringAsync());

            var second = await PostAsync(http, "/v1/sync/run/qrz");
            Assert.True(second.GetProperty("ok").GetBoolean(), second.ToString());
            var found = await http.GetFromJsonAsync<JsonElement>("/v1/qsos?call=K1ABC");
            var qso = Assert.Single(found.GetProperty("qsos").EnumerateArray());
            Assert.Equal("Y", qso.GetProperty("qrz").GetString());
        });

    [Fact]
    public Task Each_service_refusing_the_login_is_reported_as_that_refusal() =>
        WithServicesAsync(new
        {
            lotwUsername = "k1abc", lotwPassword = "wrong", clublogEmail = "k1abc@example.org", clublogPassword = "wrong",
            clublogCallsign = "K1ABC", qrzLogbookKey = "WRONG-KEY", hamqthUsername = "k1abc", hamqthPassword = "wrong",
            eqslUser = "K1ABC", eqslPassword = "wrong", hrdlogCallsign = "K1ABC", hrdlogCode = "wrong",
        }, async (http, _) =>
        {
            var probes = (await PostAsync(http, "/v1/settings/test")).GetProperty("channels");
            Assert.Equal("probe.lotw.rejected", probes.GetProperty("lotw").GetProperty("message").GetString());
            Assert.Equal("probe.clublog.login_rejected", probes.GetProperty("clublog").GetProperty("message").GetString());
            Assert.Equal("probe.qrz.login_rejected", probes.GetProperty("qrz").GetProperty("message").GetString());
            Assert.Equal("probe.eqsl.login_rejected", probes.GetProperty("eqsl").GetProperty("message").GetString());
            Assert.Equal("probe.hamqth.login_rejected", probes.GetProperty("hamqth").GetProperty("message").GetString());

            var qrz = await PostAsync(http, "/v1/sync/run/qrz");
            Assert.StartsWith("RESULT=AUTH", qrz.GetProperty("reason").GetString());
            Assert.Equal("no ADIF inbox", (await PostAsync(http, "/v1/sync/run/eqsl")).GetProperty("reason").GetString());
            Assert.Equal("HTTP 403", (await PostAsync(http, "/v1/sync/run/hrdlog")).GetProperty("reason").GetString());
            Assert.False((await PostAsync(http, "/v1/sync/run/clublog")).GetProperty("ok").GetBoolean());
        });
}
