namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// 理論耗用 vs 實際耗用 + 食材成本佔比 報表。
/// 純資料 Record（無冗餘欄位）。
///   - 誤差 = 實際 − 理論（帶符號）。
/// 以 MissingCostCount 揭露未定價筆數；FoodCostBasisPoints 可為 null（顯示 N/A）。
/// </summary>
public sealed record ConsumptionVarianceReport(
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    string? WarehouseId,
    IReadOnlyList<ConsumptionVarianceItem> Items,
    bool ItemsTruncated,
    long ActualCostMinor,
    long TheoreticalCostMinor,
    long WasteCostMinor,
    long VarianceCostMinor,
    long? RevenueMinor,
    long? FoodCostBasisPoints,
    long? TargetFoodCostBasisPoints,
    int CountsInPeriod,
    DateTimeOffset? LastCountAt,
    int MissingCostCount);
