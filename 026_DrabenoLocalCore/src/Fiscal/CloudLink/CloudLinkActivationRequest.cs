namespace Drabeno.LocalCore.Fiscal.CloudLink;

/// <summary>
/// <c>POST /devices/{deviceId}</c> gövdesi — Cloud Link aktivasyonu. <c>customerVKN</c>, cihaz profilinin
/// <c>SoftwareId</c>'si doluysa onunla karşılaştırılır; cihaz <c>{deviceId}</c> yolundaki anahtarla ayrıca çözülür.
/// </summary>
public sealed record CloudLinkActivationRequest(string CustomerVKN, object? ActivationData);
