using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Features.Reports.Queries;

// Ödenmez limit kontrolü (satış) de kullanır; rapor sorgusu derlenene dek burada.
public static partial class EndOfDayQuery
{
    // v0065: yenen & içilen (ikram / ödenmez) ödeme yöntemi kodu.
    internal const string IkramMethod = "IKRAM";

    // v0065: ödenmez — sp.id bağı olan ödenmez satırındaki iade toplamı.
    internal static string OdenmezRefundJoin(SqlDialect dialect) =>
        $@"LEFT JOIN (SELECT rp.sale_payment_id AS SalePaymentId, {dialect.AsLong("SUM(rp.amount)")} AS RefundedMinor
             FROM return_payments rp
            WHERE rp.sale_payment_id IS NOT NULL AND rp.method = '{IkramMethod}'
            GROUP BY rp.sale_payment_id) odr ON odr.SalePaymentId = sp.id";

    // v0065: ödenmez — satırın tarih penceresindeki iade toplamı
    // (return_payments + quick_refunds birleşimi, refundWhere = RefundLedger.InWindow).
    internal static string OdenmezRefundsInWindowJoin(SqlDialect dialect, string refundWhere) =>
        $@"LEFT JOIN (SELECT x.sale_payment_id AS SalePaymentId, {dialect.AsLong("SUM(x.amount)")} AS RefundedMinor
             FROM {RefundLedger.PaymentLegs} x
            WHERE {refundWhere} AND x.sale_payment_id IS NOT NULL AND x.method = '{IkramMethod}'
            GROUP BY x.sale_payment_id) odr ON odr.SalePaymentId = sp.id";

    // v0065: ödenmez — sale_payment bağı olmayan ya da siparişi kapsam dışında
    // kalan iade satırları (satır sorgusundaki ödenmez satırına girmemiş olanlar).
    internal static string OdenmezOrphanRefunds(string refundWhere, string saleScope) =>
        $@"{refundWhere} AND x.method = '{IkramMethod}'
   AND (x.sale_payment_id IS NULL OR NOT EXISTS (SELECT 1 FROM sales s WHERE s.id = x.original_sale_id AND {saleScope}))";
}
