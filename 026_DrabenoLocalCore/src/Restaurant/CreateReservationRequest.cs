/*
 * Immutable reservation input; ReservedAt is a plain string, while duration, table and note may be
 * null.
 */
namespace Drabeno.LocalCore.Restaurant;

public sealed record CreateReservationRequest(
    string CustomerName,
    string CustomerPhone,
    int PartySize,
    string ReservedAt,
    int? DurationMinutes,
    string? TableId,
    string? Note);
