/*
 * Describes an info reply; Version comes from agentVersion and ProtocolVersion from the integer
 * contractVersion key, and bilkurRunning defaults to null when absent.
 */
using System.Text.Json.Serialization;

namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

public sealed record AgentInfoResponse(
	[property: JsonPropertyName("agentVersion")] string Version,
	[property: JsonPropertyName("contractVersion")] int ProtocolVersion,
	[property: JsonPropertyName("rongtaRunning")] bool RongtaProcessRunning,
	[property: JsonPropertyName("bilkurRunning")] bool? BilkurProcessRunning = null
);
