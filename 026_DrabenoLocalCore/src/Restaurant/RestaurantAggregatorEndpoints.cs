/*
 * Minimal API endpoints that connect a restaurant to delivery platforms. They cover per-branch
 * provider settings, a tenant-wide map from platform product codes to local products, order
 * ingestion, and order listing and status changes. Each handler builds an AuthenticatedScope from
 * the caller's claims and puts its tenant and branch ids into its SQL filters. Ingestion runs in
 * one serializable transaction. It checks the provider, returns the earlier result for a repeated
 * external order id and rejects unmapped codes. It then writes a delivery check, lines priced only
 * from stored product or branch prices, recomputed totals, an aggregator order row and a
 * change-log entry.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Yemeksepeti / GetirYemek / Trendyol GO (restoran mutfak paketi).
///
/// Ana risk: istemci marjı. Tutar/KDV HİÇBİR ZAMAN istemciden OKUNMAZ — fiyat eşlenen ürünün
/// şube/ürün fiyatından gelir; çekirdek MoneyMath ile açar.
/// Eşlenmemiş ürün → reddet (`AGGREGATOR_UNMAPPED_PRODUCT` + hangi kodlar).
/// Aynı (tenant, provider, external) → tekrar yazma, mevcut hesabı dön.
/// </summary>
public static class RestaurantAggregatorEndpoints
{
    /// <summary>
    /// Registers the routes. Provider and product-map management require the
    /// "restaurant.menu.manage" policy, and order ingestion, listing and status changes require
    /// "restaurant.check.manage". It returns the builder so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantAggregatorEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/restaurant/aggregator/providers", ListProvidersAsync)
            .RequireAuthorization("restaurant.menu.manage");
        app.MapPut("/restaurant/aggregator/providers/{providerCode}", UpsertProviderAsync)
            .RequireAuthorization("restaurant.menu.manage");
        app.MapGet("/restaurant/aggregator/product-map", ListProductMapAsync)
            .RequireAuthorization("restaurant.menu.manage");
        app.MapPut("/restaurant/aggregator/product-map", UpsertProductMapAsync)
            .RequireAuthorization("restaurant.menu.manage");
        app.MapDelete("/restaurant/aggregator/product-map/{id}", DeleteProductMapAsync)
            .RequireAuthorization("restaurant.menu.manage");
        app.MapPost("/restaurant/aggregator/{providerCode}/orders", IngestOrderAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapGet("/restaurant/aggregator/orders", ListOrdersAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/aggregator/orders/{id}/status", UpdateOrderStatusAsync)
            .RequireAuthorization("restaurant.check.manage");
        return app;
    }

    /// <summary>
    /// Lists the caller's branch providers that are not soft-deleted, ordered by display name. The
    /// quoted aliases give the untyped rows camelCase keys in the JSON response.
    /// </summary>
    private static async Task<IResult> ListProvidersAsync(
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync(new CommandDefinition(@"
SELECT id, provider_code AS ""providerCode"", display_name AS ""displayName"", is_enabled AS ""isEnabled"",
       external_store_id AS ""externalStoreId"", auto_accept AS ""autoAccept"",
       commission_rate_bp AS ""commissionRateBp""
  FROM aggregator_providers
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
 ORDER BY display_name",
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct));
        return Results.Ok(new { items = rows });
    }

    /// <summary>
    /// Inserts or updates one provider, keyed by the caller's branch and the route's provider code.
    /// A negative commission is stored as 0, so -50 becomes 0 and 250 stays 250. All other request
    /// fields are written as given, except that a blank external store id becomes null.
    /// </summary>
    private static async Task<IResult> UpsertProviderAsync(
        string providerCode, UpsertAggregatorProviderRequest request,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock,
        CancellationToken ct)
    {
        // Both checks run before any connection is opened, so bad input costs no database work.
        if (string.IsNullOrWhiteSpace(providerCode))
            return Results.BadRequest(new { error = "Sağlayıcı kodu zorunludur." });
        if (string.IsNullOrWhiteSpace(request.DisplayName))
            return Results.BadRequest(new { error = "Görünen ad zorunludur." });
        var scope = AuthenticatedScope.From(user); var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // The lookup and the insert or update that depends on it share one serializable
        // transaction, so they see a consistent view of the table.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // This lookup does not filter on deleted_at. A soft-deleted provider is therefore
            // found, and the UPDATE below revives it by setting deleted_at to NULL instead of
            // inserting a second row.
            var existing = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
                "SELECT id FROM aggregator_providers WHERE branch_id=@BranchId AND provider_code=@Code",
                new { scope.BranchId, Code = providerCode }, transaction: tx, cancellationToken: ct));
            if (existing is not null)
            {
                await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE aggregator_providers
   SET display_name=@DisplayName, is_enabled=@IsEnabled, external_store_id=@ExternalStoreId,
       auto_accept=@AutoAccept, commission_rate_bp=@CommissionRateBp, deleted_at=NULL, updated_at=@Now
 WHERE id=@Id",
                    new
                    {
                        Id = existing, request.DisplayName, request.IsEnabled,
                        ExternalStoreId = NullIfBlank(request.ExternalStoreId), request.AutoAccept,
                        CommissionRateBp = request.CommissionRateBp < 0 ? 0 : request.CommissionRateBp, Now = now,
                    }, transaction: tx, cancellationToken: ct));
            }
            else
            {
                await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO aggregator_providers
 (id, tenant_id, branch_id, provider_code, display_name, is_enabled, external_store_id, auto_accept, commission_rate_bp, created_at, updated_at)
VALUES (@Id, @TenantId, @BranchId, @Code, @DisplayName, @IsEnabled, @ExternalStoreId, @AutoAccept, @CommissionRateBp, @Now, @Now)",
                    new
                    {
                        Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, Code = providerCode,
                        request.DisplayName, request.IsEnabled,
                        ExternalStoreId = NullIfBlank(request.ExternalStoreId), request.AutoAccept,
                        CommissionRateBp = request.CommissionRateBp < 0 ? 0 : request.CommissionRateBp, Now = now,
                    }, transaction: tx, cancellationToken: ct));
            }
            // The commit happens only after the write succeeds. Any exception goes to the catch,
            // which rolls back and rethrows.
            tx.Commit();
            return Results.Ok(new { providerCode });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Lists product mappings for the whole tenant, not only the caller's branch. An optional
    /// "provider" query parameter filters by provider code. The inner JOIN drops mappings whose
    /// product is missing or belongs to another tenant, and product names come from the products
    /// table.
    /// </summary>
    private static async Task<IResult> ListProductMapAsync(
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory,
        HttpContext http, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var provider = http.Request.Query["provider"].ToString();
        // The provider clause is appended only when the parameter is non-blank. The Provider value
        // is always bound, but an unused parameter has no effect.
        var byProvider = !string.IsNullOrWhiteSpace(provider);
        using var conn = factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync(new CommandDefinition(@"
SELECT m.id, m.provider_code AS ""providerCode"", m.external_product_code AS ""externalProductCode"",
       m.product_id AS ""productId"", p.name AS ""productName""
  FROM aggregator_product_map m
  JOIN products p ON p.id = m.product_id AND p.tenant_id = m.tenant_id
 WHERE m.tenant_id=@TenantId " + (byProvider ? "AND m.provider_code=@Provider" : "") + @"
 ORDER BY m.provider_code, p.name",
            new { scope.TenantId, Provider = provider }, cancellationToken: ct));
        return Results.Ok(new { items = rows });
    }

    /// <summary>
    /// Creates or repoints the mapping for the tenant, provider code and external product code. If
    /// a mapping already exists, only its product_id and updated_at change, so a platform code
    /// points to exactly one local product at a time.
    /// </summary>
    private static async Task<IResult> UpsertProductMapAsync(
        UpsertAggregatorProductMapRequest request,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock,
        CancellationToken ct)
    {
        // Both codes must be non-blank. The product id is checked against the database below, not
        // here.
        if (string.IsNullOrWhiteSpace(request.ProviderCode) || string.IsNullOrWhiteSpace(request.ExternalProductCode))
            return Results.BadRequest(new { error = "Sağlayıcı ve platform ürün kodu zorunludur." });
        var scope = AuthenticatedScope.From(user); var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // The target product must exist in the caller's tenant and must not be soft-deleted.
            // Otherwise the transaction is rolled back and the response is a 400 with
            // PRODUCT_NOT_FOUND.
            var productExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM products WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { Id = request.ProductId, scope.TenantId }, transaction: tx, cancellationToken: ct));
            if (productExists == 0) return Rollback(tx, Results.BadRequest(new { error = "Ürün bulunamadı.", code = "PRODUCT_NOT_FOUND" }));
            var existing = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
                "SELECT id FROM aggregator_product_map WHERE tenant_id=@TenantId AND provider_code=@Provider AND external_product_code=@Code",
                new { scope.TenantId, Provider = request.ProviderCode, Code = request.ExternalProductCode },
                transaction: tx, cancellationToken: ct));
            if (existing is not null)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE aggregator_product_map SET product_id=@ProductId, updated_at=@Now WHERE id=@Id",
                    new { Id = existing, request.ProductId, Now = now }, transaction: tx, cancellationToken: ct));
            }
            else
            {
                await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO aggregator_product_map (id, tenant_id, provider_code, external_product_code, product_id, created_at, updated_at)
VALUES (@Id, @TenantId, @Provider, @Code, @ProductId, @Now, @Now)",
                    new
                    {
                        Id = Ulid.NewUlid(now), scope.TenantId, Provider = request.ProviderCode,
                        Code = request.ExternalProductCode, request.ProductId, Now = now,
                    }, transaction: tx, cancellationToken: ct));
            }
            // A new mapping takes effect for orders ingested after this commit.
            tx.Commit();
            return Results.Ok(new { ok = true });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Hard-deletes one mapping, limited to the caller's tenant. Zero affected rows means the id is
    /// unknown or belongs to another tenant, and both cases give a 404.
    /// </summary>
    private static async Task<IResult> DeleteProductMapAsync(
        string id, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM aggregator_product_map WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = id, scope.TenantId }, cancellationToken: ct));
        return n == 0 ? Results.NotFound(new { error = "Eşleme bulunamadı." }) : Results.Ok(new { ok = true });
    }

    // -------------------------------------------------------------
    // Sipariş alma
    // -------------------------------------------------------------

    private static async Task<IResult> IngestOrderAsync(
        string providerCode, IngestAggregatorOrderRequest request,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect,
        TimeProvider clock, CancellationToken ct)
    {
        // Thin HTTP wrapper: all the work is in IngestOrderCoreAsync, and this method only turns
        // its result into a response.
        var r = await IngestOrderCoreAsync(AuthenticatedScope.From(user), providerCode, request,
            factory, dialect, clock, ct);
        if (!r.Ok)
        {
            // When mappings are missing, the exact platform codes are returned so the caller knows
            // which mappings to add before retrying.
            if (r.UnmappedCodes is { Length: > 0 })
                return Results.BadRequest(new { error = r.Message, code = r.Code, unmappedCodes = r.UnmappedCodes });
            // Only the blank external-order-id failure has no code, so that response carries just
            // the message.
            return r.Code is null
                ? Results.BadRequest(new { error = r.Message })
                : Results.BadRequest(new { error = r.Message, code = r.Code });
        }
        // A replayed order returns the original order id, check id and current status. It has no
        // check number, because the duplicate path never reads one.
        return r.AlreadyReceived
            ? Results.Ok(new { aggregatorOrderId = r.AggregatorOrderId, checkId = r.CheckId, status = r.Status, alreadyReceived = true })
            : Results.Ok(new { aggregatorOrderId = r.AggregatorOrderId, checkId = r.CheckId, checkNo = r.CheckNo, status = r.Status, alreadyReceived = false });
    }

    /// <summary>
    /// sipariş-alma çekirdeği — HTTP endpoint'i ve diğer çağıranlar aynı çekirdeği paylaşır.
    /// </summary>
    public static async Task<AggregatorIngestResult> IngestOrderCoreAsync(
        AuthenticatedScope scope, string providerCode, IngestAggregatorOrderRequest request,
        IDbConnectionFactory factory, SqlDialect dialect,
        TimeProvider clock, CancellationToken ct)
    {
        // The external order id is the idempotency key, so a blank one fails before any database
        // work. This failure has no error code.
        if (string.IsNullOrWhiteSpace(request.ExternalOrderId))
            return AggregatorIngestResult.Fail(null, "Platform sipariş kimliği zorunludur.", null);
        // A null or empty line list fails with EMPTY_ORDER and never reaches the transaction.
        if (request.Lines is null || request.Lines.Count == 0)
            return AggregatorIngestResult.Fail("EMPTY_ORDER", "Siparişte kalem yok.", null);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // The business date is worked out from the branch and the current time before the
        // transaction opens. It is used both as the check's business_date and as the day used for
        // check numbering.
        var businessDate = await Domain.BusinessDay.ForBranchAsync(conn, null, scope.BranchId, now, ct);
        // From here on, every failure path rolls back. The check row, already-written lines and
        // the order row are then discarded together, so a rejected order leaves nothing behind.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Provider şubede tanımlı ve etkin olmalı (otomatik oluşturma YOK).
            var provider = await conn.QuerySingleOrDefaultAsync<ProviderRow>(new CommandDefinition(
                $"SELECT {SqlBool("is_enabled")} AS is_enabled, {SqlBool("auto_accept")} AS auto_accept FROM aggregator_providers WHERE branch_id=@BranchId AND provider_code=@Code AND deleted_at IS NULL",
                new { scope.BranchId, Code = providerCode }, transaction: tx, cancellationToken: ct));
            // Providers are never created implicitly. A missing or soft-deleted provider for this
            // branch fails with PROVIDER_NOT_CONFIGURED.
            if (provider is null)
            {
                tx.Rollback(); return AggregatorIngestResult.Fail("PROVIDER_NOT_CONFIGURED", "Bu şube için sağlayıcı tanımlı değil.", null);
            }
            // SqlBool returns the flag as 1 or 0, so zero here means the provider exists but is
            // switched off.
            if (provider.is_enabled == 0)
            {
                tx.Rollback(); return AggregatorIngestResult.Fail("PROVIDER_DISABLED", "Sağlayıcı devre dışı.", null);
            }

            // İDEMPOTENS: aynı (tenant, provider, external) — tekrar yazma, mevcut hesabı dön.
            var dup = await conn.QuerySingleOrDefaultAsync<AggregatorOrderRow>(new CommandDefinition(
                "SELECT id, check_id, status FROM aggregator_orders WHERE tenant_id=@TenantId AND provider_code=@Code AND external_order_id=@Ext",
                new { scope.TenantId, Code = providerCode, Ext = request.ExternalOrderId }, transaction: tx, cancellationToken: ct));
            // A repeated external id for this tenant and provider writes nothing and returns the
            // stored order id, check id and status. Because this check comes before the mapping
            // check, a replay still succeeds even if its products have been unmapped since.
            if (dup is not null)
            {
                tx.Commit();
                return new AggregatorIngestResult(true, null, null,
                    dup.id, dup.check_id, null, dup.status, AlreadyReceived: true, UnmappedCodes: null);
            }

            // The codes are de-duplicated with ordinal comparison, so lines A, A, B give the list
            // [A, B]. They are fetched in one query, with Dapper expanding @Codes into the IN
            // list. The results are keyed by code for the per-line lookup below.
            var externalCodes = request.Lines.Select(l => l.ExternalProductCode).Distinct(StringComparer.Ordinal).ToArray();
            var mapped = (await conn.QueryAsync<ProductMapRow>(new CommandDefinition(@"
SELECT m.external_product_code, p.id AS product_id, p.name AS product_name, p.unit,
       p.vat_rate_bp, p.tax_mode, p.is_active,
       -- Ham kolonlar (expression DEĞİL): boş sonuç kümesinde COALESCE expression'ı Byte[]
       -- olarak gelip record materialization'ı bozardı (Dapper+SQLite tuzağı). Efektif fiyat
       -- C# tarafında hesaplanır (branch override varsa o, yoksa ürün fiyatı).
       p.sale_price AS product_price, bp.sale_price AS branch_price
  FROM aggregator_product_map m
  JOIN products p ON p.id = m.product_id AND p.tenant_id = m.tenant_id AND p.deleted_at IS NULL
  LEFT JOIN branch_prices bp ON bp.product_id = p.id AND bp.branch_id = @BranchId AND bp.deleted_at IS NULL
 WHERE m.tenant_id=@TenantId AND m.provider_code=@Code AND m.external_product_code IN @Codes",
                new { scope.TenantId, scope.BranchId, Code = providerCode, Codes = externalCodes },
                transaction: tx, cancellationToken: ct))).ToDictionary(m => m.external_product_code, StringComparer.Ordinal);
            // Every code without a row is reported. This covers both unmapped codes and codes
            // whose product was soft-deleted, since the JOIN excludes those. For example, codes
            // [A, B, C] with only A mapped fail with the unmapped list [B, C].
            var unmapped = externalCodes.Where(c => !mapped.ContainsKey(c)).ToArray();
            if (unmapped.Length > 0)
            {
                tx.Rollback();
                return AggregatorIngestResult.Fail("AGGREGATOR_UNMAPPED_PRODUCT",
                    "Eşlenmemiş platform ürünü var.", unmapped);
            }

            // The check id is generated first because the lines and the aggregator order row both
            // reference it.
            var checkId = Ulid.NewUlid(now);
            // The check number is one more than the number of checks already on this branch's
            // business date, padded to at least four digits. With 12 existing checks it becomes
            // "0013", and with 10000 it becomes "10001". DateFromText adapts the text parameter to
            // the dialect's date comparison.
            var dayCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM restaurant_checks WHERE branch_id=@BranchId AND business_date=" + dialect.DateFromText("@BusinessDate"),
                new { scope.BranchId, businessDate }, transaction: tx, cancellationToken: ct));
            var checkNo = (dayCount + 1).ToString("D4", System.Globalization.CultureInfo.InvariantCulture);

            // Platform orders always open as a Delivery check from a ThirdParty source, with guest
            // count 1 and row_version 1. Customer fields are trimmed, or stored as null when
            // blank. client_request_id gets a fresh ULID string.
            await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO restaurant_checks
 (id, tenant_id, branch_id, terminal_id, check_no, business_date, check_type, order_source,
  opened_by_user_id, customer_name_snapshot, customer_phone_snapshot, delivery_address_snapshot,
  guest_count, opened_at, client_request_id, row_version)
VALUES
 (@Id, @TenantId, @BranchId, @TerminalId, @CheckNo, @BusinessDate, 'Delivery', 'ThirdParty',
  @UserId, @CustomerName, @CustomerPhone, @DeliveryAddress,
  1, @Now, @Crid, 1)",
                new
                {
                    Id = checkId, scope.TenantId, scope.BranchId, scope.TerminalId, CheckNo = checkNo,
                    BusinessDate = businessDate, scope.UserId,
                    CustomerName = NullIfBlank(request.CustomerName),
                    CustomerPhone = NullIfBlank(request.CustomerPhone),
                    DeliveryAddress = NullIfBlank(request.DeliveryAddress), Now = now,
                    Crid = Ulid.NewUlid(now).ToString(),
                }, transaction: tx, cancellationToken: ct));

            // Line numbers start at 1 and follow the request's line order, including repeated
            // product codes.
            long lineNo = 0;
            foreach (var line in request.Lines)
            {
                // One non-positive quantity rejects the whole order, even though the check row was
                // already inserted. The rollback removes that row.
                if (line.Quantity <= 0)
                {
                    tx.Rollback(); return AggregatorIngestResult.Fail("INVALID_QUANTITY", "Kalem miktarı sıfırdan büyük olmalıdır.", null);
                }
                // The indexer cannot miss, because every distinct code was confirmed as mapped
                // above.
                var pm = mapped[line.ExternalProductCode];
                // Inactive products are checked per line, and the error names the product so staff
                // can see which item blocked the order.
                if (pm.is_active == 0)
                {
                    tx.Rollback(); return AggregatorIngestResult.Fail("PRODUCT_INACTIVE", $"'{pm.product_name}' satışa kapalı.", null);
                }
                lineNo++;
                // Fiyat/KDV çekirdekte hesaplanır (şube fiyatı varsa o, yoksa ürün fiyatı).
                var qty = new QuantityScaled(line.Quantity);
                var price = new MoneyMinor(pm.branch_price ?? pm.product_price);
                var rate = new VatRateBp((int)pm.vat_rate_bp);
                var amount = MoneyMath.MultiplyByQuantity(price, qty, RoundingMode.HalfAwayFromZero);
                MoneyMinor vat, net, total;
                // Only the exact, case-sensitive value "inclusive" treats the amount as gross. The
                // VAT is extracted and net is computed as gross minus VAT, so net plus VAT always
                // equals the amount. Any other tax_mode is treated as exclusive: VAT is computed
                // on the amount and added on top.
                if (pm.tax_mode == "inclusive")
                {
                    vat = MoneyMath.ExtractVatFromGross(amount, rate, RoundingMode.HalfAwayFromZero);
                    net = amount - vat;
                    total = amount;
                }
                else
                {
                    vat = MoneyMath.MultiplyByRate(amount, rate, RoundingMode.HalfAwayFromZero);
                    net = amount;
                    total = amount + vat;
                }

                // Each line stores a snapshot of the name, unit, unit price, VAT rate and tax
                // mode, so later product edits do not change recorded checks. The quantity is
                // stored in its scaled form.
                await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO restaurant_check_lines
 (id, check_id, line_no, product_id, product_name, quantity, unit, unit_price,
  vat_rate_bp, tax_mode, line_net, vat_amount, line_total, note, added_by_user_id, row_version)
VALUES
 (@Id, @CheckId, @LineNo, @ProductId, @ProductName, @Quantity, @Unit, @UnitPrice,
  @VatRateBp, @TaxMode, @LineNet, @VatAmount, @LineTotal, @Note, @UserId, 1)",
                    new
                    {
                        Id = Ulid.NewUlid(now), CheckId = checkId, LineNo = lineNo, ProductId = pm.product_id,
                        ProductName = pm.product_name, Quantity = qty.Scaled, Unit = pm.unit,
                        UnitPrice = price.Minor, VatRateBp = rate.BasisPoints, TaxMode = pm.tax_mode,
                        LineNet = net.Minor, VatAmount = vat.Minor, LineTotal = total.Minor,
                        Note = NullIfBlank(line.Note), scope.UserId,
                    }, transaction: tx, cancellationToken: ct));
            }

            // Totals are recomputed in SQL from the non-voided lines rather than summed in C#.
            // Remaining equals the grand total because the check has no payments yet. row_version
            // moves from 1 to 2.
            await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE restaurant_checks SET
    subtotal_net = (SELECT COALESCE(SUM(line_net),0) FROM restaurant_check_lines WHERE check_id=@Id AND NOT is_voided),
    tax_total    = (SELECT COALESCE(SUM(vat_amount),0) FROM restaurant_check_lines WHERE check_id=@Id AND NOT is_voided),
    grand_total  = (SELECT COALESCE(SUM(line_total),0) FROM restaurant_check_lines WHERE check_id=@Id AND NOT is_voided),
    remaining_amount = (SELECT COALESCE(SUM(line_total),0) FROM restaurant_check_lines WHERE check_id=@Id AND NOT is_voided),
    row_version = row_version + 1
 WHERE id=@Id",
                new { Id = checkId }, transaction: tx, cancellationToken: ct));

            // With auto-accept on, the order starts as Accepted. Otherwise it waits as Received
            // for a status update.
            var status = provider.auto_accept != 0 ? "Accepted" : "Received";
            var aggOrderId = Ulid.NewUlid(now);
            // This row holds the idempotency key that the duplicate lookup above reads. The full
            // request is kept as JSON in raw_payload.
            await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO aggregator_orders
 (id, tenant_id, branch_id, provider_code, external_order_id, check_id, status, raw_payload, created_at, updated_at)
VALUES (@Id, @TenantId, @BranchId, @Code, @Ext, @CheckId, @Status, @Raw, @Now, @Now)",
                new
                {
                    Id = aggOrderId, scope.TenantId, scope.BranchId, Code = providerCode, Ext = request.ExternalOrderId,
                    CheckId = checkId, Status = status,
                    Raw = JsonSerializer.Serialize(request), Now = now,
                }, transaction: tx, cancellationToken: ct));
            // The change-log entry links the check to the aggregator order, with the
            // AggregatorOrderReceived event type.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO restaurant_change_log (tenant_id, branch_id, check_id, entity_type, entity_id, event_type, changed_at) VALUES (@TenantId, @BranchId, @CheckId, 'AggregatorOrder', @Id, 'AggregatorOrderReceived', @Now)",
                new { scope.TenantId, scope.BranchId, CheckId = checkId, Id = aggOrderId, Now = now },
                transaction: tx, cancellationToken: ct));
            // Everything written above becomes visible in this single commit, and the result
            // includes the new check number.
            tx.Commit();
            return new AggregatorIngestResult(true, null, null,
                aggOrderId.ToString(), checkId.ToString(), checkNo, status, AlreadyReceived: false, UnmappedCodes: null);
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Lists the branch's aggregator orders, newest first, with an optional "status" query filter.
    /// The status is not checked against OrderStatuses, so an unknown value simply matches nothing.
    /// The LEFT JOIN keeps orders whose check row is absent, with null check fields.
    /// </summary>
    private static async Task<IResult> ListOrdersAsync(
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory,
        HttpContext http, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var status = http.Request.Query["status"].ToString();
        var byStatus = !string.IsNullOrWhiteSpace(status);
        using var conn = factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync(new CommandDefinition(@"
SELECT o.id, o.provider_code AS ""providerCode"", o.external_order_id AS ""externalOrderId"",
       o.check_id AS ""checkId"", o.status, o.created_at AS ""createdAt"",
       c.check_no AS ""checkNo"", c.grand_total AS ""grandTotal""
  FROM aggregator_orders o
  LEFT JOIN restaurant_checks c ON c.id = o.check_id
 WHERE o.tenant_id=@TenantId AND o.branch_id=@BranchId " + (byStatus ? "AND o.status=@Status" : "") + @"
 ORDER BY o.created_at DESC",
            new { scope.TenantId, scope.BranchId, Status = status }, cancellationToken: ct));
        return Results.Ok(new { items = rows });
    }

    /// <summary>
    /// The allowed status values, compared ordinally, so "accepted" in lower case is rejected.
    /// </summary>
    private static readonly HashSet<string> OrderStatuses = new(
        new[] { "Received", "Accepted", "Rejected", "Preparing", "Ready", "Delivered", "Cancelled" },
        StringComparer.Ordinal);

    /// <summary>
    /// Sets any allowed status, whatever the current one is, since no transitions are enforced
    /// here. The update is limited to the caller's tenant and branch, and only the order row
    /// changes, not the linked check.
    /// </summary>
    private static async Task<IResult> UpdateOrderStatusAsync(
        string id, UpdateAggregatorOrderStatusRequest request,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock,
        CancellationToken ct)
    {
        // Validation comes before the database is touched, and an invalid status gives a 400 with
        // INVALID_STATUS.
        if (!OrderStatuses.Contains(request.Status))
            return Results.BadRequest(new { error = "Geçersiz durum.", code = "INVALID_STATUS" });
        var scope = AuthenticatedScope.From(user); var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE aggregator_orders SET status=@Status, updated_at=@Now WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
            new { Id = id, Status = request.Status, Now = now, scope.TenantId, scope.BranchId },
            cancellationToken: ct));
        // Zero affected rows means no order with this id in the caller's tenant and branch, so the
        // response is a 404.
        return n == 0 ? Results.NotFound(new { error = "Sipariş bulunamadı." }) : Results.Ok(new { id, status = request.Status });
    }

    /// <summary>
    /// Dapper maps columns to these parameters by name, so the snake_case names must match the
    /// selected column names. The flags are longs because SqlBool yields integers.
    /// </summary>
    private sealed record ProviderRow(long is_enabled, long auto_accept);
    private sealed record AggregatorOrderRow(string id, string check_id, string status);
    /// <summary>
    /// branch_price is nullable because the branch_prices LEFT JOIN may find no override row. The
    /// price calculation above then falls back to product_price.
    /// </summary>
    private sealed record ProductMapRow(string external_product_code, string product_id, string product_name, string unit,
        long vat_rate_bp, string tax_mode, long is_active, long product_price, long? branch_price);

    /// <summary>
    /// Turns a boolean column into an integer 1 or 0, so it reads into a long regardless of how the
    /// database returns booleans.
    /// </summary>
    private static string SqlBool(string column) => $"CASE WHEN {column} THEN 1 ELSE 0 END";

    /// <summary>
    /// Maps null or whitespace to null and trims everything else, so "  x " becomes "x".
    /// </summary>
    private static string? NullIfBlank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Rolls back and returns the given result in one expression, so validation failures inside the
    /// try can exit early without reaching the catch.
    /// </summary>
    private static IResult Rollback(IDbTransaction tx, IResult result) { tx.Rollback(); return result; }
}
