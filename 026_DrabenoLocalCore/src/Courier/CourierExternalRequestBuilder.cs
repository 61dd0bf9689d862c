/*
 * Builds the request body for an external courier company from one external job by reading,
 * through Dapper on the given connection, its dispatch, branch, source order, order lines and
 * payment expectations. The dispatch's source type picks the source tables. Restaurant checks also
 * read delivery-fee adjustments and the newest online marketplace row, which supply the channel
 * and coordinates; retail packages read only the order and its lines. Any missing essential data
 * returns a BuildResult holding an error and no body. Otherwise an anonymous object is returned,
 * with strings trimmed and capped by one shared helper.
 */
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Courier;

/// <summary>
/// Bir dış firma işinin (ExternalJobRow) o anki zimmet/kaynak/ödeme/konum bilgisinden kurye firmasına
/// gidecek gövdeyi TEK yerde kurar. Sessiz minimum üretmez: temel alanlar eksikse hata döner.
/// </summary>
public static class CourierExternalRequestBuilder
{
    /// <summary>
    /// Only two shapes are produced here: Fail gives a null Body with a message, and success gives
    /// a Body with a null Error.
    /// </summary>
    public sealed record BuildResult(object? Body, string? Error)
    {
        public static BuildResult Fail(string error) => new(null, error);
    }

