/*
 * Opens restaurant checks and reads them back for the caller's tenant and branch. Opening
 * validates the request first, so bad input never writes. It then checks the tenant's restaurant
 * capability and reuses an existing check for a repeated client request id. Otherwise it resolves
 * the delivery customer, cari account or table, and inserts the check, a change-log entry, a
 * delivery zone and a table session in one serializable transaction. Listing runs one query for
 * open checks and tracked, undelivered packages, then filters previous-day rows in memory and may
 * null amounts for waiters. The business-day start comes from the day-end window or from the
 * branch time zone and cutoff.
 */
using System.Data;
using System.Globalization;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Customers;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.DayEnd;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Industry;
using Drabeno.LocalCore.Tenancy;
using Drabeno.LocalCore.TerminalModes;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Returns 400 through Invalid for bad input, 403 when the tenant lacks the restaurant module,
    /// and 200 with the stored detail for a repeated client request id. It returns 409 when the
    /// insert hits a unique violation and 201 with the new check's detail otherwise.
    /// </summary>
    private static async Task<IResult> OpenCheckOnceAsync(
        OpenRestaurantCheckRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, TenantCapabilityCache? capabilities, CancellationToken ct)
    {
        // Only types in CheckTypes pass. The type tests below compare the exact strings "Table"
        // and "Delivery", so other accepted types skip both the table and delivery branches.
        if (!CheckTypes.Contains(request.CheckType))
        {
            return Invalid("Geçersiz sipariş tipi.");
        }
        // This only checks that a table id is present. Whether the table exists in this tenant and
        // branch is checked later inside the transaction.
        if (request.CheckType == "Table" && string.IsNullOrWhiteSpace(request.TableId))
        {
            return Invalid("Masa siparişi için masa seçimi zorunludur.");
        }
        if (request.CheckType == "Delivery")
        {
            // Paket servis: telefon ya da müşteri seçimi ve teslimat adresi, müşteri çözümlemesinden
            // ÖNCE kontrol edilir ki geçersiz kayıt yan-etkili yazım yapmadan düşsün.
            if (string.IsNullOrWhiteSpace(request.CustomerId)
                && string.IsNullOrWhiteSpace(request.CustomerPhone))
            {
                return Invalid("Paket servis için telefon veya müşteri seçimi zorunludur.");
            }
            if (string.IsNullOrWhiteSpace(request.DeliveryAddress))
            {
                return Invalid("Paket servis için teslimat adresi zorunludur.");
            }
        }
        // Ödeme beyanı + müşterinin vereceği tutar — iki opsiyonel alan. Beyan sınırlı bir set;
        // tutar yalnız nakit beyanında ve sıfırdan büyük olabilir.
        string? collectionMethod = NormalizeOptional(request.CollectionMethod);
        // A null declaration is allowed. Any non-null value must equal one of the three upper-case
        // strings after NormalizeOptional, or the request fails with its own error code.
        if (collectionMethod is not (null or "CASH" or "CARD" or "CREDIT"))
        {
            return Invalid("Geçersiz ödeme beyanı.", "DELIVERY_PAYMENT_DECLARATION_INVALID");
        }
        // A tendered amount needs a cash declaration and a positive value. For example, 200 with
        // CARD is rejected, 0 with CASH is rejected, 200 with CASH passes, and no amount always
        // passes.
        if (request.DeclaredTenderedAmount is { } declaredTendered &&
            (collectionMethod != "CASH" || declaredTendered <= 0))
        {
            return Invalid("Müşterinin vereceği tutar yalnız nakit beyanında ve sıfırdan büyük girilebilir.",
                "DELIVERY_TENDERED_INVALID");
        }
        // This applies to every check type, so delivery checks also need a guest count of at least
        // 1.
        if (request.GuestCount < 1)
        {
            return Invalid("Kişi sayısı en az 1 olmalıdır.");
        }
        // The client request id is the idempotency key looked up inside the transaction, so it
        // must be a valid ULID before any database work.
        if (!Ulid.IsValid(request.ClientRequestId))
        {
            return Invalid("Geçersiz istek kimliği.");
        }

        // The tenant, branch, terminal and user ids from the principal scope every query and the
        // inserted row.
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Adisyonun iş günü — şubenin satış günü sınırına göre; transaction açılmadan ÖNCE okunur.
        var businessDate = await BusinessDay.ForBranchAsync(conn, null, scope.BranchId, now, ct);
        // The cached row is used when a cache is supplied; otherwise it is read directly. A
        // missing capability row is refused with 403, just like a non-restaurant sector.
        var hasRestaurantCapability = capabilities != null
            ? await capabilities.GetRowAsync(conn, null, scope.TenantId, ct)
            : await TenantCapabilities.ReadRowAsync(conn, null, scope.TenantId, ct);
        if (hasRestaurantCapability is null || !hasRestaurantCapability.IsRestaurantOrSuper)
        {
            return Results.Json(
                new { error = "Bu işletme sektörü restoran adisyonu kullanamaz.",
                      code = "RESTAURANT_MODULE_DISABLED" },
                statusCode: StatusCodes.Status403Forbidden);
        }
        // The idempotency lookup, check-number allocation, insert and follow-up writes all run in
        // this one serializable transaction, so every later early return has to roll it back.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);

        try
        {
            // Tekrar gönderim: client_request_id'e göre mevcut adisyon dön.
            var existingId = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
                "SELECT id FROM restaurant_checks WHERE tenant_id=@TenantId AND client_request_id=@ClientRequestId",
                new { scope.TenantId, request.ClientRequestId }, tx, cancellationToken: ct));
            // A repeated request commits the read-only transaction and answers 200 with the
            // earlier check, so a resend never inserts a second row.
            if (existingId is not null)
            {
                var existing = await LoadCheckDetailAsync(conn, tx, scope, existingId, ct);
                tx.Commit();
                return Results.Ok(existing);
            }

            // The request's CustomerId is treated as a cari account id. It is written to cari_id
            // for every check type, but only the delivery branch checks it against cari_hesap.
            var cariId = NormalizeOptional(request.CustomerId);
            string? customerId = null; // adisyondaki müşteri referansı
            string? customerAddressId = null; // teslimat adresi kayıt referansı
            string? customerName = NormalizeOptional(request.CustomerName);
            string? customerPhone = NormalizeOptional(request.CustomerPhone);
            if (request.CheckType == "Delivery")
            {
                // Müşteri telefonla bulunur ya da oluşturulur; bulunursa adı ve teslimat adresi kaydı çözümlenir.
                customerId = await CustomerResolver.ResolveOrCreateByPhoneAsync(
                    conn, tx, scope.TenantId, customerPhone, customerName, "PACKAGE", now, ct);
                // When a customer id comes back, a missing name is filled from the customers row
                // and the delivery address is resolved to an address record for that customer.
                if (customerId is not null)
                {
                    customerName ??= await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                        "SELECT name FROM customers WHERE id=@Id", new { Id = customerId }, tx, cancellationToken: ct));
                    customerAddressId = await CustomerResolver.ResolveAddressAsync(conn, tx, scope.TenantId, customerId,
                        request.DeliveryAddress, request.DeliveryRegion, customerPhone, now, ct);
                }
                // A selected cari that is missing from this tenant rolls back with 400. Otherwise
                // its title fills the name only if it is still empty, and its bridged customer is
                // used only if phone resolution found none.
                if (cariId is not null)
                {
                    // Seçilen cari: unvanı ad yoksa adisyona yazılır, müşteri yoksa carinin müşterisi bağlanır.
                    var matched = await conn.QuerySingleOrDefaultAsync<CariMatchRow?>(new CommandDefinition(
                        "SELECT id, unvan, adres FROM cari_hesap WHERE id=@Id AND tenant_id=@TenantId",
                        new { Id = cariId, scope.TenantId }, tx, cancellationToken: ct));
                    if (matched is null)
                    {
                        return Rollback(tx, Invalid("Seçilen cari bulunamadı."));
                    }
                    customerName ??= matched.unvan;
                    customerId ??= await CustomerCariBridge.FindCustomerIdForCariAsync(
                        conn, tx, scope.TenantId, cariId, ct);
                }
                else if (customerId is not null)
                {
                    // With no cari selected, the active cari linked to the resolved customer is
                    // attached. If none exists, the query yields null and the check has no cari.
                    var customerCariId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                        "SELECT id FROM cari_hesap WHERE tenant_id=@TenantId AND customer_id=@CustomerId AND is_active=1",
                        new { scope.TenantId, CustomerId = customerId }, tx, cancellationToken: ct));
                    cariId = customerCariId;
                }
            }

            TableRow? table = null;
            if (request.CheckType == "Table")
            {
                // The table must belong to the same tenant and branch and must not be
                // soft-deleted. Otherwise the transaction rolls back and the request gets 400.
                table = await conn.QuerySingleOrDefaultAsync<TableRow?>(new CommandDefinition(
                    "SELECT id, name FROM restaurant_tables WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
                    new { Id = request.TableId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
                if (table is null)
                {
                    return Rollback(tx, Invalid("Masa bulunamadı."));
                }
            }

            // The id is a ULID built from the request time. The check number is allocated for the
            // business date read earlier, inside the same transaction as the insert.
            var checkId = Ulid.NewUlid(now);
            var checkNo = await NextCheckNoAsync(conn, tx, dialect, scope, businessDate, ct);
            try
            {
                // Name, phone, address, region and courier are stored as snapshots at open time,
                // and row_version starts at 1. Empty optional strings go through NormalizeOptional
                // before they are stored.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO restaurant_checks
 (id, tenant_id, branch_id, terminal_id, check_no, business_date, check_type,
  table_id, opened_by_user_id, cari_id, customer_id, customer_address_id,
  customer_name_snapshot,
  customer_phone_snapshot, delivery_address_snapshot, delivery_region_snapshot,
  delivery_courier_name, collection_method, declared_tendered_amount, guest_count, note, opened_at,
  client_request_id, row_version)
VALUES
 (@Id, @TenantId, @BranchId, @TerminalId, @CheckNo, @BusinessDate, @CheckType,
  @TableId, @UserId, @CariId, @CustomerId, @CustomerAddressId,
  @CustomerName,
  @CustomerPhone, @DeliveryAddress, @DeliveryRegion,
  @DeliveryCourierName, @CollectionMethod, @DeclaredTenderedAmount, @GuestCount, @Note, @Now, @ClientRequestId, 1)",
                    new
                    {
                        Id = checkId,
                        scope.TenantId,
                        scope.BranchId,
                        scope.TerminalId,
                        CheckNo = checkNo,
                        BusinessDate = businessDate,
                        request.CheckType,
                        TableId = NormalizeOptional(request.TableId),
                        UserId = scope.UserId,
                        CariId = cariId,
                        CustomerId = customerId,
                        CustomerAddressId = customerAddressId,
                        CustomerName = customerName,
                        CustomerPhone = customerPhone,
                        DeliveryAddress = NormalizeOptional(request.DeliveryAddress),
                        DeliveryRegion = NormalizeOptional(request.DeliveryRegion),
                        DeliveryCourierName = NormalizeOptional(request.DeliveryCourierName),
                        CollectionMethod = collectionMethod,
                        DeclaredTenderedAmount = request.DeclaredTenderedAmount,
                        GuestCount = request.GuestCount,
                        Note = NormalizeOptional(request.Note),
                        Now = now,
                        request.ClientRequestId,
                    }, tx, cancellationToken: ct));
            }
            catch (Exception ex) when (IsUniqueViolation(ex))
            {
                // Unique kısıt = masa başına tek açık adisyon; ikinci açılış denemesi 409 döner.
                return Rollback(tx, Results.Conflict(
                    new { error = "Bu masada zaten açık bir adisyon var.", code = "TABLE_ALREADY_OPEN" }));
            }

            // The CheckOpened event lands in restaurant_change_log, which ListChangesAsync pages
            // by sequence number.
            await InsertChangeLogAsync(conn, tx, scope, checkId, "RestaurantCheck", checkId, "CheckOpened", now, ct);
            if (request.CheckType == "Delivery")
            {
                // Paket adisyonu teslimat bölgesiyle açıldıysa eşleşen bölge ayarı otomatik uygulanır.
                await TryAutoApplyDeliveryZoneAsync(conn, tx, dialect, scope, checkId.ToString(),
                    NormalizeOptional(request.DeliveryRegion), now, ct);
            }
            // Table id presence was validated earlier. The pattern only binds the normalized id
            // that is passed to the session call.
            if (request.CheckType == "Table" && NormalizeOptional(request.TableId) is { } openTableId)
            {
                // Masa oturumu açılır ya da mevcut oturuma bağlanır.
                await RestaurantTableSessions.OpenOrAttachSessionAsync(conn, tx, scope, openTableId,
                    checkId.ToString(), request.GuestCount, null, now, ct);
            }
            // The detail is read inside the transaction before commit, so the 201 body includes
            // the zone and session writes made above.
            var detail = await LoadCheckDetailAsync(conn, tx, scope, checkId, ct);
            tx.Commit();
            return Results.Created($"/restaurant/checks/{checkId}", detail);
        }
        catch
        {
            // Any exception rolls back and is rethrown. The early returns above use the Rollback
            // helper instead, so each exit path ends the transaction.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Returns checks for the caller's branch, optionally filtered by type and ordered by open
    /// time, as an items list that may have amounts masked for waiters.
    /// </summary>
    private static async Task<IResult> ListOpenChecksAsync(
        string? checkType, HttpContext http, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect,
        TerminalModeService modes, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // The visibility decision is made up front but only applied after the previous-day
        // filtering.
        var amountsHidden = await WaiterAmountVisibility.ShouldHideAsync(http, user, modes, conn, scope.BranchId, ct);
        // Açık adisyonlar her zaman dahil. Teslim takibi açıksa kapalı ama teslim edilmemiş paketler de
        // listelenir: önceki iş gününün başından beri açılanlar, teslim edilemeyenler ya da hâlâ kuryede olanlar.
        var trackingEnabled = await IsDeliveryTrackingEnabledAsync(conn, dialect, scope.BranchId, ct);
        // dayStart is used twice: one day earlier it is the SQL lower bound for closed packages,
        // and in the loop below it splits current rows from previous-day rows.
        var dayStart = await CurrentBusinessDayStartAsync(conn, dialect, scope.BranchId, clock.GetUtcNow(), ct);
        // The SQL lower bound is only a coarse window that lets in too many rows, and the loop
        // narrows it. For example, a closed, undelivered package with no active dispatch that
        // opened three hours before dayStart passes the SQL window, but the loop drops it. Open
        // checks pass at any age. ClosedFrom is sent as UTC text with a +00:00 offset and
        // converted by the dialect.
        var rows = (await conn.QueryAsync(new CommandDefinition(
            $@"SELECT c.id, c.check_no AS ""checkNo"", c.check_type AS ""checkType"", c.table_id AS ""tableId"",
       {dialect.BoolAsInt("c.settled_at_order")} AS ""settledAtOrder"", c.collection_method AS ""collectionMethod"",
       c.supplement_of_check_id AS ""supplementOfCheckId"",
       -- Kanal (0458, Online/Paket PC): online platform siparişi listede ayırt edilir — kaynak + platform + platform no.
       c.order_source AS ""orderSource"", om.provider_code AS ""providerCode"",
       om.provider_display_order_id AS ""providerDisplayOrderId"",
       t.name AS ""tableName"", c.lifecycle_status AS ""lifecycleStatus"",
       c.settlement_status AS ""settlementStatus"", c.fulfillment_status AS ""fulfillmentStatus"",
       c.customer_name_snapshot AS ""customerName"", c.grand_total AS ""grandTotal"",
       c.remaining_amount AS ""remainingAmount"", c.opened_at AS ""openedAt"",
       CASE WHEN c.grand_total > 0 THEN 1 ELSE 0 END AS ""hasAmount"",
       CASE WHEN c.remaining_amount > 0 THEN 1 ELSE 0 END AS ""hasBalance"",
       c.courier_user_id AS ""courierUserId"", cu.full_name AS ""courierUserName"",
       cd.id AS ""dispatchId"", cd.courier_id AS ""dispatchCourierId"", cc.name AS ""dispatchCourierName"",
       cd.delivery_status AS ""dispatchStatus"", cd.settlement_status AS ""dispatchSettlementStatus"",
       -- currentRound (güncel posta): adisyona mutfağa gönderilmiş en yüksek batch numarası
       -- (kaç posta sipariş verildiği). 0 = henüz hiç gönderim yok. Masa ızgarasında
       -- posta rozeti için kullanılır (show_round_badges, migration 0106).
       (SELECT COALESCE(MAX(b.batch_no),0) FROM kitchen_dispatch_batches b WHERE b.check_id=c.id) AS ""currentRound""
  FROM restaurant_checks c
  LEFT JOIN restaurant_tables t ON t.id = c.table_id
  LEFT JOIN users cu ON cu.id = c.courier_user_id
  -- Güncel zimmet: aktif (Assigned/Out/Delivered) ya da iade bekleyen (Failed); Returned/Cancelled → adisyon serbest.
  LEFT JOIN courier_dispatches cd ON cd.id = (SELECT x.id FROM courier_dispatches x WHERE x.source_type='RestaurantCheck' AND x.source_id=c.id
                                               AND x.delivery_status IN ('Assigned','Out','Delivered','Failed') ORDER BY x.dispatched_at DESC LIMIT 1)
  LEFT JOIN couriers cc ON cc.id = cd.courier_id
  LEFT JOIN online_marketplace_orders om ON om.id = (SELECT y.id FROM online_marketplace_orders y WHERE y.check_id=c.id
                                                    ORDER BY y.created_at DESC LIMIT 1)
 WHERE c.tenant_id=@TenantId AND c.branch_id=@BranchId
   AND (c.lifecycle_status='Open'
        OR (@TrackingEnabled=1 AND c.lifecycle_status='Closed' AND c.settled_at_order=1
            AND c.fulfillment_status NOT IN ('Delivered','Completed','Cancelled')
            AND (c.opened_at >= {dialect.TimestampFromText("@ClosedFrom")}
                 -- Önceki iş gününden kalsa da düşmez: teslim edilemedi (iade/karar bekliyor) ya da kurye
                 -- zimmeti hâlâ açık (Assigned/Out — kuryede para/paket var). Uygulamadaki süzme de aynı kuralı uygular.
                 OR c.fulfillment_status='DeliveryFailed'
                 OR cd.delivery_status IN ('Assigned','Out'))))
   AND (@CheckType IS NULL OR c.check_type=@CheckType)
 ORDER BY c.opened_at",
            new
            {
                scope.TenantId,
                scope.BranchId,
                CheckType = NormalizeOptional(checkType),
                TrackingEnabled = trackingEnabled ? 1 : 0,
                ClosedFrom = dayStart.AddDays(-1).UtcDateTime
                    .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "+00:00",
            }, cancellationToken: ct))).ToList();

        // Geçen iş gününden kalan kapalı adisyon yalnız hâlâ açıksa ya da teslim edilemeyen/kuryedeki
        // bir paketse listede kalır; kalan her satır geçen güne ait olup olmadığıyla işaretlenir.
        var visible = new List<object>(rows.Count);
        // Rows that opened before dayStart are kept only if they are still open or the package is
        // carried over. Each kept row gets an isFromPreviousBusinessDay flag.
        foreach (var row in rows)
        {
            // Dapper's dynamic rows can be cast to a dictionary, which lets the loop read columns
            // by alias and add new keys.
            var d = (IDictionary<string, object?>)row;
            var openedAt = ParseInstant(d["openedAt"]);
            // If openedAt cannot be parsed, the row counts as current-day and is kept.
            var isFromPreviousBusinessDay = openedAt.HasValue && openedAt.Value < dayStart;
            if (!isFromPreviousBusinessDay
                || string.Equals(d["lifecycleStatus"] as string, "Open", StringComparison.Ordinal)
                || IsCarriedOverPackage(d["fulfillmentStatus"] as string, d["dispatchStatus"] as string))
            {
                d["isFromPreviousBusinessDay"] = isFromPreviousBusinessDay;
                visible.Add(row);
            }
        }

        // Garson tutar gizleme: yalnız masa adisyonlarında toplam ve kalan tutar gizlenir.
        if (amountsHidden)
        {
            // Only Table checks get their total and remaining amount nulled. All other rows get
            // amountsHidden set to false, and the hasAmount and hasBalance flags are left on every
            // row.
            foreach (dynamic element in visible)
            {
                var d = (IDictionary<string, object?>)element;
                var keepAmount = !string.Equals(d["checkType"] as string, "Table", StringComparison.Ordinal);
                d["amountsHidden"] = !keepAmount;
                if (!keepAmount)
                {
                    d["grandTotal"] = null;
                    d["remainingAmount"] = null;
                }
            }
        }
        return Results.Ok(new { items = visible });
    }

    /// <summary>
    /// This mirrors the SQL carry-over rule: a failed delivery or a dispatch still Assigned or Out
    /// keeps a previous-day closed package listed.
    /// </summary>
    private static bool IsCarriedOverPackage(string? fulfillmentStatus, string? dispatchStatus) =>
        string.Equals(fulfillmentStatus, "DeliveryFailed", StringComparison.Ordinal)
        || dispatchStatus is "Assigned" or "Out";

    // Güncel iş gününün başlangıcı: gün sonu penceresi ayarlıysa oradan, yoksa şubenin saat dilimi
    // ve iş günü kesim saatinden.
    internal static async Task<DateTimeOffset> CurrentBusinessDayStartAsync(IDbConnection conn, SqlDialect dialect, string branchId, DateTimeOffset now, CancellationToken ct)
    {
        // A configured day-end window takes priority. The branch clock is used only when
        // ResolveWindowAsync returns null.
        var window = await DayEndSettingsStore.ResolveWindowAsync(conn, null, dialect, branchId, now, ct);
        if (window is not null)
        {
            return window.CurrentStartUtc;
        }
        // The fallback computes the current day start from the branch time zone and cutoff around
        // the given instant.
        var (timeZone, cutoff) = await BranchBusinessDayClockAsync(conn, dialect, branchId, ct);
        return Drabeno.LocalCore.Domain.BusinessDay.CurrentDayStartUtc(now, timeZone, cutoff);
    }

    // Şubenin saat dilimi ve iş günü kesim saati (ayarlı değilse 00:00).
    internal static async Task<(TimeZoneInfo TimeZone, TimeOnly Cutoff)> BranchBusinessDayClockAsync(IDbConnection conn, SqlDialect dialect, string branchId, CancellationToken ct)
    {
        var timeZone = await Drabeno.LocalCore.Domain.BusinessDay.BranchTimeZoneAsync(conn, null, branchId, ct);
        var cutoffConfig = await BusinessDayCutoffEndpoints.LoadAsync(conn, null, dialect, branchId, ct);
        // The cutoff is used only when it is configured and parses exactly as HH:mm, such as
        // "05:30". A missing or unparseable value like "abc" falls back to midnight.
        var cutoff = cutoffConfig.Configured && TimeOnly.TryParseExact(cutoffConfig.CutoffTime, "HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedCutoff)
            ? parsedCutoff : TimeOnly.MinValue;
        return (timeZone, cutoff);
    }

    internal static async Task<bool> IsDeliveryTrackingEnabledAsync(IDbConnection conn, SqlDialect dialect, string branchId, CancellationToken ct)
    {
        // BoolAsInt makes the column comparable to 1 on every dialect. A missing settings row
        // gives null, so tracking counts as disabled.
        var value = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            $"SELECT {dialect.BoolAsInt("delivery_tracking_enabled")} FROM branch_restaurant_settings WHERE branch_id=@BranchId",
            new { BranchId = branchId }, cancellationToken: ct));
        return value == 1;
    }

    /// <summary>
    /// Converts a driver-returned timestamp to UTC. An unspecified DateTime and a string without an
    /// offset are both taken as UTC, while null, DBNull and any other type yield null.
    /// </summary>
    private static DateTimeOffset? ParseInstant(object? value) => value switch
    {
        null or DBNull => null,
        DateTimeOffset instant => instant.ToUniversalTime(),
        DateTime dateTime => new DateTimeOffset(dateTime.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)
            : dateTime.ToUniversalTime()),
        string text when DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var parsed) => parsed.ToUniversalTime(),
        _ => null,
    };

    /// <summary>
    /// Reads outside any transaction, with the caller's scope limiting which check can be found.
    /// </summary>
    private static async Task<IResult> GetCheckAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        object? detail = await LoadCheckDetailAsync(conn, null, scope, id, ct);
        // Bilinmeyen/erişilemeyen adisyon → 404.
        return detail is null ? NotFound() : Results.Ok(detail);
    }

    /// <summary>
    /// Pages the branch change feed. A client passes the last sequenceId it saw, where 0 starts
    /// from the beginning, and gets an empty items list once it has caught up.
    /// </summary>
    private static async Task<IResult> ListChangesAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct, long afterSequence = 0)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Adisyon değişiklik akışı: verilen sıra numarasından sonraki en fazla 500 kayıt.
        var rows = await conn.QueryAsync(
            new CommandDefinition(
                @"SELECT sequence_id AS ""sequenceId"", check_id AS ""checkId"", entity_type AS ""entityType"",
       entity_id AS ""entityId"", event_type AS ""eventType"", changed_at AS ""changedAt""
  FROM restaurant_change_log
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND sequence_id > @AfterSequence
 ORDER BY sequence_id
 LIMIT 500",
                new { scope.TenantId, scope.BranchId, AfterSequence = afterSequence }, cancellationToken: ct));
        // The feed returns at most 500 rows per call in ascending order, so the last row's
        // sequenceId is the cursor for the next request.
        return Results.Ok(new { items = rows });
    }
}
