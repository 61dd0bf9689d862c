/*
 * Builds a SalePaymentsCorrected sync event for one sale and queues it in the outbox. EmitAsync
 * reads the sale's payment rows and, when a restaurant check id is given, that check's posted
 * payment rows. Both reads use the caller's connection and transaction. It maps the rows into wire
 * legs, serializes the payload and writes one outbox envelope in the same transaction. The outbox
 * row therefore commits or rolls back together with the rest of the caller's transaction.
 */
using Dapper;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.Sync.Contracts;
using Drabeno.Sync.Contracts.Wire;
using System.Data;

namespace Drabeno.LocalCore.Sales;

public static class SalePaymentsCorrectedEvents
{
    /// <summary>
    /// Dapper maps one sale_payments row into this class. Boolean columns come back as integers
    /// from dialect.BoolAsInt, so they are typed long here and become bools through a != 0 check.
    /// </summary>
    private sealed class PaymentRow
    {
        public string Id { get; set; } = "";
        public string Method { get; set; } = "";
        public long Amount { get; set; }
        public long ChangeGiven { get; set; }
        public long ExternallyCollected { get; set; }
        public string? PaymentMethodKod { get; set; }
        public string? FiscalTenderOverride { get; set; }
        public string? Reference { get; set; }
        public string? CustomerId { get; set; }
        public string? OdenmezKisiId { get; set; }
        public string? OdenmezKisiAdi { get; set; }
        public long OkcDisi { get; set; }
    }

    /// <summary>
    /// Holds one restaurant_check_payments row. ExternallyCollected is read as an integer for the
    /// same reason as in PaymentRow.
    /// </summary>
    private sealed class CheckPaymentRow
    {
        public string Id { get; set; } = "";
        public string Method { get; set; } = "";
        public long Tendered { get; set; }
        public long Change { get; set; }
        public long ExternallyCollected { get; set; }
    }

    public static async Task EmitAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        string tenantId, string branchId, string terminalId,
        string saleId, string correctionId, long correctionSeq, string reason,
        string? restaurantCheckId, DateTimeOffset now, CancellationToken ct)
    {
        // The rows are ordered by created_at, with id breaking ties, so payments created at the
        // same moment still appear as legs in a fixed order.
        var payments = (await conn.QueryAsync<PaymentRow>(new CommandDefinition(
            $"SELECT id AS Id, method AS Method, amount AS Amount, change_given AS ChangeGiven,\r\n       {dialect.BoolAsInt("externally_collected")} AS ExternallyCollected, payment_method_kod AS PaymentMethodKod,\r\n       fiscal_tender_override AS FiscalTenderOverride, reference AS Reference, customer_id AS CustomerId,\r\n       odenmez_kisi_id AS OdenmezKisiId, odenmez_kisi_adi AS OdenmezKisiAdi,\r\n       {dialect.BoolAsInt("okc_disi")} AS OkcDisi\r\n  FROM sale_payments WHERE sale_id=@Id ORDER BY created_at, id",
            new { Id = saleId }, tx, cancellationToken: ct))).AsList();
        IReadOnlyList<RestaurantCheckPaymentCorrectedLegV1Wire>? checkLegs = null;
        // A null, empty or whitespace-only check id skips this query, so the payload carries null
        // for both the check id and its legs.
        if (!string.IsNullOrWhiteSpace(restaurantCheckId))
        {
            // Only rows with status 'Posted' and payment_kind 'Payment' count as check legs; rows
            // with any other status or kind are left out.
            var cp = await conn.QueryAsync<CheckPaymentRow>(new CommandDefinition(
                $"SELECT id AS Id, method AS Method, tendered_amount AS Tendered, change_amount AS Change,\r\n       {dialect.BoolAsInt("externally_collected")} AS ExternallyCollected\r\n  FROM restaurant_check_payments\r\n WHERE check_id=@CheckId AND status='Posted' AND payment_kind='Payment'\r\n ORDER BY received_at, id",
                new { CheckId = restaurantCheckId }, tx, cancellationToken: ct)).ConfigureAwait(false);
            checkLegs = cp.Select(c => new RestaurantCheckPaymentCorrectedLegV1Wire(
                c.Id, c.Method, c.Tendered, c.Change, c.ExternallyCollected != 0)).ToList();
        }
        // The timestamp is converted to UTC before round-trip "O" formatting. CustomerId is kept
        // only for CREDIT legs and the odenmez kisi fields only for IKRAM legs; other methods send
        // null even when the column holds a value.
        var d = new SalePaymentsCorrectedV1Wire(
            saleId, correctionId, correctionSeq, reason,
            now.ToUniversalTime().ToString("O"),
            payments.Select(p => new SalePaymentCorrectedLegV1Wire(
                p.Id, p.Method, p.Amount, p.ChangeGiven, p.ExternallyCollected != 0,
                p.PaymentMethodKod, p.FiscalTenderOverride, p.Reference,
                p.Method == "CREDIT" ? p.CustomerId : null, p.Method == "IKRAM" ? p.OdenmezKisiId : null, p.Method == "IKRAM" ? p.OdenmezKisiAdi : null,
                p.OkcDisi != 0)).ToList(),
            string.IsNullOrWhiteSpace(restaurantCheckId) ? null : restaurantCheckId,
            checkLegs);
        // The envelope id is derived from the event name and correctionId, and the payload is
        // serialized with SyncPayloadJson.SerializeExact.
        await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
            Ulid.Derive("SalePaymentsCorrected", correctionId), tenantId, branchId, terminalId,
            "Sale", saleId, "SalePaymentsCorrected", 1, null, SyncPayloadJson.SerializeExact(d),
            now, null, null, false), ct).ConfigureAwait(false);
    }
}
