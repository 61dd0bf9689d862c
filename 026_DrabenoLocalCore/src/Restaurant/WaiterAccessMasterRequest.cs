namespace Drabeno.LocalCore.Restaurant;

/// <summary>Ana garson LAN erişimi ayarı.</summary>
public sealed record WaiterAccessMasterRequest(bool Enabled);
