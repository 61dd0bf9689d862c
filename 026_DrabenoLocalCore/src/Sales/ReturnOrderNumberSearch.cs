/*
 * Turns a return-screen order-number query into a SQL condition over sales alias s, and loads the
 * order numbers attached to a set of sales. BuildSaleFilter normalizes the query first. It then
 * either matches one slip label exclusively, or ORs subqueries over restaurant checks, fiscal
 * transactions, online orders and retail package orders. Values are registered in the caller's
 * DynamicParameters, but the fragments also use @TenantId and @BranchId, which the caller must
 * add. RestaurantSlipCode and RetailSlipCode build labels that the search recognizes, and
 * LoadNumbersAsync derives package numbers with the same short-number rule.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// İade ekranı «sipariş no» aramasını satışın sipariş numaraları üzerinden çözümler:
/// restoran adisyon etiketi (PK + yyMMdd + adisyon no), paket etiketi (PR + paket kısa no),
/// adisyon no, e-Fiş No, online sipariş no ve paket kısa no.
///
/// Değerlendirme sırası:
/// 1. PK + 6 rakam + 4-6 rakam → yalnız adisyon
/// 2. PR + 6 Crockford karakteri → yalnız paket
/// 3. Aksi halde eşleşen tüm aramalar OR ile birleştirilir: 1-6 rakam → adisyon no (D4 biçimi);
///    e-Fiş No (rakamsa baştaki sıfırlar yok sayılır, değilse 3+ karakterde tam eşleşme);
///    2+ karakter → online sipariş no tam eşleşmesi (kısmi aramada 3+ karakterle LIKE %…%);
///    6 Crockford karakteri → paket kısa no.
/// <c>FiscalOnly</c> kapsamında yalnız e-Fiş araması yapılır, <c>None</c> kapsamında hiç arama yapılmaz.
/// </summary>
internal static partial class ReturnOrderNumberSearch
{
    /// <summary>Restoran adisyon etiketinin öneki.</summary>
    internal const string RestaurantSlipPrefix = "PK";

    /// <summary>Paket etiketinin öneki.</summary>
    internal const string RetailSlipPrefix = "PR";

    /// <summary>Paket kısa numarasının uzunluğu (paket kimliğinin son karakterleri).</summary>
    private const int RetailShortNoLength = 6;

    /// <summary>
    /// Keeps the last six characters as the short number, and returns ids of six or fewer
    /// characters whole; case is kept here and only RetailSlipCode uppercases it.
    /// </summary>
    internal static string RetailShortNo(string packageOrderId) =>
        packageOrderId.Length <= RetailShortNoLength
            ? packageOrderId
            : packageOrderId[^RetailShortNoLength..];

    /// <summary>
    /// Group 1 is a yyMMdd date and group 2 a 4-6 digit check number; the pattern is anchored, so
    /// the whole normalized query must match.
    /// </summary>
    [GeneratedRegex("^PK([0-9]{6})([0-9]{4,6})$", RegexOptions.CultureInvariant)]
    private static partial Regex RestaurantSlipRegex();

    /// <summary>
    /// The character class leaves out I, L, O and U, so queries containing them are never retail
    /// slips; lowercase input still matches because Normalize uppercases first.
    /// </summary>
    [GeneratedRegex("^PR([0-9A-HJKMNP-TV-Z]{6})$", RegexOptions.CultureInvariant)]
    private static partial Regex RetailSlipRegex();

    [GeneratedRegex("^[0-9A-HJKMNP-TV-Z]{6}$", RegexOptions.CultureInvariant)]
    private static partial Regex RetailShortNoRegex();

    [GeneratedRegex("^[0-9]+$", RegexOptions.CultureInvariant)]
    private static partial Regex DigitsRegex();

    /// <summary>
    /// Returns null instead of throwing; a yyyy-MM-dd business date and check "0042" give PK, the
    /// six yyMMdd digits, then 0042, twelve characters in all.
    /// </summary>
    internal static string? RestaurantSlipCode(string businessDate, string checkNo)
    {
        if (string.IsNullOrWhiteSpace(businessDate) || businessDate.Length < 10 ||
            string.IsNullOrWhiteSpace(checkNo))
            return null;
        if (!DateOnly.TryParseExact(businessDate[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date))
            return null;
        var no = checkNo.Trim();
        // Only four-digit check numbers get a label, although the search pattern accepts 4-6
        // digits after the date.
        if (no.Length != 4 || !DigitsRegex().IsMatch(no))
            return null;
        return RestaurantSlipPrefix + date.ToString("yyMMdd", CultureInfo.InvariantCulture) + no;
    }

    internal static string RetailSlipCode(string packageOrderId) =>
        RetailSlipPrefix + RetailShortNo(packageOrderId).ToUpperInvariant();

    /// <summary>
    /// True only for the two exclusive label forms; plain numbers and bare short numbers return
    /// false.
    /// </summary>
    internal static bool IsSlipCode(string? query)
    {
        var q = Normalize(query);
        return q.Length > 0 && (RestaurantSlipRegex().IsMatch(q) || RetailSlipRegex().IsMatch(q));
    }

    /// <summary>
    /// Uppercases before any prefix or pattern test and drops one leading '#' with the spaces
    /// around it, so " # pk…" becomes "PK…".
    /// </summary>
    internal static string Normalize(string? query)
    {
        var q = (query ?? string.Empty).Trim().ToUpperInvariant();
        return q.StartsWith('#') ? q[1..].Trim() : q;
    }

    /// <summary>
    /// Returns null when no search applies; parameter names are fixed, so each call needs its own
    /// DynamicParameters.
    /// </summary>
    internal static string? BuildSaleFilter(string? query, SqlDialect dialect, DynamicParameters parameters,
        bool partial, ReturnOrderNumberScope numbers = ReturnOrderNumberScope.All)
    {
        var q = Normalize(query);
        if (q.Length == 0 || numbers == ReturnOrderNumberScope.None)
            return null;

        // Slip patterns are skipped here, so a PK label is searched only as fiscal receipt text.
        if (numbers == ReturnOrderNumberScope.FiscalOnly)
        {
            var fiscalOnly = FiscalPart(q, parameters);
            return fiscalOnly is null ? null : $"({fiscalOnly})";
        }

        var slip = RestaurantSlipRegex().Match(q);
        if (slip.Success)
        {
            // The pattern accepts any six digits; an impossible date such as month 13 makes the
            // whole search return null instead of falling through to the general search.
            if (!DateOnly.TryParseExact(slip.Groups[1].Value, "yyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date))
                return null;
            // The date is sent as yyyy-MM-dd text for the dialect to convert; the check number
            // stays exactly as typed, so five- or six-digit values are compared verbatim.
            parameters.Add("OrdSlipDate", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            parameters.Add("OrdSlipCheckNo", slip.Groups[2].Value);
            return $"({CheckSales("c.check_no=@OrdSlipCheckNo AND c.business_date=" + dialect.DateFromText("@OrdSlipDate"))})";
        }

        var retail = RetailSlipRegex().Match(q);
        if (retail.Success)
        {
            // The leading % turns LIKE into an ends-with test on the package id, matching
            // RetailShortNo.
            parameters.Add("OrdRetailSuffix", "%" + retail.Groups[1].Value);
            return $"({RetailSales()})";
        }

        var parts = new List<string>();
        var isDigits = DigitsRegex().IsMatch(q);
        // NumberStyles.None rejects signs, and zero is excluded; "42" becomes "0042" through D4,
        // while "123456" stays as it is.
        if (isDigits && q.Length <= 6 && int.TryParse(q, NumberStyles.None, CultureInfo.InvariantCulture, out var checkNo) && checkNo > 0)
        {
            parameters.Add("OrdCheckNo", checkNo.ToString("D4", CultureInfo.InvariantCulture));
            parts.Add(CheckSales("c.check_no=@OrdCheckNo"));
        }
        var fiscal = FiscalPart(q, parameters);
        if (fiscal is not null) parts.Add(fiscal);
        // Single-character queries never search online orders; q is already uppercased, so UPPER
        // on the columns makes the match case-insensitive.
        if (q.Length >= 2)
        {
            parameters.Add("OrdOnlineExact", q);
            var online = "UPPER(o.provider_display_order_id)=@OrdOnlineExact OR UPPER(o.provider_order_id)=@OrdOnlineExact";
            // The substring search covers only the display id, never provider_order_id.
            if (partial && q.Length >= 3)
            {
                // EscapeLike makes %, _ and backslash literal, paired with ESCAPE '\\' in the
                // clause.
                parameters.Add("OrdOnlinePattern", "%" + EscapeLike(q) + "%");
                online += " OR UPPER(o.provider_display_order_id) LIKE @OrdOnlinePattern ESCAPE '\\'";
            }
            parts.Add(OnlineSales(online));
        }

        // A query such as "123456" fits several branches at once (check, fiscal, online, package)
        // and all are ORed.
        if (RetailShortNoRegex().IsMatch(q))
        {
            parameters.Add("OrdRetailSuffix", "%" + q);
            parts.Add(RetailSales());
        }

        // The parentheses let the caller AND the result with other conditions.
        return parts.Count == 0 ? null : "(" + string.Join(" OR ", parts) + ")";
    }

    /// <summary>
    /// Digit terms ignore leading zeros on both sides, so "000123" matches receipt "00123"; an
    /// all-zero term yields null, and other terms need three characters for an exact
    /// case-insensitive match.
    /// </summary>
    private static string? FiscalPart(string term, DynamicParameters parameters)
    {
        if (DigitsRegex().IsMatch(term))
        {
            var digits = term.TrimStart('0');
            if (digits.Length == 0) return null;
            parameters.Add("OrdFiscalDigits", digits);
            return FiscalSales("LTRIM(ft.fiscal_receipt_no,'0')=@OrdFiscalDigits");
        }

        if (term.Length < 3) return null;
        parameters.Add("OrdFiscalExact", term);
        return FiscalSales("UPPER(ft.fiscal_receipt_no)=@OrdFiscalExact");
    }

    /// <summary>
    /// Covers sales closed from a check and Posted partial sales split from one; the condition is
    /// inserted into both branches, so it may use only alias c.
    /// </summary>
    private static string CheckSales(string condition) =>
        "s.id IN (SELECT c.sale_id FROM restaurant_checks c WHERE c.tenant_id=@TenantId AND c.branch_id=@BranchId AND c.sale_id IS NOT NULL AND " + condition +
        " UNION SELECT ps.sale_id FROM restaurant_check_partial_sales ps JOIN restaurant_checks c ON c.id=ps.check_id WHERE ps.tenant_id=@TenantId AND ps.branch_id=@BranchId AND ps.status='Posted' AND " + condition + ")";

    private static string FiscalSales(string condition) =>
        "s.id IN (SELECT ft.sale_id FROM fiscal_transactions ft WHERE ft.tenant_id=@TenantId AND ft.branch_id=@BranchId AND ft.status='FiscalCompleted' AND ft.fiscal_receipt_no IS NOT NULL AND " + condition + ")";

    /// <summary>
    /// The condition is wrapped in parentheses because the online conditions contain OR.
    /// </summary>
    private static string OnlineSales(string condition) =>
        "s.id IN (SELECT o.sale_id FROM online_marketplace_orders o WHERE o.tenant_id=@TenantId AND o.branch_id=@BranchId AND o.sale_id IS NOT NULL AND (" + condition + "))";

    private static string RetailSales() =>
        "s.id IN (SELECT r.sale_id FROM retail_package_orders r WHERE r.tenant_id=@TenantId AND r.branch_id=@BranchId AND r.sale_id IS NOT NULL AND r.id LIKE @OrdRetailSuffix)";

    internal static string EscapeLike(string value) =>
        value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <summary>Satış kümesinin sipariş numaraları — çözümleyicinin ürettiği etiketlerle
    /// aynı türetme kuralı. Boş/eksik değerler alanı boş bırakır.</summary>
    internal static async Task<IReadOnlyDictionary<string, SaleOrderNumbers>> LoadNumbersAsync(
        IDbConnection conn, IReadOnlyCollection<string> saleIds, CancellationToken ct)
    {
        // Keys are compared ordinally and built from trimmed ids, so an empty id list returns an
        // empty map without touching the database.
        var result = new Dictionary<string, SaleOrderNumbers>(StringComparer.Ordinal);
        if (saleIds.Count == 0) return result;

        // This query filters only by the given sale ids, with no tenant or branch condition.
        const string sql = """
            SELECT c.sale_id AS SaleId, 'CHECK' AS Kind, c.check_no AS Value FROM restaurant_checks c WHERE c.sale_id IN @Ids
            UNION ALL
            SELECT ps.sale_id AS SaleId, 'CHECK' AS Kind, c.check_no AS Value
              FROM restaurant_check_partial_sales ps JOIN restaurant_checks c ON c.id=ps.check_id
             WHERE ps.sale_id IN @Ids AND ps.status='Posted'
            UNION ALL
            SELECT o.sale_id AS SaleId, 'ONLINE' AS Kind, COALESCE(o.provider_display_order_id, o.provider_order_id) AS Value
              FROM online_marketplace_orders o WHERE o.sale_id IN @Ids
            UNION ALL
            SELECT r.sale_id AS SaleId, 'RETAIL' AS Kind, r.id AS Value FROM retail_package_orders r WHERE r.sale_id IN @Ids
            UNION ALL
            SELECT ft.sale_id AS SaleId, 'FISCAL' AS Kind, ft.fiscal_receipt_no AS Value
              FROM fiscal_transactions ft WHERE ft.sale_id IN @Ids AND ft.status='FiscalCompleted' AND ft.fiscal_receipt_no IS NOT NULL
            """;
        // Dapper expands IN @Ids into one parameter per id.
        var rows = await conn.QueryAsync<OrderNumberRow>(
            new CommandDefinition(sql, new { Ids = saleIds }, cancellationToken: ct));
        foreach (var row in rows)
        {
            if (row.SaleId is null || string.IsNullOrWhiteSpace(row.Value))
                continue;
            var id = row.SaleId.Trim();
            // A sale can return several rows of one kind; ?? keeps the first value read, and the
            // UNION ALL has no ORDER BY to fix which one that is.
            var current = result.TryGetValue(id, out var prev) ? prev : new SaleOrderNumbers(null, null, null, null);
            var value = row.Value.Trim();
            result[id] = row.Kind switch
            {
                "CHECK" => current with { CheckNo = current.CheckNo ?? value },
                "ONLINE" => current with { OnlineOrderNo = current.OnlineOrderNo ?? value },
                "RETAIL" => current with { PackageNo = current.PackageNo ?? RetailShortNo(value) },
                "FISCAL" => current with { FiscalReceiptNo = current.FiscalReceiptNo ?? value },
                _ => current,
            };
        }

        return result;
    }

    /// <param name="CheckNo">Restoran satışının adisyon no'su.</param>
    /// <param name="OnlineOrderNo">Online satışın sipariş no'su.</param>
    /// <param name="PackageNo">Paket satışın paket kısa no'su.</param>
    /// <param name="FiscalReceiptNo">Satışın e-Fiş No'su (fişi tamamlanmış satış).</param>
    internal sealed record SaleOrderNumbers(
        string? CheckNo,
        string? OnlineOrderNo,
        string? PackageNo,
        string? FiscalReceiptNo);

    /// <summary>
    /// Dapper fills these properties from the SaleId, Kind and Value column aliases.
    /// </summary>
    private sealed class OrderNumberRow
    {
        public string? SaleId { get; set; }
        public string? Kind { get; set; }
        public string? Value { get; set; }
    }
}
