/*
 * Holds one user record for serialization; Active is non-nullable, so an omitted field reads as
 * false rather than null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Payloads;

public sealed class PatronUserUpsertedV1
{
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public string? PasswordHash { get; set; }
    public bool Active { get; set; }
    public string? UpdatedAtUtc { get; set; }

    /// <summary>
    /// Left out of the written JSON when null; a reader still accepts it if it is present.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PreviousEmail { get; set; }
}
