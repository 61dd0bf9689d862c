namespace Drabeno.LocalCore.Patron;

/// <summary>Patron uygulamasından gelen işlemlerin denetim kaydı.</summary>
public interface IPatronAuditService
{
    Task LogAsync(
        string tenantId, string? installationId, string? patronUserId, string? patronEmail,
        string action, string? entityType, string? entityId, object? oldValues, object? newValues,
        string? ipAddress, string? userAgent, string? deviceId, string? requestId,
        string? idempotencyKey, bool success, string? errorCode, CancellationToken ct);
}
