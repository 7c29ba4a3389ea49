/*
 * Builds the bilingual account mails: a one-time password reset key, a one-time key to verify a
 * new contact email, and a notice to the old address that a change is pending. Each method
 * upper-cases the callsign and, in the two key mails, builds a desk link from the origin and
 * prints the expiry in UTC. Every method passes its text through Normalize. The methods only build
 * a StationMailMessage; sending it is left to an IStationMailer.
 */
using System.Globalization;

namespace SentinelLogBook.Host.Mail;

/// <summary>One-time password recovery mail in EN + ES.</summary>
public static class AccountRecoveryMail
{
    public static StationMailMessage PasswordReset(
        string to,
        string callsign,
        string displayName,
        string origin,
        string resetKey,
        DateTimeOffset expiresAt,
        bool adminIssued)
    {
        // The callsign is upper-cased with the invariant culture, so the mail shows it the same
        // way on any server locale.
        var cs = callsign.ToUpperInvariant();
        // A blank or whitespace display name falls back to the callsign, so the greeting is never
        // empty.
        var greet = string.IsNullOrWhiteSpace(displayName) ? cs : displayName.Trim();
        // Trailing slashes are trimmed first so the query is not doubled: an origin of "host/" or
        // "host" both give "host/?reset=1".
        var desk = origin.TrimEnd('/') + "/?reset=1";
        // Converting to UTC before formatting makes the printed time independent of the offset
        // passed in: an expiry of 14:30 at +02:00 prints as 12:30:00 UTC.
        var expires = expiresAt.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";

        // adminIssued only changes this one explanatory sentence in each language; the steps and
        // key are the same either way.
        var enExtra = adminIssued
            ? "The administrator issued a one-time key so you can choose a new password."
            : "Someone requested a password reset for this callsign on Sentinel LogBook.";
        var esExtra = adminIssued
            ? "El administrador envió una clave de un solo uso para que elijas una contraseña nueva."
            : "Alguien pidió restablecer la contraseña de este indicativo en Sentinel LogBook.";

        var subject = "Sentinel LogBook: password reset key / clave para restablecer contraseña";
        var body = $"""
                    ENGLISH
                    Hello {greet} ({cs}),

                    {enExtra}

                    1. Open: {desk}
                    2. Enter your callsign and this one-time key:

                    {resetKey}

                    3. Choose a new password (8+ characters, one uppercase letter, one digit, one symbol).

                    This key works once and expires on {expires}. If you did not request this, ignore the message — your current password still works.

                    ESPAÑOL
                    Hola {greet} ({cs}),

                    {esExtra}

                    1. Abre: {desk}
                    2. Introduce tu indicativo y esta clave de un solo uso:

                    {resetKey}

                    3. Elige una contraseña nueva (8+ caracteres, una mayúscula, un dígito y un símbolo).

                    Esta clave sirve una sola vez y caduca el {expires}. Si no pediste esto, ignora el mensaje: tu contraseña actual sigue vigente.

                    {EnrollmentMail.Signature}
                    """;
        // Normalize fixes the line endings no matter how the source file stores the raw string
        // literal.
        return new StationMailMessage(to, subject, Normalize(body));
    }

    /// <summary>Email is a real destination for operator contacts — one-time key so the address is proven before mail uses it.</summary>
    public static StationMailMessage VerifyEmail(
        string to,
        string callsign,
        string displayName,
        string origin,
        string verifyKey,
        DateTimeOffset expiresAt)
    {
        // Same greeting and expiry rules as PasswordReset, but the link carries "?verify=1" so the
        // desk opens the email-confirmation step.
        var cs = callsign.ToUpperInvariant();
        var greet = string.IsNullOrWhiteSpace(displayName) ? cs : displayName.Trim();
        var desk = origin.TrimEnd('/') + "/?verify=1";
        var expires = expiresAt.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";

        var subject = "Sentinel LogBook: confirm your email / confirma tu correo";
        var body = $"""
                    ENGLISH
                    Hello {greet} ({cs}),

                    Confirm this address before Sentinel uses it for every message to you (password recovery, admin notices, extra-log copies).

                    1. Open: {desk}
                    2. Enter your callsign and this one-time key:

                    {verifyKey}

                    This key works once and expires on {expires}. Until you confirm, Sentinel keeps using the previous verified address.

                    ESPAÑOL
                    Hola {greet} ({cs}),

                    Confirma esta dirección antes de que Sentinel la use para todos los mensajes (recuperación de contraseña, avisos de admin, copias de diarios extra).

                    1. Abre: {desk}
                    2. Introduce tu indicativo y esta clave de un solo uso:

                    {verifyKey}

                    Esta clave sirve una sola vez y caduca el {expires}. Hasta que confirmes, Sentinel sigue usando el correo verificado anterior.

                    {EnrollmentMail.Signature}
                    """;
        return new StationMailMessage(to, subject, Normalize(body));
    }

    /// <summary>Notifies the operator's previous address that the contact email changed.</summary>
    public static StationMailMessage EmailChangeNotice(
        string to,
        string callsign,
        string displayName,
        string origin,
        string pendingEmail)
    {
        // This notice has no key and no expiry, and the origin is printed exactly as given,
        // without the trailing-slash trim.
        var cs = callsign.ToUpperInvariant();
        var greet = string.IsNullOrWhiteSpace(displayName) ? cs : displayName.Trim();
        var subject = "Sentinel LogBook: email change requested / se pidió cambiar tu correo";
        var body = $"""
                    ENGLISH
                    Hello {greet} ({cs}),

                    An administrator asked to change the contact email on this Sentinel account.
                    The new address is not active yet. A confirmation key was sent only to that new inbox.
                    This address remains the one Sentinel uses until the new one is confirmed.

                    Requested address: {pendingEmail}
                    Desk: {origin}

                    If you did not expect this, contact the server administrator.

                    ESPAÑOL
                    Hola {greet} ({cs}),

                    Un administrador pidió cambiar el correo de contacto de esta cuenta de Sentinel.
                    La dirección nueva aún no está activa. La clave de confirmación se envió solo a esa bandeja.
                    Este correo sigue siendo el que usa Sentinel hasta que se confirme el nuevo.

                    Dirección solicitada: {pendingEmail}
                    Escritorio: {origin}

                    Si no esperabas esto, contacta al administrador del servidor.

                    {EnrollmentMail.Signature}
                    """;
        return new StationMailMessage(to, subject, Normalize(body));
    }

    /// <summary>
    /// Collapses CRLF to LF, trims trailing whitespace, adds a single newline, then turns every LF
    /// into CRLF. For example, "a\r\nb  \n\n" becomes "a\nb", then "a\nb\n", then "a\r\nb\r\n". The
    /// CRLF inside EnrollmentMail.Signature survives this unchanged.
    /// </summary>
    private static string Normalize(string body) =>
        (body.Replace("\r\n", "\n").TrimEnd() + "\n").Replace("\n", "\r\n", StringComparison.Ordinal);
}
