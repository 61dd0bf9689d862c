using System.Security.Cryptography;
using System.Text;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Device-secret request signature for the cloud bridge.
///
/// The kasa holds a long-lived random device secret (saved at activation) and
/// signs bridge requests with it: HMAC-SHA256 over a five-line canonical string
/// (method, path, timestamp, nonce, body hash), sent in the timestamp, nonce and
/// signature headers below.
/// </summary>
public static class CloudRequestSignature
{
    /// <summary>
    /// The receiver can check a request only if it reads the same header names and builds the same
    /// canonical string.
    /// </summary>
    public const string TimestampHeader = "X-Drabeno-Timestamp";
    public const string NonceHeader = "X-Drabeno-Nonce";
    public const string SignatureHeader = "X-Drabeno-Signature";

    /// <summary>Freshness window for signed timestamps.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

    /// <summary>The bridge-path prefixes whose requests are signed.</summary>
    public static readonly string[] SignedPathPrefixes = ["/api/v1/sync/", "/api/v1/commands/", "/api/v1/installations/",];

    /// <summary>
    /// UTC timestamp format used both on the wire and inside the signed canonical.
    /// </summary>
    public const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

    /// <summary>SHA256 of the empty byte string — the canonical <c>bodyHash</c> for a bodiless request (GET or no-body POST).</summary>
    public static string EmptyBodyHash { get; } = Sha256Hex([]);

    /// <summary>Formats a <see cref="DateTimeOffset"/> the way it is sent and canonicalized.</summary>
    public static string FormatTimestamp(DateTimeOffset instant) => instant.ToUniversalTime().ToString(TimestampFormat, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>SHA256 over the raw request body bytes, lowercase hex; empty body yields <see cref="EmptyBodyHash"/>.</summary>
    public static string Sha256Hex(ReadOnlySpan<byte> body)
    {
        // SHA-256 output is always 32 bytes, so a fixed stack buffer suffices.
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(body, hash);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>The five-line canonical string.</summary>
    public static string CanonicalString(string method, string path, string timestamp, string nonce, string bodyHash)
        => $"{method.ToUpperInvariant()}\n{path}\n{timestamp}\n{nonce}\n{bodyHash}";

    /// <summary>
    /// HMAC-SHA256 over <see cref="CanonicalString"/>, keyed with the device secret,
    /// lowercase hex. <paramref name="path"/> is the absolute path + query
    /// (e.g. <c>"/api/v1/commands/checks?machineId=..."</c>), NOT the host.
    /// </summary>
    public static string Compute(string secret, string method, string path,
                                 string timestamp, string nonce, string bodyHash)
    {
        // Only the method is normalised (uppercased). Path with query, timestamp and nonce must be
        // exactly the strings sent on the wire; any difference, such as in query encoding, changes
        // the signature.
        var canonical = CanonicalString(method, path, timestamp, nonce, bodyHash);
        Span<byte> mac = stackalloc byte[32];
        // The key is the UTF-8 bytes of the secret string as stored, not hex-decoded. A 48-char
        // hex secret gives a 48-byte key.
        HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(canonical), mac);
        return Convert.ToHexString(mac).ToLowerInvariant();
    }

    /// <summary>
    /// Short non-secret fingerprint of the device secret — the first 8 lowercase
    /// hex chars of its SHA256, for correlating keys in diagnostics without
    /// revealing the secret.
    /// </summary>
    public static string Fingerprint(string secret)
        => string.IsNullOrEmpty(secret) ? string.Empty : Sha256Hex(Encoding.UTF8.GetBytes(secret))[..8];

    /// <summary>True for bridge paths that are signed (case-insensitive prefix match).</summary>
    public static bool IsSignedPath(string? absolutePath) =>
        absolutePath is not null && SignedPathPrefixes.Any(p => absolutePath.StartsWith(p, StringComparison.OrdinalIgnoreCase));
}
