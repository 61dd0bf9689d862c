namespace Drabeno.LocalCore.CloudSync.Commands;

using System.Data;
using System.Text.Json;
using Drabeno.LocalCore.Auth;

public sealed record CommandContext(
    CommandEnvelope Command,
    JsonElement Payload,
    AuthenticatedScope Scope,
    IDbConnection Connection,
    IDbTransaction? Transaction,
    DateTimeOffset Now)
{
    /// <summary>Transaction-required handler için; null olmamalı.</summary>
    public IDbTransaction Tx => Transaction ?? throw new InvalidOperationException(
        "Bu işleyici transaction gerektirir; RequiresSerializableTransaction=true olmalı.");

    /// <summary>Komut zarfı optimistic lock'u taşımıyorsa payload içindeki
    /// `expectedVersion`, o da yoksa `rowVersion` kullanılır.</summary>
    public long? ExpectedVersion => Command.ExpectedVersion
        ?? CommandPayload.Long(Payload, "expectedVersion")
        ?? CommandPayload.Long(Payload, "rowVersion");

    /// <summary>Aggregate kimliği: önce zarf, sonra sırayla verilen payload alanları.</summary>
    public string? AggregateId(params string[] payloadNames)
    {
        // A non-blank envelope id wins over every payload field. A whitespace-only envelope id is
        // ignored, so the lookup falls through to the payload.
        if (!string.IsNullOrWhiteSpace(Command.AggregateId)) return Command.AggregateId;
        foreach (var name in payloadNames)
        {
            var value = CommandPayload.Str(Payload, name);
            // Empty payload values are skipped and the next name is tried in order. The result is
            // null only when every name is missing or empty.
            if (!string.IsNullOrEmpty(value)) return value;
        }
        return null;
    }
}
