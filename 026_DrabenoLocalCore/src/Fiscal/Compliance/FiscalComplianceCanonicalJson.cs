using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Uyum kayıtlarının özetlenen metni: alan adları camelCase, girintisiz, alanlar bildirim sırasında.
/// Aynı nesne her zaman aynı metni verir.
/// </summary>
public static class FiscalComplianceCanonicalJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>UTF-8 metnin SHA-256 özeti, küçük harf onaltılık.</summary>
    public static string Sha256Hex(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
