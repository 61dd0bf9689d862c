/*
 * Carries one sync job for a scale: its data and installation paths, a trigger, a timeout in
 * milliseconds, and the files to send.
 */
using System.Text.Json.Serialization;

namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

/// <summary>
/// ScaleIp is the only member callers may leave out, and it then defaults to null.
/// </summary>
public sealed record AgentSyncRequest(
	[property: JsonPropertyName("scaleId")] string ScaleId,
	[property: JsonPropertyName("dataPath")] string DataPath,
	[property: JsonPropertyName("installationPath")] string InstallationPath,
	[property: JsonPropertyName("trigger")] string Trigger,
	[property: JsonPropertyName("timeoutMs")] int TimeoutMs,
	[property: JsonPropertyName("files")] IReadOnlyList<AgentFilePayload> Files,
	[property: JsonPropertyName("scaleIp")] string? ScaleIp = null
);
