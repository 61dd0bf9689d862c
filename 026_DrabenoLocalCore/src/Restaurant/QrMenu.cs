/*
 * Models a customer-facing QR menu item and the payloads for accepting or rejecting a QR order.
 * The menu row resolves its price and name from optional overlays, and turns raw nullable columns
 * into optional values, so empty, zero or absent data comes out as null.
 */
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Sales;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>Customer-facing menu row (item plus branch price and menu copy overlays).</summary>
public sealed record QrMenuProductRow(
    string id,
    string name,
    string? category_id,
    string? unit,
    string? description,
    string? image_path,
    long vat_rate_bp,
    string tax_mode,
    long is_active,
    long product_price,
    long? branch_price,
    long? price_override,
    string display_name,
    long? sort_order,
    string? allergen_tags = null,
    string? diet_tags = null,
    long? calories_kcal = null,
    long? prep_minutes = null,
    long is_featured = 0)
{
    /// <summary>
    /// The override beats the branch price, which beats the product price; for example, override
    /// null, branch 1200 and product 1000 gives 1200.
    /// </summary>
    public long EffectivePrice => price_override ?? branch_price ?? product_price;

    /// <summary>Gross (customer-facing) price under the item's VAT/tax mode.</summary>
    public long CustomerPrice(long storedPrice) =>
        CustomerFacingPrice.ForOneUnit(storedPrice, vat_rate_bp, tax_mode);

    /// <summary>
    /// A blank or whitespace display_name falls back to name.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(display_name) ? display_name! : name;

    /// <summary>
    /// An empty tag list becomes null instead of an empty list.
    /// </summary>
    public IReadOnlyList<string>? Allergens =>
        NullIfEmpty(ProductMenuDetails.Split(allergen_tags));

    public IReadOnlyList<string>? DietTags =>
        NullIfEmpty(ProductMenuDetails.Split(diet_tags));

    /// <summary>
    /// Null, zero or negative values become null; positive ones are narrowed to int.
    /// </summary>
    public int? CaloriesKcal => calories_kcal is > 0 ? (int)calories_kcal.Value : null;

    public int? PrepMinutes => prep_minutes is > 0 ? (int)prep_minutes.Value : null;

    /// <summary>
    /// Any nonzero flag gives true; otherwise null, never false.
    /// </summary>
    public bool? Featured => is_featured != 0 ? true : null;

    private static IReadOnlyList<string>? NullIfEmpty(IReadOnlyList<string> tags) =>
        tags.Count > 0 ? tags : null;
}

/// <summary>Payload for rejecting a QR order.</summary>
public sealed record RejectQrOrderRequest(string Reason, IReadOnlyList<string>? LineIds = null);

/// <summary>Optional line-level rejections when accepting; full accept when omitted.</summary>
public sealed record AcceptQrOrderRequest(IReadOnlyList<string>? RejectLineIds = null, string? RejectReason = null);
