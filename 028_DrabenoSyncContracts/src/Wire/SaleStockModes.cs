/*
 * Defines the two stock_mode string values, both in upper case.
 */
namespace Drabeno.Sync.Contracts.Wire;

/// <summary>SaleV1.stock_mode değerleri.</summary>
public static class SaleStockModes
{
    public const string Components = "COMPONENTS";
    public const string None = "NONE";
}
