/*
 * Reserves a customer's credit sales against one batch-invoice document. The sales array is parsed
 * into InvoiceSale items and checked for ids, positive amounts, count and duplicates before any
 * database access. A voided document then short-circuits as Applied.
 * CreditCollectionLedger.ReserveForInvoiceAsync returns a list of shortfalls, and any entry fails
 * the whole command with CREDIT_SALES_NOT_INVOICEABLE; the document is marked APPLIED only after a
 * reservation with no shortfalls.
 */
using System.Text.Json;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Fiscal;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// Toplu faturadaki veresiye satışları belge için kasada ayırır. Ayrılamayan satışlar varsa
/// komut başarısız sayılır ve nedenleri döndürülür.
public sealed class ReserveCreditSalesForInvoiceHandler : ICommandHandler
{
    internal const int MaxSales = 500;
    internal const string CreditSalesNotInvoiceable = "CREDIT_SALES_NOT_INVOICEABLE";

    public string CommandType => "ReserveCreditSalesForInvoice";
    public bool RequiresExpectedVersion => false;
    public IReadOnlyList<string> RequiredModules { get; } = ["cari", "muhasebe_ebelge"];

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var payload = ctx.Payload;
        var documentId = ctx.AggregateId("documentId");
        if (documentId is null || !Ulid.IsValid(documentId))
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Belge kimliği geçerli bir ULID olmalı.", retryable: false);
        }

        var cariId = CommandPayload.Str(payload, "cariId");
        if (cariId is null || !Ulid.IsValid(cariId))
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Cari kimliği geçerli bir ULID olmalı.", retryable: false);
        }

        if (!CommandPayload.TryProp(payload, "sales", out var sales) || sales.ValueKind != JsonValueKind.Array)
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "sales listesi zorunlu.", retryable: false);
        }

        var saleList = new List<CreditCollectionLedger.InvoiceSale>();
        foreach (var item in sales.EnumerateArray())
        {
            var saleId = CommandPayload.Str(item, "saleId");
            var amount = CommandPayload.Long(item, "amountMinor") ?? 0;
            // One bad item fails the whole command; a missing amountMinor becomes 0 and counts as
            // invalid.
            if (string.IsNullOrWhiteSpace(saleId) || amount <= 0)
            {
                return CommandOutcome.Failed("INVALID_PAYLOAD", "Her satışın kimliği ve pozitif tutarı olmalı.", retryable: false);
            }

            saleList.Add(new CreditCollectionLedger.InvoiceSale(saleId.Trim(), amount));
        }

        // Ids are trimmed before this check and compared ordinally, so "A1" and " A1 " count as
        // duplicates while "a1" and "A1" do not; an empty array and more than 500 items are also
        // rejected here.
        if (saleList.Count == 0 || saleList.Count > MaxSales
            || saleList.Select(s => s.SaleId).Distinct(StringComparer.Ordinal).Count() != saleList.Count)
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", $"1–{MaxSales} farklı satış olmalı.", retryable: false);
        }

        var docNo = CommandPayload.Str(payload, "docNo");

        var state = await OfficeDocuments.StateAsync(ctx.Connection, ctx.Tx, ctx.Scope.TenantId, documentId!, ct);
        if (state == OfficeDocuments.Voided)
        {
            return CommandOutcome.Applied(new { documentId, voided = true, state = OfficeDocuments.Voided });
        }

        var shortfalls = await CreditCollectionLedger.ReserveForInvoiceAsync(
            ctx.Connection, ctx.Tx, ctx.Scope.TenantId, cariId!, documentId!, saleList, ctx.Now, ct);
        if (shortfalls.Count > 0)
        {
            // At most ten shortfalls are listed; with 13 of them the message ends with " (+3
            // satış)", and the whole text is then cut to 1000 characters.
            var reason = "Toplu faturadaki satışlar kasada ayrılamadı: " + string.Join("; ", shortfalls.Take(10)) +
                         (shortfalls.Count > 10 ? $" (+{shortfalls.Count - 10} satış)" : "");
            // Not retryable, and no office_documents row is written on this path.
            return CommandOutcome.Failed(CreditSalesNotInvoiceable, reason.Length <= 1000 ? reason : reason[..1000], retryable: false);
        }

        await OfficeDocuments.InsertAsync(ctx.Connection, ctx.Tx, ctx.Scope.TenantId, documentId!, docNo,
            OfficeDocuments.Applied, null, ctx.Now, ct);

        return CommandOutcome.Applied(new { documentId, cariId, sales = saleList.Count });
    }
}
