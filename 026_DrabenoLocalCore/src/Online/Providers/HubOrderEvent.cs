/*
 * Carries one hub order event as four strings, compared by value.
 */
namespace Drabeno.LocalCore.Online.Providers;

public sealed record HubOrderEvent(string EventType, string HubOrderId, string CanonicalStatus, string ReasonCode);
