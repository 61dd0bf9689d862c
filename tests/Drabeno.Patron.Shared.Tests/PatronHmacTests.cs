/*
 * Signs one request with PatronHmac and checks that Verify accepts it, also after lowercasing, and
 * rejects it when the path, timestamp or secret changes or when the signature is cut short.
 */
using Drabeno.Patron.Shared;

namespace Drabeno.Patron.Shared.Tests;

public class PatronHmacTests
{
    private const string Secret = "service-secret";

    [Fact]
    public void Signed_request_verifies_and_a_tampered_one_is_refused()
    {
        var signature = PatronHmac.Sign(Secret, "POST", "/api/patron/auth/login", "1765640000", "nonce-1");

        Assert.True(PatronHmac.Verify(Secret, "POST", "/api/patron/auth/login", "1765640000", "nonce-1", signature));
        // The lowercased signature still verifies, so the letter case of the signature text does
        // not matter to Verify.
        Assert.True(PatronHmac.Verify(Secret, "POST", "/api/patron/auth/login", "1765640000", "nonce-1", signature.ToLowerInvariant()));
        Assert.False(PatronHmac.Verify(Secret, "POST", "/api/patron/auth/logout", "1765640000", "nonce-1", signature));
        // A timestamp one second later fails, so the timestamp is part of what is signed.
        Assert.False(PatronHmac.Verify(Secret, "POST", "/api/patron/auth/login", "1765640001", "nonce-1", signature));
        Assert.False(PatronHmac.Verify("other-secret", "POST", "/api/patron/auth/login", "1765640000", "nonce-1", signature));
        // [..^2] drops the last two characters of the signature.
        Assert.False(PatronHmac.Verify(Secret, "POST", "/api/patron/auth/login", "1765640000", "nonce-1", signature[..^2]));
    }
}
