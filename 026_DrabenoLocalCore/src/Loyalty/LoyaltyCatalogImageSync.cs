/*
 * Sends the backend a SHA-256 hash for each non-deleted product with a usable image, and uploads
 * the images the backend reports as missing. A file is usable when its name maps to png, jpeg or
 * webp and it holds 1 to MaxImageBytes bytes. Products without an image path are still listed,
 * with a null hash. Hashes are sent in chunks of 500, and at most MaxUploadsPerRun images are
 * uploaded per run. _shaCache keeps the hashes of usable files for the instance's lifetime, so a
 * file replaced under the same name keeps its cached hash.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Loyalty;

/// <summary>
/// Super APP menü görselleri (backend v5.3): yerelde image_path dolu ürünler için
/// SHA soruluyor (bozuk/dev dosya yüklenmez), backend'in eksik dediği kadarı yüklenir (cap 40/tur).
/// </summary>
public sealed class LoyaltyCatalogImageSync
{
    /// <summary>
    /// Counts successful uploads only; rejected uploads do not use up the limit.
    /// </summary>
    public const int MaxUploadsPerRun = 40;
    /// <summary>
    /// The check is len &lt;= MaxImageBytes, so a file of exactly 1,048,576 bytes is accepted.
    /// </summary>
    public const int MaxImageBytes = 1_048_576; //backend 1.048.576 üstünü reddeder

    private readonly IDbConnectionFactory _factory;
    private readonly ILoyaltyClient _client;
    /// <summary>
    /// When null, images are looked up only in the shared image store.
    /// </summary>
    private readonly IAppDataPaths? _paths;
    private readonly ILogger<LoyaltyCatalogImageSync> _log;
    //Key = TenantId + '/' + fileName; yalnız kullanılabilir görsellerin SHA'sı cache'lenir.
    private readonly ConcurrentDictionary<string, (string Sha, string ContentType)?> _shaCache = new(StringComparer.Ordinal);

    public LoyaltyCatalogImageSync(IDbConnectionFactory factory, ILoyaltyClient client, ILogger<LoyaltyCatalogImageSync> log, IAppDataPaths? paths = null)
    { _factory = factory; _client = client; _log = log; _paths = paths; }

    public async Task<LoyaltyImageSyncResult> RunAsync(string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var products = (await conn.QueryAsync<ProductImageRow>(new CommandDefinition(
            "SELECT id AS Id, image_path AS ImagePath FROM products WHERE tenant_id=@TenantId AND deleted_at IS NULL",
            new { TenantId = tenantId }, cancellationToken: ct))).ToList();

        var items = new List<object>();
        var local = new Dictionary<string, (string Sha, string ContentType, string FileName)>(StringComparer.Ordinal);
        var skipped = 0;
        foreach (var p in products)
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(p.ImagePath)) { items.Add(new { productId = p.Id, sha256 = (string?)null }); continue; }
            var key = tenantId + "/" + p.ImagePath;
            // Only usable files are cached, so a missing or oversized file is checked again on
            // every run.
            if (!_shaCache.TryGetValue(key, out (string Sha, string ContentType)? cached))
            {
                //ilk kez görülen dosya: usability kontrolü + SHA hesapla (yalnız kullanılabilir olan cache'e yazılır)
                var usable = await LoadUsableAsync(conn, tenantId, p.ImagePath, ct);
                // The hash is 64 lowercase hex characters, and this same hash is sent in the
                // upload payload.
                cached = usable is { } u
                    ? (Convert.ToHexString(SHA256.HashData(u.Bytes)).ToLowerInvariant(), u.ContentType)
                    : ((string Sha, string ContentType)?)null;
                if (cached is not null) _shaCache[key] = cached;
            }
            // Products whose file is unusable are counted as skipped and are not reported to the
            // backend at all.
            if (cached is not { } hit) { skipped++; continue; }
            // Keeps hash, type and file name per product for the upload phase, which only handles
            // ids found here.
            local[p.Id] = (hit.Sha, hit.ContentType, p.ImagePath);
            items.Add(new { productId = p.Id, sha256 = hit.Sha });
        }

        var missing = new List<string>();
        var cleared = 0;
        // Example: 1,201 items are sent as three requests of 500, 500 and 201.
        foreach (var chunk in items.Chunk(500))
        {
            var r = await _client.CheckCatalogImagesAsync(tenantId, new { items = chunk }, ct);
            // A failed or non-object reply ends the whole run with zero counts and Reached false,
            // even if earlier chunks succeeded, so nothing is uploaded.
            if (!r.IsOk || r.Body is not { ValueKind: JsonValueKind.Object } body) return new LoyaltyImageSyncResult(0, 0, skipped, false);
            if (body.TryGetProperty("missing", out var m) && m.ValueKind == JsonValueKind.Array)
                missing.AddRange(m.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!));
            //res.cleared opsiyonel; batch'ler toplanır.
            if (body.TryGetProperty("cleared", out var cc) && cc.TryGetInt32(out var clearedBatch)) cleared += clearedBatch;
        }

        var uploaded = 0;
        // Missing ids that are not in local, such as skipped products, are ignored. Each file is
        // read and checked again, because it may have changed or disappeared since hashing.
        foreach (var productId in missing)
        {
            if (uploaded >= MaxUploadsPerRun) break;
            if (!local.TryGetValue(productId, out var img)) continue;
            var bytes = await LoadUsableAsync(conn, tenantId, img.FileName, ct);
            if (bytes is null) continue;
            var r = await _client.UploadCatalogImageAsync(tenantId, productId, new { mimeType = img.ContentType, sha256 = img.Sha, dataBase64 = Convert.ToBase64String(bytes.Value.Bytes) }, ct);
            // Unavailable stops the loop so the remaining images wait for the next run. Other
            // failures are logged, and the loop moves on to the next product.
            if (r.Status == LoyaltyStatus.Unavailable) break; //backend erişilemez — sonraki turda devam
            if (r.IsOk) uploaded++;
            else _log.LogWarning("Super APP menü görseli reddedildi ({Product}): {Code} {Message}", productId, r.ErrorCode, r.ErrorMessage);
        }
        return new LoyaltyImageSyncResult(uploaded, cleared, skipped, true);
    }

    /// <summary>
    /// The type check runs before any read, so a name like "a.gif" returns null without loading. A
    /// load that returns empty, null or more than MaxImageBytes bytes also yields null.
    /// </summary>
    private async Task<(byte[] Bytes, string ContentType)?> LoadUsableAsync(System.Data.IDbConnection conn, string tenantId, string fileName, CancellationToken ct)
    {
        string contentType;
        if (SharedImageStore.ContentTypeFor(fileName) is var detected && detected is "image/png" or "image/jpeg" or "image/webp") contentType = detected;
        else return null;
        var bytes = await LoadAsync(conn, tenantId, fileName, ct);
        return bytes is { Length: > 0 and var len } && len <= MaxImageBytes ? (bytes, contentType) : null;
    }

    //paylaşılan görsel deposundan, yoksa yerel dosyadan.
    private async Task<byte[]?> LoadAsync(System.Data.IDbConnection conn, string tenantId, string fileName, CancellationToken ct)
    {
        byte[]? bytes = null;
        // Errors from the shared store are swallowed so that the local file can still be tried.
        try { bytes = await SharedImageStore.TryLoadAsync(conn, "product", tenantId, fileName, ct); } catch { }
        if (bytes is null && _paths is not null)
        {
            var file = Path.Combine(_paths.ProductImagesDirectory, fileName);
            if (File.Exists(file)) bytes = await File.ReadAllBytesAsync(file, ct);
        }
        return bytes;
    }

    private sealed class ProductImageRow { public string Id { get; set; } = ""; public string? ImagePath { get; set; } }
}

/// <summary>Görsel senkron turu sonucu: yüklenen / backend'in temizlediği / atlanan sayısı; Reached = backend'e ulaşıldı mı.</summary>
public sealed record LoyaltyImageSyncResult(int Uploaded, int Cleared, int Skipped, bool Reached);
