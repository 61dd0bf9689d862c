namespace Drabeno.LocalCore.Warehouses;

/// <summary>A terminal of the branch and the warehouse it is bound to (null when unbound).</summary>
internal sealed class TerminalBindingRow
{
    public string TerminalId { get; set; } = string.Empty;
    public string TerminalName { get; set; } = string.Empty;
    public string? WarehouseId { get; set; }
}
