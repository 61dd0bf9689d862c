using System.Collections.Concurrent;

using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Catalog.ImageMatching;

/// <summary>
/// Yüklenen ürün görselleri klasörü (<c>IAppDataPaths.LocalProductImagesDirectory</c>) için
/// isim eşleştirme indeksi. Manifest şablonlarındaki/hazır presetlerdeki ürünler
/// <see cref="ProductImageCatalogIndex"/> tarafından eşleştiriliyor — bu sınıf yalnızca
/// "Yüklenen Resimler" panelindeki JPG/PNG/WEBP dosyalarını kapsar.
///
/// <para>Klasöre dosya eklendiğinde ya da silindiğinde indeks otomatik güncellenir:
/// dizin zaman damgası ve dosya sayısı istek başına denetlenir; yalnızca gerçekten bir
/// değişiklik varsa klasör yeniden taranır.</para>
/// </summary>
public sealed class LocalProductImageIndex
{
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp"
    };

    private readonly IAppDataPaths _appDataPaths;
    private readonly ProductImageAliasCatalog _aliasCatalog;
    private readonly ILogger<LocalProductImageIndex> _logger;

    /// <summary>
    /// Readers take these without the lock. Both are replaced whole under the lock and never
    /// changed in place.
    /// </summary>
    private volatile IReadOnlyList<ProductImageMatchCandidate>? _candidates;
    private volatile IReadOnlyDictionary<string, string>? _aliases;
    /// <summary>
    /// Written only under _loadLock, after a scan completes.
    /// </summary>
    private DateTime _lastScanWriteTimeUtc;
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    /// <summary>
    /// Aynı normalize ürün adı için tüm aday taraması (YAPI-VO-110213 benzeri kısa isimlerde iç içe
    /// karşılaştırma çok pahalı) ilk istekten sonra yeniden ödenmez; dosya setinin fiilen
    /// değişmediği sürece aynı sonuç kalıyor (her Gönder 2 istek yapıyordu).
    /// </summary>
    private volatile ConcurrentDictionary<string, ProductImageMatchResult?> _resultCache =
        new(StringComparer.Ordinal);

    // Taranan dosya sayısı; tam 1 dizin zaman damgası collision durumunda (aynı saniyede dosya
    // değişimi) aday listesinin yenilenmemesini engeller.
    private int _lastScanFileCount = -1;

    public LocalProductImageIndex(
        IAppDataPaths appDataPaths,
        ProductImageAliasCatalog aliasCatalog,
        ILogger<LocalProductImageIndex> logger)
    {
        _appDataPaths = appDataPaths;
        _aliasCatalog = aliasCatalog;
        _logger = logger;
    }

    /// <summary>
    /// Klasördeki dosyaları tarayıp adayları ve alias sözlüğünü belleğe yükler. Klasörün
    /// zaman damgası ve dosya sayısı değişmediyse yeniden okuma yapmaz.
    /// </summary>
    public async Task EnsureLoadedAsync(CancellationToken ct)
    {
        // Creating the folder first lets the timestamp and enumeration calls below work on a first
        // run with no folder yet.
        var root = _appDataPaths.LocalProductImagesDirectory;
        Directory.CreateDirectory(root);
        var writeTimeUtc = Directory.GetLastWriteTimeUtc(root);
        var fileCount = Directory.EnumerateFiles(root).Count();
        // Lock-free fast path. It applies only when a scan has completed and the folder's
        // timestamp and file count both match that scan.
        if (_candidates is not null
            && writeTimeUtc == _lastScanWriteTimeUtc
            && fileCount == _lastScanFileCount)
        {
            return;
        }

        await _loadLock.WaitAsync(ct);
        try
        {
            // Checked again under the lock: another caller may have rescanned while this one
            // waited, so the scan runs only once.
            writeTimeUtc = Directory.GetLastWriteTimeUtc(root);
            fileCount = Directory.EnumerateFiles(root).Count();
            if (_candidates is not null
                && writeTimeUtc == _lastScanWriteTimeUtc
                && fileCount == _lastScanFileCount)
            {
                return;
            }

            var candidates = new List<ProductImageMatchCandidate>();
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);

            // Top level only. Images in subfolders are never indexed.
            foreach (var file in Directory.EnumerateFiles(root))
            {
                var ext = Path.GetExtension(file);
                if (!AllowedExtensions.Contains(ext))
                {
                    continue;
                }

                var displayName = Path.GetFileNameWithoutExtension(file);
                var compactKey = ProductNameNormalizer.CompactKey(displayName);
                // Names that compact to nothing are dropped. When two files compact to the same
                // key, only the first one enumerated is kept, and the file system does not fix
                // that order.
                if (compactKey.Length == 0 || !seenKeys.Add(compactKey))
                {
                    continue;
                }

                var tokens = ProductNameNormalizer.SignificantTokens(displayName);
                candidates.Add(new ProductImageMatchCandidate(
                    DisplayName: displayName,
                    CompactKey: compactKey,
                    Tokens: tokens,
                    RelativePath: Path.GetFileName(file)));
            }

            _logger.LogInformation(
                "Yerel ürün görseli klasörü tarandı: {Count} eşleştirilebilir görsel ({Root}).",
                candidates.Count,
                root);

            // The alias file is re-read only on a folder rescan. Editing it alone does not reach
            // this index until the folder changes.
            var aliases = await _aliasCatalog.LoadAsync(ct);

            // Yeni aday listesiyle eski sonuç cache'i geçersiz; yükleme bitince boşalt.
            _aliases = aliases;
            _candidates = candidates;
            // A fresh dictionary replaces the old one rather than clearing it, so a reader holding
            // the old snapshot keeps a set that matches its candidates.
            _resultCache = new ConcurrentDictionary<string, ProductImageMatchResult?>(StringComparer.Ordinal);
            // Stamped last, so a load that throws earlier leaves the old stamp and is retried on
            // the next call.
            _lastScanWriteTimeUtc = writeTimeUtc;
            _lastScanFileCount = fileCount;
        }
        finally
        {
            _loadLock.Release();
        }
    }

    /// <summary>
    /// <see cref="EnsureLoadedAsync"/> çağrıldıktan sonra çağırılıyor — ürün adının en iyi
    /// eşleşmesini döndürür; aday yoksa veya bu ürün adı için aday yoksa <c>null</c>.
    /// </summary>
    public ProductImageMatchResult? TryFindBestMatch(string? productName)
    {
        var cacheSnap = _resultCache; // klasör bu arada değişirse eski önbelleği 1 turluk yeniden kullan, geriye NRE atma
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

        // A name that compacts to an empty key returns null and is not cached.
        var compactKey = ProductNameNormalizer.CompactKey(productName);
        if (compactKey.Length == 0)
        {
            return null;
        }

        // One entry per compact key, so names differing only in what CompactKey drops share a
        // result. Null (no match) is cached too. Under concurrency the factory may run more than
        // once for a key.
        return cacheSnap.GetOrAdd(
            compactKey,
            _ => ProductImageMatcher.Match(productName, candidates, aliases));
    }

    /// <summary>Yüklenen görseller klasörünün tam yolu — log/UI bilgili gösterimi için.</summary>
    public string Root => _appDataPaths.LocalProductImagesDirectory;
}
