using System.Collections.Generic;

namespace Drabeno.LocalCore.Features.Reports.Models;

/// <summary>
/// Satış özet read-model'i — ürün/kategori/saat/top liste.
/// </summary>
public sealed record SalesReadModel(
    IReadOnlyList<ProductSalesItem> ProductSales,
    IReadOnlyList<CategorySalesItem> CategorySales,
    IReadOnlyList<ProductSalesItem> TopProducts,
    IReadOnlyList<HourlySalesItem> HourlySales);
