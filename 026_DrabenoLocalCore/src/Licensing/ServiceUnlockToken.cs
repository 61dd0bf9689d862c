using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Servis erişim tokenının JSON gövdesi. Token imzalı halde gelir; burada yalnızca DOĞRULAMA yapılır.
/// </summary>
/// <param name="TokenId">Tokenin benzersiz tanımlayıcısı.</param>
/// <param name="InstallationId">Tokenin bağlı olduğu cihaz; beklenen InstallationId ile EŞLEŞMELİ.</param>
/// <param name="Permissions">Verilen izinler, örn. ["service:read","service:backup"].</param>
/// <param name="ValidFrom">Token geçerlilik başlangıcı (UTC).</param>
/// <param name="ValidUntil">Token geçerlilik bitişi (UTC).</param>
public sealed record ServiceUnlockTokenPayload(
    [property: JsonPropertyName("tokenId")] string TokenId,
    [property: JsonPropertyName("installationId")] string InstallationId,
    [property: JsonPropertyName("permissions")] string[] Permissions,
    [property: JsonPropertyName("validFrom")] DateTimeOffset ValidFrom,
    [property: JsonPropertyName("validUntil")] DateTimeOffset ValidUntil);

/// <summary>
/// Token doğrulamasının sonucu — geçersizse <see cref="ReasonCode"/> neden kodunu, geçerliyse <see cref="Payload"/> token gövdesini taşır.
/// </summary>
public sealed record ServiceUnlockTokenVerificationResult(
    bool IsValid,
    string? ReasonCode,
    ServiceUnlockTokenPayload? Payload)
{
    /// <summary>
    /// Failure result: IsValid is false, Payload is null, and ReasonCode carries one of the
    /// SERVICE_ACCESS_* codes the verifier returns.
    /// </summary>
    public static ServiceUnlockTokenVerificationResult Invalid(string reasonCode)
        => new(false, reasonCode, null);

    /// <summary>
    /// Results from this factory always carry a payload and never a reason code.
    /// </summary>
    public static ServiceUnlockTokenVerificationResult Valid(ServiceUnlockTokenPayload payload)
        => new(true, null, payload);
}
