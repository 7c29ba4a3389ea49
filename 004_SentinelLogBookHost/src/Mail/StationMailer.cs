/*
 * Sends mail in one of two ways, chosen from the current settings on each call. If an SMTP
 * password is set, it sends through SmtpClient. Otherwise it pipes a hand-built message into
 * sendmail inside a Docker container through "docker exec". IsLiveDispatchEnabled is a separate
 * static check that tests environment variables and folders and has no effect on how SendAsync
 * sends.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Text;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Settings;
using SentinelLogBook.Host.Settings;

namespace SentinelLogBook.Host.Mail;

/// <summary>
/// Sends operator enrollment mail through the co-located
/// Docker mailserver (<c>docker exec sendmail</c>), or via SMTP client when an app password is present.
/// </summary>
public sealed class StationMailer : IStationMailer
{
    private readonly SettingsStore _settings;
    private readonly ILogger<StationMailer> _log;

    public StationMailer(SettingsStore settings, ILogger<StationMailer> log)
    {
        _settings = settings;
        _log = log;
    }

    public static bool IsLiveDispatchEnabled()
    {
        // Returns false when the home variable is unset or blank, when it resolves to a path under
        // the system temp folder (compared as a case-insensitive prefix), or when resolving either
        // path throws.
        var home = Environment.GetEnvironmentVariable("SENTINEL_LOGBOOK") ?? "";
        if (string.IsNullOrWhiteSpace(home))
            return false;
        try
        {
            var full = Path.GetFullPath(home);
            var temp = Path.GetFullPath(Path.GetTempPath());
            if (full.StartsWith(temp, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        catch
        {
            return false;
        }

        // Real station deployments have a real RuntimeDir. If that folder does not exist
        // (e.g. SENTINEL_LOGBOOK points at an isolated demo dir), do not spawn docker sendmail.
        return Directory.Exists(RuntimePaths.RuntimeDir);
    }

    public async Task SendAsync(StationMailMessage message, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Settings are read once per send, so a change takes effect on the next message.
        var s = _settings.Current;
        var from = string.IsNullOrWhiteSpace(s.MailFrom)
            ? "sentinel@dradeno.example"
            : s.MailFrom.Trim();

        if (string.IsNullOrWhiteSpace(message.To))
            throw new InvalidOperationException("mail recipient required");

        // A non-blank SMTP password is the only thing that selects SMTP; without one the Docker
        // route is used with the configured or default container.
        if (!string.IsNullOrWhiteSpace(s.MailSmtpPassword))
            await SendSmtpAsync(from, message, s, ct);
        else
        {
            var container = string.IsNullOrWhiteSpace(s.MailDockerContainer) ? "dradeno-mail" : s.MailDockerContainer.Trim();
            await SendDockerAsync(from, container, message, ct);
        }
    }

    private async Task SendSmtpAsync(string from, StationMailMessage message, StationSettings s, CancellationToken ct)
    {
        // Defaults are used when a setting is empty: host is loopback, any port of zero or less
        // becomes 587, and the login user is the From address.
        var host = string.IsNullOrWhiteSpace(s.MailSmtpHost) ? "127.0.0.1" : s.MailSmtpHost.Trim();
        var port = s.MailSmtpPort <= 0 ? 587 : s.MailSmtpPort;
        var user = string.IsNullOrWhiteSpace(s.MailSmtpUser) ? from : s.MailSmtpUser.Trim();
        // TLS is turned on for every port except 25, and the send gives up after 20 seconds.
        using var client = new SmtpClient(host, port)
        {
            EnableSsl = port != 25,
            Credentials = new NetworkCredential(user, s.MailSmtpPassword),
            DeliveryMethod = SmtpDeliveryMethod.Network,
            Timeout = 20_000,
        };
        using var mail = new MailMessage
        {
            From = new MailAddress(from, "Sentinel LogBook"),
            Subject = message.Subject,
            Body = message.Body,
            BodyEncoding = Encoding.UTF8,
            SubjectEncoding = Encoding.UTF8,
            IsBodyHtml = false,
        };
        mail.To.Add(message.To);
        await client.SendMailAsync(mail, ct);
        _log.LogInformation("enrollment mail sent via SMTP to {To}", message.To);
    }

    private async Task SendDockerAsync(string from, string container, StationMailMessage message, CancellationToken ct)
    {
        // The headers and body are written as raw RFC 5322 text, with a blank line between them,
        // because sendmail reads the whole message from stdin.
        var raw =
            $"From: Sentinel LogBook <{HeaderValue(from)}>\r\n" +
            $"To: {HeaderValue(message.To)}\r\n" +
            $"Subject: {HeaderValue(message.Subject)}\r\n" +
            "MIME-Version: 1.0\r\n" +
            "Content-Type: text/plain; charset=utf-8\r\n" +
            "Content-Transfer-Encoding: 8bit\r\n" +
            "\r\n" +
            message.Body;
        // Bodies that end in a bare LF, such as those from PrimaryMirrorMail, get a trailing CRLF
        // added.
        if (!raw.EndsWith("\r\n", StringComparison.Ordinal))
            raw += "\r\n";

        var psi = new ProcessStartInfo
        {
            FileName = "docker",
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add("exec");
        // -i keeps stdin attached through docker exec, -t makes sendmail take recipients from the
        // To header, and -f sets the envelope sender. ArgumentList passes each value as one
        // argument without shell quoting.
        psi.ArgumentList.Add("-i");
        psi.ArgumentList.Add(container);
        psi.ArgumentList.Add("sendmail");
        psi.ArgumentList.Add("-t");
        psi.ArgumentList.Add("-f");
        psi.ArgumentList.Add(from);

        using var proc = Process.Start(psi)
            ?? throw new InvalidOperationException("could not start docker sendmail");

        await proc.StandardInput.WriteAsync(raw.AsMemory(), ct);
        // Closing stdin sends end-of-file; without it sendmail would keep waiting for more input.
        proc.StandardInput.Close();
        // The 25-second limit covers both reading stderr to the end and the wait for exit.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends the wait when the caller cancels or after 25 seconds. Either way
        // the process tree is killed and the error reports a timeout.
        timeout.CancelAfter(TimeSpan.FromSeconds(25));
        string stderr;
        try
        {
            stderr = await proc.StandardError.ReadToEndAsync(timeout.Token);
            await proc.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            try { proc.Kill(entireProcessTree: true); } catch { }
            throw new InvalidOperationException("docker sendmail timed out");
        }

        // A non-zero exit is reported with sendmail's trimmed stderr as the exception message.
        if (proc.ExitCode != 0)
            throw new InvalidOperationException($"docker sendmail failed: {stderr.Trim()}");

        _log.LogInformation("enrollment mail sent via docker mailserver to {To}", message.To);
    }

    /// <summary>
    /// CR and LF become spaces, so a value cannot start a new header line; null becomes an empty
    /// string.
    /// </summary>
    private static string HeaderValue(string? value) =>
        (value ?? "").Replace("\r", " ").Replace("\n", " ");
}
