using System.Data;
using Dapper;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.Reporting.Export;

namespace Drabeno.LocalCore.Features.Reports.Queries;

/// <summary>
/// tahsilat kırılımı: yöntem sınıfı altında <em>effective yöntem kodu</em>
/// (<c>sp.kod</c>) ile alt kırılım; adlar <c>odeme_yontemleri</c> kataloğundan.
/// İade tarafında kod, aynı yöntemdeki orijinal ödeme satırının kodudur.
/// </summary>
internal static class PaymentMethodBreakdown
{
    /// <summary>
    /// İade kaydını orijinal ödeme satırına (<c>osp</c>) bağlar; iade tarafı effective
    /// kodu için orijinal yöntem ve kod buradan okunur.
    /// </summary>
    public const string RefundOriginalLegJoin =
        """
        LEFT JOIN sale_payments osp ON osp.id = x.sale_payment_id
        """;

    /// <summary>Satış tarafı effective kod: dolu <c>sale_payments.kod</c>, yoksa yöntem kodu.</summary>
    public static string SaleKod(string method, string? paymentMethodKod)
    {
        // A whitespace-only kod counts as empty and falls back to the method. A stored " KK "
        // becomes "KK", so it groups with "KK" in ByClass.
        if (!string.IsNullOrWhiteSpace(paymentMethodKod))
        {
            return paymentMethodKod.Trim();
        }

        return method;
    }

    /// <summary>
    /// İade tarafı effective kod: yalnız yöntem <em>orijinal ödeme satırının</em> yöntemiyle
    /// eşleştiğinde orijinal kod; aksi halde iadenin yöntem kodu.
    /// </summary>
    public static string RefundKod(string refundMethod, string? originalMethod, string? originalKod)
    {
        // The original code is used only when the refund goes back through the same method. For
        // example, a CARD refund against an original CARD leg with kod "X" gives "X", and a CASH
        // refund against that leg gives "CASH". With no linked leg (null method), the result is
        // also the refund's method. The original method is trimmed but the refund method is not,
        // and the match is case-sensitive.
        if (originalMethod is null || !string.Equals(originalMethod.Trim(), refundMethod, StringComparison.Ordinal))
        {
            return refundMethod;
        }

        // This reuses the sale-side rule, so an empty original kod also falls back to the method.
        return SaleKod(refundMethod, originalKod);
    }

    /// <summary>
    /// Tenant yöntem adları (<c>odeme_yontemleri</c>); boş kod/ad satırları atlanır,
    /// kod ve ad kırpılır. Tenant filtresi parametrelidir.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, string>> LoadNamesAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        int? timeoutSeconds,
        CancellationToken ct)
    {
        var names = await conn.QueryAsync<NameRow>(
            new CommandDefinition(
                "SELECT kod AS Kod, ad AS Ad FROM odeme_yontemleri WHERE tenant_id=@TenantId",
                new { TenantId = tenantId },
                transaction: tx,
                commandTimeout: timeoutSeconds,
                cancellationToken: ct));
        // Keys are ordinal, so codes differing only in case get separate names. When two catalogue
        // rows trim to the same kod, the later row overwrites the earlier one.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in names)
        {
            if (!string.IsNullOrWhiteSpace(row.Kod) && !string.IsNullOrWhiteSpace(row.Ad))
            {
                map[row.Kod.Trim()] = row.Ad.Trim();
            }
        }

        return map;
    }

    /// <summary>Katalogda ad yoksa kodun görünen adı.</summary>
    public static string NameOf(IReadOnlyDictionary<string, string> names, string kod) =>
        names.TryGetValue(kod, out var ad) ? ad : PaymentTypeNames.DisplayName(kod);

    /// <summary>
    /// Leg listesi yöntem sınıfı başına effective-kod kalemlerine gruplanır;
    /// tutar azalan, eşitlikte kod (ordinal) artan sırayla.
    /// </summary>
    public static Dictionary<string, IReadOnlyList<PaymentMethodBreakdownItem>> ByClass(
        IEnumerable<Leg> legs,
        IReadOnlyDictionary<string, string> names) =>
        legs.GroupBy(l => l.Method, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<PaymentMethodBreakdownItem>)g
                    .GroupBy(l => l.Kod, StringComparer.Ordinal)
                    .Select(k => new PaymentMethodBreakdownItem(
                        k.Key,
                        NameOf(names, k.Key),
                        k.Sum(l => l.AmountMinor),
                        k.Sum(l => l.TransactionCount)))
                    .OrderByDescending(i => i.AmountMinor)
                    .ThenBy(i => i.Kod, StringComparer.Ordinal)
                    .ToList(),
                StringComparer.Ordinal);

    /// <summary>
    /// Sınıf altında effective-kod alt satırlarının gösterilip gösterilmeyeceği;
    /// karar <c>PaymentMethodSubRows</c>'a bırakılır.
    /// </summary>
    public static bool ShouldShow(
        string classCode,
        IReadOnlyList<PaymentMethodBreakdownItem>? methods) =>
        PaymentMethodSubRows.ShouldShow(classCode, methods?.Select(m => m.Kod));

    /// <summary>
    /// Both columns are nullable so that rows with missing values still load; the blank check then
    /// skips them.
    /// </summary>
    private sealed class NameRow
    {
        public string? Kod { get; set; }
        public string? Ad { get; set; }
    }

    /// <summary>
    /// Bölüm ham girdisi: yöntem sınıfı + effective kod + toplamlar.
    /// </summary>
    public readonly record struct Leg(string Method, string Kod, long AmountMinor, long TransactionCount);
}
