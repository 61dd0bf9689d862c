/*
 * Immutable data for one batch label line: product, quantity and unit, prices, mode, optional
 * printer ids and modifiers.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Labels.PreparationLabels;

/// <summary>
/// Record equality compares fields by value, but Modifiers compares by list reference, not by its
/// contents.
/// </summary>
internal sealed record CheckBatchLabelLine(
    string LineId,
    string ProductName,
    long Quantity,
    string Unit,
    long UnitPrice,
    long LineTotal,
    string Mode,
    string? ProductLabelPrinterId,
    string? CategoryLabelPrinterId,
    IReadOnlyList<string>? Modifiers);
