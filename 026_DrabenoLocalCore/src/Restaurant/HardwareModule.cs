/*
 * Declares two immutable records, one holding a status string, one a priority flag.
 */
namespace Drabeno.LocalCore.Restaurant;

public sealed record KdsSetStatusRequest(string Status);
public sealed record KdsSetPriorityRequest(bool IsPriority);
