/*
 * Copies image files from this machine's folders into database blob tables so that other terminals
 * can serve them, running once per start after startup is ready. ExecuteAsync waits through
 * WaitForReadyAsync, then RunOnceAsync runs four passes in sequence: products, shortcuts and
 * tenant logos go into tenant_image_blobs through SharedImageStore, and customer-display media and
 * logos go into customer_display_media_blobs. Each pass opens its own connection, selects rows
 * whose file name has no blob yet, reads each file and inserts it. Files that are skipped or fail
 * stay unmatched, so the same query picks them up again on a later run.
 */
using System.Data;
using Dapper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Infrastructure;

public sealed class SharedImageBackfillService : BackgroundService
{
    private static readonly TimeSpan ReadyPollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromMinutes(10);

    private readonly IDbConnectionFactory _factory;
    private readonly IAppDataPaths _paths;
    private readonly StartupState _startup;
    private readonly DegradedModeState _degraded;
    private readonly TimeProvider _clock;
    private readonly ILogger<SharedImageBackfillService> _logger;

    public SharedImageBackfillService(
        IDbConnectionFactory factory,
        IAppDataPaths paths,
        StartupState startup,
        DegradedModeState degraded,
        TimeProvider clock,
        ILogger<SharedImageBackfillService> logger)
    {
        _factory = factory;
        _paths = paths;
        _startup = startup;
        _degraded = degraded;
        _clock = clock;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // ExecuteAsync runs synchronously up to its first await, so yielding here lets the host
        // finish starting before any polling or database work begins.
        await Task.Yield();

        // False means degraded mode, the ten-minute timeout or cancellation; in each case nothing
        // is copied during this start.
        if (!await WaitForReadyAsync(stoppingToken)) return;

        try
        {
            // The count covers only rows actually inserted, so a run with nothing pending logs
            // nothing.
            var moved = await RunOnceAsync(stoppingToken);
            if (moved > 0)
                _logger.LogInformation(
                    "Görsel içerikleri paylaşılan depoya taşındı: {Count} dosya. Diğer terminaller artık bunları görebilir.",
                    moved);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // An exception from any pass ends the remaining passes, but inserts already made stay
            // committed.
            _logger.LogWarning(ex, "Görsel içerik taşıması tamamlanamadı; bir sonraki açılışta yeniden denenecek.");
        }
    }

    /// <summary>
    /// Tenant logos pass "id" as the tenant column because in the tenants table the row's own key
    /// is the tenant id.
    /// </summary>
    public async Task<int> RunOnceAsync(CancellationToken ct)
    {
        var moved = 0;
        moved += await BackfillTenantImagesAsync(
            SharedImageStore.ProductKind, "products", "tenant_id", "image_path", _paths.ProductImagesDirectory, ct);
        moved += await BackfillTenantImagesAsync(
            SharedImageStore.ShortcutKind, "pos_shortcuts", "tenant_id", "image_path", _paths.ShortcutImagesDirectory, ct);
        moved += await BackfillTenantImagesAsync(
            SharedImageStore.TenantLogoKind, "tenants", "id", "logo_path", _paths.TenantLogoDirectory, ct);
        moved += await BackfillCustomerDisplayAsync(ct);
        return moved;
    }

    private async Task<bool> WaitForReadyAsync(CancellationToken ct)
    {
        // The deadline is fixed once from the injected clock; polling every 2 seconds for up to 10
        // minutes gives about 300 checks.
        var deadline = _clock.GetUtcNow() + ReadyTimeout;
        while (!ct.IsCancellationRequested)
        {
            // Degraded mode is checked before readiness on every pass, so it wins even when
            // startup is also ready.
            if (_degraded.IsDegraded)
            {
                _logger.LogInformation("Bakım modu — görsel içerik taşıması atlandı.");
                return false;
            }

            if (_startup.IsReady) return true;

            if (_clock.GetUtcNow() >= deadline)
            {
                _logger.LogInformation(
                    "Başlangıç {Timeout} içinde hazır olmadı — görsel içerik taşıması atlandı.", ReadyTimeout);
                return false;
            }

            // A shutdown during the delay ends the wait as not ready instead of throwing.
            try { await Task.Delay(ReadyPollInterval, ct); }
            catch (OperationCanceledException) { return false; }
        }

        // Reached only when the token was already cancelled at the loop check.
        return false;
    }

