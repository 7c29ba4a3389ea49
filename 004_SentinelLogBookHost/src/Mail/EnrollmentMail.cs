/*
 * Builds the bilingual enrollment mails: a receipt to the applicant, an alert to the
 * administrator, and the applicant's approval with a one-time access key or the rejection notice.
 * Each method upper-cases the callsign, fills a raw string template and ends with the shared
 * Signature. Normalize leaves the bodies with CRLF line endings. Other mail builders append the
 * same Signature.
 */
using System.Globalization;

namespace SentinelLogBook.Host.Mail;

/// <summary>Enrollment mail copy in EN + ES, signed like other station traffic.</summary>
public static class EnrollmentMail
{
    /// <summary>
    /// The signature already uses CRLF, so it matches bodies that Normalize converts to CRLF.
    /// </summary>
    public const string Signature = "73\r\nDRADENO";

    /// <summary>
    /// Unlike the recovery mails, displayName is used as given here, with no fallback to the
    /// callsign when it is blank.
    /// </summary>
    public static StationMailMessage ApplicantReceived(string to, string callsign, string displayName, string origin)
    {
        var cs = callsign.ToUpperInvariant();
        var subject = "Sentinel LogBook: access request received / solicitud de acceso recibida";
        var body =
            $"""
            ENGLISH
            Hello {displayName} ({cs}),

            Your request to access Sentinel LogBook has been received.
            The administrator is now validating your operator access and will approve or decline this request.
            You will receive another email if access is granted. Please do not reply to this message.

            Desk: {origin}

            ESPAÑOL
            Hola {displayName} ({cs}),

            Hemos recibido tu solicitud de acceso a Sentinel LogBook.
            El administrador está validando tu acceso como operador y aprobará o rechazará el acceso.
            Si se concede, recibirás otro correo. No respondas a este mensaje.

            Escritorio: {origin}

            {Signature}
            """;
        return new StationMailMessage(to, subject, Normalize(body));
    }

    /// <summary>
    /// The callsign appears in the subject in both languages, so pending requests can be told apart
    /// in an inbox.
    /// </summary>
    public static StationMailMessage AdminNewRequest(string to, string callsign, string displayName, string email, string origin, DateTimeOffset requestedAt)
    {
        var cs = callsign.ToUpperInvariant();
        // The request time is converted to UTC and formatted with the invariant culture, so the
        // text is the same whatever the server's locale.
        var when = requestedAt.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
        var subject = $"Sentinel LogBook: access request {cs} / solicitud de acceso {cs}";
        var body =
            $"""
            ENGLISH
            A new access request is waiting in the Admin console.

            Callsign: {cs}
            Name: {displayName}
            Email: {email}
            Requested: {when}

            Open Admin: {origin}

            ESPAÑOL
            Hay una solicitud de acceso pendiente en la consola de administración.

            Indicativo: {cs}
            Nombre: {displayName}
            Correo: {email}
            Solicitado: {when}

            Abrir Admin: {origin}

            {Signature}
            """;
        return new StationMailMessage(to, subject, Normalize(body));
    }

    public static StationMailMessage ApplicantApproved(string to, string callsign, string displayName, string origin, string accessKey, DateTimeOffset expiresAt)
    {
        var cs = callsign.ToUpperInvariant();
        // The "?access=1" query points the desk at the access-key step; trimming the trailing
        // slash first avoids a double slash.
        var desk = origin.TrimEnd('/') + "/?access=1";
        var expires = expiresAt.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
        var subject = "Sentinel LogBook: access approved — one-time key / acceso aprobado — clave de un solo uso";
        var body =
            $"""
            ENGLISH
            Hello {displayName} ({cs}),

            Your access to Sentinel LogBook has been approved.

            1. Open: {desk}
            2. Choose “I have an access key”.
            3. Enter your callsign and this one-time key:

            {accessKey}

            4. Choose your own password (8+ characters, one uppercase letter, one digit, one symbol) and the name of your first log.

            This key works once and expires on {expires}. After you set your password, sign in with your callsign and that password.

            ESPAÑOL
            Hola {displayName} ({cs}),

            Tu acceso a Sentinel LogBook ha sido aprobado.

            1. Abre: {desk}
            2. Elige “Tengo una clave de acceso”.
            3. Introduce tu indicativo y esta clave de un solo uso:

            {accessKey}

            4. Elige tu contraseña (8+ caracteres, una mayúscula, un dígito y un símbolo) y el nombre de tu primer libro.

            Esta clave sirve una sola vez y caduca el {expires}. Después inicia sesión con tu indicativo y esa contraseña.

            {Signature}
            """;
        return new StationMailMessage(to, subject, Normalize(body));
    }

    /// <summary>
    /// The origin is printed as given, with no query added, since the declined applicant has no
    /// step to complete.
    /// </summary>
    public static StationMailMessage ApplicantRejected(string to, string callsign, string displayName, string origin)
    {
        var cs = callsign.ToUpperInvariant();
        var subject = "Sentinel LogBook: access request declined / solicitud de acceso rechazada";
        var body =
            $"""
            ENGLISH
            Hello {displayName} ({cs}),

            The administrator declined this access request for Sentinel LogBook.
            If you believe this is a mistake, contact the server administrator.

            Desk: {origin}

            ESPAÑOL
            Hola {displayName} ({cs}),

            El administrador rechazó esta solicitud de acceso a Sentinel LogBook.
            Si crees que es un error, contacta al administrador del servidor.

            Escritorio: {origin}

            {Signature}
            """;
        return new StationMailMessage(to, subject, Normalize(body));
    }

    /// <summary>
    /// Same line-ending rule as the recovery mail: the text is collapsed to LF, trimmed at the end,
    /// given one final newline, and then every LF becomes CRLF.
    /// </summary>
    private static string Normalize(string body) =>
        (body.Replace("\r\n", "\n").TrimEnd() + "\n").Replace("\n", "\r\n", StringComparison.Ordinal);
}
