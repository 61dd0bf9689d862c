/*
 * Defines the data passed around for patron operations: barcode lookup suggestions, supplier list
 * entries, stock entry requests with their lines, and summarized entry results. It also normalizes
 * a purchase payment method against a fixed set of codes.
 */
namespace Drabeno.LocalCore.Patron;

public sealed record PatronBarcodeSuggestion(
    bool Found,
    string? Name,
    string? Unit,
    int? VatRateBp,
    string? CentralProductId);

public sealed record PatronStockEntryLine(
    string ProductId,
    long QuantityScaled,
    long? UnitCostMinor,
    string? VariantId = null);

public static class PatronPurchasePayment
{
    public const string None = "NONE";
    public static readonly string[] Allowed = new[] { "NONE", "CASH", "CARD", "CREDIT" };

    public static string? Normalize(string? raw)
    {
        // Null or blank input falls back to NONE; anything else is trimmed and upper-cased, so "
        // card " becomes CARD.
        var v = string.IsNullOrWhiteSpace(raw) ? None : raw.Trim().ToUpperInvariant();
        // Any value outside Allowed, such as CHEQUE, returns null rather than a default.
        return Allowed.Contains(v, StringComparer.Ordinal) ? v : null;
    }
}

public sealed record PatronStockEntryRequest(
    string DocumentNo,
    string? SupplierId,
    string? Description,
    DateTimeOffset OccurredAt,
    string IdempotencyKey,
    IReadOnlyList<PatronStockEntryLine> Lines,
    string? PaymentMethod = null);

public sealed record PatronSupplierListItem(
    string Id,
    string Kod,
    string Unvan,
    string? VergiNo);

public sealed record PatronStockEntryResult(
    string DocumentId,
    int LineCount,
    long TotalQuantityScaled,
    long TotalCostMinor,
    bool Duplicate);
