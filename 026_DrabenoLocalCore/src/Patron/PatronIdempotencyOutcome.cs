namespace Drabeno.LocalCore.Patron;

/// <summary>
/// <c>InProgress=true</c> (returned with <c>PreviousStatusCode=409</c>): an earlier attempt with the
/// same idempotency key is still running — it never stored a response yet.
/// The endpoint returns <c>409 + OPERATION_IN_PROGRESS</c> instead of the generic conflict so the client
/// can wait a few seconds and retry with the SAME key rather than fall back to a different one.
/// </summary>
public sealed record PatronIdempotencyOutcome(
    bool IsNew, bool Conflict, int? PreviousStatusCode, string? PreviousResponseJson, bool InProgress = false);
