using Drabeno.TokenBridge;

namespace Drabeno.Drivers.Fiscal.TokenXConnect;

/// <summary>
/// Token köprü hizmeti ile konuşan sözleşme. Test ve geliştirmede sahte uygulaması
/// verilebilir. Üretimde gerçek uygulama <see cref="HttpTokenBridgeClient"/>.
/// </summary>
public interface ITokenBridgeClient
{
    /// <summary>
    /// Default interface member: implementations that do not override it report the USB bridge
    /// channel.
    /// </summary>
    public TokenChannel Channel => TokenChannel.UsbBridge;

    Task<BridgeCall<BridgeHealth>> GetHealthAsync(CancellationToken ct);
    Task<BridgeCall<DeviceSnapshot>> GetDeviceAsync(CancellationToken ct);
    Task<BridgeCall<DeviceSnapshot>> RefreshDeviceAsync(CancellationToken ct);

    /// <summary>Sepet gönderimi. Başarısız denemeler sınırlı sayıda, kısa bir gecikmeyle
    /// tekrarlanır.</summary>
    Task<BridgeCall<PostBasketResult>> PostBasketAsync(BasketRequest request, CancellationToken ct);

    /// <summary>
    /// A wait of zero or less asks for the current state without long-polling.
    /// </summary>
    Task<BridgeCall<BasketRecord>> GetBasketAsync(string basketId, TimeSpan wait, CancellationToken ct);
    Task<BridgeCall<BasketRecord>> FindByTransactionAsync(string deviceTransactionId, CancellationToken ct);
    /// <summary>
    /// Only a successful call carries a list, and it is never null; it may be empty.
    /// </summary>
    Task<BridgeCall<IReadOnlyList<BasketRecord>>> ListUnresolvedAsync(CancellationToken ct);
    Task<BridgeCall<BasketRecord>> AbandonAsync(string basketId, AbandonRequest request, CancellationToken ct);
}
