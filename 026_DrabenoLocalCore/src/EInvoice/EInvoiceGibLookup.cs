using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.EInvoice.HizliEConnect;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// e-Belge mükellefiyet sorgusu — Drabeno'in e-Belge Hizmeti'nin 1. adımı:
/// bu vergi no'nun e-Fatura mükellefi olup olmadığı ve olduysa hangi etiketlerle.
/// </summary>
/// <remarks>
/// Sonuç sınıflanır ve önbelleğe yazılır. Sağlayıcı
/// yanıtsızsa mükellefiyet YANLIŞ e-Arşiv'e düşürülmez; "sorgulanamadı" diye raporlanır.
/// </remarks>
public sealed class EInvoiceGibLookup
{
    /// <summary>11 haneli genel tüketici vergi numarasının sabit e-Arşiv durumu.</summary>
    private const string GenelTuketiciVergiNo = "11111111111";

    /// <summary>
    /// Sağlayıcının "bu VKN e-Fatura mükellefi değil" yanıtının imzası. Bu yanıt bir REDDEDİLMEDİR
    /// — kimlik doğrulama hatası değil; VKN artık mükellefi değilse e-Arşiv'e düşmek budur.
    /// </summary>
    private const string NotTaxpayerPattern = "e-Fatura Mükellefi Değil";

    /// <summary>Önbellekteki sonucun taze sayıldığı süre (24 saat).</summary>
    public static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(24);

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly IHizliEConnectApi _api;
    private readonly TimeProvider _clock;
    private readonly ILogger<EInvoiceGibLookup> _log;

