using System.Security.Cryptography;
using System.Text;

namespace Drabeno.LocalCore.CallerId;

/// <summary>
/// Eşleştirme kodu, cihaz jetonu üretimi ve özetleri; günlüklere yazılan numaraların maskelenmesi.
/// </summary>
public static class CallerIdCrypto
{
    /// <summary>Yalnız rakamlardan oluşan, cihazda elle girilecek tek kullanımlık kod.</summary>
    public static string GeneratePairingCode(int length)
    {
        var chars = new char[length];
        for (var i = 0; i < length; i++) chars[i] = (char)('0' + RandomNumberGenerator.GetInt32(10));
        return new string(chars);
    }

    /// <summary>32 rastgele bayt, URL-güvenli Base64.</summary>
    public static string GenerateDeviceToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string Sha256Hex(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>Son dört hane dışındaki rakamlar gizlenir: 5321234567 → ******4567.</summary>
    public static string MaskPhone(string? phone)
    {
        if (string.IsNullOrEmpty(phone)) return string.Empty;
        return phone.Length <= 4 ? new string('*', phone.Length) : new string('*', phone.Length - 4) + phone[^4..];
    }
}
