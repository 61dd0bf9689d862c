namespace Drabeno.Drivers.Fiscal.OdealD2D;

/// <summary>
/// Ödeal HTTP cihaz bağlantı ayarları (external_device akışı).
/// </summary>
public sealed record OdealConnectionOptions(
    string BaseUrl,
    bool IsSandbox,
    bool AllowSandbox,
    string MerchantKey,
    string SecretKey,
    string ExternalDeviceKey,
    string JournalPath,
    int TimeoutSeconds = 15,
    string? Agent = null)
{
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// With a 2-second poll, 180 seconds allows about 90 status queries before a sale is given up.
    /// </summary>
    public static readonly TimeSpan DefaultSaleResultTimeout = TimeSpan.FromSeconds(180);

    /// <summary>
    /// Each instance may override these, but the static defaults stay fixed for all instances.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = DefaultPollInterval;
    public TimeSpan SaleResultTimeout { get; init; } = DefaultSaleResultTimeout;
    /// <summary>İptal talebinden sonra ödeme linkinin son tamamlanma penceresi.</summary>
    public TimeSpan SettleGrace { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>create-order belirsiz kaldıysa sipariş sorgularında aradığımız süre.</summary>
    public TimeSpan UnconfirmedPostGrace { get; init; } = TimeSpan.FromMinutes(10);
    /// <summary>Sonuç alınamadığında "kayıt yok" demek için gereken asgari bekleme.</summary>
    public TimeSpan AbsentResolveAfter { get; init; } = TimeSpan.FromMinutes(15);
    /// <summary>Ödeal'in durum kelimeleri. Yeni kelimeler
    /// <see cref="OdealStatusVocabulary.WithAdditions"/> ile eklenir.</summary>
    public OdealStatusVocabulary Statuses { get; init; } = OdealStatusVocabulary.Default;
    /// <summary>create-order isteğindeki il/ilçe bilgisini sağlar; atanmamışsa adres gönderilmez.</summary>
    public Func<CancellationToken, Task<OdealCustomerAddress?>>? CustomerAddress { get; init; }
    /// <summary>Fişin sipariş bilgisi alanına yazılan not; atanmamışsa gönderilmez.</summary>
    public string? InvoiceNote { get; init; }

    /// <summary>Eksikse nedeni döndürür; değilse null.</summary>
    public string? MissingConfiguration()
    {
        // Checks run in a fixed order and only the first problem is reported; fixing it can reveal
        // the next one.
        if (string.IsNullOrWhiteSpace(BaseUrl))
            return "Ödeal API adresi (Fiscal:Odeal:BaseUrl) tanımlı değil.";

        // The null-or-whitespace check above runs first, so this message only appears for a
        // non-empty address that is not absolute.
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri))
            return "Ödeal API adresi geçerli bir URL değil.";

        // Plain http is accepted only for a loopback host, so a local test server can run without
        // TLS while every remote address must use https.
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
            return "Ödeal API adresi https olmalıdır.";
        if (string.IsNullOrWhiteSpace(MerchantKey))
            return "Ödeal iş yeri anahtarı (Merchant Key) girilmemiş.";
        if (string.IsNullOrWhiteSpace(SecretKey))
            return "Ödeal gizli anahtarı (Secret Key) girilmemiş.";
        if (string.IsNullOrWhiteSpace(ExternalDeviceKey))
            return "Ödeal cihaz kodu girilmemiş.";
        if (string.IsNullOrWhiteSpace(JournalPath))
            return "Ödeal gönderim günlüğü yolu tanımlı değil.";
        // Null means every required setting is present; callers treat any string as a reason to
        // refuse connecting.
        return null;
    }
}

/// <summary>
/// Ödeal'in create-order isteğindeki city/town bilgisinin karşılığı.
/// </summary>
public sealed record OdealCustomerAddress(string City, string Town);