    /// <summary>
    /// Table and column names are interpolated into the SQL because parameters cannot name them;
    /// RunOnceAsync supplies them as literals, and only the kind is bound as a parameter.
    /// </summary>
    private async Task<int> BackfillTenantImagesAsync(
        string kind, string sourceTable, string tenantColumn, string pathColumn,
        string directory, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // DISTINCT stores a file shared by several rows of one tenant only once, and the NOT
        // EXISTS check matches on kind and file name only.
        var pending = (await conn.QueryAsync<PendingImage>(new CommandDefinition(
            $"""
SELECT DISTINCT s.{tenantColumn} AS "TenantId", s.{pathColumn} AS "FileName"
  FROM {sourceTable} s
 WHERE s.{pathColumn} IS NOT NULL AND s.{pathColumn} <> ''
   AND NOT EXISTS (
        SELECT 1 FROM tenant_image_blobs b
         WHERE b.kind=@Kind AND b.file_name = s.{pathColumn})
""",
            new { Kind = kind }, cancellationToken: ct))).AsList();

        var moved = 0;
        foreach (var item in pending)
        {
            // Cancellation stops between files, and files already inserted stay in the table
            // because no transaction wraps the loop.
            if (ct.IsCancellationRequested) break;
            if (await TryStoreAsync(conn, kind, item, directory, ct)) moved++;
        }

        return moved;
    }

    private async Task<bool> TryStoreAsync(
        IDbConnection conn, string kind, PendingImage item, string directory, CancellationToken ct)
    {
        // Only .jpg, .jpeg, .png and .webp resolve, ignoring case; any other extension leaves the
        // row pending.
        var contentType = SharedImageStore.ContentTypeFor(item.FileName);
        if (contentType is null) return false;

        // The stored path column holds a file name relative to the kind's folder, which is why it
        // is joined to the directory here.
        var path = Path.Combine(directory, item.FileName);
        if (!File.Exists(path)) return false;

        try
        {
            var bytes = await File.ReadAllBytesAsync(path, ct);
            // Empty files are skipped so that no zero-length blob is stored.
            if (bytes.Length == 0) return false;

            // With no transaction, each insert commits on its own.
            await SharedImageStore.SaveAsync(
                conn, tx: null, kind, item.TenantId, item.FileName, contentType, bytes,
                _clock.GetUtcNow(), ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A read or insert failure skips just this file, while cancellation still propagates
            // to ExecuteAsync.
            return false;
        }
    }

    /// <summary>
    /// Customer-display blobs live in their own table keyed by file name without a kind. Media rows
    /// count only while not soft-deleted, and UNION merges duplicates between media and settings
    /// logos.
    /// </summary>
    private async Task<int> BackfillCustomerDisplayAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        var pending = (await conn.QueryAsync<PendingImage>(new CommandDefinition(
            """
SELECT m.tenant_id AS "TenantId", m.file_path AS "FileName"
  FROM customer_display_media m
 WHERE m.deleted_at IS NULL
   AND NOT EXISTS (SELECT 1 FROM customer_display_media_blobs b WHERE b.file_name = m.file_path)
UNION
SELECT s.tenant_id AS "TenantId", s.logo_path AS "FileName"
  FROM customer_display_settings s
 WHERE s.logo_path IS NOT NULL AND s.logo_path <> ''
   AND NOT EXISTS (SELECT 1 FROM customer_display_media_blobs b WHERE b.file_name = s.logo_path)
""",
            cancellationToken: ct))).AsList();

        var moved = 0;
        foreach (var item in pending)
        {
            if (ct.IsCancellationRequested) break;

            // Customer-display media also includes video formats not in the shop-image
            // content-type allow list, so resolve those independently.
            var extension = Path.GetExtension(item.FileName).ToLowerInvariant();
            // For "intro.MP4" the shop list returns null, the lowercased ".mp4" gives video/mp4,
            // and a ".gif" resolves to null and is skipped.
            var contentType = SharedImageStore.ContentTypeFor(item.FileName)
                              ?? extension switch
                              {
                                  ".mp4" => "video/mp4",
                                  ".webm" => "video/webm",
                                  _ => null,
                              };
            if (contentType is null) continue;

            // Media files and display logos are both looked up in the same customer-display
            // folder.
            var path = Path.Combine(_paths.CustomerDisplayMediaDirectory, item.FileName);
            if (!File.Exists(path)) continue;

            try
            {
                var bytes = await File.ReadAllBytesAsync(path, ct);
                if (bytes.Length == 0) continue;

                // The insert is written inline because SharedImageStore.SaveAsync targets
                // tenant_image_blobs.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
INSERT INTO customer_display_media_blobs
 (file_name, tenant_id, content_type, byte_size, content, created_at)
VALUES
 (@FileName, @TenantId, @ContentType, @ByteSize, @Content, @Now)
""",
                    new
                    {
                        FileName = item.FileName,
                        TenantId = item.TenantId,
                        ContentType = contentType,
                        ByteSize = (long)bytes.Length,
                        Content = bytes,
                        Now = _clock.GetUtcNow(),
                    }, cancellationToken: ct));
                moved++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
        }

        return moved;
    }

    /// <summary>
    /// Dapper fills these through the quoted "TenantId" and "FileName" column aliases in both
    /// queries.
    /// </summary>
    private sealed class PendingImage
    {
        public string TenantId { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
    }
}
