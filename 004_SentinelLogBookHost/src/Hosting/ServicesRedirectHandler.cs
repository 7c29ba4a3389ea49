namespace SentinelLogBook.Host;

/// <summary>
/// SENTINEL_SERVICES_URL, when set, is a base URL that takes every request the factory clients send to an
/// outside host: https://host/path?query goes to base/host/path?query. Loopback requests pass unchanged.
/// </summary>
public sealed class ServicesRedirectHandler(Uri baseUri) : DelegatingHandler
{
    public static Uri? Configured() =>
        Uri.TryCreate(Environment.GetEnvironmentVariable("SENTINEL_SERVICES_URL"), UriKind.Absolute, out var u) ? u : null;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri;
        if (uri is { IsAbsoluteUri: true } && !uri.IsLoopback)
            request.RequestUri = new Uri(baseUri.AbsoluteUri.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery);
        return base.SendAsync(request, ct);
    }
}
