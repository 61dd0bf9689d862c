/*
 * Two flat payload classes for tables and reasons hold several alternative field names side by
 * side as independent properties, such as TableId and Id, or IsDeleted and Deleted.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Payloads;

public sealed class RestaurantTableV1
{
    /// <summary>
    /// Both ids deserialize independently and nothing here merges them, so a reader must choose
    /// which one to use when both or neither are set.
    /// </summary>
    public string? TableId { get; set; }
    public string? Id { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? HallId { get; set; }
    public string? HallName { get; set; }
    public bool? HallDeleted { get; set; }
    public int? Capacity { get; set; }
    public string? TableType { get; set; }
    public string? Shape { get; set; }
    public int? SortOrder { get; set; }
    public bool? IsActive { get; set; }
    public bool? IsDeleted { get; set; }
    public bool? Deleted { get; set; }
    public long? RowVersion { get; set; }
    public string? By { get; set; }
}

public sealed class RestaurantReasonV1
{
    public string? ReasonId { get; set; }
    public string? Id { get; set; }
    public string? Code { get; set; }
    public string? Label { get; set; }
    public string? Name { get; set; }
    public string? Kind { get; set; }
    /// <summary>
    /// Kind, ReasonType and Type are three separate strings, and this class defines no precedence
    /// between them.
    /// </summary>
    public string? ReasonType { get; set; }
    public string? Type { get; set; }
    public bool? IsActive { get; set; }
    public bool? IsDeleted { get; set; }
    public bool? Deleted { get; set; }
    public int? SortOrder { get; set; }
    public long? RowVersion { get; set; }
    public string? By { get; set; }
}
