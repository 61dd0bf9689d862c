namespace Drabeno.LocalCore.Loyalty;

/// <summary>Platform ayar kaydı. Boş gelen alanlar üzerine yazmaz; ayar dosyasına düşer.</summary>
public sealed record SaveLoyaltyPlatformSettingsRequest(
    bool? EnabledOverride,
    string? BaseUrlOverride,
    string? AgentTokenOverride,
    // Null: dokunma.
    bool? CommandsEnabledOverride = null);

/// <summary>
/// Ödeme ekranında sadakat üyesini tanımlama isteği.
/// </summary>
public sealed record LoyaltyIdentifyRequest(
    string? Phone, string? ExternalId, string? Email, string? CardBarcode, string? LoyaltyQr);
