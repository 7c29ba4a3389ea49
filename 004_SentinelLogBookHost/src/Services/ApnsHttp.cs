/*
 * Sends one alert notification to a single device through Apple's push service, authenticated with
 * an ES256 token that ApnsJwt signs from the installation profile's team id, key id and decrypted
 * private key. SendAsync checks the profile, signs a fresh token, posts a JSON alert over HTTP/2,
 * and logs a non-success reply instead of throwing.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Host.Services;

public sealed class HttpApnsSender : IApnsSender
{
    private readonly IHttpClientFactory http;
    private readonly ILogger<HttpApnsSender> log;

    public HttpApnsSender(IHttpClientFactory http, ILogger<HttpApnsSender> log)
    {
        this.http = http;
        this.log = log;
    }

    /// <summary>
    /// True only when SENTINEL_APNS_LIVE is exactly "1" under ordinal comparison; "true", " 1" or
    /// an unset variable all give false.
    /// </summary>
    public static bool IsLiveDispatchEnabled()
    {
        return string.Equals(Environment.GetEnvironmentVariable("SENTINEL_APNS_LIVE"), "1", StringComparison.Ordinal);
    }

    public async Task SendAsync(AccountDevice device, PushNotice notice, InstallationProfile profile, CancellationToken ct)
    {
        // The sealed key is decrypted on every call; if it comes back blank, or the team, key or
        // bundle id is blank, the method logs and returns without sending.
        var p8 = Core.Security.LocalCrypto.DecryptText(profile.ApnsP8Sealed, null);
        if (string.IsNullOrWhiteSpace(p8) || string.IsNullOrWhiteSpace(profile.ApnsTeamId) || string.IsNullOrWhiteSpace(profile.ApnsKeyId) || string.IsNullOrWhiteSpace(profile.ApnsBundleId))
        {
            log.LogWarning("APNs skipped: installation profile is missing team/key/bundle/p8");
            return;
        }
        // A new token is signed for each send, so its issued-at time is always current.
        string jwt = ApnsJwt.Create(profile.ApnsTeamId, profile.ApnsKeyId, p8);
        var client = http.CreateClient("HttpApnsSender");
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.push.apple.com/3/device/" + device.Token);
        // HTTP/2 is requested explicitly because Apple's push endpoint only accepts HTTP/2.
        request.Version = new Version(2, 0);
        request.Headers.Authorization = new AuthenticationHeaderValue("bearer", jwt);
        request.Headers.TryAddWithoutValidation("apns-topic", profile.ApnsBundleId);
        request.Headers.TryAddWithoutValidation("apns-push-type", "alert");
        request.Headers.TryAddWithoutValidation("apns-priority", "10");
        // The category goes inside aps, where the system reads it for notification actions, and
        // again at the top level of the payload.
        var payload = new
        {
            aps = new
            {
                alert = new { title = notice.Title, body = notice.Body },
                sound = "default",
                category = notice.Category
            },
            category = notice.Category
        };
        request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using var response = await client.SendAsync(request, ct);
        // A rejected push is logged, not thrown, so the caller's loop moves on; exceptions from
        // the send itself still propagate.
        if (!response.IsSuccessStatusCode)
        {
            string body = await response.Content.ReadAsStringAsync(ct);
            // Only the last eight characters of a longer token are logged: a 64-character token
            // shows characters 57 to 64, and a token of eight or fewer is logged whole.
            log.LogWarning("APNs {Status} for device suffix {Suffix}: {Body}", (int)response.StatusCode, device.Token.Length > 8 ? device.Token[^8..] : device.Token, body);
        }
    }
}

public static class ApnsJwt
{
    /// <summary>
    /// Builds header.claims.signature: the header names ES256 and the key id, the claims hold the
    /// team id as issuer and the current Unix time in seconds, and the signature covers the first
    /// two parts joined by a dot.
    /// </summary>
    public static string Create(string teamId, string keyId, string p8Pem)
    {
        string header = Base64Url(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { alg = "ES256", kid = keyId })));
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string claims = Base64Url(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { iss = teamId, iat = now })));
        string signingInput = header + "." + claims;
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(p8Pem);
        // ECDsa.SignData returns the fixed-width r||s form, which is the layout JWT ES256
        // signatures use.
        byte[] sig = ecdsa.SignData(Encoding.UTF8.GetBytes(signingInput), HashAlgorithmName.SHA256);
        return signingInput + "." + Base64Url(sig);
    }

    /// <summary>
    /// Drops padding and maps + to - and / to _, so "ab+/cd==" becomes "ab-_cd".
    /// </summary>
    private static string Base64Url(byte[] data)
    {
        return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
