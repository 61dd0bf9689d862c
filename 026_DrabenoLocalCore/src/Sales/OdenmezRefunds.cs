/*
 * Collects the IKRAM payments of one return, joins each to its original sale payment to find the
 * person's id and name, and sums the amounts per person into OdenmezRefundV2Wire entries. It
 * returns null rather than an empty list when the return has no positive IKRAM payments.
 */
using System.Data;
using Dapper;
using Drabeno.Sync.Contracts.Wire;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Bir iadedeki ödenmez (ikram) ödemelerini kişi bazında toplayarak senkron modeline dönüştürür.
/// </summary>
public static class OdenmezRefunds
{
    public static async Task<IReadOnlyList<OdenmezRefundV2Wire>?> ForReturnAsync(
        IDbConnection conn, IDbTransaction? tx, string returnId, CancellationToken ct)
    {
        // With the LEFT JOIN, a return payment that has no matching sale payment is kept, with a
        // null id and name.
        var rows = (await conn.QueryAsync<Row>(new CommandDefinition(
            @"SELECT sp.odenmez_kisi_id AS KisiId, sp.odenmez_kisi_adi AS KisiAdi, rp.amount AS Amount
  FROM return_payments rp
  LEFT JOIN sale_payments sp ON sp.id = rp.sale_payment_id
 WHERE rp.return_id = @ReturnId AND rp.method = 'IKRAM' AND rp.amount > 0",
            new { ReturnId = returnId }, transaction: tx, cancellationToken: ct))).ToList();
        if (rows.Count == 0) return null;
        // Groups on the (id, name) pair, so one id stored with two different names yields two
        // entries.
        return rows.GroupBy(r => (r.KisiId, r.KisiAdi))
            .Select(g => new OdenmezRefundV2Wire(g.Key.KisiId, g.Key.KisiAdi,
                g.Sum(r => r.Amount)))
            .ToList();
    }

    /// <summary>
    /// Dapper fills it by matching the column aliases in the query.
    /// </summary>
    private sealed class Row
    {
        public string? KisiId { get; set; }
        public string? KisiAdi { get; set; }
        public long Amount { get; set; }
    }
}
