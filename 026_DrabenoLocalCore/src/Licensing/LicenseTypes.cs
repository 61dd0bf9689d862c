namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Lisans türünün kanonik formu.
/// </summary>
public static class LicenseTypes
{
    public const string Standart = "Standart";
    public const string Premium = "Premium";

    /// <summary>
    /// Değeri büyük/küçük harf duyarsız olarak kanonik forma çevirir; tanınmayan değerde null döner.
    /// </summary>
    public static string? Normalize(string? value)
    {
        // Null or whitespace-only input yields null; surrounding spaces are ignored, so " premium
        // " becomes "Premium".
        var trimmed = value?.Trim();
        if (string.Equals(trimmed, Standart, StringComparison.OrdinalIgnoreCase)) return Standart;
        if (string.Equals(trimmed, Premium, StringComparison.OrdinalIgnoreCase)) return Premium;
        return null;
    }
}
