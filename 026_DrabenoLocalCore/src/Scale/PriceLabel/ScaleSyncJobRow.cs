namespace Drabeno.LocalCore.Scale.PriceLabel;

/// <summary>scale_sync_jobs satırı; zaman damgaları metin olarak okunur.</summary>
public sealed class ScaleSyncJobRow
{
    public string Id { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string BranchId { get; set; } = string.Empty;
    public string ScaleId { get; set; } = string.Empty;
    public string? ProductId { get; set; }
    public string Operation { get; set; } = string.Empty;
    public string? Plu { get; set; }
    public string? PayloadHash { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? ResultState { get; set; }
    public int Attempts { get; set; }
    public int MaxAttempts { get; set; }
    public string? NextAttemptAt { get; set; }
    public string? IdempotencyKey { get; set; }
    public string? LastErrorCode { get; set; }
    public string? LastErrorMasked { get; set; }
    public string? CreatedAt { get; set; }
    public string? StartedAt { get; set; }
    public string? CompletedAt { get; set; }
    public long RowVersion { get; set; }
}