    public EInvoiceGibLookup(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IHizliEConnectApi api,
        TimeProvider clock,
        ILogger<EInvoiceGibLookup> log)
    {
        _factory = factory;
        _dialect = dialect;
        _api = api;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// 10 veya 11 haneli rakam mı.
    /// </summary>
    public static bool IsValidTaxNumber(string? taxNumber)
        => taxNumber is { Length: 10 or 11 } && taxNumber.All(char.IsAsciiDigit);

    /// <summary>
    /// Hata mesajı, e-Fatura mükellefi olmama yanıtı mı? Mesaj ya aynen VKN'yi ya da
    /// maskelenmiş hâlini içerir — her ikisi de kabul edilir.
    /// </summary>
    public static bool IsNotTaxpayerMessage(string? message, string taxNumber)
        => message is not null
        && !string.IsNullOrEmpty(taxNumber)
        && message.Contains(NotTaxpayerPattern, StringComparison.OrdinalIgnoreCase)
        && (message.Contains(taxNumber, StringComparison.Ordinal)
            || message.Contains(EInvoiceRedaction.Mask(taxNumber), StringComparison.Ordinal));

    /// <summary>
    /// Sorgula. <paramref name="forceRefresh"/> false iken taze önbellek sağlayıcıya yeğlenir —
    /// önbellek 24 saatte böyle yaşlanır, elle tetikleyince zorla yenilenir.
    /// </summary>
    public async Task<EInvoiceLookupResult> LookupAsync(string tenantId, string taxNumber, bool forceRefresh, CancellationToken ct)
    {
        // One instant serves as the freshness cutoff, the stamp on a new cache row and the result
        // time, so all three agree.
        var now = _clock.GetUtcNow();

        // Genel tüketici VKN'si sağlayıcıya SORULMAZ — bu numara her zaman e-Arşiv'dir.
        if (taxNumber == GenelTuketiciVergiNo)
        {
            // Nothing is cached for this number; every call answers at once with the current time
            // as its check time.
            return new EInvoiceLookupResult(EInvoiceLookupStatus.EArsiv, taxNumber, [], now, null);
        }

        if (!forceRefresh)
        {
            // A row counts as fresh when checked_at >= now − 24h. For example, at 12:00 a row
            // checked at 12:00 the day before still counts.
            var cached = await ReadCacheAsync(tenantId, taxNumber, now - CacheLifetime, ct);
            if (cached is not null)
            {
                return cached;
            }
        }

        var call = await _api.GetGibUserListAsync(tenantId, 1, "PK", taxNumber, ct);

        // An empty user list or a failed call falls through. It is cached as e-Arşiv only when the
        // provider explicitly rejects the number as not a taxpayer.
        if (call.Ok && call.Value is { IsSucceeded: true, GibUserLists: { Count: > 0 } users })
        {
            // Blank aliases are dropped. Duplicates are compared case-sensitively, and the first
            // title seen is kept.
            var aliases = users
                .Where(u => !string.IsNullOrWhiteSpace(u.Alias))
                .Select(u => new EInvoiceAlias(u.Alias!, u.Title))
                .DistinctBy(a => a.Alias, StringComparer.Ordinal)
                .ToList();

            // If every alias was blank, the number is not reported as e-Fatura. It goes on to the
            // rejection check.
            if (aliases.Count > 0)
            {
                await WriteCacheAsync(tenantId, taxNumber, isEFatura: true, aliases, now, ct);
                return new EInvoiceLookupResult(EInvoiceLookupStatus.EFatura, taxNumber, aliases, now, null);
            }
        }

        // "e-Fatura Mükellefi Değil" reddi = bu VKN gerçekten e-Arşiv mükellefi. Bu, başarısızlık
        // DEĞİL: VKN artık e-Fatura mükellefi değilse eski etiket yanlış fatura keser.
        if (call.Outcome == EConnectCallOutcome.Rejected && IsNotTaxpayerMessage(call.Message, taxNumber))
        {
            // aliases_json is stored as null for e-Arşiv. ReadCacheAsync never reads it on that
            // branch.
            await WriteCacheAsync(tenantId, taxNumber, isEFatura: false, [], now, ct);
            return new EInvoiceLookupResult(EInvoiceLookupStatus.EArsiv, taxNumber, [], now, null);
        }

        // Sağlayıcı cevap veremedi (yapılandırılmamış / yanıtsız / kimlik reddi). Mükellefiyet
        // bilinmiyor — YANLIŞ e-Arşiv'e düşürülmez, "sorgulanamadı" denir.
        var message = call.Outcome switch
        {
            EConnectCallOutcome.NotConfigured => "e-Belge kimlik bilgisi tanımlı değil; mükellef sorgusu yapılamıyor.",
            EConnectCallOutcome.NotReached or EConnectCallOutcome.Indeterminate =>
                "e-Belge sağlayıcısına ulaşılamadı; mükellef sorgusu yapılamıyor. İnternet bağlantısını kontrol edip tekrar deneyin.",
            EConnectCallOutcome.Unauthorized => "e-Belge oturumu açılamadı: " + call.Message,
            _ => string.IsNullOrWhiteSpace(call.Message) ? "Mükellef sorgusu sonuçlanmadı." : "Mükellef sorgusu sonuçlanmadı: " + call.Message,
        };

        // Only the outcome is logged. The tax number and provider message stay out of the log.
        _log.LogWarning("e-Belge mükellef sorgusu yapılamadı ({Outcome}).", call.Outcome);
        // Unavailable is never cached, so the next lookup asks the provider again. CheckedAtUtc
        // stays null because nothing was confirmed.
        return new EInvoiceLookupResult(EInvoiceLookupStatus.Unavailable, taxNumber, [], null, message);
    }

    private async Task<EInvoiceLookupResult?> ReadCacheAsync(string tenantId, string taxNumber, DateTimeOffset freshAfter, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // The dialect helpers return the flag as an integer and the time as text, which is what
        // CacheRow can hold. Stale rows are filtered here and come back as null.
        var row = await conn.QuerySingleOrDefaultAsync<CacheRow?>(new CommandDefinition(
            $"SELECT {_dialect.BoolAsInt("is_efatura")} AS IsEFatura, aliases_json AS AliasesJson,\r\n" +
            $"       {_dialect.TimestampAsText("checked_at")} AS CheckedAt\r\n" +
            "  FROM einvoice_gib_user_cache\r\n" +
            " WHERE tenant_id=@TenantId AND tax_number=@TaxNumber AND checked_at >= @FreshAfter",
            new { TenantId = tenantId, TaxNumber = taxNumber, FreshAfter = freshAfter },
            cancellationToken: ct));

        if (row is null)
        {
            return null;
        }

        var checkedAt = EInvoiceSettingsStore.ParseTime(row.CheckedAt);
        // Only 0 means e-Arşiv. Any other value is read as e-Fatura.
        if (row.IsEFatura == 0)
        {
            return new EInvoiceLookupResult(EInvoiceLookupStatus.EArsiv, taxNumber, [], checkedAt, null);
        }

        var aliases = DeserializeAliases(row.AliasesJson);
        // An e-Fatura row with missing or unreadable aliases counts as a cache miss, so the
        // provider is asked instead of returning e-Fatura with no labels.
        return aliases.Count == 0
            ? null
            : new EInvoiceLookupResult(EInvoiceLookupStatus.EFatura, taxNumber, aliases, checkedAt, null);
    }

    private async Task WriteCacheAsync(string tenantId, string taxNumber, bool isEFatura, IReadOnlyList<EInvoiceAlias> aliases, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // The upsert needs a unique key on (tenant_id, tax_number). It replaces the whole row,
        // including checked_at. The JSON property names "alias" and "title" must match what
        // DeserializeAliases reads.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO einvoice_gib_user_cache (tenant_id, tax_number, is_efatura, aliases_json, checked_at)\r\n" +
            "VALUES (@TenantId, @TaxNumber, @IsEFatura, @AliasesJson, @Now)\r\n" +
            "ON CONFLICT (tenant_id, tax_number)\r\n" +
            "DO UPDATE SET is_efatura=EXCLUDED.is_efatura, aliases_json=EXCLUDED.aliases_json, checked_at=EXCLUDED.checked_at",
            new
            {
                TenantId = tenantId,
                TaxNumber = taxNumber,
                IsEFatura = isEFatura ? 1 : 0,
                AliasesJson = isEFatura
                    ? JsonSerializer.Serialize(aliases.Select(a => new { alias = a.Alias, title = a.Title }))
                    : null,
                Now = now,
            },
            cancellationToken: ct));
    }

    /// <summary>
    /// This never throws on bad JSON. Null, blank, non-array or malformed input all yield an empty
    /// list.
    /// </summary>
    private static List<EInvoiceAlias> DeserializeAliases(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            var list = new List<EInvoiceAlias>();
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // A non-string alias or title is treated as absent. Entries without an alias are
                // skipped, while the title may be null.
                var alias = item.TryGetProperty("alias", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
                var title = item.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
                if (!string.IsNullOrWhiteSpace(alias))
                {
                    list.Add(new EInvoiceAlias(alias!, title));
                }
            }

            return list;
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private sealed class CacheRow
    {
        /// <summary>
        /// 0 means e-Arşiv and any other value means e-Fatura.
        /// </summary>
        public long IsEFatura { get; set; }
        public string? AliasesJson { get; set; }
        public string? CheckedAt { get; set; }
    }
}
