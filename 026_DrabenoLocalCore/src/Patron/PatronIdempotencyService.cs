using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Patron;

/// <summary>
/// Idempotency registry on the local <c>patron_operation_requests</c> table
/// (status_code / response_json / created_at columns).
/// Same-key + same-payload → replay the stored response; same-key + different payload → conflict.
/// An attempt that never completed can release the key so the client can retry.
/// </summary>
public sealed class PatronIdempotencyService : IPatronIdempotencyService
{
    private static readonly JsonSerializerOptions ResponseJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A slot claimed with the in-progress sentinel status older than
    /// this is taken over — a crashed/hung attempt must not brick a key forever.
    /// </summary>
    internal static readonly TimeSpan InProgressTakeoverAfter = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Built once with the same Web options as stored responses, so every 409 body is identical.
    /// </summary>
    private static readonly string InProgressResponseJson = JsonSerializer.Serialize(new
    {
        message = "Bu işlem hâlâ sürüyor. Birkaç saniye sonra aynı bilgilerle tekrar deneyin.",
        code = "OPERATION_IN_PROGRESS",
    }, ResponseJsonOptions);

    private readonly IDbConnectionFactory _factory;
    private readonly TimeProvider _clock;

    public PatronIdempotencyService(IDbConnectionFactory factory, TimeProvider clock)
    {
        _factory = factory;
        _clock = clock;
    }

    public async Task<PatronIdempotencyOutcome> TryBeginAsync(
        string tenantId, string operationType, string idempotencyKey, object requestPayload, CancellationToken ct)
    {
        // Default serializer options are used here, not ResponseJsonOptions. The same key only
        // replays if the payload serializes to identical text, including property order.
        string requestHash = Hash(JsonSerializer.Serialize(requestPayload));

        using var conn = _factory.Create();
        conn.Open();
        var existing = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            """
            SELECT request_hash AS RequestHash, response_json AS ResponseJson, status_code AS StatusCode
              FROM patron_operation_requests
             WHERE tenant_id=@TenantId AND operation_type=@OperationType AND idempotency_key=@Key
            """,
            new { TenantId = tenantId, OperationType = operationType, Key = idempotencyKey }, cancellationToken: ct));

        if (existing is not null)
        {
            // The hash is compared before the status, so a different payload is a conflict even
            // while the first attempt is still running.
            if (existing.RequestHash != requestHash)
                return new PatronIdempotencyOutcome(false, true, null, null);

            // Status 0 is the in-progress sentinel written by the insert below. A real response
            // only replaces it through CompleteAsync.
            if (existing.StatusCode == 0)
            {
                // Another attempt still holds this in-progress slot. A stale
                // slot (created_at older than the takeover threshold) is claimed in place; a fresh one
                // refuses with 409 + a stable code so the client knows to retry the SAME key instead of
                // falling back to a different one.
                var cutoff = _clock.GetUtcNow() - InProgressTakeoverAfter;
                // The created_at < @Cutoff guard makes the takeover a compare-and-set. The winner
                // moves created_at to now, so a concurrent caller's update matches no row.
                // Example: a slot created at 10:00:00, checked at 10:02:30, has cutoff 10:00:30
                // and is stale.
                int taken = await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE patron_operation_requests SET created_at=@Now
                     WHERE tenant_id=@TenantId AND operation_type=@OperationType AND idempotency_key=@Key
                       AND status_code=0 AND created_at < @Cutoff
                    """,
                    new { TenantId = tenantId, OperationType = operationType, Key = idempotencyKey, Now = _clock.GetUtcNow(), Cutoff = cutoff },
                    cancellationToken: ct));
                if (taken == 1)
                    return new PatronIdempotencyOutcome(true, false, null, null); // re-claimed in place; row still owned by us
                return new PatronIdempotencyOutcome(false, false, 409, InProgressResponseJson, InProgress: true);
            }

            // Replays the stored status and body. The body is null when CompleteAsync was given no
            // response.
            return new PatronIdempotencyOutcome(false, false, existing.StatusCode, existing.ResponseJson);
        }

        // A primary-key violation means a concurrent insert won. The retry re-reads that row and
        // then replays, conflicts or reports in-progress.
        try
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO patron_operation_requests (tenant_id, operation_type, idempotency_key, request_hash, status_code, created_at)
                VALUES (@TenantId, @OperationType, @Key, @RequestHash, 0, @Now)
                """,
                new { TenantId = tenantId, OperationType = operationType, Key = idempotencyKey, RequestHash = requestHash, Now = _clock.GetUtcNow() },
                cancellationToken: ct));
        }
        catch (Exception ex) when (IsPrimaryKeyViolation(ex))
        {
            // Lost a race against a concurrent first-attempt with the same key — re-read and decide.
            return await TryBeginAsync(tenantId, operationType, idempotencyKey, requestPayload, ct);
        }

        return new PatronIdempotencyOutcome(true, false, null, null);
    }

    /// <summary>
    /// Matches on type name and message text, so neither database provider type is referenced here.
    /// Any other exception propagates to the caller.
    /// </summary>
    private static bool IsPrimaryKeyViolation(Exception ex) => ex.GetType().Name switch
    {
        "SqliteException" => ex.Message.Contains("UNIQUE constraint failed", StringComparison.OrdinalIgnoreCase),
        "PostgresException" => ex.Message.Contains("duplicate key value", StringComparison.OrdinalIgnoreCase),
        _ => false,
    };

    public async Task CompleteAsync(
        string tenantId, string operationType, string idempotencyKey,
        int statusCode, object? response, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // No status filter applies here, so this overwrites the row for the key whatever its
        // status.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE patron_operation_requests SET status_code=@StatusCode, response_json=@Response
             WHERE tenant_id=@TenantId AND operation_type=@OperationType AND idempotency_key=@Key
            """,
            new
            {
                TenantId = tenantId,
                OperationType = operationType,
                Key = idempotencyKey,
                StatusCode = statusCode,
                Response = response is null ? null : JsonSerializer.Serialize(response, ResponseJsonOptions),
            },
            cancellationToken: ct));
    }

    public async Task ReleaseAsync(string tenantId, string operationType, string idempotencyKey, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Only in-progress rows are deleted, so a completed response stays available for replay.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            DELETE FROM patron_operation_requests
             WHERE tenant_id=@TenantId AND operation_type=@OperationType AND idempotency_key=@Key AND status_code=0
            """,
            new { TenantId = tenantId, OperationType = operationType, Key = idempotencyKey },
            cancellationToken: ct));
    }

    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    private sealed class Row
    {
        public string RequestHash { get; set; } = "";
        public string? ResponseJson { get; set; }
        public int StatusCode { get; set; }
    }
}
