/*
 * Maps a health reply from JSON, where some property names differ from their keys; for example,
 * RongtaProcessRunning is read from rongtaRunning.
 */
using System.Text.Json.Serialization;

namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

/// <summary>
/// Both bilkur fields are nullable and default to null, so JSON without those keys leaves them
/// null.
/// </summary>
public sealed record AgentHealthResponse(
	[property: JsonPropertyName("status")] string Status,
	[property: JsonPropertyName("rongtaRunning")] bool RongtaProcessRunning,
	[property: JsonPropertyName("agentVersion")] string AgentVersion,
	[property: JsonPropertyName("bilkurRunning")] bool? BilkurProcessRunning = null,
	[property: JsonPropertyName("bilkurLastReloadAt")] string? LastBilkurReloadAtUtc = null
);
