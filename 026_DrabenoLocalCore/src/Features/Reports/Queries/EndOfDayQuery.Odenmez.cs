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
}
