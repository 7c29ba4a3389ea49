/*
 * Builds the bilingual notices sent when the background copy of an extra log into the primary log
 * either finishes, with counts, or fails, with a reason. Blank names and errors get English
 * fallback words. Unlike the other mail builders, the bodies are left with LF line endings.
 */
namespace SentinelLogBook.Host.Mail;

/// <summary>EN/ES notices for the background extra→primary copy worker.</summary>
public static class PrimaryMirrorMail
{
    public static StationMailMessage Finished(string to, string displayName, string extraName, int copied, int failed, string origin)
    {
        // Blank display and log names become "operator" and "extra log", so the greeting and
        // quoted name are never empty.
        var greet = string.IsNullOrWhiteSpace(displayName) ? "operator" : displayName.Trim();
        var extra = string.IsNullOrWhiteSpace(extraName) ? "extra log" : extraName.Trim();
        var subject = "Sentinel LogBook: extra log copied to primary / diario extra copiado al primario";
        var body = $"""
                    ENGLISH
                    Hello {greet},

                    Sentinel finished copying "{extra}" into your primary log in the background
                    (the desk stayed available; this work only advanced while the station was quiet).

                    Copied: {copied}
                    Failed: {failed}
                    Desk: {origin}

                    ESPAÑOL
                    Hola {greet},

                    Sentinel terminó de copiar "{extra}" a tu diario primario en segundo plano
                    (el escritorio siguió disponible; el trabajo solo avanzó con la estación desocupada).

                    Copiados: {copied}
                    Fallidos: {failed}
                    Escritorio: {origin}

                    {EnrollmentMail.Signature}
                    """;
        // The body is trimmed at both ends and ends in a single LF. The Signature's CRLF is also
        // reduced to LF here, unlike the CRLF bodies built by EnrollmentMail and
        // AccountRecoveryMail.
        return new StationMailMessage(to, subject, body.Replace("\r\n", "\n").Trim() + "\n");
    }

    public static StationMailMessage Failed(string to, string displayName, string extraName, string error, string origin)
    {
        var greet = string.IsNullOrWhiteSpace(displayName) ? "operator" : displayName.Trim();
        var extra = string.IsNullOrWhiteSpace(extraName) ? "extra log" : extraName.Trim();
        // A blank error becomes "unknown", so the Reason line always has a value.
        var err = string.IsNullOrWhiteSpace(error) ? "unknown" : error.Trim();
        var subject = "Sentinel LogBook: extra→primary copy failed / falló la copia al primario";
        var body = $"""
                    ENGLISH
                    Hello {greet},

                    Sentinel could not finish copying "{extra}" into your primary log.
                    The extra log itself is unchanged. Reason: {err}

                    Desk: {origin}

                    ESPAÑOL
                    Hola {greet},

                    Sentinel no pudo terminar de copiar "{extra}" a tu diario primario.
                    El diario extra no se tocó. Motivo: {err}

                    Escritorio: {origin}

                    {EnrollmentMail.Signature}
                    """;
        return new StationMailMessage(to, subject, body.Replace("\r\n", "\n").Trim() + "\n");
    }
}
