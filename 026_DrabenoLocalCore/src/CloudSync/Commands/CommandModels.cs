/*
 * Models the data of a sync command: an envelope that describes it, an outcome from handling it,
 * and an acknowledgement that adds the time it was applied. The outcome factories serialize result
 * data with one shared set of web-style JSON options, so every result uses the same formatting.
 */
using System.Text.Json;

namespace Drabeno.LocalCore.CloudSync.Commands;

public sealed record CommandEnvelope(
    string CommandId,
    string CommandType,
    string PayloadJson,
    string? ChangesetId = null,
    string? AggregateType = null,
    string? AggregateId = null,
    long? ExpectedVersion = null,
    DateTimeOffset? EffectiveAt = null,
    DateTimeOffset? ExpiresAt = null,
    DateTimeOffset? LeaseUntil = null,
    int Attempt = 0,
    string? BranchId = null,
    string? StoreId = null);

public sealed record CommandOutcome(
    string Status,
    bool Retryable,
    long? AggregateVersion,
    string? ResultJson,
    string? ErrorCode,
    string? ErrorMessage)
{
    /// <summary>
    /// True for APPLIED and CONFLICT, and for FAILED only when not retryable; for example,
    /// Failed("X", "m", retryable: true) gives false. Any other status string also counts as
    /// terminal.
    /// </summary>
    public bool IsTerminal => Status != "FAILED" || !Retryable;

    /// <summary>
    /// With no result, ResultJson stays null rather than holding serialized JSON null.
    /// </summary>
    public static CommandOutcome Applied(object? result = null, long? aggregateVersion = null)
        => new(
            "APPLIED",
            Retryable: false,
            AggregateVersion: aggregateVersion,
            ResultJson: result is null ? null : JsonSerializer.Serialize(result, CommandJson.Options),
            ErrorCode: null,
            ErrorMessage: null);

    /// <summary>
    /// ResultJson is always set, even when currentVersion is null, so a conflict always carries a
    /// currentVersion field.
    /// </summary>
    public static CommandOutcome Conflict(string errorCode, string message, long? currentVersion = null)
        => new(
            "CONFLICT",
            Retryable: false,
            AggregateVersion: currentVersion,
            ResultJson: JsonSerializer.Serialize(new { currentVersion }, CommandJson.Options),
            ErrorCode: errorCode,
            ErrorMessage: message);

    public static CommandOutcome Failed(string errorCode, string message, bool retryable = false)
        => new(
            "FAILED",
            retryable,
            AggregateVersion: null,
            ResultJson: null,
            ErrorCode: errorCode,
            ErrorMessage: message);
}

public sealed record CommandAck(
    string Status,
    bool Retryable,
    long? AggregateVersion,
    string? ResultJson,
    string? ErrorCode,
    string? ErrorMessage,
    DateTimeOffset AppliedAt)
{
    /// <summary>
    /// Copies every outcome field unchanged and adds only appliedAt.
    /// </summary>
    public static CommandAck From(CommandOutcome outcome, DateTimeOffset appliedAt)
        => new(
            outcome.Status,
            outcome.Retryable,
            outcome.AggregateVersion,
            outcome.ResultJson,
            outcome.ErrorCode,
            outcome.ErrorMessage,
            appliedAt);
}

public static class CommandJson
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
