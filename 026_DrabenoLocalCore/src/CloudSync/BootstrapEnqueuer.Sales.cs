/*
 * Builds a cloud-sync backlog from locally stored finished sales, one chunk per call. It pages
 * sales by id after a cursor, batch-loads their lines, payments, line modifiers and product
 * purchase prices, and assembles one SaleCompleted v2 payload per sale. A SaleCancelled row is
 * added for cancelled sales. All rows are written through OutboxWriter on the caller's connection
 * and transaction. The returned cursor is meant to be passed back on the next call until a call
 * enqueues zero.
 */
using System.Text.Json;

using Dapper;

using Drabeno.LocalCore.CloudSync.Outbox;

using Drabeno.LocalCore.Data;

using Drabeno.LocalCore.Domain;

using Drabeno.Sync.Contracts;

using Drabeno.Sync.Contracts.Wire;



namespace Drabeno.LocalCore.CloudSync;



/// <summary>

/// Bootstrap enqueuer: walks completed sales after a cursor and writes

/// the v2 SaleCompleted + optional SaleCancelled outbox rows through

/// <see cref="OutboxWriter"/>.

/// </summary>

public sealed partial class BootstrapEnqueuer

{

    /// <summary>
    /// Returns how many sales were handled and the id to resume after. Sales with ids at or below
    /// the cursor are never re-read, because only ids strictly greater than the effective cursor
    /// are selected. Queries and outbox writes share the given transaction, which may be null.
    /// </summary>
    public async ValueTask<(int Enqueued, string NewCursor)> RunBootstrapAsync(

        System.Data.IDbConnection conn,

        System.Data.IDbTransaction? tx,

        string cursor,

        int chunkSize,

        DateTimeOffset now,

        System.Threading.CancellationToken ct)

