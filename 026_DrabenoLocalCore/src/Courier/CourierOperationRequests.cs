/*
 * Caches the outcome of courier operations per tenant, operation type and client request id, so
 * that a repeated request replays the stored status and body instead of running again. Both
 * database methods run on the caller's connection and transaction. When TryGetCachedAsync returns
 * null, the caller performs the operation itself, and StoreAsync then records the result under the
 * same request hash. A stored row whose hash differs from the incoming one yields a 409 conflict
 * rather than the stored response.
 */
using Drabeno.LocalCore.Auth;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;

namespace Drabeno.LocalCore.Courier;

/// <summary>
/// Teslimat envanter operasyonları için <c>(tenant, operation, client_request_id)</c> idempotency önbelleği.
/// Yeniden oynatmada aynı zarf döner; aynı anahtar farklı içerikle gelirse çakışma verilir.
/// </summary>
internal static class CourierOperationRequests
{
    /// <summary>
    /// Web defaults write camelCase property names, so a stored response body has the same shape as
    /// a normal HTTP response.
    /// </summary>
    private static readonly JsonSerializerOptions WireJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Uses default serializer options rather than WireJson, so any change to a field value or list
    /// order changes the digest. SHA-256 gives 32 bytes, rendered as 64 uppercase hex characters.
    /// </summary>
    public static string Hash<T>(T request) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request))));

    public static async Task<CourierDispatchResult?> TryGetCachedAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        AuthenticatedScope scope,
        string operationType,
        string clientRequestId,
        string requestHash,
        CancellationToken ct)
    {
        var cached = await conn.QuerySingleOrDefaultAsync<CachedRow>(new CommandDefinition(
            """
            SELECT request_hash AS RequestHash, status_code AS StatusCode, response_json AS ResponseJson
              FROM courier_operation_requests
             WHERE tenant_id=@TenantId AND operation_type=@OperationType AND client_request_id=@ClientRequestId
            """,
            new { scope.TenantId, OperationType = operationType, ClientRequestId = clientRequestId },
            tx,
            cancellationToken: ct));
        if (cached is null)
            return null;
        // The same client request id with different content is rejected, and the stored response
        // is never returned for it.
        if (cached.RequestHash != requestHash)
            return new CourierDispatchResult(StatusCodes.Status409Conflict, new { message = "Aynı istek kimliği farklı içerikle kullanıldı.", code = "IDEMPOTENCY_KEY_REUSED" });

        // A null response_json replays as an empty object. Otherwise the JsonElement passes the
        // stored JSON through unchanged.
        var body = cached.ResponseJson is null
            ? (object)new { }
            : JsonSerializer.Deserialize<JsonElement>(cached.ResponseJson);
        // The status is stored as a 64-bit integer and narrowed back to int here.
        return new CourierDispatchResult((int)cached.StatusCode, body);
    }

    /// <summary>
    /// The body is serialized with WireJson, and the status is widened to long so it matches what
    /// CachedRow reads back.
    /// </summary>
    public static Task StoreAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        AuthenticatedScope scope,
        string operationType,
        string clientRequestId,
        string? entityId,
        string requestHash,
        CourierDispatchResult result,
        DateTimeOffset now,
        CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO courier_operation_requests
             (tenant_id, operation_type, client_request_id, entity_id, request_hash, status_code, response_json, created_at)
            VALUES (@TenantId, @OperationType, @ClientRequestId, @EntityId, @RequestHash, @StatusCode, @ResponseJson, @Now)
            """,
            new
            {
                scope.TenantId,
                OperationType = operationType,
                ClientRequestId = clientRequestId,
                EntityId = entityId,
                RequestHash = requestHash,
                StatusCode = (long)result.StatusCode,
                ResponseJson = JsonSerializer.Serialize(result.Body, WireJson),
                Now = now,
            },
            transaction: tx,
            cancellationToken: ct));

    /// <summary>
    /// The column aliases in the SELECT match these property names, which is what lets Dapper map
    /// the row.
    /// </summary>
    private sealed record CachedRow(string RequestHash, long StatusCode, string? ResponseJson);

    public sealed record Cached(int StatusCode, string ResponseJson);
}

/// <summary>
/// ClientRequestId is the key that CourierOperationRequests uses to detect replays.
/// </summary>
public sealed record CreateCourierSettlementRequest(string ClientRequestId, string CourierId, IReadOnlyList<string>? DispatchIds = null, string? Note = null);
public sealed record ReceiveCourierSettlementRequest(string ClientRequestId, long ReceivedCash, bool Close = true, string? Note = null);
public sealed record CancelCourierSettlementRequest(string ClientRequestId, string? Reason = null);
