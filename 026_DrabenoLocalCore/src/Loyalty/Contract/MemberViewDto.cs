/*
 * Reads only the member id from a member reply, and any other property is ignored.
 */
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Loyalty.Contract;

public class MemberViewDto
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }
}
