/*
 * Holds one warehouse row as read by Dapper. Flags and counters are longs so that 0/1 integer
 * columns map directly, and WarehouseType starts as MAIN.
 */
using Dapper;

namespace Drabeno.LocalCore.Warehouses;

/// <summary>Maps a warehouse row onto the admin DTO list.</summary>
internal sealed class WarehouseAdminRow
{
    public string Id { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string WarehouseType { get; set; } = "MAIN";
    public string? Address { get; set; }
    public long SortOrder { get; set; }
    public long IsDefault { get; set; }
    public long IsActive { get; set; }
    public long RowVersion { get; set; }
}
