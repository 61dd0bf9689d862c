/*
 * Applies an office-sync command that cancels a purchase invoice inside the command's connection
 * and transaction. It first checks the document id. It then takes the warehouse from the
 * document's first positive-quantity stock movement, or keeps the command scope if there is none.
 * Next it runs the shared cancellation core and maps its result code. Results "OK",
 * "ALREADY_CANCELLED" and "FATURA_NOT_FOUND" all go on to mark the office document voided and
 * return Applied. Any other code returns Failed and leaves the document untouched.
 */
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Purchasing;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// Ofis senkronu üzerinden gelen alış faturası iptalini yerel çekirdeğe bağlar.
/// Yerel kasa iptaliyle AYNI çekirdeği çağırır (<see cref="AlisFaturasiEndpointRouteBuilderExtensions.IptalCoreAsync"/>);
/// ardından ofis belgesi iptal edildi olarak işaretlenir.
///
/// <para>Depo: belge satırındaki hareketlerden; bulunmazsa komut işlem deposu.</para>
/// </summary>
public sealed class CancelOfficePurchaseInvoiceHandler : ICommandHandler
{
    private readonly SqlDialect _dialect;

    /// <summary>Bu komutun çalışması için gereken modüller.</summary>
    public IReadOnlyList<string> RequiredModules { get; } = new[] { "cari", "muhasebe_ebelge" };

    public CancelOfficePurchaseInvoiceHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "CancelOfficePurchaseInvoice";

    public bool RequiresExpectedVersion => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var documentId = ctx.AggregateId("documentId");
        // A missing or non-ULID id fails here, before any query runs.
        if (documentId is null || !Ulid.IsValid(documentId))
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Belge kimliği geçerli bir ULID olmalı.", false);
        }

        var docNo = CommandPayload.Str(ctx.Payload, "docNo");
        var reason = CommandPayload.Str(ctx.Payload, "reason");

        // Depo: belge satırındaki hareketten; yoksa komut deposu.
        var warehouse = await ctx.Connection.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT warehouse_id FROM stock_movements WHERE tenant_id=@TenantId AND document_id=@Id AND quantity > 0 ORDER BY id LIMIT 1",
                new { TenantId = ctx.Scope.TenantId, Id = documentId },
                transaction: ctx.Tx, flags: CommandFlags.Buffered, cancellationToken: ct))
            .ConfigureAwait(false);
        // The `with` expression copies the scope with only WarehouseId replaced. A null or empty
        // lookup result keeps the command's own warehouse.
        var scope = string.IsNullOrEmpty(warehouse) ? ctx.Scope : ctx.Scope with { WarehouseId = warehouse };

        // This passes the same connection and transaction as the warehouse lookup and the voiding
        // step below.
        var core = await AlisFaturasiEndpointRouteBuilderExtensions
            .IptalCoreAsync(ctx.Connection, ctx.Tx, _dialect, scope, documentId, ctx.Now, ct).ConfigureAwait(false);

        object value;
        switch (core.Code)
        {
            case "OK":
                value = new { documentId, cancelled = true, toplamKurus = core.ToplamKurus };
                break;
            case "ALREADY_CANCELLED":
                value = new { documentId, cancelled = true, alreadyCancelled = true };
                break;
            // The office document is still voided, but `cancelled` is reported as false with a
            // skip reason.
            case "FATURA_NOT_FOUND":
                // Yerel kasada ters çevrilecek fatura yok; belge yine de kapatılır.
                value = new { documentId, cancelled = false, skipped = true, skipReason = "NOTHING_TO_REVERSE" };
                break;
            // Returning here skips MarkVoidedAsync, so an unrecognised core code leaves the office
            // document as it was.
            default:
                return CommandOutcome.Failed(core.Code, core.Message, false);
        }

        // This uses ctx.Scope rather than the warehouse-adjusted scope. The tenant is the same in
        // both, because only WarehouseId was replaced.
        await OfficeDocuments.MarkVoidedAsync(
            ctx.Connection, ctx.Tx, ctx.Scope.TenantId, documentId, docNo, reason, ctx.Now, ct).ConfigureAwait(false);

        return CommandOutcome.Applied(value);
    }
}
