/*
 * Computes and checks HMAC-SHA256 request signatures. BuildSignatureBase joins method, path,
 * timestamp and nonce into one string, Sign hashes that string with the UTF-8 secret as key and
 * returns hex, and Verify recomputes the signature and compares it in fixed time.
 */
using System.Security.Cryptography;
using System.Text;

namespace Drabeno.Patron.Shared;

public static class PatronHmac
{
    public static string BuildSignatureBase(string method, string path, string timestamp, string nonce)
    {
        // Fields are joined in this fixed order with newlines: "GET", "/status", "123", "n1" gives
        // "GET\n/status\n123\nn1". Both sides must pass identical strings, since any change alters
        // the hash.
        return $"{method}\n{path}\n{timestamp}\n{nonce}";
    }

    public static string Sign(string secret, string method, string path, string timestamp, string nonce)
    {
        var signatureBase = BuildSignatureBase(method, path, timestamp, nonce);
        var keyBytes = Encoding.UTF8.GetBytes(secret);
        var messageBytes = Encoding.UTF8.GetBytes(signatureBase);
        using var hmac = new HMACSHA256(keyBytes);
        var hash = hmac.ComputeHash(messageBytes);
        // ToHexString turns the 32-byte hash into 64 uppercase hex characters.
        return Convert.ToHexString(hash);
    }

    public static bool Verify(string secret, string method, string path, string timestamp, string nonce, string signature)
    {
        var expected = Sign(secret, method, path, timestamp, nonce);
        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        // Uppercasing lets a lowercase hex signature match. A signature of the wrong length
        // returns false before the fixed-time comparison runs.
        var signatureBytes = Encoding.UTF8.GetBytes(signature.ToUpperInvariant());
        return expectedBytes.Length == signatureBytes.Length
            && CryptographicOperations.FixedTimeEquals(expectedBytes, signatureBytes);
    }
}
