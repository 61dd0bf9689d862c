/*
 * Carries the result of a stock count transition as an immutable record of counts, cost and
 * movement ids.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;

namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// Record equality compares MovementIds by list reference, not by the ids it contains.
/// </summary>
public sealed record StockCountTransition(
    string Id,
    string Status,
    long Version,
    int Lines,
    int AdjustedLines,
    long TotalVarianceCost,
    IReadOnlyList<string> MovementIds);
