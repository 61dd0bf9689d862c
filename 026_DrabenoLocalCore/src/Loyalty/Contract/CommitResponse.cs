/*
 * Reads only the warnings list from a commit reply. It is null when the reply omits it.
 */
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Loyalty.Contract;

public class CommitResponse
{
    [JsonPropertyName("warnings")]
    public List<string>? Warnings { get; set; }
}
