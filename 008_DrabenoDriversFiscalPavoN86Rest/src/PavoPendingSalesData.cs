using System.Collections.Generic;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>Response aggregate for the pending/unsuccessful sales list.</summary>
public sealed record PavoPendingSalesData(
    IReadOnlyList<PavoPendingSale> Sales,
    int? SalesCount);

/// <summary>A single entry from the pending-sales list.</summary>
public sealed record PavoPendingSale(
    long Id,
    string? SaleNumber,
    string? OrderNo,
    decimal TotalPrice,
    int StatusId,
    IReadOnlyList<PavoAddedPayment> AddedPayments,
    bool? IsSuspendedSale = null,
    string? SaleDate = null,
    bool? IsInFlightSale = null,
    bool? CancelRequested = null);
