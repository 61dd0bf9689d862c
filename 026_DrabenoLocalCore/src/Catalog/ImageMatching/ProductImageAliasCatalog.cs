/*
 * Reads a JSON file under the templates root that maps each primary product name to a list of
 * alias names, and flattens it into one dictionary from each alias's compact key to its primary's
 * compact key. Each primary also maps to itself unless that key is already taken. A missing file
 * or invalid JSON gives an empty ordinal dictionary, so matching goes on without aliases. Only
 * JsonException is caught; other read errors reach the caller.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

using Drabeno.LocalCore.SectorTemplates;

namespace Drabeno.LocalCore.Catalog.ImageMatching;

/// <summary>
/// <c>{TemplatesRoot}/product-image-aliases.json</c> dosyasını okuyup alias sözlüğünü
/// (normalize alias → normalize asıl ürün adı) oluşturur.
/// </summary>
public sealed class ProductImageAliasCatalog
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly SectorTemplateOptions _options;
    private readonly ILogger<ProductImageAliasCatalog> _logger;

    public ProductImageAliasCatalog(
        SectorTemplateOptions options,
        ILogger<ProductImageAliasCatalog> logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Dosya yoksa veya geçersizse boş sözlük döndürür (alias özelliği opsiyonel).
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> LoadAsync(CancellationToken ct)
    {
        // The file name is fixed and always resolved against the current TemplatesRoot.
        var filePath = Path.Combine(_options.TemplatesRoot, "product-image-aliases.json");
        if (!File.Exists(filePath))
        {
            _logger.LogInformation(
                "Ürün görseli alias manifest'i bulunamadı ({Path}) — alias eşleşmesi atlanacak.",
                filePath);
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        Dictionary<string, List<string>>? raw;
        try
        {
            await using var stream = File.OpenRead(filePath);
            // Expected shape is an object whose property names are primary names and whose values
            // are string arrays, e.g. {"A": ["B", "C"]}.
            raw = await JsonSerializer.DeserializeAsync<Dictionary<string, List<string>>>(stream, JsonOptions, ct);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex,
                "Ürün görseli alias manifest'i okunamadı ({Path}) — geçersiz JSON, alias eşleşmesi atlanacak.",
                filePath);
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        // A JSON literal null deserializes to null, so it is treated as an empty manifest.
        raw ??= new Dictionary<string, List<string>>();

        // Aynı alias birden fazla ürün adına açılmışsa son gelen ezer (dict.TryAdd yerine indexer
        // ile yazıyoruz — "son yazan kazanır").
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (primaryName, aliasList) in raw)
        {
            var compactPrimary = ProductNameNormalizer.CompactKey(primaryName);
            // A primary that normalizes to an empty key is dropped together with all of its
            // aliases.
            if (compactPrimary.Length == 0)
            {
                continue;
            }

            // A null alias array is tolerated; the primary still gets its self-mapping below.
            foreach (var alias in aliasList ?? new List<string>())
            {
                var compactAlias = ProductNameNormalizer.CompactKey(alias);
                if (compactAlias.Length == 0)
                {
                    continue;
                }

                map[compactAlias] = compactPrimary;
            }

            // TryAdd keeps an earlier alias mapping for this key. For {"A":["B"],"B":["C"]}: the
            // first pass sets b→a and a→a; the second sets c→b, but TryAdd(b,b) fails, so b still
            // points to a.
            map.TryAdd(compactPrimary, compactPrimary);
        }

        return map;
    }
}
