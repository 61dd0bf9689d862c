/*
 * Immutable report row pairing a kind and reason with a minor-unit amount and count.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record IkramReasonItem(string Kind, string Reason, long AmountMinor, long Count);
