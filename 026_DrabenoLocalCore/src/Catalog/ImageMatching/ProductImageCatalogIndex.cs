using System.Collections.Concurrent;

using Drabeno.LocalCore.SectorTemplates;

namespace Drabeno.LocalCore.Catalog.ImageMatching;

/// <summary>
/// Proje yoluna yazılmış (<see cref="SectorTemplateCatalog"/>) tüm hazır preset şablonlarının
/// <c>products[].name</c> + <c>imageKey</c> → <c>manifest.images[].file</c> ilişkilerini gezip
/// bir defa toplayan bellek içi indeks. Her sorguda dosya taraması yapılmasın diye ilk
/// <see cref="EnsureLoadedAsync"/> çağrısında okuma yapılır; şablonlar değiştiğinde
/// <see cref="Invalidate"/> çağrılır.
/// </summary>
public sealed class ProductImageCatalogIndex
{
    private readonly SectorTemplateCatalog _templateCatalog;
    private readonly ProductImageAliasCatalog _aliasCatalog;
    private readonly ILogger<ProductImageCatalogIndex> _logger;

    /// <summary>
    /// Read without the lock by TryFindBestMatch. Invalidate resets them to null.
    /// </summary>
    private volatile IReadOnlyList<ProductImageMatchCandidate>? _candidates;
    private volatile IReadOnlyDictionary<string, string>? _aliases;
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    /// <summary>
    /// <see cref="TryFindBestMatch"/> aynı ürün adı için aynı sonucu üretir (dosyalar okunmuyor,
    /// sadece sabit aday listesi taranıyor) — sonuçlar normalize ürün adına göre saklanır.
    /// <see cref="ConcurrentDictionary{TKey,TValue}"/> eşzamanlı istekler için kullanılıyor;
    /// <see cref="Invalidate"/> cache'i temizler.
    /// </summary>
    private readonly ConcurrentDictionary<string, ProductImageMatchResult?> _resultCache =
        new(StringComparer.Ordinal);

    public ProductImageCatalogIndex(
        SectorTemplateCatalog templateCatalog,
        ProductImageAliasCatalog aliasCatalog,
        ILogger<ProductImageCatalogIndex> logger)
    {
        _templateCatalog = templateCatalog;
        _aliasCatalog = aliasCatalog;
        _logger = logger;
    }

    /// <summary>
    /// Manifest her çağrıda okunmuyor — double-checked lock'la bir kere inşa edilip her sonraki
    /// çağrıda bellekten veriliyor (<see cref="Invalidate"/> çağrılana kadar).
    /// </summary>
    public async Task EnsureLoadedAsync(CancellationToken ct)
    {
        // After the first load, even an empty one, this returns immediately until Invalidate runs.
        if (_candidates is not null)
        {
            return;
        }

        await _loadLock.WaitAsync(ct);
        try
        {
            if (_candidates is not null)
            {
                return;
            }

            var candidates = new List<ProductImageMatchCandidate>();
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);

            // With no manifest, the empty list still counts as loaded. No retry happens until
            // Invalidate.
            var manifest = await _templateCatalog.ReadManifestAsync(ct);
            if (manifest is null)
            {
                _logger.LogInformation(
                    "Ürün görsel kataloğu: manifest.json bulunamadı ({Root}) — otomatik eşleştirme devre dışı.",
                    _templateCatalog.Root);
                _candidates = candidates;
                _aliases = await _aliasCatalog.LoadAsync(ct);
                return;
            }

            // Deprecated templates contribute no candidates.
            foreach (var entry in manifest.Templates.Where(t => !t.Deprecated))
            {
                var resolved = await _templateCatalog.GetTemplateAsync(entry.TemplateId, ct);
                if (resolved is null)
                {
                    _logger.LogWarning(
                        "Ürün görsel kataloğu: {TemplateId} şablonu okunamadı, atlanıyor.",
                        entry.TemplateId);
                    continue;
                }

                // Image keys must be unique within a template, because ToDictionary throws on a
                // duplicate and ends the whole load.
                var imagesByKey = resolved.Template.Images is { } imageList
                    ? imageList.ToDictionary(i => i.Key, i => i.File, StringComparer.Ordinal)
                    : new Dictionary<string, string>(StringComparer.Ordinal);

                foreach (var product in resolved.Template.Products)
                {
                    // A product with no image key, or a key absent from images, is skipped without
                    // a log entry.
                    if (string.IsNullOrWhiteSpace(product.ImageKey)
                        || !imagesByKey.TryGetValue(product.ImageKey, out var imageFile))
                    {
                        continue;
                    }

                    // File existence is checked only at load time. A later deletion is not noticed
                    // until Invalidate.
                    if (!SectorTemplateCatalog.TryResolveSafePath(resolved.TemplateDir, imageFile, out var absolutePath)
                        || !File.Exists(absolutePath))
                    {
                        _logger.LogWarning(
                            "Ürün görsel kataloğu: {ImageKey} için dosya bulunamadı ({File}).",
                            product.ImageKey, imageFile);
                        continue;
                    }

                    var compactKey = ProductNameNormalizer.CompactKey(product.Name);
                    // Across templates, the first product in manifest order wins a compact name.
                    // Later duplicates are dropped.
                    if (compactKey.Length == 0 || !seenKeys.Add(compactKey))
                    {
                        continue;
                    }

                    var tokens = ProductNameNormalizer.SignificantTokens(product.Name);
                    // Relative to the catalog Root, not the template folder, with forward slashes
                    // to suit the preset-images route. For example, Root/t1/products/a.jpg becomes
                    // "t1/products/a.jpg".
                    var relativePath = Path
                        .GetRelativePath(_templateCatalog.Root, absolutePath)
                        .Replace('\\', '/');

                    candidates.Add(new ProductImageMatchCandidate(
                        DisplayName: product.Name,
                        CompactKey: compactKey,
                        Tokens: tokens,
                        RelativePath: relativePath));
                }
            }

            _logger.LogInformation(
                "Ürün görsel kataloğu yüklendi: {Count} eşleştirilebilir görsel.",
                candidates.Count);

            // Candidates are published after aliases, so an alias load that throws leaves
            // _candidates null and the next call loads again.
            var aliases = await _aliasCatalog.LoadAsync(ct);

            _aliases = aliases;
            _candidates = candidates;
        }
        finally
        {
            _loadLock.Release();
        }
    }

    /// <summary>
    /// Şablonlar değiştiğinde çağrılıyor — sonraki eşleştirmeler yeni manifest'i yansıtsın diye
    /// <c>null</c>'layıp yeniden yüklemeyi zorlar. Sonuç cache'i de eski bilgiye dayalı olduğu
    /// için birlikte temizleniyor.
    /// </summary>
    public void Invalidate()
    {
        // Nulling _candidates makes the next EnsureLoadedAsync rebuild everything from the
        // manifest.
        _candidates = null;
        _aliases = null;
        _resultCache.Clear();
    }

    public ProductImageMatchResult? TryFindBestMatch(string? productName)
    {
        var candidates = _candidates;

        if (candidates is null || candidates.Count == 0)
        {
            return null;
        }

        var aliases = _aliases;
        if (aliases is null)
        {
            return null;
        }

        var compactKey = ProductNameNormalizer.CompactKey(productName);
        if (compactKey.Length == 0)
        {
            return null;
        }

        // Null results are cached as well. Entries live until Invalidate.
        return _resultCache.GetOrAdd(compactKey, _ => ProductImageMatcher.Match(productName, candidates, aliases));
    }

    public string Root => _templateCatalog.Root;
}
