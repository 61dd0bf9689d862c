namespace Drabeno.Drivers.Fiscal.TokenXConnect;

/// <summary>
/// Köprü çağrısının sınıflandırılmış sonucu.
/// Neyin sorunlu olduğu (ulaşılamıyor / yapılandırma / beklenmedik yanıt / iş kuralı)
/// çağıran tarafça ayırt edilebilsin diye boolean dönmek yerine bu yapı kullanılır.
/// </summary>
public sealed record BridgeCall<T>(T? Value, BridgeFailure Failure, string? Detail, int? HttpStatus = null)
{
    /// <summary>
    /// Any kind other than None counts as failure, so a new enum member is treated as a failure
    /// without further changes.
    /// </summary>
    public bool Ok => Failure == BridgeFailure.None;
    public string? ErrorCode { get; init; }

    /// <summary>
    /// Success always records status 200, even when the bridge answered with another 2xx code.
    /// </summary>
    public static BridgeCall<T> Success(T value) => new(value, BridgeFailure.None, null, 200);

    public static BridgeCall<T> Fail(BridgeFailure failure, string detail, int? status = null)
        => new(default, failure, detail, status);
}
