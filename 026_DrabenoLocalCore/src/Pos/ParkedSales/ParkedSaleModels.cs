/*
 * Immutable records for parked sales: a summary that carries its own preview lines, and a restore
 * result that pairs that summary with a versioned JSON payload.
 */
using System;
using System.Collections.Generic;

namespace Drabeno.LocalCore.Pos.ParkedSales;

public sealed record ParkedSaleSummary(
    string Id,
    string Code,
    string Status,
    string ParkedTerminalId,
    string ParkedTerminalName,
    string ParkedByName,
    DateTimeOffset ParkedAt,
    string  CustomerName,
    string  SaleName,
    long    LineCount,
    long    TotalMinor,
    string? RestoredTerminalId,
    string? RestoredTerminalName,
    DateTimeOffset? RestoredAt,
    bool IsOwnTerminal,
    IReadOnlyList<ParkedSalePreviewLine> Preview);

public sealed record ParkedSalePreviewLine(
    string ProductName,
    long   QuantityScaled,
    string Unit);

/// <summary>
/// No validation happens here; PayloadVersion and PayloadJson are carried exactly as the caller
/// passes them.
/// </summary>
public sealed record RestoredParkedSale(
    ParkedSaleSummary Sale,
    string CustomerId,
    int PayloadVersion,
    string PayloadJson,
    bool AlreadyRestoredHere);
