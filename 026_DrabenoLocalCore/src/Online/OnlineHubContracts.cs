/*
 * Immutable sealed records with value equality carry online hub data: requests holding a store
 * key, alone or with a name, a saved brand list with a restart flag, and connection status.
 */
using System;
using System.Collections.Generic;

namespace Drabeno.LocalCore.Online;

public sealed record OnlineHubConnectionRequest(
    string StoreKey);
public sealed record OnlineHubBrandRequest(
    string Name,
    string StoreKey);

public sealed record OnlineHubBrandItem(
    string Id,
    string Name,
    string KeyHint,
    DateTimeOffset SavedAtUtc,
    bool Active);

public sealed record OnlineHubBrandsStatus(
    IReadOnlyList<OnlineHubBrandItem> Brands,
    bool RestartRequired);

/// <summary>
/// SavedAtUtc is nullable here, unlike on brand items, so a status can carry no saved time.
/// </summary>
public sealed record OnlineHubConnectionStatus(
    bool Configured,
    bool Unreadable,
    string KeyHint,
    DateTimeOffset? SavedAtUtc,
    bool SavedForThisBranch,
    string RuntimeSource,
    bool RuntimeActive,
    string RuntimeBaseUrl,
    bool RestartRequired,
    string HubCheck);
