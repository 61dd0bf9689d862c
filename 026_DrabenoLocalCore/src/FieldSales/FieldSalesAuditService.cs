/*
 * Writes one field-sales audit row to field_sales_audit_logs. WriteAsync opens its own connection
 * and writes outside any transaction. WriteWithinAsync takes the caller's connection and optional
 * transaction, so the row commits or rolls back with the caller's work. Both paths run one
 * parameterized Dapper insert.
 */
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.FieldSales;

/// <summary>
/// field_sales_audit_logs write.
/// </summary>
public sealed class FieldSalesAuditService
{
    /// <summary>
    /// Only tenant, branch, user and action are required; the other fields default to null, and
    /// Success defaults to true.
    /// </summary>
    public sealed record Entry(
        string TenantId,
        string BranchId,
        string UserId,
        string Action,
        string? EntityType = null,
        string? EntityId = null,
        string? OldValuesJson = null,
        string? NewValuesJson = null,
        string? IpAddress = null,
        string? UserAgent = null,
        string? DeviceId = null,
        string? RequestId = null,
        string? IdempotencyKey = null,
        bool Success = true,
        string? ErrorCode = null);

    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Supplies the instant used for both the row id and created_at.
    /// </summary>
    private readonly TimeProvider _clock;

    public FieldSalesAuditService(IDbConnectionFactory factory, TimeProvider clock)
    {
        _factory = factory;
        _clock = clock;
    }

    public async Task WriteAsync(Entry e, CancellationToken ct)
    {
        using var conn = _factory.Create();
        // The insert is awaited before the using block disposes the connection.
        conn.Open();
        await WriteWithinAsync(conn, null, e, ct);
    }

    /// <summary>
    /// INSERT trong transaction của caller. Caller open transaction → call this method.
    /// </summary>
    public Task WriteWithinAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        Entry e,
        CancellationToken ct)
    {
        // The clock is read once, so the ULID id and created_at carry the same instant.
        var nowMs = _clock.GetUtcNow();
        const string sql = """
            INSERT INTO field_sales_audit_logs
                (id, tenant_id, branch_id, user_id, action, entity_type, entity_id,
                 old_values_json, new_values_json, ip_address, user_agent, device_id,
                 request_id, idempotency_key, success, error_code, created_at)
            VALUES
                (@Id, @TenantId, @BranchId, @UserId, @Action, @EntityType, @EntityId,
                 @OldValuesJson, @NewValuesJson, @IpAddress, @UserAgent, @DeviceId,
                 @RequestId, @IdempotencyKey, @Success, @ErrorCode, @CreatedAt)
            """;
        // Success is stored as 1 or 0, and created_at as an ISO 8601 round-trip string.
        var args = new
        {
            Id = Ulid.NewUlid(nowMs),
            e.TenantId,
            e.BranchId,
            e.UserId,
            e.Action,
            e.EntityType,
            e.EntityId,
            e.OldValuesJson,
            e.NewValuesJson,
            e.IpAddress,
            e.UserAgent,
            e.DeviceId,
            e.RequestId,
            e.IdempotencyKey,
            Success = e.Success ? 1 : 0,
            e.ErrorCode,
            CreatedAt = nowMs.ToString("O"),
        };
        // The task is returned unawaited, so the caller must keep conn and tx open until it
        // completes.
        return conn.ExecuteAsync(new CommandDefinition(sql, args, tx, cancellationToken: ct));
    }
}
