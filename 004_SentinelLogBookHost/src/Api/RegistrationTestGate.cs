/*
 * Declares an empty sealed class with no members or behavior.
 */
namespace SentinelLogBook.Host.Api;

public sealed class RegistrationTestGate
{
}
