/*
 * Releases the credit sales reserved for a batch invoice and marks the office document VOIDED in
 * the same transaction. The void mark is written even when nothing was reserved. A later
 * ReserveCreditSalesForInvoice for the same document id then finds VOIDED and reserves nothing.
 */
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Fiscal;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// Toplu fatura için ayrılan veresiye satışları serbest bırakır ve belgeyi iptal olarak işaretler.
public sealed class ReleaseCreditSalesInvoiceHandler : ICommandHandler
{
    public string CommandType => "ReleaseCreditSalesInvoice";
    public bool RequiresExpectedVersion => false;
    public IReadOnlyList<string> RequiredModules { get; } = ["cari", "muhasebe_ebelge"];

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var documentId = ctx.AggregateId("documentId");
        if (documentId is null || !Ulid.IsValid(documentId))
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Belge kimliği geçerli bir ULID olmalı.", retryable: false);
        }

        var docNo = CommandPayload.Str(ctx.Payload, "docNo");
        var reason = CommandPayload.Str(ctx.Payload, "reason");

        var released = await CreditCollectionLedger.ReleaseInvoiceAsync(
            ctx.Connection, ctx.Tx, ctx.Scope.TenantId, documentId!, ctx.Now, ct);

        // docNo and reason may be null; MarkVoidedAsync then keeps any reason already stored.
        await OfficeDocuments.MarkVoidedAsync(ctx.Connection, ctx.Tx, ctx.Scope.TenantId, documentId!,
            docNo, reason, ctx.Now, ct);

        return CommandOutcome.Applied(new { documentId, released });
    }
}
