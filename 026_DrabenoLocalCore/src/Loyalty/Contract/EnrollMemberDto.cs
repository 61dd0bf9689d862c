/*
 * The member enrollment request. Every field is an optional string, and unset ones are written as
 * JSON null under default serializer options.
 */
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Loyalty.Contract;

public class EnrollMemberDto
{
    [JsonPropertyName("externalId")]
    public string? ExternalId { get; set; }

    [JsonPropertyName("phone")]
    public string? Phone { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("fullName")]
    public string? FullName { get; set; }

    [JsonPropertyName("source")]
    public string? Source { get; set; }
}
