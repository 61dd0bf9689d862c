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
/// Serialized through SidecarJsonContext, so property names go out camel-case and null optionals
/// are omitted entirely; AndroidDeviceName defaults to null so callers without it can skip the
/// argument.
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

public record DeviceHeartbeatBody(
    string DeviceId,
    string? Token,
    string? AppVersion,
    bool? HardwareConnected,
    string? HardwareModel,
    string? HardwareSerial,
    int[]? LineSignals,
    string? DllVersion);

public sealed class LocalCoreClient
{
    /// <summary>
    /// Both fields are nullable, so a reply missing either property still deserializes instead of
    /// failing.
    /// </summary>
    public record HeartbeatResponse(bool? Ok, bool? MasterEnabled);
}
