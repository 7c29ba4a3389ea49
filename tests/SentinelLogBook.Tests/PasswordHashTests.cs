/*
 * Checks password hashing and callsign normalization in PasswordHash.
 */
using SentinelLogBook.Core.Security;
using Xunit;

namespace SentinelLogBook.Tests;

public class PasswordHashTests
{
    [Fact]
    public void A_hashed_password_verifies_and_a_wrong_one_does_not()
    {
        var stored = PasswordHash.Hash("Secret-123");
        Assert.True(PasswordHash.Verify("Secret-123", stored));
        // Verify is case-sensitive, so a change of case alone fails.
        Assert.False(PasswordHash.Verify("secret-123", stored));
        // A stored value that is not in the Hash format does not verify.
        Assert.False(PasswordHash.Verify("Secret-123", "md5$x"));
    }

    [Fact]
    public void Callsigns_are_normalized_and_bad_ones_refused()
    {
        // Spaces are removed and letters lowercased.
        Assert.Equal("w1aw/p", PasswordHash.NormalizeCallsign(" W1 AW/P "));
        // A callsign made only of digits, or one that starts with a slash, throws.
        Assert.Throws<InvalidOperationException>(() => PasswordHash.NormalizeCallsign("1234"));
        Assert.Throws<InvalidOperationException>(() => PasswordHash.NormalizeCallsign("/w1aw"));
    }
}
