/*
 * Immutable record carrying a new price and an expected version, both long, plus a nullable reason
 * and a nullable idempotency key.
 */
namespace Drabeno.LocalCore.Patron;

public sealed record PatronSetPriceRequest(
    long NewPriceMinor,
    long ExpectedVersion,
    string? Reason,
    string? IdempotencyKey);
