/*
 * Maps one stored stock count header, including its branch, warehouse, scope, workflow timestamps
 * and row version.
 */
namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// Full stock_count row as read from database.
/// Mapped from Dapper query.
/// </summary>
internal sealed class StockCountRow
{
    public string  Id            { get; set; } = string.Empty;
    public string  BranchId      { get; set; } = string.Empty;
    public string  WarehouseId   { get; set; } = string.Empty;
    public string  DocumentNo    { get; set; } = string.Empty;
    /// <summary>
    /// A new instance starts as DRAFT with FULL scope. Dapper overwrites these values when the
    /// query returns those columns.
    /// </summary>
    public string  Status        { get; set; } = "DRAFT";
    public string  ScopeKind     { get; set; } = "FULL";
    public string? ScopeRef      { get; set; }
    public string? Note          { get; set; }
    /// <summary>
    /// Workflow timestamps are kept as strings and stay null until set.
    /// </summary>
    public string? FrozenAt      { get; set; }
    public string? ApprovedAt    { get; set; }
    public string? AppliedAt     { get; set; }
    public long    RowVersion    { get; set; }
}
