using System.Security.Cryptography;
using System.Text;
using Drabeno.LocalCore.CloudSync.Outbox;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// QR menü içerik özeti: <see cref="OutboxWriter.Serialize{T}(T)"/> ile kanonik JSON'a
/// çevrilen içeriğin SHA256 özeti (küçük harf hex).
/// </summary>
public static class QrMenuDigest
{
    /// <summary>Kısa özet uzunluğu (hex karakter; 64 bit).</summary>
    public const int ShortLength = 16;

    /// <summary>İçeriğin kanonik JSON'unun tam SHA256 özeti.</summary>
    public static string Full(object content) =>
        Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(OutboxWriter.Serialize(content)))).ToLowerInvariant();

    /// <summary>
    /// First 16 hex characters, the leading 8 bytes of the hash; Full always yields 64 characters,
    /// so the slice cannot fail.
    /// </summary>
    public static string Short(object content) =>
        Full(content)[..ShortLength];
}
