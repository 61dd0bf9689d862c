namespace Drabeno.LocalCore.MenuScreen;

/// <summary>
/// Bu kurulumdaki menü ekranının kimliği: tenant, terminal, düz paylaşılan sır, sürüm ve yetki zamanı.
/// Sır diskte korunarak (DPAPI) saklanır.
/// </summary>
/// <param name="TenantId">Tenant kimliği.</param>
/// <param name="TerminalId">Terminal kimliği.</param>
/// <param name="Secret">Düz paylaşılan sır (Base64).</param>
/// <param name="Version">Kimlik sürüm sayacı.</param>
/// <param name="IssuedAtUtc">Yetki tarihi (UTC).</param>
public sealed record MenuScreenCredential(
    string? TenantId,
    string TerminalId,
    string? Secret,
    long Version,
    DateTimeOffset IssuedAtUtc);

/// <summary>Menü ekranı kimliği dayanıklı deposu; düz sır asla log'a veya ayarlara düşmez.</summary>
public interface IMenuScreenCredentialStore
{
    /// <summary>Kimlik dosyasının yolu.</summary>
    string FilePath { get; }

    /// <summary>
    /// Kaydedilmiş kimliği okur; yoksa veya okunamazsa (bozuk dosya, değişmiş anahtar) <see langword="null"/>.
    /// </summary>
    /// <param name="ct">İptal belirteci.</param>
    Task<MenuScreenCredential?> LoadAsync(CancellationToken ct);

    /// <summary>Kimliği dayanıklı biçimde kaydeder (üzerine yazar).</summary>
    /// <param name="credential">Kaydedilecek kimlik.</param>
    /// <param name="ct">İptal belirteci.</param>
    Task SaveAsync(MenuScreenCredential credential, CancellationToken ct);

    /// <summary>Kimliği siler; yoksa sessizce geçer.</summary>
    /// <param name="ct">İptal belirteci.</param>
    Task ClearAsync(CancellationToken ct);
}