    /// <param name="posDispatchRef">Kurye firmasına externalRef olarak iletilen dispatch referansı.
    ///  Sipariş no boşsa son 6 karakteri firma referansı olarak kullanılır.</param>
    public static async Task<BuildResult> BuildAsync(System.Data.IDbConnection conn, SqlDialect dialect, ExternalJobRow job, string? posDispatchRef, CancellationToken ct)
    {
        // 1) Zimmet — tek doğruluk kaynağı. Tenant filtresi: sahiplik garantisi.
        var dispatch = await conn.QuerySingleOrDefaultAsync<DispatchInfo>(
            new CommandDefinition($"SELECT source_type AS SourceType, source_id AS SourceId, amount_due AS AmountDue, {dialect.TimestampAsText("promised_at")} AS PromisedAt\r\n  FROM courier_dispatches WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = job.DispatchId, TenantId = job.TenantId }, cancellationToken: ct));
        // The lookup also matches tenant_id, so a dispatch that belongs to another tenant fails
        // the same way as one that does not exist.
        if (dispatch is null) return BuildResult.Fail("Zimmet bulunamadı.");

        // 2) Çıkış — işletme bilgisi (adres yoksa işletme adına düşülür).
        var branch = await conn.QuerySingleOrDefaultAsync<BranchInfo>(
            new CommandDefinition("SELECT name AS Name, address AS Address, phone AS Phone FROM branches WHERE id=@Id", new { Id = job.BranchId }, cancellationToken: ct));

        // 3) Sipariş kaynağı — türüne göre.
        SourceInfo? source = null;
        var items = new List<ItemInfo>();
        // Only the restaurant-check branch changes discount, merchant and merchantCoords, so for
        // retail packages all three stay null.
        long totalGoods = 0; long? discount = null; string? merchant = null;
        object? merchantCoords = null;
        switch (dispatch.SourceType)
        {
            case "RestaurantCheck":
                source = await conn.QuerySingleOrDefaultAsync<SourceInfo>(
                    new CommandDefinition("SELECT check_no AS OrderRef, customer_name_snapshot AS CustomerName, customer_phone_snapshot AS CustomerPhone,\r\n       delivery_address_snapshot AS Address, delivery_region_snapshot AS Region,\r\n       delivery_description_snapshot AS Instructions, delivery_note AS Note,\r\n       grand_total AS GrandTotal, order_source AS OrderSource\r\n  FROM restaurant_checks WHERE id=@Id AND tenant_id=@TenantId",
                        new { Id = dispatch.SourceId, TenantId = job.TenantId }, cancellationToken: ct));
                // Voided lines are skipped and the rest keep line_no order. These lines are read
                // even when the check was not found, but in that case the source check below fails
                // anyway.
                items = (await conn.QueryAsync<ItemInfo>(
                    new CommandDefinition("SELECT product_name AS Name, quantity AS QuantityMilli FROM restaurant_check_lines WHERE check_id=@Id AND is_voided=0 ORDER BY line_no",
                        new { Id = dispatch.SourceId }, cancellationToken: ct))).ToList();
                if (source is not null)
                {
                    var fee = await conn.QuerySingleAsync<FeeInfo>(
                        new CommandDefinition($"SELECT {dialect.AsLong("COUNT(*)")} AS Count, {dialect.AsLong("COALESCE(SUM(amount),0)")} AS Amount\r\n  FROM restaurant_check_adjustments\r\n WHERE check_id=@Id AND cancelled_at IS NULL AND adjustment_type='DeliveryFee'",
                            new { Id = dispatch.SourceId }, cancellationToken: ct));
                    // Discount is set whenever at least one uncancelled DeliveryFee adjustment
                    // exists, even if the amounts sum to 0. With no such row it stays null rather
                    // than 0.
                    if (fee.Count > 0) discount = fee.Amount;
                    // For example, GrandTotal 12000 with fees 2000 gives 10000. If the fees were
                    // 15000, the result -3000 falls back to 12000, while indirim still reports
                    // 15000.
                    totalGoods = source.GrandTotal - (discount ?? 0); if (totalGoods < 0) totalGoods = source.GrandTotal;
                    // Online pazaryeri kaydı varsa kanal ve teslimat koordinatı oradan alınır.
                    var onlineRow = await conn.QueryFirstOrDefaultAsync<OnlineInfo>(
                        new CommandDefinition("SELECT provider_code AS ProviderCode, delivery_lat AS Lat, delivery_lng AS Lng\r\n  FROM online_marketplace_orders WHERE check_id=@Id AND tenant_id=@TenantId\r\n ORDER BY created_at DESC",
                            new { Id = dispatch.SourceId, TenantId = job.TenantId }, cancellationToken: ct));
                    // A non-blank marketplace provider code wins and is capped at 50 characters
                    // and lower-cased. Otherwise OrderSource is mapped to a channel name, and any
                    // unmapped value yields null.
                    merchant = (onlineRow is { ProviderCode: not null and var pc } && !string.IsNullOrWhiteSpace(pc))
                        ? Trim(pc, 50)!.ToLowerInvariant()
                        : source.OrderSource switch { "Phone" or "CallerId" => "telefon", "QR" => "qr", "POS" => "pos", "Online" => "web", _ => null };
                    // Coordinates come only from the newest marketplace row. Without such a row,
                    // both values are null and no coordinates are sent.
                    merchantCoords = ToCoordinates(onlineRow?.Lat, onlineRow?.Lng);
                }
                break;
            case "RetailPackage":
                // The order reference is built in SQL as "PKT-" plus the id's last six characters.
                // Region, instructions and channel are empty strings, and the later join drops
                // them.
                source = await conn.QuerySingleOrDefaultAsync<SourceInfo>(
                    new CommandDefinition("SELECT 'PKT-' || SUBSTR(id, LENGTH(id) - 5) AS OrderRef, customer_name_snapshot AS CustomerName, customer_phone_snapshot AS CustomerPhone,\r\n       delivery_address_snapshot AS Address, '' AS Region, '' AS Instructions, note AS Note,\r\n       grand_total AS GrandTotal, '' AS OrderSource\r\n  FROM retail_package_orders WHERE id=@Id AND tenant_id=@TenantId",
                        new { Id = dispatch.SourceId, TenantId = job.TenantId }, cancellationToken: ct));
                items = (await conn.QueryAsync<ItemInfo>(
                    new CommandDefinition("SELECT product_name AS Name, quantity AS QuantityMilli FROM retail_package_order_lines WHERE package_order_id=@Id ORDER BY line_no",
                        new { Id = dispatch.SourceId }, cancellationToken: ct))).ToList();
                totalGoods = source?.GrandTotal ?? 0;
                break;
            default:
                // Any other source type stops here, before payment expectations are read.
                return BuildResult.Fail("Bu kaynak türü kurye firmasına verilemez.");
        }
        if (source is null) return BuildResult.Fail("Kaynak sipariş bulunamadı.");
        // The delivery address is the only customer field that must be present; name and phone
        // have fallbacks or may be null.
        if (string.IsNullOrWhiteSpace(source.Address)) return BuildResult.Fail("Teslimat adresi yok.");

        // 4) Ödeme beklentisi — dispatch'e bağlı.
        var expectations = (await conn.QueryAsync<ExpectationInfo>(
            new CommandDefinition("SELECT payment_method AS Method, expected_amount AS Amount FROM courier_dispatch_payment_expectations WHERE dispatch_id=@Id",
                new { Id = job.DispatchId }, cancellationToken: ct))).ToList();
        // Methods are matched exactly against "CASH" and "CARD", and each is summed over all of
        // its rows. Any other method is ignored.
        var cash = expectations.Where(e => e.Method == "CASH").Sum(e => e.Amount);
        var card = expectations.Where(e => e.Method == "CARD").Sum(e => e.Amount);
        // Beklenti kuralı: cash>0→CASH, else card>0→CARD, else PREPAID.
        var paymentMethod = cash > 0 ? "CASH" : card > 0 ? "CARD" : "PREPAID";
        // The amount is the sum of both methods. For example, CASH 5000 and CARD 3000 give CASH
        // with 8000, CARD 3000 alone gives CARD with 3000, and no positive amount gives PREPAID
        // with a null amount.
        var paymentAmount = paymentMethod == "PREPAID" ? (long?)null : cash + card;

        // Söz verilen saat: geçerli tarih varsa verilir.
        string? promisedAtIso = null;
        // The timestamp is read as text. A value without an offset is taken as UTC, and a parsed
        // value is converted to UTC and written in round-trip "O" form. Blank or unparseable text
        // leaves the promised time null.
        if (!string.IsNullOrWhiteSpace(dispatch.PromisedAt) &&
            DateTimeOffset.TryParse(dispatch.PromisedAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var pa))
            promisedAtIso = pa.ToString("O", CultureInfo.InvariantCulture);

        var customerAddress = Trim(source.Address, 300);
        // Blank parts are dropped before joining with " · ". When both parts are blank the empty
        // result becomes null through Trim.
        var customerInstructions = Trim(string.Join(" · ", new[] { source.Region, source.Instructions }.Where(s => !string.IsNullOrWhiteSpace(s))), 500);

        // Alıcı koordinatı varsa adres objesine eklenir; yoksa yalnız adres ve tarif gider.
        object customer = merchantCoords is null
            ? new { address = customerAddress, instructions = customerInstructions }
            : new { address = customerAddress, instructions = customerInstructions, coordinates = merchantCoords };

        // 5) Gövde.
        object body = new
        {
            companyName = job.CompanyCode,
            externalRef = posDispatchRef,
            firmaReferansı = Trim(source.OrderRef, 50) ?? posDispatchRef![^6..], // POS sipariş no (OrderRef boşsa dispatchRef'in son 6'sı)
            siparisKanali = merchant,
            toplam = totalGoods,
            indirim = discount,
            teslimZamani = promisedAtIso,
            sube = new { adi = Trim(branch?.Name, 200) ?? "İşletme", telefon = Trim(branch?.Phone, 40),
                          adres = new { address = Trim(branch?.Address, 300) ?? (Trim(branch?.Name, 300) ?? "-") } },
            musteri = new { adi = Trim(source.CustomerName, 200) ?? "Müşteri", telefon = Trim(source.CustomerPhone, 40),
                            adres = customer },
            odeme = new { yontem = paymentMethod, tutar = paymentAmount, para = "TRY" },
            kalemler = items.Count == 0 ? null :
                items.Take(200).Select(i => new { adi = Trim(i.Name, 200) ?? "-", kaldirilasiMiktar = Math.Max(1, i.QuantityMilli) }).ToList(),
            siparisNotu = Trim(source.Note, 500),
        };
        // Defaults in the body: the branch name falls back to "İşletme", the branch address to the
        // name and then "-", and the customer name to "Müşteri". Items are capped at 200, each
        // quantity is at least 1, and an empty list becomes null. When OrderRef is blank, the
        // reference uses the last six characters of posDispatchRef, which must then be non-null
        // and at least six characters long.
        return new BuildResult(body, null);
    }

    // Koordinat 6 ondalık sabit tamsayı; aralık dışı, NaN ve 0,0 ("bilinmiyor") geçersiz.
    private static object? ToCoordinates(double? lat, double? lng)
    {
        // Missing, NaN or out-of-range values, including infinities, make the whole pair invalid.
        if (lat is not double la || lng is not double ln || double.IsNaN(la) || double.IsNaN(ln)
            || la < -90 || la > 90 || ln < -180 || ln > 180) return null;
        // The pair 0,0 is treated as unknown, but a zero in only one axis is kept.
        if (la == 0 && ln == 0) return null;
        // Values are scaled by one million and rounded, so 41.0082 becomes 41008200 and -28.97
        // becomes -28970000.
        return new
        {
            lat = (long)Math.Round(la * 1_000_000),
            lng = (long)Math.Round(ln * 1_000_000),
        };
    }

    /// <summary>
    /// Returns null for null or whitespace-only input. Otherwise the value is trimmed and cut to at
    /// most max UTF-16 characters; for example, "  Ada  " with max 2 gives "Ad".
    /// </summary>
    private static string? Trim(string? v, int max)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        var t = v.Trim();
        return t.Length <= max ? t : t[..max];
    }

    // Dapper ile okunan satırlar.
    private sealed record DispatchInfo(string SourceType, string SourceId, long AmountDue, string? PromisedAt);
    private sealed record BranchInfo(string? Name, string? Address, string? Phone);
    /// <summary>
    /// GrandTotal is non-nullable and is the base for the goods total. OrderRef, Region and the
    /// other text fields may be null or empty.
    /// </summary>
    private sealed record SourceInfo(string? OrderRef, string? CustomerName, string? CustomerPhone, string? Address, string? Region, string? Instructions, string? Note, long GrandTotal, string? OrderSource);
    /// <summary>
    /// Both columns are cast through the dialect's AsLong. Because of COALESCE, Amount is 0 rather
    /// than null when no rows match.
    /// </summary>
    private sealed record FeeInfo(long Count, long Amount);
    private sealed record OnlineInfo(string? ProviderCode, double? Lat, double? Lng);
    /// <summary>
    /// QuantityMilli is read straight from the quantity column and is raised to at least 1 when the
    /// body is built.
    /// </summary>
    private sealed record ItemInfo(string? Name, long QuantityMilli);
    /// <summary>
    /// Method holds the raw payment_method text that the CASH and CARD filters compare against.
    /// </summary>
    private sealed record ExpectationInfo(string Method, long Amount);
}
