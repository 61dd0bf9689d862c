/*
 * Declares data shapes for point-of-sale shortcuts: immutable request records for a color, a
 * base64 image with its extension, or a list of bulk edits, and mutable row classes with settable
 * shortcut and product fields. None contains logic, and non-nullable strings default to empty, so
 * an unfilled row holds no nulls there.
 */
namespace Drabeno.LocalCore.Pos;

public sealed record SetPosShortcutColorRequest(string Color);
public sealed record UploadPosShortcutImageRequest(string Base64, string Extension);
/// <summary>
/// SortOrder and IsActive are nullable, so an item can leave them without a value, unlike the
/// non-nullable Color and CategoryId strings.
/// </summary>
public sealed record PosShortcutBulkItem(string Id, string CategoryId, long? SortOrder, string Color, bool? IsActive);
public sealed record BulkUpdatePosShortcutsRequest(IReadOnlyList<PosShortcutBulkItem> Items);

internal sealed class PosShortcutProductLookupRow
{
    public string Id { get; set; } = string.Empty;
    public string? CategoryId { get; set; }
}

internal sealed class PosShortcutLookupRow
{
    public string Id { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string? CategoryId { get; set; }
}

internal class PosShortcutRow
{
    public string ShortcutId { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public long SortOrder { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public DateTimeOffset? SoldOutUntil { get; set; }
    public string? PrimaryBarcode { get; set; }
    public string? CategoryId { get; set; }
    public bool IsWeighted { get; set; }
    public bool HasVariants { get; set; }
    public string? ScalePlu { get; set; }
    public long PurchasePrice { get; set; }
    public long SalePrice { get; set; }
    public long? SecondSalePrice { get; set; }
    public int VatRateBp { get; set; }
    public long StockQuantity { get; set; }
    public string TaxMode { get; set; } = string.Empty;
    public string? Color { get; set; }
    public string? ImagePath { get; set; }
    /// <summary>
    /// Of the image fields, only ImageSource defaults to empty; all three path fields may stay
    /// null.
    /// </summary>
    public string? ProductImagePath { get; set; }
    public string ImageSource { get; set; } = string.Empty;
    public string? ResolvedImagePath { get; set; }
}
