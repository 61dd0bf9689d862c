/*
 * Reverses an office bank movement recorded by RecordBankMovementHandler by writing a movement in
 * the opposite direction for the same account and amount. It looks up the original kasa_hareket
 * row by the document id; if there is none, the document is only marked VOIDED. Otherwise the
 * reversal gets an id derived from the document id and is linked back through tersKayitHedefId. If
 * a linked reversal already exists, the command returns Applied without writing.
 */
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Treasury;

namespace Drabeno.LocalCore.CloudSync.Commands;

public sealed class ReverseBankMovementHandler(SqlDialect dialect) : ICommandHandler
{
    public IReadOnlyList<string> RequiredModules { get; } = ["cari", "muhasebe_ebelge"];

    public string CommandType => "ReverseBankMovement";
    public bool RequiresExpectedVersion => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var documentId = ctx.AggregateId("documentId");
        if (documentId is null || !Ulid.IsValid(documentId))
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Belge kimliği geçerli bir ULID olmalı.", retryable: false);
        }

        var docNo = CommandPayload.Str(ctx.Payload, "docNo");
        var reason = CommandPayload.Str(ctx.Payload, "reason");

        var leg = await ctx.Connection.QuerySingleOrDefaultAsync<(string KasaHesapId, string Yon, long Tutar)?>(new Dapper.CommandDefinition(
            "SELECT kasa_hesap_id AS KasaHesapId, yon AS Yon, tutar_kurus AS Tutar FROM kasa_hareket WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = documentId, TenantId = ctx.Scope.TenantId }, ctx.Tx, cancellationToken: ct));

        if (leg is null)
        {
            // Bu hareket yerele hiç gelmemiş — kasada ters kaydı yapılacak bir karşılığı yok. Belge
            // durumu yine de iptal işaretlenir ki sonradan gelirse uygulanmasın.
            await OfficeDocuments.MarkVoidedAsync(ctx.Connection, ctx.Tx, ctx.Scope.TenantId, documentId, docNo, reason, ctx.Now, ct);
            return CommandOutcome.Applied(new { documentId, reversed = false, voided = true, result = "NOTHING_TO_REVERSE" });
        }

        // The id is derived from the document id, so every retry of this command computes the same
        // reversal id.
        var reversalId = Ulid.Derive("OBMREV", documentId!);

        var existingReversal = await ctx.Connection.ExecuteScalarAsync<string?>(new Dapper.CommandDefinition(
            "SELECT id FROM kasa_hareket WHERE ters_kayit_hedef_id=@Id AND tenant_id=@TenantId",
            new { Id = documentId, TenantId = ctx.Scope.TenantId }, ctx.Tx, cancellationToken: ct));
        // The lookup goes by link rather than by reversalId, so any movement pointing at this
        // document counts as its reversal.
        if (existingReversal is not null)
        {
            return CommandOutcome.Applied(new { documentId, voided = true, alreadyReversed = true, reversalId = existingReversal });
        }

        var businessDate = await BusinessDay.ForBranchAsync(ctx.Connection, ctx.Tx, ctx.Scope.BranchId, ctx.Now, ct);
        // The direction flips GIRIS to CIKIS and any other value to GIRIS; with docNo "F12", the
        // description is built from "F12 iptali" and the reason.
        var inserted = await TreasuryLedger.TryInsertHareketAsync(
            ctx.Connection, ctx.Tx, dialect, ctx.Scope, reversalId, leg.Value.KasaHesapId,
            yon: leg.Value.Yon == "GIRIS" ? "CIKIS" : "GIRIS", tutarKurus: leg.Value.Tutar,
            hareketTipi: "DUZELTME", hareketRolu: "TERS", referenceType: RecordBankMovementHandler.ReferenceType, referenceId: documentId,
            shiftId: null, aciklama: RecordCariMovementHandler.Describe(docNo is null ? null : $"{docNo} iptali", reason),
            businessDate: businessDate, now: ctx.Now, ct: ct, tersKayitHedefId: documentId);

        // alreadyReversed is true when TryInsertHareketAsync wrote no row for reversalId.
        return CommandOutcome.Applied(new { documentId, voided = true, alreadyReversed = !inserted, reversalId });
    }
}
