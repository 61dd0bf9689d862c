namespace Drabeno.LocalCore.CallerDisplay;

/// <summary>
/// Sipariş ekranı hedefi: base URL, sağlayıcı kodu ve API anahtarı.
/// </summary>
public sealed record CallerDisplayConfig(string BaseUrl, string ProviderCode, string ApiToken);

/// <summary>
/// Sipariş ekranına gönderilen sipariş oluşturma isteği.
/// </summary>
public sealed record CallerDisplayCreatePayload(
    string ExternalOrderId,
    string OrderId,
    string? CustomerName,
    string? Items,
    decimal? Amount,
    string OrderedAt,
    string? OrderType = null,
    string? TableName = null,
    CallerDisplayViewOptions? Display = null);
