/*
 * Pairs supplier purchase items with one total purchased cost.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record SupplierPurchaseReadModel(
    IReadOnlyList<SupplierPurchaseItem> Items,
    long TotalPurchasedCostMinor);
