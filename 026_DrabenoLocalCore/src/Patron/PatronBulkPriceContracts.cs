/*
 * Immutable request records for bulk price changes; the apply request carries the preview's fields
 * plus an IdempotencyKey string.
 */
namespace Drabeno.LocalCore.Patron;

public sealed record PatronBulkPricePreviewRequest(
    PatronBulkPriceSelector Selector,
    string Method,
    decimal Value,
    string Rounding);

public sealed record PatronBulkPriceApplyRequest(
    PatronBulkPriceSelector Selector,
    string Method,
    decimal Value,
    string Rounding,
    string IdempotencyKey);
