/*
 * Sends local product barcode observations to the central catalog in batches, records each outcome
 * in the catalog_contributions ledger, then uploads the product images the server asks for.
 * RunOnceAsync loads up to BatchSize candidates with CandidateSql and sends those that pass the
 * local filter in one SubmitObservationsAsync call. It writes SENT or SKIPPED rows through
 * UpsertLedgerAsync, then hands the submitted rows to UploadWantedImagesAsync. Ledger columns
 * decide what the next run picks up: sent_row_version for changed products, and image_sha256 for
 * pending images. All steps share one open connection and one timestamp per run.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CentralCatalog;

/// <summary>
/// Yerel → merkezi barkod gözlem gönderimi (OUTBOUND).
/// Aday = şubede barkodu olan aktif ürünlerden ledger'da kaydı olmayan, ledger'daki
/// sent_row_version'ı ürünün row_version'ından eski olan ya da SENT olup görseli henüz
/// işlenmemiş olanlar. Yerel ön filtre BarcodeContributionFilter ile yapılır.
/// </summary>
public sealed class CatalogContributionService
{
    /// <summary>
    /// Largest number of candidate rows fetched and submitted in one run; it becomes the SQL LIMIT.
    /// </summary>
    public const int BatchSize = 200;

    /// <summary>
    /// Bir turda yüklenecek en fazla görsel sayısı. İstenip bu turda yüklenmeyen görselin
    /// ledger'daki sha'sı boş kalır; ürün sonraki turda yeniden aday olur.
    /// </summary>
    public const int MaxImagesPerRun = 10;

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly ICentralCatalogClient _client;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Only passed to tenant resolution; it may be null.
    /// </summary>
    private readonly IConfiguration? _configuration;
    /// <summary>
    /// When null, images missing from the shared store are not looked for on disk.
    /// </summary>
    private readonly IAppDataPaths? _paths;
    private readonly ILogger<CatalogContributionService> _logger;

    public CatalogContributionService(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        ICentralCatalogClient client,
        TimeProvider clock,
        ILogger<CatalogContributionService> logger,
        IConfiguration? configuration = null,
        IAppDataPaths? paths = null)
    {
        _factory = factory;
        _dialect = dialect;
        _client = client;
        _clock = clock;
        _logger = logger;
        _configuration = configuration;
        _paths = paths;
    }

    /// <summary>
    /// Rejected counts server-rejected rows that are also included in Skipped, or the whole batch
    /// on a batch rejection. Unavailable is true when the client is disabled or the server cannot
    /// be reached.
    /// </summary>
    public sealed record RunOutcome(
        int Candidates, int Sent, int Skipped, int Rejected, bool Unavailable, int ImagesSent = 0);

    /// <summary>Tek gönderim turu. İptal/hata üst katmanda ele alınır.</summary>
    public async Task<RunOutcome> RunOnceAsync(CancellationToken ct)
    {
        // One connection serves the query, every ledger write and the image loads, and it is
        // disposed when the run returns.
        using var conn = _factory.Create();
        conn.Open();

        var tenantId = await CentralCatalogSyncState.ResolveTenantIdAsync(conn, _configuration, ct);
        // Without a resolved tenant nothing is queried and the outcome is all zeros, not marked
        // unavailable.
        if (tenantId is null) return new RunOutcome(0, 0, 0, 0, false);

        if (!await _client.IsEnabledAsync(tenantId, ct))
            return new RunOutcome(0, 0, 0, 0, true);

        // Taken once so every ledger row written in this run gets the same updated_at.
        var now = _clock.GetUtcNow();
        // Rows come ordered by product updated_at and then barcode id. Every processed row gets a
        // ledger entry with the current row version, so the next run moves on to later products.
        var candidates = (await conn.QueryAsync<CandidateRow>(new CommandDefinition(
            CandidateSql(_dialect), new { TenantId = tenantId, Limit = BatchSize }, cancellationToken: ct))).ToList();
        if (candidates.Count == 0) return new RunOutcome(0, 0, 0, 0, false);

        // Yerel ön filtre: uygun olmayan barkodlar ağa gönderilmeden ledger'a SKIPPED işaretlenir.
        var toSend = new List<(CandidateRow Row, CatalogObservation Obs)>();
        var skipped = 0;
        foreach (var row in candidates)
        {
            var skip = BarcodeContributionFilter.SkipReason(
                row.Barcode, row.Origin, row.IsWeighted != 0, row.IsMiscProduct != 0);
            if (skip is not null)
            {
                // A skipped row's sent_row_version is set to the current version, so it stays out
                // of the candidates until the product's row_version increases.
                await UpsertLedgerAsync(conn, row, "SKIPPED", skip, now, ct);
                skipped++;
                continue;
            }
            toSend.Add((row, ToObservation(row)));
        }
        // If every candidate was filtered out, no network call is made.
        if (toSend.Count == 0) return new RunOutcome(candidates.Count, 0, skipped, 0, false);

        var result = await _client.SubmitObservationsAsync(
            toSend.Select(t => t.Obs).ToList(), tenantId, ct);

        switch (result.Status)
        {
            case CentralCatalogSubmitStatus.Unavailable:
                // Bağlantı yok/sunucu yok → ledger'a dokunma; aday kalsın, sonraki turda yine denenir.
                _logger.LogInformation(
                    "Merkezi katalog gözlem gönderimi ertelendi (sunucu ulaşılamaz/kapalı); {Count} aday sonraki turda.",
                    toSend.Count);
                return new RunOutcome(candidates.Count, 0, skipped, 0, true);

            case CentralCatalogSubmitStatus.RejectedBatch:
                // Toplu red: tur atlanır, ledger'a dokunulmaz (aday sonraki turda tekrar denenir).
                _logger.LogWarning(
                    "Merkezi katalog gözlem gönderimi toplu reddedildi (http={Status}); tur atlandı.",
                    result.HttpStatus);
                // All submitted rows are reported as rejected, and none of them gets a ledger
                // entry.
                return new RunOutcome(candidates.Count, 0, skipped, toSend.Count, false);
        }

        // Rejection indices are positions in toSend, which keeps the submission order. For
        // example, index 2 maps back to toSend[2].
        var rejectedByIndex = result.Rejected.ToDictionary(r => r.Index, r => r.Reason);
        var sent = 0;
        for (var i = 0; i < toSend.Count; i++)
        {
            var row = toSend[i].Row;
            if (rejectedByIndex.TryGetValue(i, out var reason))
            {
                // The server reason is stored with a SERVER: prefix so it can be told apart from
                // local filter reasons.
                await UpsertLedgerAsync(conn, row, "SKIPPED", $"SERVER:{reason}", now, ct);
                skipped++;
            }
            else
            {
                await UpsertLedgerAsync(conn, row, "SENT", reason: null, now, ct);
                sent++;
            }
        }

        // Runs after the SENT rows are written, because the candidate query only retries a missing
        // image for rows in state SENT.
        var imagesSent = await UploadWantedImagesAsync(
            conn, tenantId, toSend.Select(t => t.Row).ToList(), result.WantImages, now, ct);

        // Görseli olup sunucunun istemediği ürünler için ledger'a "istenmedi" damgası basılır ki
        // her tur aynı adaylar tekrar sayılmasın. Yalnız image_sha256 NULL iken damgalanır.
        var notWanted = result.WantImages.ToHashSet(StringComparer.Ordinal);
        // The set holds the barcodes the server asked for. This loop stamps rows that have an
        // image but were not asked for. COALESCE keeps a sha or 'unreadable' already written by
        // the upload step.
        foreach (var row in toSend.Select(t => t.Row).Where(r => !string.IsNullOrEmpty(r.ImagePath) && !notWanted.Contains(r.Barcode.Trim())))
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE catalog_contributions SET image_sha256 = COALESCE(image_sha256, 'not-wanted'), updated_at = @Now WHERE barcode_id = @BarcodeId",
                new { Now = now, row.BarcodeId }, cancellationToken: ct));
        }

        _logger.LogInformation("Merkezi katalog gözlem turu: gönderilen={Sent} atlanan={Skipped} aday={Candidates} görsel={Images}.",
            sent, skipped, candidates.Count, imagesSent);
        return new RunOutcome(candidates.Count, sent, skipped, rejectedByIndex.Count, false, imagesSent);
    }

    /// <summary>
    /// İstek gelen (want_images) VE bu şubede gerçek bayt görseli bulunan ürünlerin fotoğrafı
    /// sha ile idempotent yüklenir. Aynı sha ledger'da zaten varsa ağdan tekrar yollanmaz.
    /// Okunamayan görsel 'unreadable' olarak damgalanır. Yanıt PENDING/DUPLICATE/REJECTED:…
    /// ise sha ledger'a damgalanır; bağlantı hatası (null) ise tur erken kesilir.
    /// </summary>
    private async Task<int> UploadWantedImagesAsync(
        IDbConnection conn, string tenantId, IReadOnlyList<CandidateRow> rows,
        IReadOnlyList<string> wantImages, DateTimeOffset now, CancellationToken ct)
    {
        // An empty wish list means nothing is loaded or stamped here.
        if (wantImages.Count == 0) return 0;
        var wanted = wantImages.ToHashSet(StringComparer.Ordinal);
        var uploaded = 0;
        foreach (var row in rows.Where(r => wanted.Contains(r.Barcode.Trim()) && !string.IsNullOrEmpty(r.ImagePath)))
        {
            // The cap counts only PENDING and DUPLICATE answers. Rejected, unreadable or
            // already-matching images do not use up the budget.
            if (uploaded >= MaxImagesPerRun) break;
            ct.ThrowIfCancellationRequested();
            var contentType = SharedImageStore.ContentTypeFor(row.ImagePath);
            byte[]? bytes = null;
            if (contentType is not null)
            {
                // The shared image store is tried first, and the product images directory on disk
                // is used only as a fallback.
                bytes = await SharedImageStore.TryLoadAsync(conn, "product", tenantId, row.ImagePath!, ct);
                if (bytes is null && _paths is not null)
                {
                    var diskPath = Path.Combine(_paths.ProductImagesDirectory, row.ImagePath!);
                    if (File.Exists(diskPath)) bytes = await File.ReadAllBytesAsync(diskPath, ct);
                }
            }
            // Content over 2 * 1024 * 1024 = 2,097,152 bytes, empty content or an unknown content
            // type is stamped 'unreadable'. That non-null value keeps the row out of the image
            // retry clause of the candidate query.
            if (contentType is null || bytes is null || bytes.Length == 0 || bytes.Length > 2 * 1024 * 1024)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE catalog_contributions SET image_sha256 = 'unreadable', updated_at = @Now WHERE barcode_id = @BarcodeId",
                    new { Now = now, row.BarcodeId }, cancellationToken: ct));
                continue;
            }
            // The hash is stored as lowercase hex, the same form it is compared against in the
            // ledger.
            var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
            var already = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT image_sha256 FROM catalog_contributions WHERE barcode_id = @BarcodeId",
                new { row.BarcodeId }, cancellationToken: ct));
            // If the stored sha matches, these exact bytes were already handled, so nothing is
            // sent and the cap is not touched.
            if (already is not null && string.Equals(already, sha, StringComparison.Ordinal)) continue;

            var status = await _client.SubmitImageAsync(
                row.Barcode.Trim(), contentType, bytes, tenantId, ct);
            // A null status ends the loop. Rows not yet handled keep image_sha256 NULL and become
            // candidates again.
            if (status is null) break;
            // Any other status leaves the ledger unchanged, so the image is asked about again in a
            // later run.
            if (status is "PENDING" or "DUPLICATE" || status.StartsWith("REJECTED:", StringComparison.Ordinal))
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE catalog_contributions SET image_sha256 = @Sha, updated_at = @Now WHERE barcode_id = @BarcodeId",
                    new { Sha = sha, Now = now, row.BarcodeId }, cancellationToken: ct));
                if (!status.StartsWith("REJECTED:", StringComparison.Ordinal)) uploaded++;
            }
            bytes = null;
        }
        return uploaded;
    }

    /// <summary>
    /// Converts stored integers to decimals: VatRateBp 1800 becomes 18, and PackSize 6000 becomes
    /// 6. A PackSize of 1000 or less is sent as null.
    /// </summary>
    private static CatalogObservation ToObservation(CandidateRow row) => new(
        Barcode: row.Barcode.Trim(),
        Name: row.Name.Trim(),
        Unit: row.Unit,
        VatRate: row.VatRateBp / 100m,
        CategoryName: string.IsNullOrWhiteSpace(row.CategoryName) ? null : row.CategoryName.Trim(),
        PackageQuantity: row.PackSize <= 1000 ? null : row.PackSize / 1000m,
        IsWeighted: row.IsWeighted != 0,
        BarcodeOrigin: string.IsNullOrEmpty(row.Origin) ? "UNKNOWN" : row.Origin,
        LocalProductId: row.ProductId,
        LocalRowVersion: row.RowVersion,
        CentralProductId: string.IsNullOrWhiteSpace(row.CentralProductId) ? null : row.CentralProductId);

    /// <summary>
    /// The first write stores attempts = 1 and each later write adds one. image_sha256 is never
    /// touched here, so an image stamp survives later state changes.
    /// </summary>
    private static Task UpsertLedgerAsync(
        IDbConnection conn, CandidateRow row, string state, string? reason, DateTimeOffset now, CancellationToken ct)
    {
        const string sql = """
            INSERT INTO catalog_contributions (barcode_id, tenant_id, product_id, state, sent_row_version, skip_reason, attempts, updated_at)
            VALUES (@BarcodeId, @TenantId, @ProductId, @State, @RowVersion, @Reason, 1, @Now)
            ON CONFLICT (barcode_id) DO UPDATE SET
                state = excluded.state,
                sent_row_version = excluded.sent_row_version,
                skip_reason = excluded.skip_reason,
                attempts = catalog_contributions.attempts + 1,
                updated_at = excluded.updated_at
            """;
        return conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            row.BarcodeId, row.TenantId, row.ProductId, State = state,
            row.RowVersion, Reason = reason, Now = now
        }, cancellationToken: ct));
    }

    /// <summary>
    /// The dialect helpers cast pack size, VAT, flags and row version so they map onto the long
    /// properties. Only live, active, non-variant barcodes of the tenant qualify. A row qualifies
    /// if it has no ledger entry, the product changed since the last send, or it was SENT with an
    /// image path but no image stamp.
    /// </summary>
    private static string CandidateSql(SqlDialect dialect) =>
        $"""
        SELECT b.id AS BarcodeId, b.tenant_id AS TenantId, b.product_id AS ProductId, b.barcode AS Barcode,
               b.origin AS Origin, {dialect.AsLong("b.pack_size")} AS PackSize,
               p.name AS Name, p.unit AS Unit, {dialect.AsLong("p.vat_rate_bp")} AS VatRateBp,
               {dialect.BoolAsInt("p.is_weighted")} AS IsWeighted, {dialect.BoolAsInt("p.is_misc_product")} AS IsMiscProduct,
               {dialect.AsLong("p.row_version")} AS RowVersion, p.central_product_id AS CentralProductId,
               c.name AS CategoryName, p.image_path AS ImagePath
          FROM product_barcodes b
          JOIN products p ON p.id = b.product_id
          LEFT JOIN categories c ON c.id = p.category_id
          LEFT JOIN catalog_contributions l ON l.barcode_id = b.id
         WHERE b.tenant_id = @TenantId
           AND b.deleted_at IS NULL
           AND (b.variant_id IS NULL OR b.variant_id = '')
           AND p.deleted_at IS NULL
           AND p.is_active = 1
           AND (l.barcode_id IS NULL OR l.sent_row_version < p.row_version
                OR (l.state = 'SENT' AND p.image_path IS NOT NULL AND l.image_sha256 IS NULL))
         ORDER BY p.updated_at, b.id
         LIMIT @Limit
        """;

    /// <summary>
    /// Dapper fills this row by the column aliases in CandidateSql, so renaming a property needs
    /// the same change to its alias.
    /// </summary>
    private sealed class CandidateRow
    {
        public string BarcodeId { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string ProductId { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string Name { get; set; } = "";
        public string Unit { get; set; } = "ADET";
        public string Origin { get; set; } = "UNKNOWN";
        public long PackSize { get; set; }
        public long VatRateBp { get; set; }
        public long IsWeighted { get; set; }
        public long IsMiscProduct { get; set; }
        public long RowVersion { get; set; }
        public string? CentralProductId { get; set; }
        public string? CategoryName { get; set; }
        public string? ImagePath { get; set; }
    }
}
