namespace Drabeno.LocalCore.CallerId;

/// <summary>Ekranda gösterilecek numara: 10 haneli normalize numara "0532 123 45 67" biçiminde, değilse ham hali.</summary>
public static class PhoneDisplay
{
    public static string Format(string? normalized, string raw) =>
        normalized is { Length: 10 }
            ? $"0{normalized[..3]} {normalized[3..6]} {normalized[6..8]} {normalized[8..]}"
            : raw.Trim();
}
