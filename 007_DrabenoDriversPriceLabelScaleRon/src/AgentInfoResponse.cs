using System.Text.Json.Serialization;

namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

/// <summary>
/// Version and process state of the agent; BilkurProcessRunning defaults to null when the agent
/// omits it.
/// </summary>
public sealed record AgentInfoResponse(
	[property: JsonPropertyName("version")] string Version,
	[property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
	[property: JsonPropertyName("rongtaProcessRunning")] bool RongtaProcessRunning,
	[property: JsonPropertyName("bilkurProcessRunning")] bool? BilkurProcessRunning = null
);
