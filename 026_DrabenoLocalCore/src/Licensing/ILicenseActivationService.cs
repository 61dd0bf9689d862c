namespace Drabeno.LocalCore.Licensing;

public interface ILicenseActivationService
{
    Task<ActivationStatus> GetStatusAsync(CancellationToken ct);
    Task<ActivationResult> ActivateAsync(ActivationRequest request, CancellationToken ct);
    Task<JoinTerminalResult> JoinExistingTenantAsync(JoinTerminalRequest request, CancellationToken ct);

    /// <summary>
    /// Mevcut kurulumun lisans türünü değiştirir.
    /// Varsayılan uygulama desteklemez ve <see cref="NotSupportedException"/> fırlatır.
    /// </summary>
    Task<LicenseTypeChange> SetLicenseTypeAsync(string licenseType, CancellationToken ct)
        => throw new NotSupportedException("Bu lisans etkinleştirme servisi lisans türü değiştirmeyi desteklemiyor.");
}

/// <summary>
/// Lisans türü değiştirme sonucu. Önceki ve yeni değer aynıysa <see cref="Changed"/> false döner.
/// </summary>
public sealed record LicenseTypeChange(string Previous, string Current)
{
    /// <summary>
    /// Comparison is case-sensitive, so both values should already be in canonical form; "premium"
    /// against "Premium" would report a change.
    /// </summary>
    public bool Changed => !string.Equals(Previous, Current, StringComparison.Ordinal);
}

/// <summary>
/// Bu kasada kurulum kaydı (activation.json) yok. Lisans türü, kurulumun yapıldığı
/// kasadan değiştirilmelidir.
/// </summary>
public sealed class LicenseTypeRecordMissingException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so handlers for that type also catch it; catch this
    /// type first to keep its specific message.
    /// </summary>
    public LicenseTypeRecordMissingException()
        : base("Bu kasada kurulum kaydı (activation.json) yok; lisans türü kurulumun yapıldığı kasadan değiştirilmelidir.")
    {
    }
}
