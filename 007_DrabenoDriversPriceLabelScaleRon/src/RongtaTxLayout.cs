using System.Collections.Generic;
using Drabeno.DeviceSdk.PriceLabelScale;

namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

/// <summary>
/// Rongta RLS1000'in sınırlayıcılı TXT içe aktarma formatının alan düzeni ve marker tokenları.
/// </summary>
public sealed record RongtaTxLayout
{
    /// <summary>
    /// A single shared instance; since every property is init-only, callers derive variants with a
    /// with expression instead of mutating this one.
    /// </summary>
    public static RongtaTxLayout Default { get; } = new();

    /// <summary>Alanları birbirinden ayıran karakter. Alan metinlerinde geçerse boşlukla değiştirilir.</summary>
    public char Delimiter { get; init; } = '|';

    /// <summary>Satır sonu.</summary>
    public string LineEnding { get; init; } = "\r\n";

    /// <summary>Her satırda yazılan alanlar ve sırası.</summary>
    public IReadOnlyList<RongtaTxField> Fields { get; init; } = new[]
    {
        RongtaTxField.Plu,
        RongtaTxField.Name1,
        RongtaTxField.Name2,
        RongtaTxField.Kind,
        RongtaTxField.UnitPrice,
        RongtaTxField.Tare,
        RongtaTxField.ShelfLife,
        RongtaTxField.Department,
        RongtaTxField.Barcode
    };

    /// <summary>Fiyat ondalık hane sayısı.</summary>
    public int PriceDecimals { get; init; } = 2;

    /// <summary>Ağırlık ürünü tür token'ı.</summary>
    public string WeightKindToken { get; init; } = "0";

    /// <summary>Adet ürünü tür token'ı.</summary>
    public string PieceKindToken { get; init; } = "1";

    /// <summary>Delta marker'ı: Ekle.</summary>
    public string AddMarker { get; init; } = "A";

    /// <summary>Delta marker'ı: Güncelle.</summary>
    public string UpdateMarker { get; init; } = "U";

    /// <summary>Delta marker'ı: Sil.</summary>
    public string DeleteMarker { get; init; } = "D";
}

/// <summary>Yazımda yer alabilecek alanlar.</summary>
public enum RongtaTxField
{
    /// <summary>
    /// These values only select which item property is written; the column order comes from Fields,
    /// so reordering members here does not change the output.
    /// </summary>
    Plu,
    Name1,
    Name2,
    Kind,
    UnitPrice,
    Tare,
    /// <summary>
    /// Written as the integer day count, or 0 when the item has no shelf life.
    /// </summary>
    ShelfLife,
    Department,
    Barcode
}
