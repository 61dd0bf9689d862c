namespace Drabeno.LocalCore.Sales;

/// <summary>One receipt matching an ambiguous return lookup.</summary>
public sealed record ReturnLookupCandidate(
    string SaleId,
    DateTimeOffset CompletedAt,
    long GrandTotal,
    string? FiscalReceiptNo);
