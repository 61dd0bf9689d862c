/*
 * Handles a stuck card payment on a fiscal sale that is completed by another method, and undoes
 * that completion. PatchPendingPayloadPayments rewrites the pending sale.completed.v2 payload.
 * WriteAlternativeKasaTransferAsync moves a cash completion's amount from the card kasa to the
 * cash kasa. RevertAlternativePaymentAsync restores payment rows, check payments and the saved
 * payload, and writes reverse kasa movements with ids derived from the same correction id. Its
 * AltRevertResult can be passed to AuditAlternativeKeptAsync, which records why the new method
 * stayed. The methods share the injected connection factory, clock, SQL dialect and logger.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.DeviceSdk;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.Treasury;
using Microsoft.Extensions.Logging;
using System.Linq;
using Drabeno.Sync.Contracts;
using Drabeno.Sync.Contracts.Wire;

namespace Drabeno.LocalCore.Fiscal;

public sealed partial class FiscalCoordinator
{
    /// <summary>Bekleyen <c>sale.completed.v2</c> payload'ında harici tahsil edilmemiş ve ÖKC dışı
    /// olmayan <c>CARD</c> bacaklarını <paramref name="method"/>'a çevirir ve ödeme özetlerini yeniden
    /// türetir. Payload okunamazsa veya değişecek bacak yoksa null döner.</summary>
    internal static string? PatchPendingPayloadPayments(string payloadJson, string method)
    {
        SaleCompletedV2Wire? wire;
        try { wire = JsonSerializer.Deserialize<SaleCompletedV2Wire>(payloadJson, SyncPayloadJson.WriteExact); }
        catch (JsonException) { return null; }
        // An empty or missing PaymentDetails list, or a missing Lines or Payments list, means
        // there is nothing safe to patch.
        if (wire?.PaymentDetails is not { Count: > 0 } || wire.Lines is null || wire.Payments is null) return null;

        // The lambda below sets this flag, but Select is lazy, so the flag is only meaningful
        // after ToList has run.
        var changed = false;
        var details = wire.PaymentDetails.Select(d =>
        {
            // Only CARD legs that are not already externally collected and not marked ÖKC-outside
            // are rewritten. Every other leg is passed through unchanged.
            if (d.Method != "CARD" || d.ExternallyCollected || d.OkcDisi) return d;
            changed = true;
            // A cash target turns the leg into CASH, clears the external flag and drops the method
            // code. Any other target keeps the leg as CARD and only marks it externally collected.
            return method == FiscalCoordinator.AlternativeMethodCash ? d with { Method = FiscalCoordinator.AlternativeMethodCash, ExternallyCollected = false, PaymentMethodKod = null } : d with { ExternallyCollected = true };
        }).ToList();
        // A result of null tells the caller to leave the outbox payload as it is.
        if (!changed) return null; // ÖKC-only paylaşım — ödeme satırlarına dokunmaz
        // Özet payment_details'tan TÜRETİLİR.
        var summaries = details.GroupBy(d => d.Method, StringComparer.Ordinal)
            .Select(g => new PaymentSummaryV2Wire(g.Key, g.Sum(d => d.Amount - d.ChangeGiven))).ToList();
        // Only PaymentDetails and Payments are replaced. Lines and all other fields are serialized
        // as they were read.
        return SyncPayloadJson.SerializeExact(wire with { PaymentDetails = details, Payments = summaries });
    }

    /// <summary>Alternatif ödemeyle tamamlamayı geri alır: ödeme bacakları, adisyon ödemeleri, bekleyen
    /// payload ve (yazıldıysa) kasa transferi önceki haline döner, denetim kaydı yazılır. Vardiya
    /// kapalıysa ödeme geri alınmaz. <paramref name="resetProcessing"/> satış hâlâ FiscalProcessing
    /// iken onu FiscalFailed'a çeker.</summary>
    private async Task<AltRevertResult> RevertAlternativePaymentAsync(
        AlternativePaymentSnapshot snapshot, AuthenticatedScope scope, FiscalOutcome outcome, string reason, bool resetProcessing)
    {
        // No caller cancellation is passed through, so once started the revert runs to commit or
        // rollback.
        var ct = CancellationToken.None;
        try
        {
            var now = _clock.GetUtcNow();
            using (IDbConnection conn = _factory.Create())
            {
                conn.Open();
                using IDbTransaction tx = conn.BeginTransaction();
                try
                {
                    // On a closed shift the payment rows are not touched. The only possible change
                    // is the optional status reset, committed on its own.
                    if (await ShiftClosedAsync(conn, tx, snapshot.ShiftId, ct))
                    {
                        if (resetProcessing) // vardiya kapalı — ödeme manuel onarım içindir
                            await conn.ExecuteAsync(new CommandDefinition(
                                "UPDATE sales SET fiscal_status='FiscalFailed' WHERE id=@Id AND fiscal_status='FiscalProcessing'",
                                new { Id = snapshot.SaleId }, tx, cancellationToken: ct));
                        tx.Commit();
                        // The cache is invalidated only after the commit, so counts are never
                        // refreshed from uncommitted state.
                        if (resetProcessing) FiscalPendingCountCache.InvalidateAll();
                        // Returns not reverted with shift closed and no error.
                        // AuditAlternativeKeptAsync reads this as a closed shift, not as a
                        // failure.
                        return new AltRevertResult(false, true, null);
                    }

                    // Each UPDATE is guarded by the state the completion left behind. A row
                    // already changed some other way matches nothing and is skipped silently.
                    foreach (var leg in snapshot.Legs)
                        await conn.ExecuteAsync(new CommandDefinition(snapshot.Method == AlternativeMethodCash
                                ? "UPDATE sale_payments SET method='CARD', externally_collected=0, payment_method_kod=@Kod WHERE id=@Id AND method='CASH' AND externally_collected=0"
                                : "UPDATE sale_payments SET externally_collected=0 WHERE id=@Id AND method='CARD' AND externally_collected=1",
                            new { Id = leg.Id, Kod = leg.PaymentMethodKod }, tx, cancellationToken: ct));
                    // Check payment rows also bump row_version so that readers using optimistic
                    // concurrency see the change. The cash branch matches on method only.
                    foreach (var cp in snapshot.CheckPayments)
                        await conn.ExecuteAsync(new CommandDefinition(snapshot.Method == AlternativeMethodCash
                                ? "UPDATE restaurant_check_payments SET method='CARD', externally_collected=0, payment_method_kod=@Kod, row_version=row_version+1 WHERE id=@Id AND method='CASH'"
                                : "UPDATE restaurant_check_payments SET externally_collected=0, row_version=row_version+1 WHERE id=@Id AND method='CARD' AND externally_collected=1",
                            new { Id = cp.Id, Kod = cp.PaymentMethodKod }, tx, cancellationToken: ct));
                    // The payload is restored only if the snapshot captured one, meaning the
                    // completion actually patched the outbox row.
                    if (snapshot.PendingPayloadBefore is not null)
                        await conn.ExecuteAsync(new CommandDefinition(
                            "UPDATE sale_pending_outbox SET payload_json=@Payload WHERE sale_id=@Id",
                            new { Id = snapshot.SaleId, Payload = snapshot.PendingPayloadBefore }, tx, cancellationToken: ct));

                    // Transfer yazıldıysa ters hareketler yazılır (nakit → kart).
                    var kt = snapshot.KasaTransfer;
                    if (kt is not null)
                    {
                        // These seeds are combined with the original correction id. Revert
                        // movements therefore get fixed ids that differ from the forward
                        // transfer's ids.
                        const string cikIdemp = "FiscalAltCompletion:revert-out";
                        const string girIdemp = "FiscalAltCompletion:revert-in";
                        var note = "Satış " + snapshot.SaleId + ": başka ödemeyle tamamlama GERİ ALINDI (nakit → kart)";
                        // The business date is resolved per branch at revert time, not taken from
                        // the original transfer.
                        var businessDate = await BusinessDay.ForBranchAsync(conn, tx, snapshot.BranchId, now, ct);
                        // This mirrors the forward transfer in reverse. The same amount leaves the
                        // cash kasa and enters the card kasa, tagged with the original shift and
                        // the alternative-completion reference type.
                        await TreasuryLedger.TryInsertHareketAsync(conn, tx, _dialect, scope,
                            Ulid.Derive(cikIdemp, snapshot.CorrectionId), kt.CashKasaId, "CIKIS", kt.AmountMinor, "TRANSFER_CIKIS",
                            KasaRole(snapshot.CorrectionId, "TELAFI-CIKIS"), AlternativeCompletionKasaReferenceType, snapshot.SaleId, kt.ShiftId, note, businessDate, now, ct);
                        await TreasuryLedger.TryInsertHareketAsync(conn, tx, _dialect, scope,
                            Ulid.Derive(girIdemp, snapshot.CorrectionId), kt.CardKasaId, "GIRIS", kt.AmountMinor, "TRANSFER_GIRIS",
                            KasaRole(snapshot.CorrectionId, "TELAFI-GIRIS"), AlternativeCompletionKasaReferenceType, snapshot.SaleId, kt.ShiftId, note, businessDate, now, ct);
                    }

                    // This runs inside the same transaction as the restores, so the status changes
                    // only if the whole revert commits.
                    if (resetProcessing) // BEKLEME: alternatif üstünde sonuçlanmadı — manuel retry portal kararını bekler
                        await conn.ExecuteAsync(new CommandDefinition(
                            "UPDATE sales SET fiscal_status='FiscalFailed' WHERE id=@Id AND fiscal_status='FiscalProcessing'",
                            new { Id = snapshot.SaleId }, tx, cancellationToken: ct));
                    if (resetProcessing) FiscalPendingCountCache.InvalidateAll();

                    // Önceki düzeltme sayısı okunur, geri alma denetim kaydı yazılır.
                    var (_, priorChanges) = await ReadAlternativeAuditAsync(conn, tx, snapshot.SaleId, ct);
                    // The revert gets its own correction id. The forward correction id is kept in
                    // the audit as telafiCorrectionId.
                    var revertCorrectionId = Ulid.NewUlid(now);
                    await CariLedger.InsertAuditAsync(conn, tx, _dialect, scope, AuditReverted, "Sale", snapshot.SaleId,
                        new { orijinalYontem = snapshot.Method, tutarKurus = snapshot.AmountMinor, telafiCorrectionId = snapshot.CorrectionId },
                        new { aktifOdemeYontemi = "CARD", eksikDususu = false, neden = reason, belgeId = snapshot.DeviceDocumentId, mayderrorCode = outcome.ErrorCode, outcomeCertainty = outcome.OutcomeCertainty, correctionId = revertCorrectionId, kasaTelafi = kt is not null }, now, ct);

                    // A revert event is emitted only if the forward completion emitted one, so
                    // sync consumers never see a revert without the original.
                    if (snapshot.EventEmitted)
                        await SalePaymentsCorrectedEvents.EmitAsync(conn, tx, _dialect,
                            snapshot.TenantId, snapshot.BranchId, snapshot.TerminalId, snapshot.SaleId, revertCorrectionId, priorChanges + 1,
                            "ALTERNATIVE_COMPLETION_REVERTED", snapshot.RestaurantCheckId, now, ct);
                    tx.Commit();
                    return AltRevertResult.Done;
                }
                catch { TransactionRetry.SafeRollback(tx); throw; }
            }
        }
        catch (Exception e)
        {
            // Any failure lands here, including errors rethrown after rollback. Nothing was
            // committed, and the caller receives the message instead of an exception.
            _log.LogCritical(e,
                "Takılı belge: ödeme değişikliği GERİ ALINAMADI — satışın ödemesi elle kontrol edilmeli. saleId={SaleId} yöntem={Method}",
                snapshot.SaleId, snapshot.Method);
            // Not reverted and not shift closed, with an error. AuditAlternativeKeptAsync reads
            // this as a failed revert.
            return new AltRevertResult(false, false, e.Message);
        }
    }

    /// <summary>Ödeme yeni yöntemde bırakıldığında denetim kaydı yazar; kayıt yazılamazsa kritik log
    /// düşer.</summary>
    private async Task AuditAlternativeKeptAsync(AlternativePaymentSnapshot snapshot, AuthenticatedScope scope, FiscalOutcome outcome, bool deviceReadable, AltRevertResult? revert = null)
    {
        var ct = CancellationToken.None;
        // This is false when no revert result is given, and also for a successful revert or a
        // closed shift.
        var revertFailed = revert is { Reverted: false, ShiftClosed: false }; // telafi denendi ama yazılamadı
        var shiftClosed = revert?.ShiftClosed ?? false; // vardiya kapalı olduğu için geri alınmadı
        try
        {
            using IDbConnection conn = _factory.Create();
            conn.Open();
            using IDbTransaction tx = conn.BeginTransaction();
            try
            {
                // The before-state is null because this audit records a decision, not a row
                // change.
                await CariLedger.InsertAuditAsync(conn, tx, _dialect, scope, AuditKeptUncertain, "Sale", snapshot.SaleId, null,
                    new { yontem = snapshot.Method, tutarKurus = snapshot.AmountMinor, belgeId = snapshot.DeviceDocumentId,
                          mayderrorCode = outcome.ErrorCode, outcomeCertainty = outcome.OutcomeCertainty,
                          // true = belgeden okundu; false = okunamadı
                          deviceReadable, correctionId = snapshot.CorrectionId,
                          telafiYazilamadi = revertFailed,
                          neden = revert?.Error, vardiyaKapandiIade = shiftClosed }, _clock.GetUtcNow(), ct);
                tx.Commit();
            }
            catch { TransactionRetry.SafeRollback(tx); throw; }
        }
        catch (Exception e)
        {
            // The failure is logged and swallowed, so callers never see an exception from this
            // audit.
            _log.LogCritical(e,
                "Takılı belge: 'ödeme yeni yöntemde bırakıldı' denetim kaydı YAZILAMADI — satış elle kontrol edilmeli. saleId={SaleId} yöntem={Method} telafiYazılamadı={RevertFailed} vardiyaKapandı={ShiftClosed}",
                snapshot.SaleId, snapshot.Method, revertFailed, shiftClosed);
        }
    }

    /// <summary>Nakit ile tamamlamada kart kasasından nakit kasasına transfer yazar. Kasalar
    /// çözülemezse, aynıysa veya kart kasasındaki satış tüketimi tutarı karşılamıyorsa null döner.</summary>
    private async Task<AltKasaTransfer?> WriteAlternativeKasaTransferAsync(
        IDbConnection conn, IDbTransaction tx, AlternativeCandidate candidate, string method, long amount,
        string? shiftId, string correctionId, AuthenticatedScope scope, DateTimeOffset now, CancellationToken ct)
    {
        // Any non-cash method leaves the money in the card kasa.
        if (method != AlternativeMethodCash) return null; // yalnız nakit tamamlama transfer gerektirir

        var sale = candidate.Sale;
        var cardKasa = await TreasuryLedger.ResolveKasaHesapIdAsync(conn, tx, sale.tenant_id, sale.terminal_id, sale.branch_id, "CARD", ct);
        // Both kasas are resolved from the sale's tenant, terminal and branch, not from the
        // caller's scope.
        var cashKasa = await TreasuryLedger.ResolveKasaHesapIdAsync(conn, tx, sale.tenant_id, sale.terminal_id, sale.branch_id, FiscalCoordinator.AlternativeMethodCash, ct);
        // Kasa çözülemezse sahte hareket yazılmaz.
        if (cardKasa is null || cashKasa is null || cardKasa == cashKasa) return null;

        // Kart kasasında bu satışa ait net satış ve alternatif tamamlama hareketleri.
        var consumptionSql =
            "SELECT COALESCE(" + _dialect.AsLong("SUM(CASE WHEN yon='GIRIS' THEN tutar_kurus ELSE -tutar_kurus END)") + ", 0) FROM kasa_hareket\r\n" +
            " WHERE tenant_id=@TenantId AND reference_id=@SaleId AND kasa_hesap_id=@Kasa\r\n" +
            "   AND ((reference_type='Sale' AND hareket_tipi='SATIS') OR reference_type=@AltRef)";
        // Movements are summed with sign, GIRIS positive and CIKIS negative, over this sale's
        // SATIS rows and earlier alternative-completion rows. For example, SATIS GIRIS 150 minus a
        // prior transfer CIKIS 150 gives 0. A repeated completion is then refused on the next
        // line.
        var consumed = await conn.ExecuteScalarAsync<long>(new CommandDefinition(consumptionSql,
            new { TenantId = sale.tenant_id, SaleId = sale.id, Kasa = cardKasa, AltRef = AlternativeCompletionKasaReferenceType }, tx, cancellationToken: ct));
        // A null result means no transfer was written, and the revert later skips the reverse
        // movements.
        if (consumed < amount) return null; // kart kasasında yeterli tutar yok — transfer GEREKMEZ

        // Both legs share one business date and one note.
        var businessDate = await BusinessDay.ForBranchAsync(conn, tx, sale.branch_id, now, ct);
        var note = "Satış " + sale.id + ": takılı mali belge NAKİT ile tamamlandı (kart → nakit)";
        // ÇIKIŞ önce, GİRİŞ sonra aynı işlemde yazılır.
        await TreasuryLedger.TryInsertHareketAsync(conn, tx, _dialect, scope,
            Ulid.Derive("FiscalAltCompletion:out", correctionId), cardKasa, "CIKIS", amount, "TRANSFER_CIKIS",
            KasaRole(correctionId, "CIKIS"), AlternativeCompletionKasaReferenceType, sale.id, shiftId, note, businessDate, now, ct);
        // The ids are derived from the correction id, so both legs are tied to this one
        // completion.
        await TreasuryLedger.TryInsertHareketAsync(conn, tx, _dialect, scope,
            Ulid.Derive("FiscalAltCompletion:in", correctionId), cashKasa, "GIRIS", amount, "TRANSFER_GIRIS",
            KasaRole(correctionId, "GIRIS"), AlternativeCompletionKasaReferenceType, sale.id, shiftId, note, businessDate, now, ct);
        // Without a shift id, the movements are written but no kasa is bound to a shift.
        if (shiftId is not null) // vardiyaya nakit kasası bağlanır
            await TreasuryLedger.LazyBindShiftKasaHesapAsync(conn, tx, shiftId, cashKasa, ct);
        // Returns the resolved card and cash kasa ids, the amount moved and the shift id.
        return new AltKasaTransfer(cardKasa, cashKasa, amount, shiftId);
    }

    /// <summary>Transfer hareketinin rol anahtarı: düzeltme kimliği ve bacak adından türetilir.</summary>
    private static string KasaRole(string correctionId, string leg)
        => "ALTCOMP-" + correctionId + "-" + leg;

    /// <summary>Satışın CREDIT bacaklarını cari bazında toplar, carisi olanları credit_fiscal_pending'e
    /// açık kayıt olarak ekler (varsa dokunmaz) ve toplam veresiye tutarını döndürür.</summary>
    private async Task<long> RegisterCreditLegsForCollectionAsync(IDbConnection conn, SaleRow sale, CancellationToken ct)
    {
        // COALESCE(p.customer_id, s.customer_id): POS Veresiye bacaklarında sale_payments.customer_id NULL
        // olabilir — cari yalnız header'da.
        var creditLegs = (await conn.QueryAsync<CreditLegRow>(new CommandDefinition(
            "SELECT COALESCE(p.customer_id, s.customer_id) AS CariId,\r\n" +
            "       " + _dialect.AsLong("SUM(p.amount - p.change_given)") + " AS Amount\r\n" +
            "  FROM sale_payments p\r\n" +
            "  JOIN sales s ON s.id = p.sale_id\r\n" +
            " WHERE p.sale_id=@Id AND p.method='CREDIT'\r\n" +
            " GROUP BY COALESCE(p.customer_id, s.customer_id)", new { Id = sale.id }, cancellationToken: ct))).AsList();
        // The total includes legs without a customer even though those legs get no pending record.
        long total = 0;
        var now = _clock.GetUtcNow();
        // Each row is one customer's net CREDIT sum, or the single group whose customer id is
        // null.
        foreach (var leg in creditLegs)
        {
            // Groups that net to zero or less are neither counted nor registered.
            if (leg.Amount <= 0) continue;
            total += leg.Amount;
            if (string.IsNullOrWhiteSpace(leg.CariId)) continue; // carisiz bacak toplamda sayılır, kayıt yazılmaz
            // These inserts run without a transaction. An existing record for the same sale and
            // customer is left untouched, so a repeat call does not reset allocated_amount or
            // attempts.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO credit_fiscal_pending\r\n (sale_id, cari_id, tenant_id, branch_id, credit_amount, allocated_amount, status, attempts,\r\n  created_at, updated_at, row_version)\r\nVALUES (@SaleId, @CariId, @TenantId, @BranchId, @Amount, 0, 'Open', 0, @Now, @Now, 1)\r\nON CONFLICT (sale_id, cari_id) DO NOTHING",
                new { SaleId = sale.id, CariId = leg.CariId, TenantId = sale.tenant_id, BranchId = sale.branch_id, Amount = leg.Amount, Now = now }, cancellationToken: ct));
        }
        return total;
    }

    /// <summary>
    /// Sums the gross amount of CREDIT rows without subtracting change_given. It returns 0 when
    /// there are none.
    /// </summary>
    private static long CreditTotal(IEnumerable<PaymentRow> payments)
        => payments.Where(p => p.method == "CREDIT").Sum(p => p.amount);

}
