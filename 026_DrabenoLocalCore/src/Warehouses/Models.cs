/*
 * Immutable records that report the outcome of a stock waste request: one result per line,
 * gathered into a single document-level response.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// The outcome for one line, identified by its LineIndex position, with its quantity, cost and
/// warnings.
/// </summary>
public sealed record StockWasteLineResult(
    int LineIndex,
    string ProductId,
    string? VariantId,
    string ProductName,
    long Quantity,
    string Unit,
    bool ExpandedFromRecipe,
    bool StockMovementWritten,
    string? SkipReason,
    long TotalCostMinor,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Holds the line results and movements of one waste document.
/// </summary>
public sealed record StockWasteResponse(
    string DocumentId,
    bool Duplicate,
    string ReasonCode,
    string WarehouseId,
    long TotalCostMinor,
    bool NegativeStockWarning,
    IReadOnlyList<StockWasteLineResult> Lines,
    IReadOnlyList<StockWasteMovementResponse> Movements);
