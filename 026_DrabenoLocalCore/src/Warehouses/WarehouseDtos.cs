namespace Drabeno.LocalCore.Warehouses;

/// <summary>Create a warehouse.</summary>
public sealed record CreateWarehouseRequest(
    string Code,
    string Name,
    string? WarehouseType,
    string? Address,
    long? SortOrder);

/// <summary>Update a warehouse. <paramref name="ExpectedRowVersion"/>
/// supplies optimistic concurrency when present.</summary>
public sealed record UpdateWarehouseRequest(
    string? Code,
    string? Name,
    string? WarehouseType,
    string? Address,
    long? SortOrder,
    long? ExpectedRowVersion);

/// <summary>Bind/unbind a terminal to a warehouse.</summary>
public sealed record BindTerminalWarehouseRequest(string? WarehouseId);
