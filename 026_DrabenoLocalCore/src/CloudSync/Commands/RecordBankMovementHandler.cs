/*
 * Applies an office bank in/out correction as one treasury movement on a local bank account. It
 * reuses the office document id as the movement id, so a repeated command lands on the same row.
 * The payload is validated first. Then office_documents and kasa_hareket are checked, so a voided
 * or already-recorded document returns Applied without writing again. TreasuryLedger writes the
 * movement only after the target account is found, is of type BANKA and is active, and the
 * document is then marked APPLIED in office_documents.
 */
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Treasury;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// Ofis banka giriş/çıkış düzeltmesi — aktarılan banka hesabını yerelde bulup, ofis belgesinin
/// kimliğiyle banka hareketini oraya yazar.
public sealed class RecordBankMovementHandler(SqlDialect dialect) : ICommandHandler
{
    internal const string ReferenceType = "OfficeBankMovement";
    /// <summary>
    /// Upper bound in minor units: 1_000_000_000_000 kuruş is 10,000,000,000 TL; larger amounts are
    /// rejected.
    /// </summary>
    private const long MaxAmountMinor = 1_000_000_000_000; // 10 milyar TL

    public string CommandType => "RecordBankMovement";
    public bool RequiresExpectedVersion => false;
    public IReadOnlyList<string> RequiredModules { get; } = ["cari", "muhasebe_ebelge"];

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var p = ctx.Payload;
        var documentId = ctx.AggregateId("documentId");
        if (documentId is null || !Ulid.IsValid(documentId))
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Belge kimliği geçerli bir ULID olmalı.", retryable: false);
        }

        // The bank account id is read from the payload key kasaHesapId and trimmed before the ULID
        // check.
        var bankaHesapId = CommandPayload.Str(p, "kasaHesapId")?.Trim();
        if (bankaHesapId is null || !Ulid.IsValid(bankaHesapId))
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Banka hesabı kimliği geçersiz.", retryable: false);
        }

        // Yalnız GIRIS ya da CIKIS kabul edilir.
        var yon = CommandPayload.Str(p, "direction")?.Trim().ToUpperInvariant();
        if (yon is not ("GIRIS" or "CIKIS"))
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "direction GIRIS ya da CIKIS olmalı.", retryable: false);
        }

        // A missing or unreadable amount becomes 0, and the check below rejects it along with
        // negative amounts.
        var tutarKurus = CommandPayload.Long(p, "amountMinor") ?? 0;
        if (tutarKurus <= 0 || tutarKurus > MaxAmountMinor)
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Tutar geçersiz.", retryable: false);
        }

        var docNo = CommandPayload.Str(p, "docNo");

        var state = await OfficeDocuments.StateAsync(ctx.Connection, ctx.Tx, ctx.Scope.TenantId, documentId, ct);
        // A voided document is reported as Applied, not Failed, so the command is not retried and
        // no movement is written for it.
        if (state == OfficeDocuments.Voided)
        {
            return CommandOutcome.Applied(new { documentId, voided = true, state = OfficeDocuments.Voided });
        }

        var existing = await ctx.Connection.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM kasa_hareket WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = documentId, TenantId = ctx.Scope.TenantId }, ctx.Tx, cancellationToken: ct));
        // A movement already exists under this id, so only the document state is recorded;
        // InsertAsync does nothing if the office_documents row is already there.
        if (existing > 0)
        {
            await OfficeDocuments.InsertAsync(ctx.Connection, ctx.Tx, ctx.Scope.TenantId, documentId, docNo,
                OfficeDocuments.Applied, null, ctx.Now, ct);
            return CommandOutcome.Applied(new { documentId, hareketId = documentId, accepted = true });
        }

        // The active flag is selected through dialect.BoolAsInt into a long, which is why it is
        // compared with 0 below.
        var hesap = await ctx.Connection.QuerySingleOrDefaultAsync<(string Tip, long IsActive)?>(new CommandDefinition(
            "SELECT tip AS Tip, " + dialect.BoolAsInt("is_active") + " AS IsActive FROM kasa_hesap WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = bankaHesapId, TenantId = ctx.Scope.TenantId }, ctx.Tx, cancellationToken: ct));
        if (hesap is null)
        {
            return CommandOutcome.Failed("KASA_HESAP_NOT_FOUND", "Banka hesabı kasada bulunamadı.", retryable: false);
        }

        if (hesap.Value.Tip != "BANKA")
        {
            return CommandOutcome.Failed("KASA_HESAP_NOT_BANK", "Hesap banka hesabı değil; ofis banka hareketi yalnız BANKA hesabına yazılır.", retryable: false);
        }

        if (hesap.Value.IsActive == 0)
        {
            return CommandOutcome.Failed("KASA_HESAP_INACTIVE", "Banka hesabı pasif.", retryable: false);
        }

        var businessDate = await BusinessDay.ForBranchAsync(ctx.Connection, ctx.Tx, ctx.Scope.BranchId, ctx.Now, ct);
        var aciklama = RecordCariMovementHandler.Describe(docNo, CommandPayload.Str(p, "description"));
        var inserted = await TreasuryLedger.TryInsertHareketAsync(
            ctx.Connection, ctx.Tx, dialect, ctx.Scope, documentId!,
            bankaHesapId, yon, tutarKurus, hareketTipi: "MANUEL", hareketRolu: "TEK",
            referenceType: ReferenceType, referenceId: documentId, shiftId: null,
            aciklama: aciklama, businessDate: businessDate, now: ctx.Now, ct: ct);

        await OfficeDocuments.InsertAsync(ctx.Connection, ctx.Tx, ctx.Scope.TenantId, documentId!, docNo,
            OfficeDocuments.Applied, null, ctx.Now, ct);

        // duplicateObserved is true when TryInsertHareketAsync returned false, meaning this call
        // wrote no new movement row.
        return CommandOutcome.Applied(new { documentId, hareketId = documentId, direction = yon, amount = tutarKurus, businessDate, duplicateObserved = !inserted });
    }
}
