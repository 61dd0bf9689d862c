/*
 * Replaces secret values in a log line with three asterisks before upload, using three
 * source-generated patterns applied in a fixed order.
 */
using System.Text.RegularExpressions;

namespace Drabeno.LocalCore.Diagnostics.LogUpload;

/// <summary>
/// Log satırı kasadan çıkmadan önce gizli değerleri maskeler: parola/anahtar/token alanları
/// (<c>key=değer</c>, <c>"key":"değer"</c>) ve Authorization başlığındaki kimlik bilgisi.
/// </summary>
public static partial class LogRedactor
{
    private const string Mask = "***";

    [GeneratedRegex(@"(?i)(\b(?:password|pwd|passwd|pgpassword|secret|api[_-]?key|token|device[_-]?token|access[_-]?token|refresh[_-]?token)\b\s*[=:]\s*)(""[^""]*""|[^;,\s""]+)")]
    private static partial Regex KeyValue();

    [GeneratedRegex(@"(?i)(""(?:password|pwd|secret|apiKey|api_key|token|deviceToken|accessToken|refreshToken)""\s*:\s*"")([^""]*)("")")]
    private static partial Regex JsonField();

    [GeneratedRegex(@"(?i)(\b(?:Bearer|Device|Basic)\s+)[A-Za-z0-9\-._~+/=]{8,}")]
    private static partial Regex AuthScheme();

    public static string Redact(string line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return line;
        }
        // JSON fields go first because the key-value pattern needs = or : right after a bare key,
        // so it misses quoted JSON keys. The auth-scheme pass masks only credentials of at least
        // eight token characters.
        var result = JsonField().Replace(line, "$1" + Mask + "$3");
        result = KeyValue().Replace(result, "$1" + Mask);
        return AuthScheme().Replace(result, "$1" + Mask);
    }
}
