/*
 * Immutable input holding one status as a plain string, not an enum.
 */
namespace Drabeno.LocalCore.Restaurant;

public sealed record SetStatusRequest(string Status);
