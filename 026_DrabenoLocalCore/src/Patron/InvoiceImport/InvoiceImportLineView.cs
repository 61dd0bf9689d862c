/*
 * Immutable records describe one parsed invoice line, including its match outcome and the scored
 * candidate products attached to it.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Patron.InvoiceImport;

/// <summary>
/// One scored product suggestion, listed in a line's Candidates.
/// </summary>
public sealed record InvoiceImportCandidate(
    string ProductId,
    string Name,
    string? Unit,
    double Score);

public sealed record InvoiceImportLineView(
    int LineNo,
    string RawName,
    string? UnitRaw,
    decimal Quantity,
    decimal UnitCost,
    int KdvRate,
    decimal PackMultiplier,
    string? MatchedProductId,
    string? MatchedProductName,
    string MatchStatus,
    decimal BaseQuantity,
    string? BaseUnit,
    IReadOnlyList<InvoiceImportCandidate> Candidates);
