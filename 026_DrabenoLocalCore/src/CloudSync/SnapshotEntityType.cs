/*
 * Holds the five snapshot history entity type names as string constants. Each value equals its
 * member name.
 */
namespace Drabeno.LocalCore.CloudSync;

/// <summary>Bulutun snapshot geçmiş varlık türleri (BootstrapEnqueuer.SnapshotSectionMap).</summary>
public static class SnapshotEntityType
{
    public const string SaleHistory = "SaleHistory";
    public const string ShiftHistory = "ShiftHistory";
    public const string CariHareketHistory = "CariHareketHistory";
    public const string KasaHareketHistory = "KasaHareketHistory";
    public const string StockMovementHistory = "StockMovementHistory";
}
