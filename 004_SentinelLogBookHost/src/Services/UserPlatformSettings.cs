/*
 * Holds one user's service logins, operator identity and station details as a single immutable
 * value whose fields are all optional.
 */
namespace SentinelLogBook.Host.Services;

/// <summary>
/// Every parameter has a default, so new UserPlatformSettings() yields empty strings, null
/// StationCqz and StationItuz, and UiLanguage "auto"; being a record, it compares by value, and a
/// with expression changes single fields.
/// </summary>
public sealed record UserPlatformSettings(
    string UiLanguage = "auto",
    string OperatorName = "",
    string OperatorEmail = "",
    string OperatorCallsign = "",
    string LotwUsername = "",
    string LotwPassword = "",
    string TqslPath = "",
    string TqslLocation = "",
    string TqslPassword = "",
    string ClublogEmail = "",
    string ClublogPassword = "",
    string ClublogCallsign = "",
    string ClublogApiKey = "",
    string QrzUsername = "",
    string QrzPassword = "",
    string QrzLogbookKey = "",
    string HamqthUsername = "",
    string HamqthPassword = "",
    string EqslUser = "",
    string EqslPassword = "",
    string EqslQthNickname = "",
    string HrdlogCallsign = "",
    string HrdlogCode = "",
    string StationGridsquare = "",
    int? StationCqz = null,
    int? StationItuz = null,
    string StationUsState = "",
    string StationUsCounty = "",
    string ContestOperatorName = "",
    string ContestAddress = "",
    string ContestClub = "");
