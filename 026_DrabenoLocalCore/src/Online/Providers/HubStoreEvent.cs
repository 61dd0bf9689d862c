/*
 * Carries one hub store event as an immutable record compared by value.
 */
using System;

namespace Drabeno.LocalCore.Online.Providers;

/// <summary>
/// Available may be null, which is distinct from false; OccurredAt defaults to null when omitted.
/// </summary>
public sealed record HubStoreEvent(
    string Schema,
    string EventType,
    string EventId,
    string ReasonCode,
    string ProviderCode,
    string ProductId,
    string SentProductId,
    bool? Available,
    string Message,
    DateTimeOffset? OccurredAt = null);
