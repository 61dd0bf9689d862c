/*
 * Sets up source-generated JSON serialization for the sidecar's event and heartbeat payloads,
 * using web defaults (camelCase names) and leaving null properties out of written JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.CidshowSidecar;

[JsonSerializable(typeof(DeviceEventBody))]
[JsonSerializable(typeof(DeviceHeartbeatBody))]
[JsonSerializable(typeof(LocalCoreClient.HeartbeatResponse))]
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class SidecarJsonContext : JsonSerializerContext { }

/// <summary>
/// Serialized through SidecarJsonContext, any null optional member, such as an unset
/// AndroidDeviceName, is omitted from the output.
/// </summary>
public record DeviceEventBody(
    string EventId,
    string DeviceId,
    string? Token,
    string? PhoneNumberRaw,
    string? Direction,
    string? OccurredAt,
    string? Line,
    string? AndroidDeviceName = null);
