/*
 * Holds one waste reason record. Unlike the string timestamps in other payloads, DeletedAt is
 * parsed by System.Text.Json as an ISO 8601 date, so any other text fails on read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Payloads;

public sealed class WasteReasonV1
{
    public string? Id { get; set; }
    public string? Code { get; set; }
    public string? Label { get; set; }
    public long? SortOrder { get; set; }
    public bool? IsActive { get; set; }
    public bool? IsSystem { get; set; }
    public long? RowVersion { get; set; }
    public System.DateTimeOffset? DeletedAt { get; set; }
    public string? By { get; set; }
}
