/*
 * Holds a configure reply read from JSON: a success flag, an error code and message, and a path
 * that may be null.
 */
using System.Text.Json.Serialization;

namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

public sealed record AgentConfigureResponse(
	[property: JsonPropertyName("success")] bool Success,
	[property: JsonPropertyName("errorCode")] string ErrorCode,
	[property: JsonPropertyName("message")] string Message,
	[property: JsonPropertyName("path")] string? Path
);
