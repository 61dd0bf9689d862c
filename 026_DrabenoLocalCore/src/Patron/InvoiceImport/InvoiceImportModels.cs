using System.Collections.Generic;

namespace Drabeno.LocalCore.Patron.InvoiceImport;

/// <summary>
/// Read model of a staged invoice extraction the cashier reviews BEFORE the
/// import commits.
/// </summary>
public sealed record InvoiceImportReview(
    string StagingId,
    string SourceKind,
    string? SupplierName,
    string? SupplierTaxId,
    string? InvoiceNumber,
    string? InvoiceDate,
    string CurrencyCode,
    string? WarehouseName,
    IReadOnlyList<InvoiceImportLineView> Lines,
    string Notice,
    string? SuggestedSupplierId = null,
    string? SuggestedSupplierName = null);

/// <summary>Outcome of committing a staged import as a supply receipt.</summary>
public sealed record InvoiceImportCommitResult(
    string DocumentId,
    int CommittedLineCount,
    int SkippedLineCount,
    decimal TotalBaseQuantity);

/// <summary>
/// Import failures are reported as a Code together with a readable Message.
/// </summary>
public sealed record InvoiceImportError(string Code, string Message);

/// <summary>
/// One line of one staging is addressed by StagingId plus LineNo. Pack example: Quantity 3 with
/// PackMultiplier 12 gives 36 single units, while PackMultiplier 0 keeps the 3 as 3 units.
/// </summary>
public sealed record InvoiceImportUpdateLineRequest(
    string StagingId,
    int LineNo,
    string? ProductId,
    decimal? Quantity,
    decimal? UnitCost,
    // Quantity is in CASE units for this supplier: multiply by this factor to
    // get the per-unit quantity comparison and new cost.
    // null = unset -> server defaults to the supplier's DefaultPackMultiplier;
    // 0 = explicitly clear (no conversion, 1:1).
    decimal? PackMultiplier = null);

/// <summary>
/// Only StagingId and Description must be given.
/// </summary>
public sealed record InvoiceImportCommitRequest(
    string StagingId,
    string Description,
    string? PaymentMethod = null,
    // Optional explicit supplier; when omitted the commit falls back to the
    // staging's matched supplier (a mismatched staging SupplierId is rejected).
    string? SupplierId = null);

public sealed record InvoiceImportCancelRequest(string StagingId);
