/*
 * Prices a QR web-order cart for the session's tenant and branch. It loads the requested products,
 * their sold-out state and the happy-hour rules active at the restaurant's local time, then checks
 * and prices each line in turn. Problems are collected as issues instead of thrown, so a quote can
 * return priced lines and issues together. Free-text note terms are first matched to the product's
 * modifier option names, and unmatched terms become a kitchen note. An optional delivery zone then
 * adds its fee and minimum-order check, and the result carries a SHA-256 digest of the priced
 * lines and fee.
 */
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Sales;
using Drabeno.Primitives;
using Drabeno.Sync.Contracts;

namespace Drabeno.LocalCore.Ordering;

/// <summary>
/// QR Web Sipariş — sepet TEKLİFİ: ürünler, seçenekler, mutlu saat fiyatı
/// ve teslimat ücreti hesaplanır; para MoneyMinor'da; tenant+branch seansta.
/// </summary>
public sealed class CartQuoteService
{
    /// <summary>
    /// Lines past this count are never priced; the ORDER_TOO_LARGE issue is added, but the first 30
    /// lines are still quoted.
    /// </summary>
    public const int MaxLines = 30;
    /// <summary>
    /// Quantities are scaled values passed straight to QuantityScaled; anything above this bound is
    /// reported as INVALID_QUANTITY.
    /// </summary>
    public const long MaxQuantityScaled = 99000L;
    /// <summary>
    /// A longer joined note is cut to this length rather than rejected.
    /// </summary>
    public const int MaxNoteLength = 200;

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;

