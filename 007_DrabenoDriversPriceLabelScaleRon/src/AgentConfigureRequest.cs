/*
 * Carries the two strings of a configure request, written under the camelCase JSON names set on
 * each property.
 */
using System.Text.Json.Serialization;

namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

public sealed record AgentConfigureRequest(
	[property: JsonPropertyName("installationPath")] string InstallationPath,
	[property: JsonPropertyName("disVeriIniBase64")] string DisVeriIniBase64
);
