namespace Drabeno.LocalCore.Technical;

/// <summary>barcode_profile_settings satırı; NULL kolon = varsayılana dönüş.</summary>
public sealed class BarcodeProfileSettingsRow
{
    public string? NormalPrefixOverride { get; set; }
    public string? WeightedProfilesOverride { get; set; }
}

/// <summary>Barkod içinde bir alanın yeri: başlangıç, uzunluk ve ondalık hane sayısı.</summary>
public sealed record FieldSpecDto(int Start, int Length, int Decimals);

/// <summary>
/// Tartılı/fiyatlı barkod profili: önekler, toplam uzunluk, PLU ve değer alanları, gömülü değer
/// türü (weight | price | quantity), kontrol hanesi ve değer alanında yoksayılan pozisyonlar.
/// </summary>
public sealed record WeightedBarcodeProfileDto(
    string Id,
    string Name,
    IReadOnlyList<string> Prefixes,
    int TotalLength,
    FieldSpecDto PluField,
    FieldSpecDto ValueField,
    string EmbeddedValue,
    bool CheckDigit,
    IReadOnlyList<int>? IgnorePositions);

public sealed record NormalPrefixRequest(string? Prefix);

/// <summary>null = override'ı temizle, varsayılan profillere dön.</summary>
public sealed record WeightedProfilesRequest(IReadOnlyList<WeightedBarcodeProfileDto>? Profiles);
