/*
 * Positional immutable records carry an Ikram report: its totals and counts, breakdowns by reason,
 * user and product, and the detail rows.
 */
using System;
using System.Collections.Generic;

namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record IkramReadModel(
    long GrossSalesMinor,
    long NetSalesMinor,
    long DiscountTotalMinor,
    long IkramPaymentTotalMinor,
    long IkramPaymentCount,
    long IkramLineTotalMinor,
    long IkramLineCount,
    IReadOnlyList<IkramReasonItem> ByReason,
    IReadOnlyList<IkramUserItem> ByUser,
    IReadOnlyList<IkramProductItem> ByProduct,
    IReadOnlyList<IkramDetailItem> Items,
    bool ItemsTruncated);

/// <summary>
/// A single detail row; ProductName, Reason and UserName are nullable, so any reader must handle
/// missing values.
/// </summary>
public sealed record IkramDetailItem(DateTimeOffset OccurredAtUtc, string Kind, string DocumentNo, string? ProductName, string? Reason, string? UserName, long AmountMinor);
