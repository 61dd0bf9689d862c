namespace Drabeno.LocalCore.CloudSync;

/// <summary>Bulut aktivasyonunun sonucu; başarısızsa HTTP durumu, kod ve operatör mesajı taşır.</summary>
public sealed record CloudActivationOutcome(
    bool Ok,
    int StatusCode,
    string? Code,
    string? Message,
    string? InstallationId,
    string? TenantId,
    string? BaseUrl,
    string? BranchName,
    string? BusinessName)
{
    /// <summary>Kasa yerelde henüz hazır değil (kurulum/kimlik); bulut denenmedi, sonra yeniden denenir.</summary>
    public bool LocalNotReady { get; init; }

    /// <summary>Başka bir çağrı aktivasyonu az önce tamamladı; mevcut bağlantı korundu.</summary>
    public bool AlreadyOperational { get; init; }

    public static CloudActivationOutcome Fail(int statusCode, string code, string message) =>
        new(false, statusCode, code, message, null, null, null, null, null);
}
