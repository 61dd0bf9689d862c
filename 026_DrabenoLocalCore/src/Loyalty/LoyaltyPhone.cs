namespace Drabeno.LocalCore.Loyalty;

/// <summary>
/// Türkiye cep telefonunu Super APP'in beklediği E.164 biçimine çevirir.
///
/// Normalleştirme <see cref="Cari.PhoneNormalization"/> ile yapılır; sonuç yoksa null döner.
/// </summary>
public static class LoyaltyPhone
{
    /// <summary>
    /// A normalized value gets "+90" in front; no normalized value returns null.
    /// </summary>
    public static string? ToE164(string? raw)
        => Cari.PhoneNormalization.Normalize(raw) is { } tenDigit ? "+90" + tenDigit : null;
}
