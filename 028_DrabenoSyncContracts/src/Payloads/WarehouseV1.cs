/*
 * Describes one warehouse record of a branch with nullable fields, including SortOrder and a
 * RowVersion number stored as longs.
 */
namespace Drabeno.Sync.Contracts.Payloads;
public sealed class WarehouseV1 { public string? Id { get; set; } public string? BranchId { get; set; } public string? Code { get; set; } public string? Name { get; set; } public string? WarehouseType { get; set; } public long? SortOrder { get; set; } public bool? IsDefault { get; set; } public bool? IsActive { get; set; } public long? RowVersion { get; set; } }