    public CartQuoteService(IDbConnectionFactory factory, SqlDialect dialect,
        TimeProvider clock)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
    }

    public async Task<CartQuote> QuoteAsync(AuthenticatedScope scope,
        IReadOnlyList<QuoteLineRequest> lines, string? deliveryZoneId,
        CancellationToken ct)
    {
        // The connection is opened here with no transaction and disposed once the awaited quote
        // finishes.
        using var conn = _factory.Create();
        conn.Open();
        return await QuoteAsync(conn, null, scope, lines, deliveryZoneId, ct);
    }

    /// <summary>
    /// Teklifi verilen bağlantı ve (varsa) <paramref name="tx"/> içinde hesaplar.
    /// </summary>
    public async Task<CartQuote> QuoteAsync(System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        AuthenticatedScope scope, IReadOnlyList<QuoteLineRequest> lines,
        string? deliveryZoneId, CancellationToken ct)
    {
        // One timestamp feeds both the sold-out check and the happy-hour lookup, so both judge the
        // same instant.
        var now = _clock.GetUtcNow();
        var issues = new List<QuoteIssue>();
        // An empty cart is not returned early; it yields no lines, a zero items total and
        // CART_EMPTY, and the zone check still runs.
        if (lines.Count == 0)
            issues.Add(new QuoteIssue("CART_EMPTY", "Sepet boş.", null, null));
        if (lines.Count > MaxLines)
            issues.Add(new QuoteIssue("ORDER_TOO_LARGE",
                "Sipariş çok büyük; lütfen restoranı arayın.", null, null));
        // Duplicate product ids are loaded once, but duplicate request lines are still priced
        // separately.
        var ids = lines.Select(l => l.ProductId).Distinct(StringComparer.Ordinal)
            .ToArray();
        var rows = await OrderingCatalog.LoadProductsAsync(conn, tx,
            scope.TenantId, scope.BranchId, ids, ct);
        var products = rows.ToDictionary(p => p.id, StringComparer.Ordinal);
        // tükenen kalemler — ProductAvailability.SoldOutAsync üstünden
        var soldOut = await ProductAvailability.SoldOutAsync(conn, tx, _dialect,
            scope.TenantId, ids, now, ct);
        // Mutlu Saat: restoranın YEREL saat dilimine göre etkin kurallar
        var happyRules = HappyHourPricing.ActiveAt(
            await HappyHourPricing.LoadRulesAsync(conn, tx, scope.TenantId,
                scope.BranchId, ct),
            HappyHourPricing.ToLocal(now, _clock.LocalTimeZone));
        var quoted = new List<QuoteLine>();
        // The index i is the request position, stored in each issue and quoted line so the client
        // can map results back.
        for (var i = 0; i < lines.Count && i < MaxLines; i++)
        {
            var req = lines[i];
            if (!products.TryGetValue(req.ProductId, out var p))
            {
                issues.Add(new QuoteIssue("PRODUCT_NOT_FOUND",
                    "Ürün satışta değil.", i, req.ProductId));
                continue;
            }
            // Checks run in a fixed order (missing, sold out, weight, quantity, modifiers,
            // negative price) and the first failure is the only issue for that line.
            if (soldOut.ContainsKey(p.id))
            {
                issues.Add(new QuoteIssue("PRODUCT_SOLD_OUT",
                    ProductAvailability.SoldOutMessage(p.name), i, p.id));
                continue;
            }
            // KASAP: ağırlıklı ürün → kilo zorunlu; adet ürünü → kilo geçersiz
            if (p.IsMeasured && !req.WeightGiven)
            {
                issues.Add(new QuoteIssue("WEIGHT_REQUIRED",
                    $"'{p.name}' kilo ile satılıyor; ne kadar istersiniz?", i, p.id));
                continue;
            }
            // A weight sent for a per-piece product gets its own message asking for a count
            // instead of the generic invalid-quantity text.
            if (req.Quantity <= 0 || req.Quantity > MaxQuantityScaled
                || !QrSelfOrderLimits.IsValidQuantity(p.unit, req.Quantity)
                || (req.WeightGiven && !p.IsMeasured))
            {
                issues.Add(new QuoteIssue("INVALID_QUANTITY",
                    req.WeightGiven && !p.IsMeasured
                        ? $"'{p.name}' adet ile satılıyor; kaç adet istersiniz?"
                        : $"'{p.name}' için miktar geçersiz.", i, p.id));
                continue;
            }
            // serbest not terimleri seçenek adlarıyla eşleştirilir;
            // kalanlar mutfak notu olur
            var (optionIds, noteParts) =
                await MapNoteTermsAsync(conn, tx, scope, p.id,
                    req.ModifierOptionIds, req.NoteTerms, ct);
            // Option ids here include both the explicit ones and any matched from note terms.
            var mod = await ModifierPricing.ResolveAsync(conn, tx, scope, p.id,
                optionIds, ct);
            if (mod.IsError)
            {
                issues.Add(new QuoteIssue(mod.ErrorCode,
                    $"{p.name}: {mod.ErrorMessage}", i, p.id));
                continue;
            }
            // Example: base 1000 with a modifier delta of -1200 gives -200, so the line is
            // rejected before happy-hour pricing.
            if (p.EffectivePrice + mod.Delta < 0)
            {
                issues.Add(new QuoteIssue("MODIFIER_NEGATIVE_PRICE",
                    "Seçenek toplamı ürünü negatif fiyata düşüremez.", i, p.id));
                continue;
            }
            // The rule is chosen by product id and category id from the rules already filtered to
            // the current local time.
            var happy = HappyHourPricing.BestFor(happyRules, p.id,
                p.category_id);
            // para MoneyMinor'da; satır tutarı RestaurantLineMoney ile
            var unitTotal = new MoneyMinor(
                HappyHourPricing.UnitPrice(p.EffectivePrice, mod.Delta, happy));
            // Net, tax and gross come from the unit total times the scaled quantity under the
            // product's VAT rate and tax mode.
            var (net, tax, gross) = RestaurantLineMoney.Compute(
                unitTotal, new QuantityScaled(req.Quantity),
                new VatRateBp((int)p.vat_rate_bp), p.tax_mode);
            // Unmatched terms are joined with ", ", so terms a and b become "a, b"; no terms give
            // a null note.
            var quoteKeyPartsJoined = noteParts.Count == 0 ? null
                : string.Join(", ", noteParts);
            if (quoteKeyPartsJoined != null
                && quoteKeyPartsJoined.Length > MaxNoteLength)
                quoteKeyPartsJoined = quoteKeyPartsJoined[..MaxNoteLength];
            quoted.Add(new QuoteLine(i, p.id, p.name, req.Quantity, p.unit,
                CustomerFacingPrice.ForOneUnit(unitTotal.Minor,
                    p.vat_rate_bp, p.tax_mode),
                net.Minor,
                tax.Minor,
                gross.Minor,
                mod.Options.Select(o =>
                    new QuoteModifier(o.OptionId, o.Name, o.PriceDelta)).ToList(),
                quoteKeyPartsJoined,
                happy?.RuleId));
        }
        // Only priced lines count toward the total; rejected lines add nothing.
        var itemsTotal = quoted.Sum(l => l.LineTotal);
        // Teslimat ücreti — bölge tenant+şube kapsamında okunur
        var fee = 0L;
        long? minOrder = null;
        // A null or blank zone id means no delivery: fee stays 0 and minOrder stays null.
        if (!string.IsNullOrWhiteSpace(deliveryZoneId))
        {
            var z = await conn.QuerySingleOrDefaultAsync<ZoneRow>(
                new CommandDefinition(
                    "SELECT fee, min_order_amount, is_active FROM " +
                    "restaurant_delivery_zones WHERE id=@Id AND " +
                    "tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
                    new { Id = deliveryZoneId, scope.TenantId, scope.BranchId },
                    tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            // A missing or inactive zone adds an issue and leaves the fee at 0.
            if (z is null || z.is_active == 0)
                issues.Add(new QuoteIssue("DELIVERY_ZONE_INVALID",
                    "Bu bölgeye teslimat yapılmıyor.", null, null));
            else
            {
                fee = z.fee;
                minOrder = z.min_order_amount;
                // Example: a minimum of 15000 against an items total of 12000 adds
                // MIN_ORDER_NOT_MET showing "150,00 TL".
                if (minOrder is { } m && itemsTotal < m)
                    issues.Add(new QuoteIssue("MIN_ORDER_NOT_MET",
                        $"Bu bölge için en az sipariş tutarı {Money(m)}.", null, null));
            }
        }
        // The grand total is items plus fee; the digest covers priced lines and fee but not issues
        // or the minimum.
        return new CartQuote(quoted, itemsTotal, fee, itemsTotal + fee,
            minOrder, issues, Hash(quoted, fee));
    }

    /// <summary>
    /// Serbest not terimleri: ürüne açık gruptaki seçenek adıyla eşleşen
    /// term → seçenek eklenir; kalanı = saf mutfak notu.
    /// </summary>
    private static async Task<(List<string> OptionIds, List<string> Notes)>
        MapNoteTermsAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        AuthenticatedScope scope, string productId,
        IReadOnlyList<string> explicitOptionIds, IReadOnlyList<string> noteTerms,
        CancellationToken ct)
    {
        // Explicit option ids keep their order, and matched ids are appended after them.
        var optionIds = (explicitOptionIds ?? Array.Empty<string>()).ToList();
        var notes = new List<string>();
        var terms = (noteTerms ?? Array.Empty<string>())
            .Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim())
            .ToList();
        // Without usable terms the database is not touched.
        if (terms.Count == 0)
            return (optionIds, notes);
        var groupIds = await ModifierResolver.EffectiveGroupIdsAsync(conn, tx,
            scope, productId, ct);
        // When the product has no effective modifier groups, no query runs and every term becomes
        // a note.
        var options = groupIds.Count == 0
            ? new List<OptionNameRow>()
            : await SafeListQuery.QueryListSafeAsync<OptionNameRow>(conn,
                new CommandDefinition(
                    "SELECT o.id, o.name FROM restaurant_modifier_options o\r\n" +
                    " WHERE o.group_id IN @GroupIds AND o.tenant_id=@TenantId AND o.is_active=@Active AND o.deleted_at IS NULL",
                    new
                    {
                        GroupIds = groupIds,
                        scope.TenantId,
                        Active = true
                    },
                    tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Option names are normalized once so each term compares against the same normalized form.
        var catalog = options.Select(o => (o.id, name: TurkishText.Normalize(o.name)))
            .ToList();
        foreach (var term in terms)
        {
            var key = TurkishText.Normalize(term);
            // The first option in query order wins; keys shorter than 5 characters must match
            // exactly, longer ones may differ by one edit.
            var hit = catalog.FirstOrDefault(o => o.name == key
                // yeterince uzun terimde tek harflik yazım farkı kabul edilir
                || key.Length >= 5 && TurkishText.Distance(o.name, key, 1) <= 1);
            // A term matching an option already selected is dropped, neither added again nor kept
            // as a note.
            if (hit.id != null && !optionIds.Contains(hit.id, StringComparer.Ordinal))
                optionIds.Add(hit.id);
            else if (hit.id == null)
                notes.Add(term);
        }
        return (optionIds, notes);
    }

    /// <summary>SHA-256 teklif özeti.</summary>
    private static string Hash(IReadOnlyList<QuoteLine> lines, long fee)
    {
        // Each line contributes productId|quantity|lineTotal|option:delta,...|note; in request
        // order, so the same lines in a different order give a different digest.
        var sb = new StringBuilder();
        foreach (var l in lines)
        {
            sb.Append(l.ProductId).Append('|').Append(l.Quantity).Append('|')
              .Append(l.LineTotal).Append('|')
              .Append(string.Join(',',
                  l.Modifiers.Select(m => $"{m.OptionId}:{m.UnitPriceDelta}")))
              .Append('|').Append(l.Note).Append(';');
        }
        // The fee is appended last, so changing only the zone fee changes the digest.
        sb.Append("fee=").Append(fee);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Example: 12345 minor units format as "123,45 TL" under Turkish number formatting.
    /// </summary>
    private static string Money(long minor) =>
        string.Format(
            System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),
            "{0:N2} TL", minor / 100m);

    /// <summary>
    /// is_active is read as a number, and 0 marks the zone as not delivering.
    /// </summary>
    private sealed record ZoneRow(long fee, long? min_order_amount, long is_active);
    private sealed record OptionNameRow(string id, string name);
}
