/*
 * Immutable input holding one decision as a plain string, not an enum.
 */
namespace Drabeno.LocalCore.Restaurant;

public sealed record ReservationDecisionRequest(string Decision);
