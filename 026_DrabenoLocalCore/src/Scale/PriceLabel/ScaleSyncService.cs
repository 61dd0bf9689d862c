using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Drabeno.DeviceSdk.PriceLabelScale;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Scale.PriceLabel;

/// <summary>
/// Terazi sync işini çalıştırır: <c>scale_sync_jobs</c> satırını sahiplenir, PLU'larını terazinin
/// sağlayıcısına (<see cref="PriceLabelScaleProviderFactory"/>) gönderir ve denemeyi
/// <c>scale_sync_attempts</c>'a yazar. FULL_SYNC/CLEARALL ya da her seferinde tam katalog isteyen
/// biçim tam gönderim, diğerleri tek ürünlük artımlı gönderimdir.
/// </summary>
public sealed class ScaleSyncService
{
    private readonly ScaleSyncJobRepository _jobs;
    private readonly ScaleDeviceRepository _devices;
    private readonly PriceLabelScaleProviderFactory _providers;
    private readonly IDbConnectionFactory _factory;
    private readonly ILogger<ScaleSyncService> _log;

    public ScaleSyncService(ScaleSyncJobRepository jobs, ScaleDeviceRepository devices,
        PriceLabelScaleProviderFactory providers, IDbConnectionFactory factory, ILogger<ScaleSyncService> log)
    {
        _jobs = jobs;
        _devices = devices;
        _providers = providers;
        _factory = factory;
        _log = log;
    }

    public async Task ProcessJobAsync(string jobId, CancellationToken ct)
    {
        // Başka bir işlemci aldıysa, iş vadesi gelmediyse ya da iptal edildiyse null döner.
        var job = await _jobs.TryClaimAsync(jobId, ct);
        if (job is null) return;
        var sw = Stopwatch.StartNew();
        var device = await _devices.GetAsync(job.TenantId, job.ScaleId, ct);
        var provider = device is { Enabled: true } ? _providers.Create(device.Vendor ?? "rongta") : null;
        if (device is null || provider is null)
        {
            await _jobs.FailAsync(job, "SCALE_NOT_FOUND", "Terazi bulunamadı ya da kapalı.", false, sw.ElapsedMilliseconds, ct);
            return;
        }

        var target = PriceLabelScaleEndpointRouteBuilderExtensions.ToTarget(device);
        var full = job.Operation is "FULL_SYNC" or "CLEARALL" || provider.RequiresFullCatalogEachSync;
        IReadOnlyList<ScaleCatalogItem> items = job.Operation == "CLEARALL"
            ? []
            : await LoadCatalogAsync(job.TenantId, job.ScaleId, full ? null : job.ProductId, ct);
        ScaleSyncOutcome outcome;
        try
        {
            if (full)
            {
                outcome = await provider.PushFullAsync(target, items, ct);
            }
            else
            {
                // Silinen ya da atamadan çıkan ürün için yalnız PLU taşıyan bir kayıt gider.
                var item = items.FirstOrDefault()
                    ?? new ScaleCatalogItem(job.Plu ?? "", "", "", ScaleProductKind.Weighed, 0, 0, null, "", "");
                var operation = Enum.TryParse<ScaleSyncOperation>(job.Operation, true, out var op) ? op : ScaleSyncOperation.Upsert;
                // Terazi dosyası yalnız ekle/güncelle/sil bilir: bu terazide daha önce başarıyla
                // gönderilmiş ürün güncellenir, gönderilmemiş ürün eklenir.
                if (operation is ScaleSyncOperation.Upsert or ScaleSyncOperation.EnableState)
                    operation = job.ProductId is not null && await _jobs.LastSuccessHashAsync(job.ScaleId, job.ProductId, ct) is not null
                        ? ScaleSyncOperation.Update : ScaleSyncOperation.Add;
                outcome = await provider.PushIncrementalAsync(target, [new ScaleSyncEntry(operation, item)], ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Terazi sync gönderimi başarısız. jobId={JobId}", job.Id);
            outcome = ScaleSyncOutcome.Failed(new PriceLabelScaleError(PriceLabelScaleErrorKind.UnknownError,
                "SCALE_SYNC_ERROR", "Terazi gönderimi başarısız.", ex.Message, true), items.Count, sw.ElapsedMilliseconds);
        }

        if (outcome.Success)
        {
            var state = outcome.State.ToString().ToUpperInvariant();
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(items))));
            await _jobs.CompleteSuccessAsync(job, state, hash, sw.ElapsedMilliseconds, ct);
            // Tam gönderim terazinin bekleyen ürün işlerini de kapsar.
            if (full) await _jobs.MarkScalePendingSubsumedAsync(job.ScaleId, job.Id, state, hash, ct);
            await _devices.UpdateSyncStatusAsync(job.ScaleId, true, state, null, ct);
            return;
        }
        var error = outcome.Error!;
        await _jobs.FailAsync(job, error.Code, error.UserMessage, error.IsRetryable, sw.ElapsedMilliseconds, ct);
        await _devices.UpdateSyncStatusAsync(job.ScaleId, false, "FAILED", error.UserMessage, ct);
    }

    /// <summary>Terazideki etkin atamalar (productId verilirse yalnız o ürün), PLU sırasıyla.</summary>
    private async Task<IReadOnlyList<ScaleCatalogItem>> LoadCatalogAsync(string tenantId, string scaleId,
        string? productId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync<AssignedProductRow>(new CommandDefinition(
            """
            SELECT a.plu AS "Plu", p.id AS "Id", p.name AS "Name", p.is_weighted AS "IsWeighted",
                   p.sale_price AS "SalePrice", p.scale_tare_grams AS "TareGrams",
                   p.default_shelf_life_days AS "ShelfLifeDays",
                   (SELECT MIN(b.barcode) FROM product_barcodes b
                     WHERE b.product_id=p.id AND b.tenant_id=p.tenant_id AND b.is_primary=1 AND b.deleted_at IS NULL) AS "PrimaryBarcode"
              FROM product_scale_assignments a
              JOIN products p ON p.id=a.product_id AND p.tenant_id=a.tenant_id
             WHERE a.tenant_id=@TenantId AND a.scale_id=@ScaleId AND a.enabled=1 AND a.deleted_at IS NULL
               AND p.deleted_at IS NULL AND p.is_active=1 AND p.scale_enabled=1
               AND (@ProductId IS NULL OR p.id=@ProductId)
             ORDER BY a.plu
            """, new { TenantId = tenantId, ScaleId = scaleId, ProductId = productId }, cancellationToken: ct));
        return rows.Select(r => new ScaleCatalogItem(r.Plu, r.Name, "",
            r.IsWeighted ? ScaleProductKind.Weighed : ScaleProductKind.PrePackaged, r.SalePrice, r.TareGrams,
            r.ShelfLifeDays, r.DepartmentNo?.ToString() ?? "", r.PrimaryBarcode ?? "")).ToList();
    }

    private sealed class AssignedProductRow : ScaleCatalogProductRow
    {
        public string Plu { get; set; } = string.Empty;
    }
}