    {

        var historyFloor = HistoryFloorUlid(now);

        // Uses whichever of the history floor and the caller's cursor sorts later under ordinal
        // comparison. Ordinal order matches the ORDER BY s.id used for paging. Example: if the
        // floor sorts after the cursor, selection starts from the floor.
        var effective = string.CompareOrdinal(historyFloor, cursor) > 0 ? historyFloor : cursor;

        // Selects at most chunkSize sales in id order. A null cancel_kind counts as 'User', so
        // only rows explicitly marked PaymentFailed are excluded.
        var rows = (await conn.QueryAsync<SaleRow>(new CommandDefinition(
            $"""
SELECT s.id AS Id, s.tenant_id AS TenantId, s.branch_id AS BranchId, s.terminal_id AS TerminalId,
       s.document_no AS DocumentNo, s.grand_total AS GrandTotal, s.shift_id AS ShiftId, s.status AS Status,
       s.user_id AS UserId, s.customer_id AS CustomerId,
       s.subtotal_net AS SubtotalNet, s.total_vat AS TotalVat, s.total_discount AS TotalDiscount,
       s.fiscal_status AS FiscalStatus, s.sale_channel AS SaleChannel, s.external_order_ref AS ExternalOrderRef,
       s.cashier_name_snapshot AS CashierName, s.terminal_code_snapshot AS TerminalCode, s.queue_no AS QueueNo,
       s.ikram_total AS IkramTotal,
       {_dialect.TimestampAsText("s.completed_at")} AS CompletedAt,
       {_dialect.TimestampAsText("s.updated_at")} AS UpdatedAt
FROM sales s
WHERE s.status IN ('Completed','Refunded','PartiallyRefunded','Cancelled') AND s.id > @Cursor
  -- Tamamlanamayan ödeme denemesi (0523 cancel_kind='PaymentFailed') HİÇ SATIŞ OLMADI: bootstrap onu
  -- buluta "SaleCompleted + SaleCancelled" diye yeniden yazmaz (intent modunda atılan taslak hiç
  -- gönderilmemişti; intent dışı yolda canlı akış zaten tamamla+geri al çiftini göndermişti, net etkisi sıfır).
  AND COALESCE(s.cancel_kind, 'User') <> 'PaymentFailed'
ORDER BY s.id
LIMIT @Chunk
""",
            new { Cursor = effective, Chunk = chunkSize },
            transaction: tx,
            flags: CommandFlags.Buffered,
            cancellationToken: ct))).ToList();

        // When nothing is left, the caller's own cursor is returned unchanged, not the effective
        // one.
        if (rows.Count == 0) return (0, cursor);



        // Every child query below is limited to these sale ids, so each one costs a single round
        // trip per chunk.
        var ids = rows.Select(x => x.Id).ToArray();

        var lines = (await conn.QueryAsync<LineRow>(new CommandDefinition(
            """
SELECT id AS Id, sale_id AS SaleId, line_no AS LineNo, product_id AS ProductId, product_name AS ProductName,
       category_name_snapshot AS CategoryName, quantity AS Quantity, unit AS Unit, unit_price AS UnitPrice,
       vat_rate_bp AS VatRateBp, tax_mode AS TaxMode, discount_amount AS DiscountAmount, line_net AS LineNet,
       vat_amount AS VatAmount, line_total AS LineTotal, source_barcode AS SourceBarcode, ikram_amount AS IkramAmount,
       -- Satır kategori kimliği saklamaz (yalnız ad anlık görüntüsü); ön yüklemede ürünün güncel kategorisi.
       (SELECT p.category_id FROM products p WHERE p.id = sale_lines.product_id) AS CategoryId
  FROM sale_lines WHERE sale_id IN @Ids ORDER BY sale_id, line_no
""",
            new { Ids = ids },
            transaction: tx,
            flags: CommandFlags.Buffered,
            cancellationToken: ct))).ToList();
        // Within a sale, payments come back in creation order, and the per-payment details keep
        // that order.
        var payments = (await conn.QueryAsync<PaymentRow>(new CommandDefinition(
            """
SELECT sale_id AS SaleId, method AS Method, amount AS Amount, change_given AS ChangeGiven, reference AS Reference,
       customer_id AS CustomerId, externally_collected AS ExternallyCollected,
       odenmez_kisi_id AS OdenmezKisiId, odenmez_kisi_adi AS OdenmezKisiAdi,
       payment_method_kod AS PaymentMethodKod, okc_disi AS OkcDisi
  FROM sale_payments WHERE sale_id IN @Ids ORDER BY sale_id, created_at
""",
            new { Ids = ids },
            transaction: tx,
            flags: CommandFlags.Buffered,
            cancellationToken: ct))).ToList();

        var lineIds = lines.Select(l => l.Id).ToArray();
        // Skips the query when the chunk has no lines, which avoids sending an empty IN list.
        var modifiers = lineIds.Length == 0

            ? new List<ModifierRow>()

            : (await conn.QueryAsync<ModifierRow>(new CommandDefinition(

                "SELECT sale_line_id AS SaleLineId, option_id AS OptionId, count AS Count FROM sale_line_modifiers WHERE sale_line_id IN @Ids",
                new { Ids = lineIds },
                transaction: tx,
                flags: CommandFlags.Buffered,
                cancellationToken: ct))).ToList();
        // Each product's purchase price is read once per chunk, however many lines reference it.
        var costByProduct = lines.Select(l => l.ProductId).Distinct(StringComparer.Ordinal).ToArray();
        // A product missing from the products table has no entry here, and its lines later get a
        // unit cost of 0.
        var costs = costByProduct.Length == 0
            ? new Dictionary<string, long>(StringComparer.Ordinal)
            : (await conn.QueryAsync<CostRow>(new CommandDefinition(
                "SELECT id AS ProductId, purchase_price AS PurchasePrice FROM products WHERE id IN @Ids",
                new { Ids = costByProduct },
                transaction: tx,
                flags: CommandFlags.Buffered,
                cancellationToken: ct))).ToDictionary(c => c.ProductId, c => c.PurchasePrice, StringComparer.Ordinal);

        // Groups rows by sale or line id under ordinal keys, so the per-sale loop does dictionary
        // lookups instead of rescanning the full lists.
        var linesBy = lines.GroupBy(l => l.SaleId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var paymentsBy = payments.GroupBy(p => p.SaleId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var modifiersByLine = modifiers.GroupBy(m => m.SaleLineId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        // Maps one stored line to its wire form. The variant and recipe version are always null,
        // and the cost source is always PURCHASE_PRICE. A modifier count below 1 is sent as 1, so
        // a stored 0 becomes 1.
        SaleLineV2Wire ToWireLine(LineRow l)

        {

            return new SaleLineV2Wire(
                ProductId: l.ProductId, Quantity: l.Quantity, UnitPrice: l.UnitPrice, LineTotal: l.LineTotal,
                LineNo: (int)l.LineNo, SaleLineId: l.Id, ProductName: l.ProductName, CategoryName: l.CategoryName!,
                VariantId: null!, Unit: l.Unit!, VatRateBp: (int)l.VatRateBp, TaxMode: l.TaxMode!,
                DiscountAmount: l.DiscountAmount, LineNet: l.LineNet, VatAmount: l.VatAmount,
                SourceBarcode: l.SourceBarcode!,
                UnitCost: costs.GetValueOrDefault(l.ProductId, 0L), CostSource: "PURCHASE_PRICE", RecipeVersion: null,
                Modifiers: modifiersByLine.GetValueOrDefault(l.Id, new List<ModifierRow>())
                    .Select(m => new SaleLineModifierV2Wire(m.OptionId, (int)Math.Max(1, m.Count))).ToList(),
                CategoryId: l.CategoryId,
                IkramAmount: l.IkramAmount);

        }

        // Sales are written in ascending id order, which keeps the last row's id valid as the
        // resume point.
        foreach (var sale in rows)
        {
            // A sale with no lines or no payments still gets a SaleCompleted row, with empty
            // lists.
            var saleLines = linesBy.GetValueOrDefault(sale.Id, new List<LineRow>());
            var salePayments = paymentsBy.GetValueOrDefault(sale.Id, new List<PaymentRow>());
            // If the completion time is missing or unparsable, the run's now is used as the event
            // time.
            var occurredAt = ParseOrDefault(sale.CompletedAt, now);

            // Summarises net takings per payment method as amount minus change. Example: a cash
            // payment of 200 with 50 change plus a cash payment of 100 with no change gives a
            // single cash entry of 250.
            var spvList = salePayments
                .GroupBy(p => p.Method, StringComparer.Ordinal)
                .Select(g => new PaymentSummaryV2Wire(g.Key, g.Sum(p => p.Amount - p.ChangeGiven)))
                .ToList();
            // Integer flag columns become booleans, with any nonzero value read as true.
            var detailList = salePayments.Select(p =>
                new PaymentDetailV2Wire(p.Method, p.Amount, p.ChangeGiven, p.Reference, p.CustomerId, p.ExternallyCollected != 0, p.OdenmezKisiId, p.OdenmezKisiAdi, p.PaymentMethodKod, p.OkcDisi != 0)).ToList();
            // Null subtotal, VAT and discount become 0. A null cashier id becomes an empty string,
            // and an empty fiscal status becomes Unknown. Currency is fixed to TRY, and Bootstrap
            // is set to mark the payload as backlog rather than live.
            var completedEnvelope = SyncPayloadJson.SerializeExact(new SaleCompletedV2Wire(
                SaleId: sale.Id,
                DocumentNo: sale.DocumentNo,
                TenantId: sale.TenantId,
                BranchId: sale.BranchId,
                TerminalId: sale.TerminalId,
                GrandTotal: sale.GrandTotal,
                SubtotalNet: sale.SubtotalNet ?? 0L,
                TotalVat: sale.TotalVat ?? 0L,
                TotalDiscount: sale.TotalDiscount ?? 0L,
                Currency: "TRY",
                CashierId: sale.UserId ?? string.Empty,
                CashierName: sale.CashierName!,
                CustomerId: sale.CustomerId,
                SaleChannel: sale.SaleChannel!,
                ExternalOrderRef: sale.ExternalOrderRef,
                FiscalStatus: string.IsNullOrEmpty(sale.FiscalStatus) ? "Unknown" : sale.FiscalStatus,
                TerminalCode: sale.TerminalCode!,
                Lines: saleLines.Select(ToWireLine).ToList(),
                Payments: spvList,
                PaymentDetails: detailList,
                ShiftId: sale.ShiftId!,
                CompletedAt: occurredAt,
                QueueNo: (int?)sale.QueueNo,
                Bootstrap: true,
                // İkram tutarı yalnız > 0 ise gönderilir; aksi halde null.
                IkramTotal: sale.IkramTotal is > 0 ? sale.IkramTotal : null));
            // The event id is the sale id itself, so running the same range again produces the
            // same id. The write also passes IgnoreDuplicate.
            await OutboxWriter.WriteAsync(conn, tx, _dialect, new OutboxEnvelope(
                EventId: sale.Id,
                TenantId: sale.TenantId,
                BranchId: sale.BranchId,
                TerminalId: sale.TerminalId,
                AggregateType: "Sale",
                AggregateId: sale.Id,
                EventType: "SaleCompleted",
                SchemaVersion: 2,
                AggregateVersion: null,
                PayloadJson: completedEnvelope,
                OccurredAt: occurredAt,
                IgnoreDuplicate: true), ct).ConfigureAwait(false);
            // Only Cancelled gets a second event. Refunded and PartiallyRefunded sales emit just
            // SaleCompleted here.
            if (sale.Status == "Cancelled")
            {
                // The cancellation time falls back to the completion event time when updated_at is
                // missing or unparsable.
                var updatedAt = ParseOrDefault(sale.UpdatedAt, occurredAt);
                // The cancellation uses schema version 1 with a small anonymous payload, always
                // kind User and preSale true. Its event id is derived from the sale id with
                // Ulid.Derive.
                await OutboxWriter.WriteAsync(conn, tx, _dialect, new OutboxEnvelope(
                    EventId: Ulid.Derive("CANCEL", sale.Id),
                    TenantId: sale.TenantId,
                    BranchId: sale.BranchId,
                    TerminalId: sale.TerminalId,
                    AggregateType: "Sale",
                    AggregateId: sale.Id,
                    EventType: "SaleCancelled",
                    SchemaVersion: 1,
                    AggregateVersion: null,
                    PayloadJson: JsonSerializer.Serialize(new { saleId = sale.Id, cancelledAt = updatedAt, preSale = true, kind = "User" }, Json),
                    OccurredAt: updatedAt,
                    IgnoreDuplicate: true), ct).ConfigureAwait(false);
            }
        }

        // The last row holds the highest id in the chunk, and that id becomes the next cursor.
        return (rows.Count, rows[^1].Id);

    }

}
