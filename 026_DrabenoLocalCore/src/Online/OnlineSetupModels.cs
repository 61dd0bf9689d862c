/*
 * Immutable records carry the online setup requests (channel settings with secrets and a provider
 * store id, an enabled flag, a forced connect) and a status pairing optional store JSON with local
 * hub state.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Drabeno.LocalCore.Online;

public sealed record OnlineSetupChannelRequest(
    Dictionary<string, string> Settings, Dictionary<string, string> Secrets, string ProviderStoreId);
public sealed record OnlineSetupEnabledRequest(bool Enabled);
public sealed record OnlineSetupConnectRequest(bool Force);
public sealed record OnlineSetupStatus(JsonElement? Store, OnlineHubConnectionStatus Local);
