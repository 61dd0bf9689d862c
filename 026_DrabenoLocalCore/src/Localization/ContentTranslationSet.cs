using System.Data;
using Dapper;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Localization;

/// <summary>
/// Bu işletmenin desteklenen dillere çevrilmiş ürün/kategori/modifier/opsiyon satırları —
/// <c>content_translations</c> tablosundan tek sorguyla okunup bellekte tutulur.
///
/// <para>Gerekli satırların her biri için ayrı sorgu atmak yerine işletmenin tüm çeviri satırları
/// tek seferde okunur ve sonraki erişimler bellekten yapılır.
/// </para>
/// </summary>
public sealed class ContentTranslationSet
{
    /// <summary>Hiç çeviri yok (çevirisiz işletme ya da okuma hatası durumunda geri dönüş) —
    /// her <see cref="For"/> sonucu null döner; çağıranlar null'ı "orijinal dilde olduğu gibi" yorumlar.
    /// </summary>
    public static readonly ContentTranslationSet Empty = new(new Dictionary<(string, string), Dictionary<string, LocalizedText>>());

    // (entity_type, entity_id) → locale → çevrilmiş alanlar; boş alanlar atlanmış.
    private readonly Dictionary<(string EntityType, string EntityId), Dictionary<string, LocalizedText>> _byEntity;

    /// <summary>
    /// The map is stored as given, not copied. Empty shares one dictionary that this class never
    /// modifies.
    /// </summary>
    private ContentTranslationSet(Dictionary<(string EntityType, string EntityId), Dictionary<string, LocalizedText>> byEntity)
        => _byEntity = byEntity;

    /// <summary>Sette hiç çevrilmiş varlık yoksa true.</summary>
    public bool IsEmpty => _byEntity.Count == 0;

    /// <summary>Bu varlığın (entity_type, entity_id) tüm çevrilmiş dilleri (locale → text);
    /// hiç çevrilmemişse ya da <paramref name="entityId"/> null ise null — kod yolu yine de orijinal
    /// Türkçe alanları kullanır.</summary>
    public IReadOnlyDictionary<string, LocalizedText>? For(string entityType, string entityId)
        => entityId is not null && _byEntity.TryGetValue((entityType, entityId), out var d) ? d : null;

    /// <summary>"entity_type:entity_id" birleşik anahtarı — <see cref="Subset"/> sonucundaki çeviri haritasının anahtarı.
    /// </summary>
    public static string Key(string entityType, string entityId) => entityType + ":" + entityId;

    /// <summary>Verilen (entity_type, entity_id) çiftlerine denk gelen çevrilmiş satırları alt küme olarak döndürür —
    /// müşteri cevabına yalnız istenen öğelerin çevirileri taşınır. <paramref name="includeDescriptions"/> false iken
    /// açıklamalar atlanır. Hiçbir öğede çeviri yoksa null döner. Boş kalan dil satırları (Name ve Description null)
    /// sete girmez — müşteri yine Türkçe'ye düşer.</summary>
    public Dictionary<string, Dictionary<string, LocalizedText>>? Subset(
        IEnumerable<(string EntityType, string EntityId)> refs, bool includeDescriptions)
    {
        // This stays null until the first non-empty slice, so the caller gets null rather than an
        // empty map when nothing matches.
        Dictionary<string, Dictionary<string, LocalizedText>>? res = null;
        foreach (var (et, id) in refs)
        {
            if (!_byEntity.TryGetValue((et, id), out var langs)) continue;
            var slice = new Dictionary<string, LocalizedText>(StringComparer.Ordinal);
            foreach (var (locale, lt) in langs)
            {
                // When descriptions are excluded, this copy drops the description, so a locale
                // that had only a description ends up with both fields null and is skipped on the
                // next line.
                var text = includeDescriptions ? lt : lt with { Description = null };
                if (text.Name is not null || text.Description is not null) slice[locale] = text;
            }
            // Entities with no usable locale are not added, so the result never holds an empty
            // slice.
            if (slice.Count == 0) continue;
            (res ??= new(StringComparer.Ordinal))[Key(et, id)] = slice;
        }
        return res;
    }

    /// <summary>İşletmenin <c>content_translations</c> tüm satırlarını okuyup bellekte sınıflandırır.
    /// Okuma hataları çağırana iletilir; hatayı yutan sürüm için <see cref="LoadOrEmptyAsync"/>.</summary>
    public static async Task<ContentTranslationSet> LoadAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, CancellationToken ct)
    {
        const string sql = @"
SELECT entity_type, entity_id, locale, name, description
FROM content_translations
WHERE tenant_id=@TenantId
ORDER BY entity_type, entity_id, locale";

        // Çevrilemeyen diller ve bilinmeyen varlık türleri aşağıda atlanır.
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(sql, new { TenantId = tenantId }, tx, cancellationToken: ct));

        var map = new Dictionary<(string, string), Dictionary<string, LocalizedText>>();
        foreach (var r in rows)
        {
            if (!ContentLocales.IsTranslatable(r.locale)) continue;
            if (!TranslatableEntity.IsKnown(r.entity_type)) continue;
            var name = Clean(r.name);
            // Descriptions are kept only for entity types that have them. For other types the
            // description column is ignored even when it is filled.
            var desc = TranslatableEntity.HasDescription(r.entity_type) ? Clean(r.description) : null;
            // Rows left with no name and no description after cleaning are skipped, so every
            // stored locale carries at least one field.
            if (name is null && desc is null) continue;
            if (!map.TryGetValue((r.entity_type, r.entity_id), out var langMap)) map[(r.entity_type, r.entity_id)] = langMap = new(StringComparer.Ordinal);
            // If the same entity and locale appear twice, the later row overwrites the earlier
            // one.
            langMap[r.locale] = new LocalizedText(name, desc);
        }
        return new ContentTranslationSet(map);
    }

    /// <summary>LoadAsync ile aynı, ama iptal dışındaki okuma hataları uyarı olarak loglanıp <see cref="Empty"/> döner —
    /// çeviriler isteğe bağlı bir katman; okunamazlarsa müşteri menüsü Türkçe sunulur.</summary>
    public static async Task<ContentTranslationSet> LoadOrEmptyAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, ILogger log, CancellationToken ct)
    {
        try { return await LoadAsync(conn, tx, tenantId, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogWarning(ex, "İçerik çevirileri okunamadı (işletme {Tenant}); müşteri menüsü Türkçe sunuluyor.", tenantId);
            return Empty;
        }
    }

    /// <summary>
    /// Whitespace-only text becomes null, and other text is trimmed. For example, "  Çay " becomes
    /// "Çay".
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Satır şeridi için record — Dapper record konstrüktör parametre adlarını tabloyla eşleştirir.</summary>
    private sealed record Row(string entity_type, string entity_id, string locale, string? name, string? description);
}
