namespace Drabeno.LocalCore.Online;

/// <summary>Online siparişin adisyona aktarım (kabul) sonucu.</summary>
public enum BridgeStatus
{
    Accepted,
    AlreadyAccepted,
    // Köprü tekrar eden kabulde AlreadyAccepted döner; servis aynı sonucu bu adla okur.
    Idempotent = AlreadyAccepted,
    NotFound,
    Conflict,
    Empty,
    Unmapped,
}

/// <summary>Ham sipariş içeri alma sonucu türü.</summary>
public enum IngestOutcome
{
    Created,
    Duplicate,
    Invalid,
    UnknownProvider,
}

/// <summary>Ham sipariş içeri alma sonucu; adisyon kimliği yalnız otomatik kabulde dolu.</summary>
public sealed record IngestResult(
    IngestOutcome Outcome,
    string? OrderId,
    bool AutoAccepted,
    string? CheckId,
    string? Message);

/// <summary>Sağlayıcının bildirdiği durumun uygulanma sonucu.</summary>
public enum ProviderStatusOutcome
{
    Applied,
    CancelledAfterAccept,
    // Kabul sonrası iptal/red kasiyer müdahalesi bekler; işlemci aynı sonucu bu adla okur.
    AppliedNeedsAttention = CancelledAfterAccept,
    Ignored,
    OrderUnknown,
}

/// <summary>Kalem değişikliği isteğinin sonucu.</summary>
public enum ItemsChangeRequestOutcome
{
    Queued,
    NotFound,
    NotAllowed,
    Invalid,
}

/// <summary>online_marketplace_inbox satırı (işleme için sahiplenilmiş).</summary>
public sealed class OnlineInboxItem
{
    public string Id { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string BranchId { get; set; } = string.Empty;
    public string ProviderCode { get; set; } = string.Empty;
    public string? ProviderEventId { get; set; }
    public string? ProviderOrderId { get; set; }
    public string? PayloadJson { get; set; }
    public string Status { get; set; } = string.Empty;
    public int AttemptCount { get; set; }
    public int MaxAttempts { get; set; }
    public string? HubBrandId { get; set; }
}

/// <summary>online_marketplace_outbox satırı (gönderim için sahiplenilmiş).</summary>
public sealed class OnlineOutboxItem
{
    public string Id { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string BranchId { get; set; } = string.Empty;
    public string OrderId { get; set; } = string.Empty;
    public string ProviderCode { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int AttemptCount { get; set; }
    public int MaxAttempts { get; set; }
    public string? HubBrandId { get; set; }
}

/// <summary>Online yapılandırma hatası (ör. eşlenecek ürün yok); uç noktalarda 400 olur.</summary>
public sealed class OnlineConfigException : Exception
{
    public OnlineConfigException(string code, string message) : base(message) => Code = code;

    public string Code { get; }
}

/// <summary>Teknik ekranda kaydedilen hub bağlantı dosyasının okunma durumu.</summary>
public enum OnlineHubConnectionLoadState
{
    None,
    Ok,
    Unreadable,
}
