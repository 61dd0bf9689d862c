/*
 * Request records for adding a product alias and previewing freeform order text.
 */
namespace Drabeno.LocalCore.Ordering;

public sealed record AddProductAliasRequest(string ProductId, string? Alias, string? Source);

public sealed record OrderTextPreviewRequest(
    string? Text, // freeform sipariş açıklaması
    string? DeliveryZoneId = null);
