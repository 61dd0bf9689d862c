/*
 * Immutable waitlist input; phone, quoted wait and note may be null here.
 */
namespace Drabeno.LocalCore.Restaurant;

public sealed record CreateWaitlistRequest(
    string CustomerName,
    string? CustomerPhone,
    int PartySize,
    int? QuotedWaitMinutes,
    string? Note);
