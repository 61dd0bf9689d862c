namespace Drabeno.LocalCore.Patron;

/// <summary>Patron oturumları: açma, doğrulama, yenileme belirteci döndürme, kapatma ve cihaz listesi.</summary>
public interface IPatronSessionService
{
    Task<(string SessionId, string RawRefreshToken)> CreateSessionAsync(
        string tenantId, string patronUserId, string? deviceId, string? deviceLabel, string? ipAddress, string? userAgent,
        TimeSpan sessionLifetime, CancellationToken ct);
    Task<PatronSessionValidation> ValidateSessionAsync(string tenantId, string sessionId, CancellationToken ct);
    Task<(string SessionId, string NewRawRefreshToken)?> RotateRefreshTokenAsync(
        string tenantId, string rawRefreshToken, TimeSpan sessionLifetime, CancellationToken ct);
    Task RevokeSessionAsync(string tenantId, string sessionId, CancellationToken ct);
    Task RevokeAllSessionsAsync(string tenantId, string patronUserId, CancellationToken ct);
    Task<IReadOnlyList<PatronDeviceInfo>> ListDevicesAsync(string tenantId, string patronUserId, CancellationToken ct);
}
