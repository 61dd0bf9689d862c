namespace Drabeno.LocalCore.Patron;

/// <summary>Patron yazma işlemlerinde idempotency anahtarı: başlat, yanıtı sakla, bırak.</summary>
public interface IPatronIdempotencyService
{
    Task<PatronIdempotencyOutcome> TryBeginAsync(
        string tenantId, string operationType, string idempotencyKey, object requestPayload, CancellationToken ct);
    Task CompleteAsync(
        string tenantId, string operationType, string idempotencyKey,
        int statusCode, object? response, CancellationToken ct);
    Task ReleaseAsync(string tenantId, string operationType, string idempotencyKey, CancellationToken ct);
}
