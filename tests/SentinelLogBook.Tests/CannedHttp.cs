using System.Net;

namespace SentinelLogBook.Tests;

/// <summary>An IHttpClientFactory whose clients never leave the process: each request gets the canned
/// reply that the test's function gives for it.</summary>
internal sealed class CannedHttp(Func<HttpRequestMessage, string> reply) : IHttpClientFactory
{
    public Func<HttpRequestMessage, string> Reply { get; } = reply;
    public List<Uri> Requests { get; } = [];

    public HttpClient CreateClient(string name) => new(new Handler(this));

    private sealed class Handler(CannedHttp owner) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            lock (owner.Requests) owner.Requests.Add(request.RequestUri!);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(owner.Reply(request)) });
        }
    }
}
