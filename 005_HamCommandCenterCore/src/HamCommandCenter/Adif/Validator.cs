/*
 * Declares anchored, source-generated regular expressions for uppercase codes of letters or
 * digits, then a dash and a fixed-length run of digits.
 */
using System.Text.RegularExpressions;

namespace HamCommandCenter.Adif;

public static partial class Validator
{
    /// <summary>
    /// For example, "K-1234" matches, while lowercase input fails.
    /// </summary>
    [GeneratedRegex(@"^[A-Z0-9]{1,3}-\d{3,5}$")]
    private static partial Regex DashedSerialRegex();

    [GeneratedRegex(@"^[A-Z0-9]{1,3}/[A-Z0-9]{2,3}-\d{3}$")]
    private static partial Regex SlashedCallRegex();

    [GeneratedRegex(@"^(AF|AN|AS|EU|NA|OC|SA)-\d{3}$")]
    private static partial Regex ContinentCodeRegex();

    [GeneratedRegex(@"^[A-Z]{1,2}FF-\d{4}$")]
    private static partial Regex FfNumberRegex();
}
