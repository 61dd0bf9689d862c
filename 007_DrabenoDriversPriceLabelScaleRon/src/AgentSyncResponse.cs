/*
 * Holds a sync reply: a success flag, the state and error code as strings, a message, and a job id
 * that may be null.
 */
using System.Text.Json.Serialization;

namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

public sealed record AgentSyncResponse(
	[property: JsonPropertyName("success")] bool Success,
	[property: JsonPropertyName("state")] string State,
	[property: JsonPropertyName("errorCode")] string ErrorCode,
	[property: JsonPropertyName("message")] string Message,
	[property: JsonPropertyName("jobId")] string? JobId
);
