namespace Drabeno.LocalCore.Industry;

/// <summary>
/// Sektör wire değerleri (<c>tenants.industry_type</c>). Her değerin
/// <see cref="IndustryCapabilitiesProvider"/> tablosunda bir kaydı vardır.
/// </summary>
public static class IndustryTypes
{
    public static IReadOnlyList<string> All { get; } =
    [
        "greengrocer", "butcher", "kuruyemis", "grocery", "clothing", "mixed", "hardware_store", "restaurant", "toptanci",
    ];

    /// <summary>Tam, büyük/küçük harf duyarlı eşleşme; null geçersizdir.</summary>
    public static bool IsValid(string? industryType)
        => industryType is not null && All.Contains(industryType, StringComparer.Ordinal);
}
