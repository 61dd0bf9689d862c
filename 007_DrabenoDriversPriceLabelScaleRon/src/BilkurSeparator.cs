namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

/// <summary>Bilkur "Harici Veri" ayırıcı seçimi.</summary>
public enum BilkurSeparator
{
    /// <summary>Sabit genişlik.</summary>
    FixedWidth = 0,

    /// <summary>
    /// Separators without a comment take the character their name gives.
    /// </summary>
    Semicolon = 1,

    Tab = 2,
}
