/*
 * Writes one row per call into the append-only patron_audit_logs table through Dapper. It opens a
 * connection from the injected factory and stamps the row with the injected clock's UTC time. Old
 * and new values are stored as JSON text. Failures are not caught, so a failed insert reaches the
 * caller as an exception.
 */
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Patron;

/// <summary>Denetim kaydı — <c>patron_audit_logs</c> append-only tablosuna INSERT.</summary>
public sealed class PatronAuditService : IPatronAuditService
{
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// This is the only time source in this class, so a fixed clock gives fixed ids and timestamps.
    /// </summary>
    private readonly TimeProvider _clock;

    public PatronAuditService(IDbConnectionFactory factory, TimeProvider clock)
    {
        _factory = factory;
        _clock = clock;
    }

    public async Task LogAsync(
        string tenantId, string? installationId, string? patronUserId, string? patronEmail,
        string action, string? entityType, string? entityId, object? oldValues, object? newValues,
        string? ipAddress, string? userAgent, string? deviceId, string? requestId,
        string? idempotencyKey, bool success, string? errorCode, CancellationToken ct)
    {
        // Hata yutulmaz: denetim kaydı yazılamazsa istisna çağırana döner.
        using var conn = _factory.Create();
        // The using declaration disposes the connection when the method ends, including when the
        // insert throws.
        conn.Open();

        // The time is read once, so the ULID's time part and created_at come from the same
        // instant.
        var now = _clock.GetUtcNow();
        // Dapper binds each @Name placeholder to the property of the anonymous object with the
        // same name. A null oldValues or newValues becomes SQL NULL rather than the JSON text
        // "null". The token is passed on, so cancelling it aborts the insert.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO patron_audit_logs
             (id, tenant_id, installation_id, patron_user_id, patron_email, action, entity_type, entity_id,
              old_values_json, new_values_json, ip_address, user_agent, device_id, request_id,
              idempotency_key, success, error_code, created_at)
            VALUES
             (@Id, @TenantId, @InstallationId, @PatronUserId, @PatronEmail, @Action, @EntityType, @EntityId,
              @OldValues, @NewValues, @IpAddress, @UserAgent, @DeviceId, @RequestId,
              @IdempotencyKey, @Success, @ErrorCode, @Now)
            """,
            new
            {
                Id = Ulid.NewUlid(now),
                TenantId = tenantId,
                InstallationId = installationId,
                PatronUserId = patronUserId,
                PatronEmail = patronEmail,
                Action = action,
                EntityType = entityType,
                EntityId = entityId,
                OldValues = oldValues is null ? null : JsonSerializer.Serialize(oldValues),
                NewValues = newValues is null ? null : JsonSerializer.Serialize(newValues),
                IpAddress = ipAddress,
                UserAgent = userAgent,
                DeviceId = deviceId,
                RequestId = requestId,
                IdempotencyKey = idempotencyKey,
                Success = success,
                ErrorCode = errorCode,
                Now = now,
            },
            cancellationToken: ct));
    }
}
