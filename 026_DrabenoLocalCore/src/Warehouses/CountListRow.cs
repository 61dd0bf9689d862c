/*
 * Holds one summary row for a list of stock counts. It pairs the count's header fields with its
 * warehouse name and its line totals.
 */
namespace Drabeno.LocalCore.Warehouses;

internal sealed class CountListRow
{
    public string  Id            { get; set; } = string.Empty;
    public string  DocumentNo    { get; set; } = string.Empty;
    public string  Status        { get; set; } = string.Empty;
    public string  ScopeKind     { get; set; } = string.Empty;
    public string  WarehouseName { get; set; } = string.Empty;
    public string  CreatedAt     { get; set; } = string.Empty;
    /// <summary>
    /// FrozenAt and AppliedAt may be null. The other text fields default to empty strings.
    /// </summary>
    public string? FrozenAt      { get; set; }
    public string? AppliedAt     { get; set; }
    public long    LineCount     { get; set; }
    public long    CountedLines  { get; set; }
    public long    RowVersion    { get; set; }
}
