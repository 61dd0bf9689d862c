namespace Drabeno.PatronGateway;

/// <summary>
/// Sitenin Patron bulut durumu: LegacyRedirect ve WaiterCloudOnly bu değerlere göre yönlendirir.
/// </summary>
public sealed record SiteState(
    string? SiteUrl,
    bool CloudOperational,
    bool LegacyRedirect,
    bool WaiterCloudOnly,
    bool BridgeConnected);
