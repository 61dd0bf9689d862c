namespace Drabeno.Drivers.Fiscal.TokenXConnect;

/// <summary>Köprünün başarısız HTTP durum kodunu <see cref="BridgeFailure"/> türüne çevirir.</summary>
public static class FailureKind
{
    /// <summary>
    /// 401/403 yetki, 404 kayıt/uç yok; 408 ve 5xx'te sepetin işlenip işlenmediği bilinmez.
    /// Diğer her kod köprünün reddidir.
    /// </summary>
    public static BridgeFailure Classify(int status) => status switch
    {
        401 or 403 => BridgeFailure.Unauthorized,
        404 => BridgeFailure.NotConfigured,
        408 or >= 500 => BridgeFailure.Indeterminate,
        _ => BridgeFailure.BridgeError,
    };
}
