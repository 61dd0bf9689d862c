/*
 * Holds one staff record and keeps Roles as raw JSON, so any roles shape is accepted and left for
 * readers to interpret.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Payloads;

public sealed class StaffV1
{
    public string? UserId { get; set; }
    public string? FullName { get; set; }
    public bool? IsActive { get; set; }
    public JsonElement? Roles { get; set; }
    public long? RowVersion { get; set; }
}
