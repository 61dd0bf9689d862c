namespace Drabeno.LocalCore.Courier;

/// <summary>Kurye konumu paylaşım bağlantısı ve son geçerlilik zamanı.</summary>
public sealed record CourierTrackingLink(string Token, string ExpiresAt);
