/*
 * Serves the back-office purchase-invoice endpoints: listing, reading, creating and cancelling
 * invoices, plus two helper reads for purchase-order lines still open for invoicing and for recent
 * purchase stock entries. Create and cancel open a transaction in the endpoint, while
 * CreateCoreAsync and IptalCoreAsync only write through the connection and transaction they are
 * given. Creating validates input, then writes the header and lines, posts stock movements with
 * their sync events and snapshot deltas for lines not tied to an order line, books a supplier
 * ledger credit or a treasury payment, and ends with an outbox event and audit row. Cancelling
 * re-derives the ids that creation used from the invoice id and fixed prefixes, then writes
 * opposite-signed entries for the rows it finds.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.CloudSync.Commands;
using Drabeno.Sync.Contracts;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Licensing.Modules;
using Drabeno.LocalCore.Treasury;
using Drabeno.LocalCore.Cari;
using Drabeno.Primitives;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Drabeno.LocalCore.Purchasing;

/// <summary>Alış faturaları — gelen fatura girişi (header + satırlar + stok hareketi + cari kredi veya kasa ödemesi).</summary>
public static class AlisFaturasiEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Upper bound on lines per invoice; a request with 201 lines is rejected with TOO_MANY_LINES
    /// before any database read.
    /// </summary>
    internal const int MaxLines = 200;
    /// <summary>
    /// Ceiling, in kuruş, for each single money input (discount, unit cost, explicit line base and
    /// VAT), i.e. 10^14; derived sums are guarded separately by TryMultiplyScaled and checked
    /// addition.
    /// </summary>
    private const long MaxMoneyMinor = 100_000_000_000_000;
    /// <summary>
    /// Ceiling for line quantity, which is scaled by 1000 (TryMultiplyScaled divides by 1000), so
    /// 1500 means 1.5 units; zero and negative quantities are rejected as well.
    /// </summary>
    internal const long MaxQuantityScaled = 1_000_000_000_000;

    /// <summary>
    /// Accepted payment methods, compared ordinally, so input is trimmed and lowercased before
    /// lookup; 'kredi' books the supplier ledger, the other three go to a treasury account.
    /// </summary>
    private static readonly HashSet<string> OdemeYontemleri = new(["nakit", "kart", "havale", "kredi"], StringComparer.Ordinal);

    public static IEndpointRouteBuilder MapAlisFaturasiEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route here requires the stock.adjust authorization policy.
        app.MapGet("/backoffice/alis-faturasi", GetListAsync).RequireAuthorization("stock.adjust");
        // Only this route also needs the satin_alma module entitlement, checked by the endpoint
        // filter.
        app.MapGet("/backoffice/alis-faturasi/faturalanabilir-siparisler", GetInvoiceableOrdersAsync).RequireAuthorization("stock.adjust")
            .AddEndpointFilter(new ModuleEntitlementFilter("satin_alma"));
        app.MapGet("/backoffice/alis-faturasi/son-stok-girisleri", GetRecentStockEntriesAsync).RequireAuthorization("stock.adjust");
        // The literal sub-paths above win over this {id} pattern by route precedence; the handler
        // still requires the id to pass IsPersistedId.
        app.MapGet("/backoffice/alis-faturasi/{id}", GetByIdAsync).RequireAuthorization("stock.adjust");
        app.MapPost("/backoffice/alis-faturasi", CreateAsync).RequireAuthorization("stock.adjust");
        // Cancel is a POST to an iptal sub-path; it flags the invoice inactive and writes
        // reversals rather than deleting rows.
        app.MapPost("/backoffice/alis-faturasi/{id}/iptal", IptalAsync).RequireAuthorization("stock.adjust");
        return app;
    }

    /// <summary>
    /// Lists up to 500 invoices of the caller's tenant, newest date first with id as tie-break;
    /// cancelled invoices are hidden unless includeInactive is true, and a blank supplier filter
    /// means all suppliers. The supplier id is not shape-checked here; a value that matches nothing
    /// simply returns no rows.
    /// </summary>
    private static async Task<IResult> GetListAsync(
        string? tedarikciId, bool? includeInactive,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        // The tenant comes from the authenticated principal; there is no tenant parameter on the
        // request.
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // StoksuzSatirSayisi counts lines stored with stok_islendi = 0, i.e. lines that did not
        // move stock on this invoice (order-linked lines or StokEtkisi = false). The LEFT JOIN
        // keeps invoices whose supplier row is missing, with a null title.
        var rows = await SafeListQuery.QueryListSafeAsync<AlisFaturasiListRow>(conn, new CommandDefinition(
            $"""
            SELECT f.id AS "Id", CAST(f.tarih AS TEXT) AS "Tarih", f.tedarikci_cari_id AS "TedarikciCariId",
                   c.unvan AS "TedarikciUnvan", f.belge_no AS "BelgeNo", f.odeme_yontemi AS "OdemeYontemi",
                   f.matrah_kurus AS "MatrahKurus", f.kdv_kurus AS "KdvKurus", f.iskonto_kurus AS "IskontoKurus",
                   f.toplam_kurus AS "ToplamKurus", f.aciklama AS "Aciklama",
                   {dialect.BoolAsInt("f.is_active")} AS "IsActive", f.row_version AS "RowVersion",
                   f.purchase_order_id AS "PurchaseOrderId",
                   (SELECT COUNT(*) FROM alis_faturasi_satiri s
                     WHERE s.fatura_id = f.id AND s.tenant_id = f.tenant_id AND s.stok_islendi = 0) AS "StoksuzSatirSayisi"
              FROM alis_faturasi f
              LEFT JOIN cari_hesap c ON c.id = f.tedarikci_cari_id AND c.tenant_id = f.tenant_id
             WHERE f.tenant_id=@TenantId
               AND (@IncludeInactive OR f.is_active = 1)
               AND (@TedarikciId IS NULL OR f.tedarikci_cari_id=@TedarikciId)
             ORDER BY f.tarih DESC, f.id DESC
             LIMIT 500
            """,
            new { scope.TenantId, IncludeInactive = includeInactive ?? false, TedarikciId = string.IsNullOrWhiteSpace(tedarikciId) ? null : tedarikciId },
            cancellationToken: ct));
        return Results.Ok(new { items = rows });
    }

    /// <summary>
    /// Returns one invoice header with its lines ordered by line_no; an id that is not 26 ASCII
    /// letters or digits fails with 400 before a connection is opened.
    /// </summary>
    private static async Task<IResult> GetByIdAsync(
        string id, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var faturaId = id?.Trim();
        if (!IsPersistedId(faturaId))
            return Invalid("Fatura kimliği geçersiz.", "INVALID_FATURA_ID");
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Uses the same projection as the list query, so the header has the same shape as a list
        // row.
        var header = await conn.QuerySingleOrDefaultAsync<AlisFaturasiListRow>(new CommandDefinition(
            $"""
            SELECT f.id AS "Id", CAST(f.tarih AS TEXT) AS "Tarih", f.tedarikci_cari_id AS "TedarikciCariId",
                   c.unvan AS "TedarikciUnvan", f.belge_no AS "BelgeNo", f.odeme_yontemi AS "OdemeYontemi",
                   f.matrah_kurus AS "MatrahKurus", f.kdv_kurus AS "KdvKurus", f.iskonto_kurus AS "IskontoKurus",
                   f.toplam_kurus AS "ToplamKurus", f.aciklama AS "Aciklama",
                   {dialect.BoolAsInt("f.is_active")} AS "IsActive", f.row_version AS "RowVersion",
                   f.purchase_order_id AS "PurchaseOrderId",
                   (SELECT COUNT(*) FROM alis_faturasi_satiri s
                     WHERE s.fatura_id = f.id AND s.tenant_id = f.tenant_id AND s.stok_islendi = 0) AS "StoksuzSatirSayisi"
              FROM alis_faturasi f
              LEFT JOIN cari_hesap c ON c.id = f.tedarikci_cari_id AND c.tenant_id = f.tenant_id
             WHERE f.id=@Id AND f.tenant_id=@TenantId
            """,
            new { Id = faturaId, scope.TenantId },
            cancellationToken: ct));
        // Gives 404 both for unknown ids and for invoices of another tenant, because the query
        // filters by tenant.
        if (header is null)
            return Results.NotFound(new { error = "Alış faturası bulunamadı.", code = "FATURA_NOT_FOUND" });
        // Lines include StokIslendi so clients can tell which lines posted stock and which were
        // left to goods receipt.
        var lines = await SafeListQuery.QueryListSafeAsync<AlisFaturasiSatirRow>(conn, new CommandDefinition(
            $"""
            SELECT id AS "Id", line_no AS "LineNo", product_id AS "ProductId", variant_id AS "VariantId",
                   product_name AS "ProductName", miktar AS "Miktar", birim AS "Birim",
                   birim_maliyet_kurus AS "BirimMaliyetKurus", kdv_orani_bp AS "KdvOraniBp",
                   satir_matrah_kurus AS "SatirMatrahKurus", satir_kdv_kurus AS "SatirKdvKurus",
                   satir_tutar_kurus AS "SatirTutarKurus", purchase_order_line_id AS "PurchaseOrderLineId",
                   {dialect.BoolAsInt("stok_islendi")} AS "StokIslendi"
              FROM alis_faturasi_satiri
             WHERE fatura_id=@Id AND tenant_id=@TenantId
             ORDER BY line_no
            """,
            new { Id = faturaId, scope.TenantId },
            cancellationToken: ct));
        return Results.Ok(new { header, lines });
    }

    /// <summary>
    /// HTTP wrapper for CreateCoreAsync: the Idempotency-Key header must hold a valid ULID and
    /// becomes the invoice id, so retrying with the same key finds the existing row and answers 200
    /// with duplicate = true instead of 201.
    /// </summary>
    private static async Task<IResult> CreateAsync(
        CreateAlisFaturasiRequest request, HttpContext http, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // A missing header and a malformed one both return 400 INVALID_IDEMPOTENCY_KEY.
        if (!http.Request.Headers.TryGetValue("Idempotency-Key", out var idempotencyKey)
            || !Ulid.IsValid(idempotencyKey.ToString()))
            return Invalid("Idempotency-Key başlığı geçerli bir ULID(26) olmalıdır.", "INVALID_IDEMPOTENCY_KEY");
        var faturaId = idempotencyKey.ToString();

        // İstek modelinin çekirdek girdisine dönüşümü (stok etkisi verilmezse açık kabul edilir).
        var core = new AlisFaturasiCoreInput(
            request.TedarikciCariId,
            request.Tarih,
            request.OdemeYontemi,
            request.Lines?.Select(l => new AlisFaturasiCoreLine(
                l.ProductId, l.VariantId, l.Miktar, l.BirimMaliyetKurus, l.KdvOraniBp, null, null, l.PurchaseOrderLineId)).ToList(),
            request.BelgeNo,
            request.IskontoKurus,
            request.Aciklama,
            StokEtkisi: request.StokEtkisi ?? true,
            PurchaseOrderId: request.PurchaseOrderId);

        var scope = AuthenticatedScope.From(http.User);
        using var conn = factory.Create();
        conn.Open();
        // One transaction spans the validation reads and all writes, so a failure at any step
        // leaves no partial invoice, stock movement or ledger entry behind.
        using var tx = conn.BeginTransaction();
        try
        {
            var result = await CreateCoreAsync(conn, tx, dialect, scope, faturaId, core, clock.GetUtcNow(), ct);
            // Failure results map to 404 when NotFound is set and to 400 otherwise; rolling back
            // also releases any lock taken on a purchase order during validation.
            if (!result.Success)
            {
                tx.Rollback();
                return result.NotFound
                    ? Results.NotFound(new { error = result.Message, code = result.Code })
                    : Invalid(result.Message, result.Code);
            }
            // Duplicates are committed too; that path only read, so the commit just ends the
            // transaction.
            tx.Commit();
            return result.Duplicate
                ? Results.Ok(new { id = faturaId, duplicate = true })
                : Results.Created($"/backoffice/alis-faturasi/{faturaId}", new { id = faturaId, duplicate = false, matrahKurus = result.MatrahKurus, kdvKurus = result.KdvKurus, toplamKurus = result.ToplamKurus });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Alış faturası oluşturma çekirdeği — HTTP'den bağımsız, verilen açık satır toplamlarını doğrular.
    /// Bağlantı/transaction çağıranındır; burası commit/rollback yapmaz.
    /// </summary>
    internal static async Task<AlisFaturasiCoreResult> CreateCoreAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string faturaId,
        AlisFaturasiCoreInput request, DateTimeOffset now, CancellationToken ct)
    {
        // Checks run in two phases: first pure input checks with no database access (supplier id,
        // payment method, date, line count and ranges, order links), then database checks. Each
        // failure returns a result instead of throwing, so the caller decides between rollback and
        // commit.
        var tedarikciId = request.TedarikciCariId?.Trim();
        if (!IsPersistedId(tedarikciId))
            return AlisFaturasiCoreResult.Invalid("Tedarikçi kimliği geçersiz.", "INVALID_TEDARIKCI_ID");
        // Payment method is trimmed and lowercased, so ' Kredi ' is accepted as 'kredi'; null or
        // unknown values fail.
        var odemeYontemi = request.OdemeYontemi?.Trim().ToLowerInvariant();
        if (odemeYontemi is null || !OdemeYontemleri.Contains(odemeYontemi))
            return AlisFaturasiCoreResult.Invalid("Ödeme yöntemi 'nakit', 'kart', 'havale' veya 'kredi' olmalıdır.", "INVALID_ODEME_YONTEMI");
        // The date only has to be non-blank; after trimming it is stored as given, with no format
        // check here.
        var tarih = NormalizeOptional(request.Tarih);
        if (tarih is null)
            return AlisFaturasiCoreResult.Invalid("Tarih zorunludur.", "INVALID_TARIH");
        if (request.Lines is not { Count: > 0 })
            return AlisFaturasiCoreResult.Invalid("Fatura en az bir satır içermelidir.", "EMPTY_LINES");
        if (request.Lines.Count > MaxLines)
            return AlisFaturasiCoreResult.Invalid($"Fatura en fazla {MaxLines} satır içerebilir.", "TOO_MANY_LINES");
        // An out-of-range discount fails with INVALID_ISKONTO; zero is allowed.
        if (request.IskontoKurus is < 0 or > MaxMoneyMinor)
            return AlisFaturasiCoreResult.Invalid("İskonto geçersiz.", "INVALID_ISKONTO");
        var belgeNo = NormalizeOptional(request.BelgeNo);
        if (belgeNo?.Length > 100)
            return AlisFaturasiCoreResult.Invalid("Belge no 100 karakteri geçemez.", "INVALID_BELGE_NO");
        var aciklama = NormalizeOptional(request.Aciklama);
        if (aciklama?.Length > 500)
            return AlisFaturasiCoreResult.Invalid("Açıklama 500 karakteri geçemez.", "INVALID_ACIKLAMA");
        // Per-line checks: product id shape, quantity in 1..MaxQuantityScaled, unit cost in
        // 0..MaxMoneyMinor and VAT rate in 0..10000 basis points, where 10000 bp is 100%.
        foreach (var line in request.Lines)
        {
            if (!IsPersistedId(line.ProductId?.Trim()))
                return AlisFaturasiCoreResult.Invalid("Satır ürünü geçersiz.", "INVALID_PRODUCT_ID");
            if (line.Miktar is <= 0 or > MaxQuantityScaled)
                return AlisFaturasiCoreResult.Invalid("Satır miktarı geçersiz.", "INVALID_MIKTAR");
            if (line.BirimMaliyetKurus is < 0 or > MaxMoneyMinor)
                return AlisFaturasiCoreResult.Invalid("Birim maliyet geçersiz.", "INVALID_BIRIM_MALIYET");
            if (line.KdvOraniBp is < 0 or > 10000)
                return AlisFaturasiCoreResult.Invalid("KDV oranı 0-10000 bp aralığında olmalıdır.", "INVALID_KDV_ORANI");
            // Açık toplamlar isteğe bağlı; verilirse aralık ve tutarlılık kontrolü.
            if (line.SatirMatrahKurus is < 0 or > MaxMoneyMinor || line.SatirKdvKurus is < 0 or > MaxMoneyMinor)
                return AlisFaturasiCoreResult.Invalid("Satır tutarı geçersiz.", "INVALID_LINE_TOTAL");
            // VAT may be given only together with a base; a base alone is accepted and VAT is then
            // computed from it.
            if (line.SatirKdvKurus is not null && line.SatirMatrahKurus is null)
                return AlisFaturasiCoreResult.Invalid("Satır KDV tutarı matrahsız verilemez.", "INVALID_LINE_TOTAL");
            // A blank PurchaseOrderLineId counts as no link; a non-blank one must look like a
            // persisted id.
            var lineLink = NormalizeOptional(line.PurchaseOrderLineId);
            if (lineLink is not null && !IsPersistedId(lineLink))
                return AlisFaturasiCoreResult.Invalid("Sipariş satırı kimliği geçersiz.", "INVALID_PURCHASE_ORDER_LINE_ID");
        }
        var purchaseOrderId = NormalizeOptional(request.PurchaseOrderId);
        if (purchaseOrderId is not null && !IsPersistedId(purchaseOrderId))
            return AlisFaturasiCoreResult.Invalid("Sipariş kimliği geçersiz.", "INVALID_PURCHASE_ORDER_ID");
        // Lines can link to order lines only when the invoice names an order; the reverse is
        // allowed, so an order-linked invoice can also carry unlinked lines.
        if (purchaseOrderId is null && request.Lines.Any(l => NormalizeOptional(l.PurchaseOrderLineId) is not null))
            return AlisFaturasiCoreResult.Invalid("Sipariş satırı, sipariş seçilmeden faturaya bağlanamaz.", "PURCHASE_ORDER_REQUIRED");

        // Idempotency check: if an invoice with this id already exists for the tenant, success
        // with Duplicate = true and zero totals is returned. It runs after input validation but
        // before the warehouse, supplier and product checks, so a replay still reports a duplicate
        // even if the supplier has since been deactivated.
        var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM alis_faturasi WHERE id=@Id AND tenant_id=@TenantId", new { Id = faturaId, scope.TenantId }, tx, cancellationToken: ct));
        if (exists != 0)
            return AlisFaturasiCoreResult.Ok(true, 0, 0, 0);
        // The session's warehouse must belong to the same tenant and branch and not be
        // soft-deleted, since the stock movements and snapshots below are written to it.
        var warehouseOwned = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            SELECT COUNT(*) FROM warehouses
             WHERE id=@WarehouseId AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
            """,
            new { scope.WarehouseId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        if (warehouseOwned == 0)
            return AlisFaturasiCoreResult.Missing("Oturuma bağlı depo bulunamadı.", "WAREHOUSE_NOT_FOUND");
        var supplier = await conn.QuerySingleOrDefaultAsync<AlisFaturasiSupplierRow>(new CommandDefinition(
            $"""SELECT tip AS "Tip", {dialect.BoolAsInt("is_active")} AS "IsActiveValue" FROM cari_hesap WHERE id=@Id AND tenant_id=@TenantId""",
            new { Id = tedarikciId, scope.TenantId }, tx, cancellationToken: ct));
        if (supplier is null)
            return AlisFaturasiCoreResult.Missing("Tedarikçi bulunamadı.", "SUPPLIER_NOT_FOUND");
        // Only cari accounts of type 'tedarikci' or 'her_ikisi' can be suppliers; any other type
        // yields SUPPLIER_TYPE_MISMATCH even when the account is active.
        if (supplier.Tip is not ("tedarikci" or "her_ikisi"))
            return AlisFaturasiCoreResult.Invalid("Seçilen cari bir tedarikçi değil.", "SUPPLIER_TYPE_MISMATCH");
        if (supplier.IsActiveValue == 0)
            return AlisFaturasiCoreResult.Invalid("Tedarikçi pasif.", "SUPPLIER_INACTIVE");

        // Product ids are de-duplicated before the IN query so that the row count can be compared
        // with the distinct id count; the resulting dictionary gives each line its stored name and
        // unit.
        var productIds = request.Lines.Select(l => l.ProductId.Trim()).Distinct(StringComparer.Ordinal).ToArray();
        var products = (await conn.QueryAsync<AlisFaturasiProductRow>(new CommandDefinition(
            """
            SELECT id AS "Id", name AS "Name", unit AS "Unit" FROM products
             WHERE tenant_id=@TenantId AND id IN @ProductIds AND is_active AND deleted_at IS NULL
            """,
            new { scope.TenantId, ProductIds = productIds }, tx, cancellationToken: ct))).ToDictionary(p => p.Id, StringComparer.Ordinal);
        // Example: two lines share product A and a third uses inactive product B, so 2 distinct
        // ids but 1 row found, and the call fails with PRODUCT_NOT_FOUND.
        if (products.Count != productIds.Length)
            return AlisFaturasiCoreResult.Missing("Faturadaki ürünlerden biri bulunamadı veya pasif.", "PRODUCT_NOT_FOUND");

        // Sipariş bağlantıları — tenant/şube/tedarikçi/ürün eşleşmesi ve aşırı faturalama reddi.
        if (purchaseOrderId is not null)
        {
            // Order-link checks run before any total is computed and get the loaded products only
            // to name the product in the over-invoicing message.
            var linkError = await ValidatePurchaseOrderLinkAsync(conn, tx, scope, purchaseOrderId, tedarikciId, request.Lines, products, ct);
            if (linkError is not null) return linkError;
        }

        // Totals are kept in kuruş; each line's base, VAT and gross are stored in computed so the
        // insert loop below writes exactly the values checked here.
        long matrah = 0;
        long kdv = 0;
        var computed = new List<(AlisFaturasiCoreLine Line, AlisFaturasiProductRow Product, long Matrah, long Kdv, long Tutar)>(request.Lines.Count);
        foreach (var line in request.Lines)
        {
            var product = products[line.ProductId.Trim()];
            // Line base is unit cost × quantity ÷ 1000 rounded away from zero; e.g. cost 1999
            // kuruş at quantity 1500 (1.5 units) gives 2998.5, stored as 2999.
            if (!TryMultiplyScaled(line.BirimMaliyetKurus, line.Miktar, out var satirMatrah))
                return AlisFaturasiCoreResult.Invalid("Satır tutarı desteklenen aralığın dışında.", "INVALID_LINE_TOTAL");
            if (line.SatirMatrahKurus is { } verilenMatrah)
            {
                // Açık matrah girildiyse satır maliyetinden çok uzaksa reddedilir; küçük yuvarlama farkı kabul edilir.
                var tolerans = Math.Max(1L, (line.Miktar + 999) / 1000); // kg ölçeğinde ≤ 1 kuruş
                if (Math.Abs(verilenMatrah - satirMatrah) > tolerans)
                    return AlisFaturasiCoreResult.Invalid("Satır matrahı birim maliyet × miktarla tutmuyor.", "LINE_TOTAL_MISMATCH");
                // Within tolerance, the explicit base replaces the computed one and drives the
                // VAT, the totals and the stock movement cost.
                satirMatrah = verilenMatrah;
            }
            // VAT is base × rate ÷ 10000 with half-up rounding; e.g. base 2999 at 2000 bp gives
            // 599.8, stored as 600.
            var satirKdv = MoneyMath.DivideRounded(satirMatrah * line.KdvOraniBp, 10000, RoundingMode.HalfUp);
            if (line.SatirKdvKurus is { } verilenKdv)
            {
                // An explicit VAT may differ from the computed one by at most 1 kuruş and then
                // replaces it.
                if (Math.Abs(verilenKdv - satirKdv) > 1)
                    return AlisFaturasiCoreResult.Invalid("Satır KDV tutarı orandan hesaplananla tutmuyor.", "LINE_VAT_MISMATCH");
                satirKdv = verilenKdv;
            }
            var satirTutar = satirMatrah + satirKdv;
            // Running sums use checked arithmetic, so a sum past long.MaxValue becomes
            // INVALID_DOCUMENT_TOTAL instead of wrapping around.
            try
            {
                matrah = checked(matrah + satirMatrah);
                kdv = checked(kdv + satirKdv);
            }
            catch (OverflowException)
            {
                return AlisFaturasiCoreResult.Invalid("Fatura toplamı desteklenen aralığın dışında.", "INVALID_DOCUMENT_TOTAL");
            }
            computed.Add((line, product, satirMatrah, satirKdv, satirTutar));
        }
        // The discount comes off the document total, not off lines; e.g. base 10000 + VAT 2000 -
        // discount 12000 = 0, which is rejected like any negative total.
        var toplam = matrah + kdv - request.IskontoKurus;
        if (toplam <= 0)
            return AlisFaturasiCoreResult.Invalid("Fatura genel toplamı pozitif olmalıdır.", "INVALID_TOPLAM");

        // The header stores the invoice id also as idempotency_key and is inserted before its
        // lines, all through tx.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO alis_faturasi
             (id, tenant_id, branch_id, terminal_id, user_id, tedarikci_cari_id, tarih, belge_no,
              odeme_yontemi, matrah_kurus, kdv_kurus, iskonto_kurus, toplam_kurus, aciklama,
              is_active, idempotency_key, created_at, updated_at, purchase_order_id)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @TedarikciId, @Tarih, @BelgeNo,
              @OdemeYontemi, @Matrah, @Kdv, @Iskonto, @Toplam, @Aciklama,
              1, @Id, @Now, @Now, @PurchaseOrderId)
            """,
            new
            {
                Id = faturaId,
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId,
                scope.UserId,
                TedarikciId = tedarikciId,
                Tarih = tarih,
                BelgeNo = belgeNo,
                OdemeYontemi = odemeYontemi,
                Matrah = matrah,
                Kdv = kdv,
                Iskonto = request.IskontoKurus,
                Toplam = toplam,
                Aciklama = aciklama,
                Now = now,
                PurchaseOrderId = purchaseOrderId
            }, tx, cancellationToken: ct));

        // lineNo starts at 1 and follows the request's line order; it feeds the derived line,
        // movement and reversal ids, so cancellation can rebuild the movement id of line N as
        // AFM{N}.
        var lineNo = 0;
        foreach (var (line, product, satirMatrah, satirKdv, satirTutar) in computed)
        {
            lineNo++;
            // A null variant is stored as an empty string, and that same empty string is used in
            // the movement and snapshot keys.
            var variantId = line.VariantId ?? "";
            var poLineId = NormalizeOptional(line.PurchaseOrderLineId);
            // Stock moves only when the request allows a stock effect and the line has no order
            // link; the result is stored per line as stok_islendi, which is the flag cancellation
            // checks before reversing.
            var stokIslenir = request.StokEtkisi && poLineId is null; // sipariş satırı olan satır mal kabulünde işlendi — çift defter olmasın
            // Line ids are derived from the invoice id and line number, so the same invoice id
            // always yields the same line ids.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO alis_faturasi_satiri
                 (id, fatura_id, tenant_id, line_no, product_id, variant_id, product_name, miktar, birim,
                  birim_maliyet_kurus, kdv_orani_bp, satir_matrah_kurus, satir_kdv_kurus, satir_tutar_kurus, created_at,
                  purchase_order_line_id, stok_islendi)
                VALUES
                 (@Id, @FaturaId, @TenantId, @LineNo, @ProductId, @VariantId, @ProductName, @Miktar, @Birim,
                  @BirimMaliyet, @KdvOraniBp, @SatirMatrah, @SatirKdv, @SatirTutar, @Now,
                  @PoLineId, @StokIslendi)
                """,
                new
                {
                    Id = Ulid.Derive($"AFL{lineNo}", faturaId),
                    FaturaId = faturaId,
                    scope.TenantId,
                    LineNo = lineNo,
                    ProductId = line.ProductId.Trim(),
                    VariantId = variantId,
                    ProductName = product.Name,
                    line.Miktar,
                    Birim = product.Unit,
                    BirimMaliyet = line.BirimMaliyetKurus,
                    line.KdvOraniBp,
                    SatirMatrah = satirMatrah,
                    SatirKdv = satirKdv,
                    SatirTutar = satirTutar,
                    Now = now,
                    PoLineId = poLineId,
                    StokIslendi = stokIslenir ? 1 : 0
                }, tx, cancellationToken: ct));

            // Each stock line gets three writes in the same transaction: the movement row, its
            // sync outbox event and the snapshot upsert that adds Miktar to the warehouse balance.
            if (stokIslenir)
            {
                // The AFM{lineNo} prefix must stay in step with IptalCoreAsync, which looks up
                // this id to reverse the movement into its original branch and warehouse.
                var movementId = Ulid.Derive($"AFM{lineNo}", faturaId);
                // The movement's source_event_id is its own id, and total_cost is the line base
                // without VAT.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO stock_movements
                     (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, movement_type, quantity, unit,
                      unit_cost, total_cost, document_id, document_type, user_id, terminal_id,
                      source_event_id, supplier_id, note, occurred_at, created_at, product_name)
                    VALUES
                     (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, 'PURCHASE', @Quantity, @Unit,
                      @UnitCost, @TotalCost, @DocumentId, 'PURCHASE', @UserId, @TerminalId,
                      @Id, @SupplierId, @Note, @Now, @Now, @ProductName)
                    """,
                    new
                    {
                        Id = movementId,
                        scope.TenantId,
                        scope.BranchId,
                        scope.WarehouseId,
                        ProductId = line.ProductId.Trim(),
                        VariantId = variantId,
                        Quantity = line.Miktar,
                        Unit = product.Unit,
                        UnitCost = line.BirimMaliyetKurus,
                        TotalCost = satirMatrah,
                        DocumentId = faturaId,
                        scope.UserId,
                        scope.TerminalId,
                        SupplierId = tedarikciId,
                        Note = belgeNo is null ? "Alış faturası" : $"Alış faturası ({belgeNo})",
                        Now = now,
                        ProductName = product.Name
                    }, tx, cancellationToken: ct));
                // Sync outbox (hareketin aynı transaction'ında).
                await StockMovementEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
                    new StockMovementEvents.Movement(movementId, scope.WarehouseId, line.ProductId.Trim(), variantId,
                        product.Name, "PURCHASE", line.Miktar, product.Unit, line.BirimMaliyetKurus, satirMatrah,
                        faturaId, "PURCHASE", null, null, null, null, movementId, SupplierId: tedarikciId,
                        Note: belgeNo is null ? "Alış faturası" : $"Alış faturası ({belgeNo})", UserId: scope.UserId), now, ct);
                // dialect.UpsertStockSnapshot is provider-specific SQL; its delta is +Miktar here
                // and -Miktar in cancellation, keyed by branch, warehouse, product and variant.
                await conn.ExecuteAsync(new CommandDefinition(dialect.UpsertStockSnapshot,
                    new { scope.TenantId, scope.BranchId, scope.WarehouseId, ProductId = line.ProductId.Trim(), VariantId = variantId, Delta = line.Miktar, MovementId = movementId, Now = now },
                    tx, cancellationToken: ct));
            }
        }

        // On credit the whole document total after discount is posted to the supplier as 'alacak'
        // under the derived AFCARI id, dated CariHareketTarih or now; cancellation reverses that
        // same id, and the recent-entries query looks for cari rows with kaynak 'alis' and the
        // invoice id.
        if (odemeYontemi == "kredi")
        {
            await CariLedger.TryInsertHareketAsync(conn, tx, dialect, scope, Ulid.Derive("AFCARI", faturaId),
                tedarikciId, request.CariHareketTarih ?? now, "alacak", toplam, "alis", faturaId,
                belgeNo is null ? "Alış faturası" : $"Alış faturası ({belgeNo})", now, ct);
        }
        else
        {
            // For cash, card or transfer the treasury account is resolved from terminal, branch
            // and payment method; when none resolves, the invoice is still saved with no payment
            // entry.
            var kasaHesapId = await TreasuryLedger.ResolveKasaHesapIdAsync(conn, tx, scope.TenantId, scope.TerminalId, scope.BranchId, odemeYontemi, ct);
            if (kasaHesapId is not null)
            {
                var movementId = Ulid.Derive("AFKASA", faturaId);
                // The cash entry carries the branch's business day for now, which is separate from
                // the invoice date.
                var businessDate = await Domain.BusinessDay.ForBranchAsync(conn, tx, scope.BranchId, now, ct);
                // The entry is an outgoing 'CIKIS' of type 'ODEME' for the total, referencing
                // 'AlisFaturasi' and the invoice id, which is how IptalCoreAsync later finds it.
                await TreasuryLedger.TryInsertHareketAsync(
                    conn, tx, dialect, scope,
                    movementId, kasaHesapId, "CIKIS", toplam, "ODEME", "TEK",
                    "AlisFaturasi", faturaId, null,
                    belgeNo is null ? "Alış faturası ödemesi" : $"Alış faturası ödemesi ({belgeNo})",
                    businessDate, now, ct);
            }
        }

        // The outbox event and audit row are written last in the same transaction, so they persist
        // only if the invoice commits; SatirSayisi is the final lineNo, i.e. the line count.
        await WriteOutboxAndAuditAsync(conn, tx, dialect, scope, faturaId, "AlisFaturasiCreated", "alis.faturasi.create",
            new { Id = faturaId, TedarikciId = tedarikciId, OdemeYontemi = odemeYontemi, MatrahKurus = matrah, KdvKurus = kdv, ToplamKurus = toplam, SatirSayisi = lineNo }, now, ct);
        // Success carries the totals that the endpoint returns in its 201 body.
        return AlisFaturasiCoreResult.Ok(false, matrah, kdv, toplam);
    }

    /// <summary>
    /// Sipariş bağlantılarını doğrular: sipariş bu tenant ve şubeye ait ve mal kabulü yapılmış
    /// (PARTIALLY_RECEIVED/RECEIVED) veya iptal edilmiş olmalı; tedarikçi eşleşmeli; fatura satırının ürünü,
    /// bağlı sipariş satırının ürünüyle aynı olmalı; bağlı satırların toplamı kalan kabul edilmiş miktarı
    /// aşmamalı. <c>received_quantity</c> okuması, sipariş satırı çağıranın transaction'ında kilitlendikten sonra yapılır.
    /// </summary>
    private static async Task<AlisFaturasiCoreResult?> ValidatePurchaseOrderLinkAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string purchaseOrderId, string tedarikciId,
        IReadOnlyList<AlisFaturasiCoreLine> lines, IReadOnlyDictionary<string, AlisFaturasiProductRow> products, CancellationToken ct)
    {
        // The no-op update both proves the order belongs to this tenant and branch (zero rows
        // means not found) and takes a write lock on it inside tx, so concurrent invoices for the
        // same order wait for each other instead of reading the same invoiced quantities.
        var kilitli = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE purchase_orders SET updated_at=updated_at WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
            new { Id = purchaseOrderId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        if (kilitli == 0)
            return AlisFaturasiCoreResult.Missing("Satın alma siparişi bulunamadı.", "PURCHASE_ORDER_NOT_FOUND");
        // The order row is known to exist at this point, since the update above matched it.
        var siparis = await conn.QuerySingleAsync<(string Status, string? SupplierCariId)>(new CommandDefinition(
            "SELECT status AS Status, supplier_cari_id AS SupplierCariId FROM purchase_orders WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = purchaseOrderId, scope.TenantId }, tx, cancellationToken: ct));
        // Only orders with received goods, or cancelled orders, can be invoiced; any other status
        // fails with PURCHASE_ORDER_NOT_RECEIVED.
        if (siparis.Status is not ("PARTIALLY_RECEIVED" or "RECEIVED" or "CANCELLED"))
            return AlisFaturasiCoreResult.Invalid("Bu siparişte kabul edilmiş mal yok; önce mal kabulü yapın.", "PURCHASE_ORDER_NOT_RECEIVED");
        // An order without a supplier accepts any supplier; otherwise the ids must match exactly.
        if (siparis.SupplierCariId is { Length: > 0 } orderSupplier && !string.Equals(orderSupplier, tedarikciId, StringComparison.Ordinal))
            return AlisFaturasiCoreResult.Invalid("Sipariş başka bir tedarikçiye ait.", "PURCHASE_ORDER_SUPPLIER_MISMATCH");

        // InvoicedQuantity sums quantities already on active invoices for each order line;
        // cancelled invoices (is_active = 0) do not count, so cancelling frees the quantity for a
        // new invoice.
        var orderLines = (await conn.QueryAsync<(string Id, string ProductId, string? VariantId, long ReceivedQuantity, long InvoicedQuantity)>(new CommandDefinition(
            """
            SELECT l.id AS Id, l.product_id AS ProductId, l.variant_id AS VariantId, l.received_quantity AS ReceivedQuantity,
                   CAST(COALESCE((SELECT SUM(s.miktar) FROM alis_faturasi_satiri s
                               JOIN alis_faturasi f ON f.id = s.fatura_id AND f.tenant_id = s.tenant_id
                              WHERE s.purchase_order_line_id = l.id AND s.tenant_id = @TenantId AND f.is_active = 1), 0) AS BIGINT) AS InvoicedQuantity
              FROM purchase_order_lines l
             WHERE l.order_id = @Id
            """,
            new { Id = purchaseOrderId, scope.TenantId }, tx, cancellationToken: ct))).ToDictionary(l => l.Id, StringComparer.Ordinal);

        // batchUsage adds up this request's quantities per linked order line, so two lines linking
        // the same order line are checked together.
        var batchUsage = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            var linkId = NormalizeOptional(line.PurchaseOrderLineId);
            if (linkId is null) continue;
            // A link to a line of another order fails here, because orderLines holds only this
            // order's lines.
            if (!orderLines.TryGetValue(linkId, out var orderLine))
                return AlisFaturasiCoreResult.Invalid("Sipariş satırı bu siparişte yok.", "PURCHASE_ORDER_LINE_NOT_FOUND");
            // Product and variant must both match, with a null variant and an empty one treated as
            // equal.
            if (!string.Equals(orderLine.ProductId, line.ProductId.Trim(), StringComparison.Ordinal)
                || !string.Equals(orderLine.VariantId ?? "", line.VariantId ?? "", StringComparison.Ordinal))
                return AlisFaturasiCoreResult.Invalid("Fatura satırının ürünü sipariş satırıyla aynı değil.", "PURCHASE_ORDER_LINE_MISMATCH");
            batchUsage[linkId] = batchUsage.GetValueOrDefault(linkId) + line.Miktar;
        }
        foreach (var (linkId, usage) in batchUsage)
        {
            var orderLine = orderLines[linkId];
            // Example: received 6000, already invoiced 2000, this request 3000 + 2000 on the same
            // line gives 2000 + 5000 > 6000, so it is rejected; exactly reaching the received
            // quantity is allowed.
            if (orderLine.InvoicedQuantity + usage > orderLine.ReceivedQuantity)
            {
                // The message names the product from the loaded product rows when present, else
                // shows the raw product id.
                var urunAdi = products.TryGetValue(orderLine.ProductId, out var urun) ? urun.Name : orderLine.ProductId;
                return AlisFaturasiCoreResult.Invalid($"'{urunAdi}' için faturalanan miktar kabul edilen miktarı aşıyor. Fazlasını siparişe bağlamadan ayrı satır olarak ekleyin.", "PURCHASE_ORDER_LINE_OVER_INVOICED");
            }
        }
        // Null tells the caller that all links are valid.
        return null;
    }

    /// <summary>Faturalanabilir sipariş satırları — tenant+şube, mal kabulü olan ve
    /// kabul miktarı faturalanmışı aşan siparişler; tedarikçi verilirse onunkiler (tedarikçisiz siparişler de gelir).</summary>
    private static async Task<IResult> GetInvoiceableOrdersAsync(
        string? tedarikciId, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // A supplier filter must look like a persisted id; blank means no filter, and orders
        // without a supplier are listed either way.
        var supplier = NormalizeOptional(tedarikciId);
        if (supplier is not null && !IsPersistedId(supplier))
            return Invalid("Tedarikçi kimliği geçersiz.", "INVALID_TEDARIKCI_ID");
        using var conn = factory.Create();
        conn.Open();
        // The inner query derives InvoicedQuantity per line from active invoices, and the outer
        // WHERE keeps only lines with ReceivedQuantity > InvoicedQuantity. Results are capped at
        // 2000 lines, ordered by order update time, then order id and line number.
        var rows = await SafeListQuery.QueryListSafeAsync<FaturalanabilirSiparisSatiriRow>(conn, new CommandDefinition(
            """
            SELECT x."OrderId", x."DocumentNo", x."SupplierCariId", x."Status", x."LineId", x."LineNo", x."ProductId", x."VariantId",
                   x."ProductName", x."Unit", x."UnitCost", x."VatRateBp", x."ReceivedQuantity", x."InvoicedQuantity"
              FROM (
                SELECT o.id AS "OrderId", o.document_no AS "DocumentNo", o.supplier_cari_id AS "SupplierCariId", o.status AS "Status",
                       o.updated_at AS "UpdatedAt",
                       l.id AS "LineId", l.line_no AS "LineNo", l.product_id AS "ProductId", l.variant_id AS "VariantId",
                       COALESCE(p.name, l.product_id) AS "ProductName", l.unit AS "Unit", l.unit_cost AS "UnitCost", l.vat_rate_bp AS "VatRateBp",
                       l.received_quantity AS "ReceivedQuantity",
                       CAST(COALESCE((SELECT SUM(s.miktar) FROM alis_faturasi_satiri s
                                   JOIN alis_faturasi f ON f.id = s.fatura_id AND f.tenant_id = s.tenant_id
                                  WHERE s.purchase_order_line_id = l.id AND s.tenant_id = o.tenant_id AND f.is_active = 1), 0) AS BIGINT) AS "InvoicedQuantity"
                  FROM purchase_orders o
                  JOIN purchase_order_lines l ON l.order_id = o.id
                  LEFT JOIN products p ON p.id = l.product_id AND p.tenant_id = o.tenant_id
                 WHERE o.tenant_id = @TenantId AND o.branch_id = @BranchId
                   AND o.status IN ('PARTIALLY_RECEIVED', 'RECEIVED', 'CANCELLED')
                   AND (@Supplier IS NULL OR o.supplier_cari_id IS NULL OR o.supplier_cari_id = @Supplier)
                   AND l.received_quantity > 0
              ) x
             WHERE x."ReceivedQuantity" > x."InvoicedQuantity"
             ORDER BY x."UpdatedAt" DESC, x."OrderId", x."LineNo"
             LIMIT 2000
            """,
            new { scope.TenantId, scope.BranchId, Supplier = supplier },
            cancellationToken: ct));
        // Header fields come from the first row of each group because they are order-level columns
        // repeated on every row; an empty variant becomes null and remainingQuantity is received
        // minus invoiced, e.g. 6000 - 2000 = 4000.
        var orders = rows.GroupBy(r => r.OrderId, StringComparer.Ordinal).Select(g => new
        {
            id = g.Key,
            documentNo = g.First().DocumentNo,
            supplierCariId = g.First().SupplierCariId,
            status = g.First().Status,
            lines = g.Select(r => new
            {
                lineId = r.LineId,
                lineNo = r.LineNo,
                productId = r.ProductId,
                variantId = r.VariantId is { Length: > 0 } v ? v : null,
                productName = r.ProductName,
                unit = r.Unit,
                unitCost = r.UnitCost,
                vatRateBp = r.VatRateBp,
                receivedQuantity = r.ReceivedQuantity,
                invoicedQuantity = r.InvoicedQuantity,
                remainingQuantity = r.ReceivedQuantity - r.InvoicedQuantity
            }).ToArray()
        }).ToArray();
        return Results.Ok(new { items = orders });
    }

    /// <summary>Verilen ürünlerin son PURCHASE stok girişleri (iptal edilmemiş), ödemesinin yazılıp yazılmadığıyla birlikte.</summary>
    private static async Task<IResult> GetRecentStockEntriesAsync(
        string? productIds, int? days, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // productIds is a comma-separated list; entries are trimmed, empty ones dropped and
        // duplicates removed, so 'A, A,,B' yields two ids, and an empty list returns no items
        // without touching the database.
        var ids = (productIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.Ordinal).ToArray();
        if (ids.Length == 0) return Results.Ok(new { items = Array.Empty<object>() });
        // More than 200 distinct ids, or any id that is not 26 ASCII letters or digits, fails with
        // 400.
        if (ids.Length > RecentStockEntryMaxProducts || ids.Any(id => !IsPersistedId(id)))
            return Invalid("Ürün listesi geçersiz.", "INVALID_PRODUCT_IDS");
        // The window defaults to 14 days and is clamped to 1..90, so days = 0 becomes 1 and days =
        // 365 becomes 90; the value used is echoed as windowDays.
        var window = Math.Clamp(days ?? RecentStockEntryDefaultDays, 1, 90);
        // The cutoff is sent as a round-trip ISO 8601 string and converted in SQL by the dialect's
        // TimestampFromText.
        var since = (clock.GetUtcNow().AddDays(-window)).ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        using var conn = factory.Create();
        conn.Open();
        // Keeps positive PURCHASE movements of the given products in the session branch since the
        // cutoff, dropping movements that another movement names in reversal_of_movement_id and
        // those of cancelled purchase invoices. OdemeYazildi is 1 when an unreversed cari row with
        // kaynak 'alis', or an unreversed non-correction kasa row, references the same document.
        // The row limit reuses RecentStockEntryMaxProducts, so at most 200 movements come back.
        var rows = await SafeListQuery.QueryListSafeAsync<SonStokGirisiRow>(conn, new CommandDefinition(
            $"""
            SELECT m.id AS "MovementId", m.product_id AS "ProductId", COALESCE(m.product_name, p.name) AS "ProductName",
                   m.quantity AS "Quantity", m.unit AS "Unit", m.document_type AS "DocumentType", m.document_id AS "DocumentId",
                   m.supplier_id AS "SupplierId", m.note AS "Note", CAST(m.occurred_at AS TEXT) AS "OccurredAt",
                   CASE WHEN EXISTS (SELECT 1 FROM cari_hareket ch
                                      WHERE ch.tenant_id = m.tenant_id AND ch.kaynak = 'alis' AND ch.kaynak_id = m.document_id
                                        AND NOT EXISTS (SELECT 1 FROM cari_hareket r WHERE r.ters_kayit_hedef_id = ch.id))
                          OR EXISTS (SELECT 1 FROM kasa_hareket kh
                                      WHERE kh.tenant_id = m.tenant_id AND kh.reference_id = m.document_id
                                        AND kh.reference_type IN ('InventoryDocument', 'AlisFaturasi') AND kh.hareket_tipi <> 'DUZELTME'
                                        AND NOT EXISTS (SELECT 1 FROM kasa_hareket r WHERE r.ters_kayit_hedef_id = kh.id))
                        THEN 1 ELSE 0 END AS "OdemeYazildi"
              FROM stock_movements m
              LEFT JOIN products p ON p.id = m.product_id AND p.tenant_id = m.tenant_id
             WHERE m.tenant_id = {dialect.UlidParam("@TenantId")} AND m.branch_id = {dialect.UlidParam("@BranchId")}
               AND m.movement_type = 'PURCHASE' AND m.quantity > 0
               AND m.product_id IN @Ids AND m.occurred_at >= {dialect.TimestampFromText("@Since")}
               AND NOT EXISTS (SELECT 1 FROM stock_movements r WHERE r.tenant_id = m.tenant_id AND r.reversal_of_movement_id = m.id)
               AND NOT EXISTS (SELECT 1 FROM alis_faturasi f WHERE f.id = m.document_id AND f.tenant_id = m.tenant_id AND f.is_active = 0)
             ORDER BY m.occurred_at DESC, m.id DESC
             LIMIT {RecentStockEntryMaxProducts}
            """,
            new { scope.TenantId, scope.BranchId, Ids = ids, Since = since }, cancellationToken: ct));
        return Results.Ok(new { items = rows, windowDays = window });
    }

    /// <summary>
    /// Look-back in days when the request omits days.
    /// </summary>
    private const int RecentStockEntryDefaultDays = 14;
    /// <summary>
    /// Cap on distinct product ids per request, also used as the row limit of the query.
    /// </summary>
    private const int RecentStockEntryMaxProducts = 200;

    /// <summary>
    /// HTTP wrapper for IptalCoreAsync: invoices registered as office documents are refused with
    /// 409 before any change, and failure results map to 404, 409 or 400.
    /// </summary>
    private static async Task<IResult> IptalAsync(
        string id, HttpContext http, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var faturaId = id?.Trim();
        if (!IsPersistedId(faturaId)) return Invalid("Fatura kimliği geçersiz.", "INVALID_FATURA_ID");
        var scope = AuthenticatedScope.From(http.User);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Backoffice'in gelen-fatura işlemesiyle oluşturduğu fatura buradan iptal edilmez.
            if (await OfficeDocuments.IsOfficeDocumentAsync(conn, tx, scope.TenantId, faturaId, ct))
            {
                tx.Rollback();
                return Conflict("Bu alış faturası Backoffice'ten (gelen e-Fatura) işlendi; iptali Backoffice'ten yapılır.", "OFFICE_DOCUMENT");
            }
            var result = await IptalCoreAsync(conn, tx, dialect, scope, faturaId, clock.GetUtcNow(), ct);
            if (!result.Success)
            {
                tx.Rollback();
                return result.NotFound
                    ? Results.NotFound(new { error = result.Message, code = result.Code })
                    : result.IsConflict
                        ? Conflict(result.Message, result.Code)
                        : Invalid(result.Message, result.Code);
            }
            // The response reports isActive = false; calling again returns 409 ALREADY_CANCELLED.
            tx.Commit();
            return Results.Ok(new { id = faturaId, isActive = false });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Alış faturası iptal çekirdeği — HTTP'den bağımsız.
    /// Bağlantı/transaction çağıranındır; commit/rollback yapmaz.</summary>
    internal static async Task<AlisFaturasiCoreResult> IptalCoreAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string faturaId,
        DateTimeOffset now, CancellationToken ct)
    {
            // The header is read within tx; a missing invoice is NotFound and an already inactive
            // one is a Conflict, so a second cancel changes nothing.
            var header = await conn.QuerySingleOrDefaultAsync<AlisFaturasiIptalRow>(new CommandDefinition(
                $"""
                SELECT id AS "Id", tedarikci_cari_id AS "TedarikciCariId", odeme_yontemi AS "OdemeYontemi",
                          toplam_kurus AS "ToplamKurus", {dialect.BoolAsInt("is_active")} AS "IsActive", row_version AS "RowVersion"
                     FROM alis_faturasi WHERE id=@Id AND tenant_id=@TenantId
                """,
                new { Id = faturaId, scope.TenantId }, tx, cancellationToken: ct));
            if (header is null)
                return AlisFaturasiCoreResult.Missing("Alış faturası bulunamadı.", "FATURA_NOT_FOUND");
            if (!header.IsActive)
                return AlisFaturasiCoreResult.Conflict("Fatura zaten iptal edilmiş.", "ALREADY_CANCELLED");

            // The header is flagged inactive and its row_version bumped before the reversals; from
            // then on it no longer counts toward order invoiced quantities and is hidden from the
            // default list.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE alis_faturasi SET is_active=0, updated_at=@Now, row_version=row_version+1 WHERE id=@Id AND tenant_id=@TenantId",
                new { Now = now, Id = faturaId, scope.TenantId }, tx, cancellationToken: ct));

            // Lines are read back from the database rather than recomputed, so reversals use the
            // stored base, unit and product name.
            var lines = await SafeListQuery.QueryListSafeAsync<AlisFaturasiSatirRow>(conn, new CommandDefinition(
                $"""
                SELECT id AS "Id", line_no AS "LineNo", product_id AS "ProductId", variant_id AS "VariantId",
                       product_name AS "ProductName", miktar AS "Miktar", birim AS "Birim",
                       birim_maliyet_kurus AS "BirimMaliyetKurus", kdv_orani_bp AS "KdvOraniBp",
                       satir_matrah_kurus AS "SatirMatrahKurus", satir_kdv_kurus AS "SatirKdvKurus",
                       satir_tutar_kurus AS "SatirTutarKurus", purchase_order_line_id AS "PurchaseOrderLineId",
                       {dialect.BoolAsInt("stok_islendi")} AS "StokIslendi"
                  FROM alis_faturasi_satiri WHERE fatura_id=@Id AND tenant_id=@TenantId ORDER BY line_no
                """,
                new { Id = faturaId, scope.TenantId }, tx, cancellationToken: ct));
            // Ters kayıt, orijinal giriş hareketinin şubesi/deposuna yazılır; orijinal bulunamazsa oturum kapsamı kullanılır.
            var originals = (await conn.QueryAsync<(string Id, string BranchId, string WarehouseId)>(new CommandDefinition(
                $"SELECT id AS Id, branch_id AS BranchId, warehouse_id AS WarehouseId FROM stock_movements WHERE document_id={dialect.UlidParam("@Id")} AND tenant_id={dialect.UlidParam("@TenantId")} AND quantity > 0",
                new { Id = faturaId, scope.TenantId }, tx, cancellationToken: ct)))
                .ToDictionary(m => m.Id.Trim(), StringComparer.Ordinal);

            // originals maps this invoice's positive stock movement ids, trimmed, to their branch
            // and warehouse; each line's original is found by re-deriving AFM{LineNo}.
            foreach (var line in lines)
            {
                if (!line.StokIslendi) continue; // sipariş bağlı satır mal kabulünde işlendi — çift düşmesin
                var variantId = line.VariantId ?? "";
                // The reversal id is derived from the invoice id and line number, mirroring the
                // original AFM{LineNo}.
                var revId = Ulid.Derive($"AFRM{line.LineNo}", faturaId);
                // When no original movement is found, the reversal falls back to the session's
                // branch and warehouse.
                var (branchId, warehouseId) = originals.TryGetValue(Ulid.Derive($"AFM{line.LineNo}", faturaId), out var original)
                    ? (original.BranchId.Trim(), original.WarehouseId.Trim())
                    : (scope.BranchId, scope.WarehouseId);
                // The reversal is another 'PURCHASE' movement with negative quantity and negative
                // total cost, e.g. quantity 1500 and base 2999 become -1500 and -2999.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO stock_movements
                     (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, movement_type, quantity, unit,
                      unit_cost, total_cost, document_id, document_type, user_id, terminal_id,
                      source_event_id, supplier_id, note, occurred_at, created_at, product_name)
                    VALUES
                     (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, 'PURCHASE', @Quantity, @Unit,
                      @UnitCost, @TotalCost, @DocumentId, 'PURCHASE', @UserId, @TerminalId,
                      @Id, @SupplierId, 'Alış faturası iptali', @Now, @Now, @ProductName)
                    """,
                    new
                    {
                        Id = revId, scope.TenantId, BranchId = branchId, WarehouseId = warehouseId,
                        line.ProductId, VariantId = variantId, Quantity = -line.Miktar, Unit = line.Birim, UnitCost = line.BirimMaliyetKurus,
                        TotalCost = -line.SatirMatrahKurus, DocumentId = faturaId, scope.UserId, scope.TerminalId,
                        SupplierId = header.TedarikciCariId, Now = now, line.ProductName
                    }, tx, cancellationToken: ct));
                // The sync event uses the reversal's branch and also carries the derived original
                // movement id.
                await StockMovementEvents.EmitAsync(conn, tx, dialect, scope.TenantId, branchId, scope.TerminalId,
                    new StockMovementEvents.Movement(revId, warehouseId, line.ProductId, variantId, line.ProductName,
                        "PURCHASE", -line.Miktar, line.Birim, line.BirimMaliyetKurus, -line.SatirMatrahKurus, faturaId,
                        "PURCHASE", null, null, null, Ulid.Derive($"AFM{line.LineNo}", faturaId), revId,
                        SupplierId: header.TedarikciCariId, Note: "Alış faturası iptali", UserId: scope.UserId), now, ct);
                // The snapshot delta is -Miktar in the same branch and warehouse as the reversal
                // movement.
                await conn.ExecuteAsync(new CommandDefinition(dialect.UpsertStockSnapshot,
                    new { scope.TenantId, BranchId = branchId, WarehouseId = warehouseId, line.ProductId, VariantId = variantId, Delta = -line.Miktar, MovementId = revId, Now = now },
                    tx, cancellationToken: ct));
            }

            // Which ledger gets reversed follows the payment method stored on the header.
            if (header.OdemeYontemi == "kredi")
            {
                var hareketId = Ulid.Derive("AFCARI", faturaId);
                // Finds the derived AFCARI entry only if no cari row already names it as
                // ters_kayit_hedef_id; if it is missing or already reversed, no storno is written
                // and cancellation still succeeds.
                var leg = await conn.QuerySingleOrDefaultAsync<CariLegRow>(new CommandDefinition(
                    """
                    SELECT id AS "Id", cari_id AS "CariId", yon AS "Yon", tutar_kurus AS "TutarKurus"
                         FROM cari_hareket
                        WHERE id=@Id AND tenant_id=@TenantId
                          AND id NOT IN (SELECT ters_kayit_hedef_id FROM cari_hareket WHERE ters_kayit_hedef_id IS NOT NULL)
                    """,
                    new { Id = hareketId, scope.TenantId }, tx, cancellationToken: ct));
                if (leg is not null)
                {
                    // The storno flips direction: 'borc' becomes 'alacak' and anything else
                    // becomes 'borc', so the 'alacak' written on creation is offset by a 'borc' of
                    // the same amount.
                    await CariLedger.TryInsertStornoAsync(
                        conn, tx, dialect, scope, Ulid.Derive("AFCARIREV", faturaId),
                        leg.CariId, now, leg.Yon == "borc" ? "alacak" : "borc", leg.TutarKurus,
                        faturaId, leg.Id, "Alış faturası iptali: cari ters kaydı", now, ct);
                }
            }
            else
            {
                // Takes the newest non-correction, unreversed kasa row referencing this invoice;
                // if none is found, no treasury reversal is written.
                var kasaLeg = await conn.QuerySingleOrDefaultAsync<KasaLegRow>(new CommandDefinition(
                    """
                    SELECT id AS "Id", kasa_hesap_id AS "KasaHesapId", yon AS "Yon", tutar_kurus AS "TutarKurus",
                           CAST(business_date AS TEXT) AS "BusinessDate"
                      FROM kasa_hareket
                     WHERE tenant_id=@TenantId AND reference_type='AlisFaturasi' AND reference_id=@Id
                       AND hareket_tipi <> 'DUZELTME'
                       AND id NOT IN (SELECT ters_kayit_hedef_id FROM kasa_hareket WHERE ters_kayit_hedef_id IS NOT NULL)
                     ORDER BY created_at DESC, id DESC LIMIT 1
                    """,
                    new { scope.TenantId, Id = faturaId }, tx, cancellationToken: ct));
                if (kasaLeg is not null)
                {
                    // Writes a 'DUZELTME' in the opposite direction ('GIRIS' becomes 'CIKIS',
                    // anything else 'GIRIS') with the original amount and business date, and
                    // tersKayitHedefId pointing at the original row, which excludes that row from
                    // the lookup above next time; the branch business day is computed only when
                    // the original has none.
                    await TreasuryLedger.TryInsertHareketAsync(
                        conn, tx, dialect, scope,
                        Ulid.Derive("AFKASAREV", faturaId),
                        kasaLeg.KasaHesapId,
                        kasaLeg.Yon == "GIRIS" ? "CIKIS" : "GIRIS", kasaLeg.TutarKurus, "DUZELTME",
                        "AFREV-" + faturaId[..8],
                        "AlisFaturasi", faturaId, null,
                        "Alış faturası iptali: kasa ters kaydı",
                        kasaLeg.BusinessDate ?? await Domain.BusinessDay.ForBranchAsync(conn, tx, scope.BranchId, now, ct),
                        now, ct, tersKayitHedefId: kasaLeg.Id);
                }
            }

        // The cancellation event and audit row use the same helper as creation, with the event id
        // derived from 'AlisFaturasiCancelled' and the invoice id.
        await WriteOutboxAndAuditAsync(conn, tx, dialect, scope, faturaId, "AlisFaturasiCancelled", "alis.faturasi.iptal",
            new { Id = faturaId, Cancelled = true }, now, ct);
        // Success returns the cancelled total with zero base and VAT.
        return AlisFaturasiCoreResult.Ok(false, 0, 0, header.ToplamKurus);
    }

    /// <summary>
    /// Writes one outbox envelope (aggregate 'AlisFaturasi', version 1, JSON payload) and one audit
    /// row, both on tx; the envelope id is derived from the event type and invoice id, so it is
    /// fixed per event type and invoice.
    /// </summary>
    private static async Task WriteOutboxAndAuditAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string faturaId, string eventType, string auditAction, object payload, DateTimeOffset now, CancellationToken ct)
    {
        var payloadJson = System.Text.Json.JsonSerializer.Serialize(payload);
        await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
            Ulid.Derive(eventType, faturaId), scope.TenantId, scope.BranchId, scope.TerminalId, "AlisFaturasi", faturaId,
            eventType, 1, null, payloadJson, now), ct);
        await CariLedger.InsertAuditAsync(conn, tx, dialect, scope, auditAction, "AlisFaturasi", faturaId, null, payload, now, ct);
    }

    /// <summary>Birim maliyet × ölçekli miktar (÷1000), sıfırdan uzağa yuvarlanmış; long aralığı dışındaysa false.</summary>
    internal static bool TryMultiplyScaled(long unitCost, long quantityScaled, out long total)
    {
        // With validated inputs (cost up to 10^14, quantity up to 10^12) the product stays below
        // 10^26, within decimal's range; negative costs also round away from zero, so -2998.5
        // becomes -2999.
        var exact = decimal.Round((decimal)unitCost * quantityScaled / 1000m, 0, MidpointRounding.AwayFromZero);
        // Results outside the long range return false with total 0; the create path turns that
        // into INVALID_LINE_TOTAL.
        if (exact < long.MinValue || exact > long.MaxValue)
        {
            total = 0;
            return false;
        }
        total = decimal.ToInt64(exact);
        return true;
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null; anything else is trimmed, so '  X ' becomes
    /// 'X'.
    /// </summary>
    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Shape check only: exactly 26 ASCII letters or digits, without checking the ULID alphabet or
    /// whether the row exists.
    /// </summary>
    private static bool IsPersistedId([NotNullWhen(true)] string? value) =>
        value is { Length: 26 } && value.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// 400 with a JSON body of error and code, the same body shape used by the 404 and 409
    /// responses.
    /// </summary>
    private static IResult Invalid(string message, string code) =>
        Results.BadRequest(new { error = message, code });

    /// <summary>
    /// 409 with the same error and code body, used for office documents and already cancelled
    /// invoices.
    /// </summary>
    private static IResult Conflict(string message, string code) =>
        Results.Conflict(new { error = message, code });

    /// <summary>
    /// Projection of a cari entry, used to build its storno during cancellation.
    /// </summary>
    private sealed record CariLegRow(string Id, string CariId, string Yon, long TutarKurus);

    /// <summary>
    /// Projection of a kasa entry; BusinessDate is read as text and may be null, in which case
    /// cancellation uses the branch business day.
    /// </summary>
    private sealed record KasaLegRow(string Id, string KasaHesapId, string Yon, long TutarKurus, string? BusinessDate);
}
