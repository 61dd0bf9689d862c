/*
 * Keeps each courier's account ledger and writes collections, advances, advance returns,
 * adjustments, write-offs, shortage payments and reversals, and builds read-only account views and
 * per-courier reports. Every write runs the same way: check the input without touching the
 * database, then open a fresh connection and serializable transaction inside the TransactionRetry
 * delegate. Inside, it returns a stored replay if one exists, then loads and checks the rows and
 * writes the ledger entry, dispatch events, cash register movement and audit row. Last, it stores
 * the response under the operation name and client request id and commits. The service holds no
 * mutable state; `now` is read once per call, before the transaction starts.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Courier;

/// <summary>
/// Kurye cari defteri + kasa. Defter satırı (<c>courier_account_entries</c>) bakiyenin tek
/// kaynağıdır; avans, avans iadesi ve eksik ödemesi için ayrıca kasa hareketi yazılır.
/// DEBIT = kurye kuruma borçlanır (parayı üzerine aldı), CREDIT = kuryenin borcu azalır.
/// </summary>
public sealed class CourierAccountService
{
    /// <summary>
    /// Each call, and each attempt inside the retry delegate, creates its own connection from this
    /// factory, so no connection is shared between calls.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Read once per write call, outside the retry delegate, so every attempt of the same call
    /// stamps the same timestamp on ledger, event, audit and replay rows.
    /// </summary>
    private readonly TimeProvider _clock;
    /// <summary>
    /// Used for the branch enablement check, for loading dispatch and courier rows, for dispatch
    /// events and to build the response body after a collection.
    /// </summary>
    private readonly CourierDispatchService _dispatches;

    public CourierAccountService(
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CourierDispatchService dispatches)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _dispatches = dispatches;
    }

    // ===================== Tahsilat (dispatch-bağlı) =====================

    public async Task<CourierDispatchResult> CollectPaymentAsync(
        string dispatchId, CollectCourierPaymentRequest request, AuthenticatedScope scope, CancellationToken ct)
    {
        // Input checks run before any connection is opened, so a malformed request returns 400
        // without touching the database.
        if (!Ulid.IsValid(request.ClientRequestId))
            return Invalid("Geçersiz istek kimliği.", "CLIENT_REQUEST_ID_INVALID");
        // Neither amount may be negative and together they must be positive. For example, cash 0
        // and card 0 is rejected, cash 500 and card 0 passes, and cash -100 with card 200 is
        // rejected even though the sum is 100.
        if (request.CollectedCash < 0 || request.CollectedCard < 0 || request.CollectedCash + request.CollectedCard <= 0)
            return Invalid("Tahsilat tutarı pozitif olmalı.", "AMOUNT_INVALID");

        var now = _clock.GetUtcNow();
        // The hash covers the dispatch id as well as the request, so the same client request id
        // reused for another dispatch produces a different hash.
        var requestHash = CourierOperationRequests.Hash(new { dispatchId, request });
        // The connection and transaction are created inside the delegate, so a repeated attempt
        // starts from a new transaction and does not reuse a rolled-back one.
        return await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            using var conn = _factory.Create();
            conn.Open();
            // Serializable isolation puts the "already collected" sums read in CollectCoreAsync
            // and the rows written after them into one serializable transaction.
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // The replay lookup comes before the enablement and state checks, so a repeated
                // request gets its stored response even if the dispatch has changed since. Nothing
                // has been written at this point, so committing only ends the read.
                var replay = await CourierOperationRequests.TryGetCachedAsync(
                    conn, tx, scope, "COLLECT", request.ClientRequestId, requestHash, ct);
                if (replay is not null) { tx.Commit(); return replay; }

                // A branch with courier dispatch turned off gets 403, and nothing is written.
                if (!await _dispatches.IsDispatchEnabledAsync(conn, tx, scope, ct))
                    return Rollback(tx, Disabled());

                var current = await _dispatches.LoadDispatchRowAsync(conn, tx, scope, dispatchId, ct);
                if (current is null) return Rollback(tx, NotFound("Zimmet bulunamadı."));

                // A non-null result is a validation error from the core. Rollback discards the
                // transaction and that error is returned as the response.
                var coreResult = await CollectCoreAsync(conn, tx, _dialect, _dispatches, scope, current,
                    request.CollectedCash, request.CollectedCard, request.ClientRequestId, now, ct);
                if (coreResult is not null) return Rollback(tx, coreResult);

                // The response body is loaded after the writes, so it shows the dispatch with the
                // new collection applied.
                var body = await _dispatches.LoadDispatchDetailAsync(conn, tx, scope, dispatchId, ct);
                var result = Ok(body);
                // The result is stored inside the same transaction as the writes, so the replay
                // record and the ledger rows commit or roll back together.
                await CourierOperationRequests.StoreAsync(conn, tx, scope, "COLLECT", request.ClientRequestId, dispatchId, requestHash, result, now, ct);
                tx.Commit();
                return result;
            }
            catch
            {
                // Any exception rolls back and is rethrown. Whether another attempt follows is
                // decided by TransactionRetry.
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }, ct);
    }

    /// <summary>
    /// Ortak tahsilat çekirdeği — hem <see cref="CollectPaymentAsync"/> (ofiste tahsilat) hem de
    /// kurye uygulamasındaki tahsilat aynı validasyon + hareket kümesini yazar. Hata varsa
    /// <see cref="CourierDispatchResult"/> döner (çağıran transaction'ı geri alır); başarıda <c>null</c>.
    /// <paramref name="fromCourierApp"/> kart tahsilatının <c>CARD_COLLECTED</c> olay metadata'sına
    /// <c>declaredBy="courier-app"</c> damgalar ve önceki kart toplamına kuryenin bildirdiği
    /// kart tahsilatlarını da katar; nakit akışı her iki yolda da aynıdır.
    /// </summary>
    internal static async Task<CourierDispatchResult?> CollectCoreAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, CourierDispatchService dispatches,
        AuthenticatedScope scope, CourierDispatchService.DispatchRow current,
        long collectedCash, long collectedCard, string clientRequestId, DateTimeOffset now, CancellationToken ct,
        bool fromCourierApp = false)
    {
        // Only dispatches in "Out" or "Delivered" accept a collection. Any other status returns
        // 409 with the current status in `extra`.
        if (current.DeliveryStatus is not ("Out" or "Delivered"))
            return Conflict("Tahsilat yalnız yoldaki veya teslim edilmiş zimmete yazılır.", "INVALID_TRANSITION", new { current.DeliveryStatus });
        // Only dispatches with FinancialTracking = 1 have the money collected by the courier. Any
        // other value returns 400.
        if (current.FinancialTracking != 1)
            return Invalid("Bu zimmette parayı kurye tahsil etmiyor (platform/mağaza tahsilatı).", "NOT_COURIER_COLLECTED");

        // Biriken toplam zimmet tutarını aşamaz.
        var alreadyCash = await CourierLedger.SumForDispatchAsync(conn, tx, dialect, current.Id, "CASH_COLLECTED", "DEBIT", ct);
        // Cash is checked on its own first. With AmountDue 1000 and 600 cash already collected, a
        // new cash amount of 500 gives 1100 and is rejected.
        if (alreadyCash + collectedCash > current.AmountDue)
            return Invalid($"Nakit tahsilat zimmet tutarını aşıyor (tutar {current.AmountDue}, önceki {alreadyCash}).", "COLLECTION_EXCEEDS_AMOUNT_DUE");

        // When fromCourierApp is true, card payloads the courier declared are counted as well.
        // When it is false, SumCardPayloads gets includeCourierDeclared = false.
        var alreadyCard = await SumCardCollectedAsync(conn, tx, current.Id, fromCourierApp, ct);
        // The combined check adds both prior totals. With AmountDue 1000, prior cash 600 and prior
        // card 300, a new cash 50 plus card 100 gives 1050 and is rejected, while cash 50 alone
        // gives 950 and passes.
        if (alreadyCash + collectedCash + alreadyCard + collectedCard > current.AmountDue)
            return Invalid($"Tahsilat zimmet tutarını aşıyor (tutar {current.AmountDue}, önceki nakit {alreadyCash}, önceki kart {alreadyCard}).", "COLLECTION_EXCEEDS_AMOUNT_DUE");

        // Only cash creates a DEBIT ledger entry. Card collection is recorded as a dispatch event
        // only, so it never changes the courier's balance.
        if (collectedCash > 0)
        {
            // The entry id comes from "collect" plus the client request id, so the same request id
            // always maps to the same entry id.
            await CourierLedger.TryInsertEntryAsync(conn, tx, dialect, scope,
                CourierLedger.EntryIdFor("collect", clientRequestId), current.CourierId, current.Id, null,
                "CASH_COLLECTED", "DEBIT", collectedCash, "CourierDispatch", current.Id,
                "Müşteriden nakit tahsilat", clientRequestId, null, now, ct);
            // The WHERE clause only moves a dispatch from 'None' to 'Unsettled'. A dispatch
            // already Unsettled or Partial keeps its status and version on a later cash
            // collection.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE courier_dispatches SET settlement_status='Unsettled', updated_at=@Now, version=version+1 WHERE id=@Id AND settlement_status='None'",
                new { Id = current.Id, Now = now }, tx, cancellationToken: ct));
            // The cash event carries only the amount of this collection, not the running total.
            await dispatches.InsertEventAsync(conn, tx, scope, current.Id, "CASH_COLLECTED", current.CourierId,
                null, null, new { amount = collectedCash }, null, now, ct);
        }
        // Events from the courier app carry declaredBy = "courier-app". SumCardCollectedAsync
        // passes the includeCourierDeclared flag to SumCardPayloads along with these payloads.
        if (collectedCard > 0)
            await dispatches.InsertEventAsync(conn, tx, scope, current.Id, "CARD_COLLECTED", current.CourierId,
                null, null, fromCourierApp ? new { amount = collectedCard, declaredBy = "courier-app" } : new { amount = collectedCard }, null, now, ct);

        // The audit row always records both amounts, including a zero side such as collectedCard =
        // 0 on a cash-only collection.
        await CariLedger.InsertAuditAsync(conn, tx, dialect, scope, "courier.dispatch.collect", "CourierDispatch", current.Id, null,
            new { collectedCash, collectedCard }, now, ct);
        // Null tells the caller that validation passed and every row was written inside its
        // transaction.
        return null;
    }

    /// <summary>
    /// Reads the metadata JSON of every CARD_COLLECTED event for the dispatch. The summing, and the
    /// decision whether courier-declared payloads count, is left to
    /// CourierDoorCollection.SumCardPayloads.
    /// </summary>
    internal static async Task<long> SumCardCollectedAsync(
        IDbConnection conn, IDbTransaction tx, string dispatchId, bool includeCourierDeclared, CancellationToken ct)
    {
        var payloads = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT metadata_json FROM courier_dispatch_events WHERE dispatch_id=@Id AND event_type='CARD_COLLECTED'",
            new { Id = dispatchId }, tx, cancellationToken: ct));
        return CourierDoorCollection.SumCardPayloads(payloads, includeCourierDeclared);
    }

    // ===================== Defter hareketleri (dispatch-bağlı/bağımsız) =====================

    public Task<CourierDispatchResult> AdvanceAsync(CourierAccountEntryRequest request, AuthenticatedScope scope, CancellationToken ct)
        => WriteEntryAsync(request, scope, "ADVANCE", "CASH_ADVANCE", "DEBIT", "courier.account.advance", ct);

    /// <summary>
    /// An advance return is a CREDIT that lowers what the courier owes. WriteEntryAsync pairs it
    /// with an incoming cash register movement.
    /// </summary>
    public Task<CourierDispatchResult> AdvanceReturnAsync(CourierAccountEntryRequest request, AuthenticatedScope scope, CancellationToken ct)
        => WriteEntryAsync(request, scope, "ADVANCE_RETURN", "ADVANCE_RETURNED", "CREDIT", "courier.account.advance_return", ct);

    /// <summary>
    /// Here the caller chooses the direction, so it is checked before delegating. The other entry
    /// points pass a fixed direction.
    /// </summary>
    public Task<CourierDispatchResult> AdjustAsync(CourierAccountEntryRequest request, AuthenticatedScope scope, CancellationToken ct)
    {
        if (!CourierEntryDirections.IsValid(request.Direction))
            return Task.FromResult(Invalid("Düzeltme yönü DEBIT/CREDIT olmalı.", "DIRECTION_INVALID"));
        // The null-forgiving operator is used because the IsValid check above has already passed.
        return WriteEntryAsync(request, scope, "ADJUST", "MANUAL_ADJUSTMENT", request.Direction!, "courier.account.adjust", ct);
    }

    /// <summary>
    /// A write-off is a CREDIT limited to the open balance and writes no cash register movement.
    /// </summary>
    public Task<CourierDispatchResult> WriteOffAsync(CourierAccountEntryRequest request, AuthenticatedScope scope, CancellationToken ct)
        => WriteEntryAsync(request, scope, "WRITEOFF", "SHORTAGE_WRITEOFF", "CREDIT", "courier.account.writeoff", ct, capToBalance: true);

    /// <summary>
    /// A shortage payment is stored as MANUAL_ADJUSTMENT in the ledger. The operation name
    /// "SHORTAGE_PAYMENT" selects the incoming cash movement and keys the replay record, so the two
    /// can be told apart from a plain adjustment.
    /// </summary>
    public Task<CourierDispatchResult> ShortagePaymentAsync(CourierAccountEntryRequest request, AuthenticatedScope scope, CancellationToken ct)
        => WriteEntryAsync(request, scope, "SHORTAGE_PAYMENT", "MANUAL_ADJUSTMENT", "CREDIT", "courier.account.shortage_payment", ct, capToBalance: true);

    /// <summary>
    /// Shared write path for the standalone ledger operations. `operation` keys the replay record,
    /// the entry id and the cash register branch; `entryType` and `direction` go into the ledger
    /// row; `capToBalance` limits the amount to the courier's net balance.
    /// </summary>
    private async Task<CourierDispatchResult> WriteEntryAsync(
        CourierAccountEntryRequest request, AuthenticatedScope scope, string operation,
        string entryType, string direction, string auditAction, CancellationToken ct, bool capToBalance = false)
    {
        // All three input checks return 400 before a connection is opened.
        if (!Ulid.IsValid(request.ClientRequestId))
            return Invalid("Geçersiz istek kimliği.", "CLIENT_REQUEST_ID_INVALID");
        // Zero or negative amounts are rejected, so direction alone decides the sign of the entry.
        if (request.Amount <= 0) return Invalid("Tutar pozitif olmalı.", "AMOUNT_INVALID");
        // The trimmed reason is what gets stored in the entry, the event and the audit row.
        var reason = request.Reason?.Trim();
        if (string.IsNullOrWhiteSpace(reason)) return Invalid("Gerekçe zorunludur.", "REASON_REQUIRED");

        var now = _clock.GetUtcNow();
        // The operation name is part of the hash, so the same request body sent to, for example,
        // advance and write-off hashes differently.
        var requestHash = CourierOperationRequests.Hash(new { operation, request });
        return await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            using var conn = _factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // Replays are looked up per operation name, so one client request id can be stored
                // separately under two operations.
                var replay = await CourierOperationRequests.TryGetCachedAsync(conn, tx, scope, operation, request.ClientRequestId, requestHash, ct);
                if (replay is not null) { tx.Commit(); return replay; }

                if (!await _dispatches.IsDispatchEnabledAsync(conn, tx, scope, ct))
                    return Rollback(tx, Disabled());

                // The courier must exist and be active in this scope, otherwise 404.
                var courier = await _dispatches.LoadActiveCourierAsync(conn, tx, scope, request.CourierId, ct);
                if (courier is null) return Rollback(tx, NotFound("Kurye bulunamadı veya pasif."));
                // A dispatch id is optional. When given, it must exist and belong to the same
                // courier, otherwise 400 DISPATCH_MISMATCH.
                if (request.DispatchId is not null)
                {
                    var d = await _dispatches.LoadDispatchRowAsync(conn, tx, scope, request.DispatchId, ct);
                    if (d is null || d.CourierId != courier.Id)
                        return Rollback(tx, Invalid("Zimmet bu kuryeye ait değil.", "DISPATCH_MISMATCH"));
                }

                // Silme/eksik ödemesi: yalnız açık bakiye kadar.
                if (capToBalance)
                {
                    // The balance is read inside the same serializable transaction as the insert
                    // that follows.
                    var balance = await CourierLedger.GetBalanceAsync(conn, tx, _dialect, scope.TenantId, courier.Id, ct);
                    // With Net 300 an amount of 400 is rejected and 300 passes. When Net is zero
                    // or negative, every positive amount is rejected.
                    if (request.Amount > balance.Net)
                        return Rollback(tx, Invalid($"Silinecek tutar açık bakiyeyi ({balance.Net}) aşamaz.", "WRITEOFF_EXCEEDS_BALANCE"));
                }

                // The entry id depends only on the operation and the client request id. The same
                // id is used for the cash register reference and the replay record.
                var entryId = CourierLedger.EntryIdFor(operation, request.ClientRequestId);
                // Source type and id are passed as null here. Only the dispatch id, which may also
                // be null, ties the entry to a dispatch.
                await CourierLedger.TryInsertEntryAsync(conn, tx, _dialect, scope, entryId, courier.Id, request.DispatchId,
                    null, entryType, direction, request.Amount, null, null, reason, request.ClientRequestId, null, now, ct);

                // Every operation linked to a dispatch writes an ADJUSTMENT event, whatever its
                // entry type.
                if (request.DispatchId is not null)
                    await _dispatches.InsertEventAsync(conn, tx, scope, request.DispatchId, "ADJUSTMENT", courier.Id, null, reason,
                        new { entryType, direction, amount = request.Amount }, null, now, ct);

                // ADVANCE pays cash out of the register, while ADVANCE_RETURN and SHORTAGE_PAYMENT
                // bring cash in. ADJUST and WRITEOFF hit the default arm and leave cashResult
                // null.
                CourierCashRegister.Result? cashResult = operation switch
                {
                    // Avans = kasadan para çıkışı ("ödeme"); avans iadesi ve eksik ödemesi =
                    // kasaya para girişi ("tahsilat").
                    "ADVANCE" => await CourierCashRegister.WriteAsync(conn, tx, _dialect, scope, "ADVANCE", request.ClientRequestId,
                        "CIKIS", "ODEME", request.Amount, "CourierAdvance", entryId, $"Kurye avansı: {courier.Name} — {reason}", now, ct),
                    "ADVANCE_RETURN" => await CourierCashRegister.WriteAsync(conn, tx, _dialect, scope, "ADVANCE_RETURN", request.ClientRequestId,
                        "GIRIS", "TAHSILAT", request.Amount, "CourierAdvanceReturn", entryId, $"Kurye avans iadesi: {courier.Name} — {reason}", now, ct),
                    "SHORTAGE_PAYMENT" => await CourierCashRegister.WriteAsync(conn, tx, _dialect, scope, "SHORTAGE_PAYMENT", request.ClientRequestId,
                        "GIRIS", "TAHSILAT", request.Amount, "CourierShortagePayment", entryId, $"Kurye eksik ödemesi: {courier.Name} — {reason}", now, ct),
                    _ => null,
                };

                // When no cash movement was written, cashHareketId and cashSkipped are recorded as
                // null in the audit row.
                await CariLedger.InsertAuditAsync(conn, tx, _dialect, scope, auditAction, "CourierAccountEntry", entryId, null,
                    new { courierId = courier.Id, entryType, direction, amount = request.Amount, reason, dispatchId = request.DispatchId, cashHareketId = cashResult?.HareketId, cashSkipped = cashResult?.Skipped }, now, ct);

                // The response is 201 with the account rebuilt inside the transaction, limited to
                // the latest 50 entries, so it already shows the new entry.
                var result = new CourierDispatchResult(201, await BuildAccountAsync(conn, tx, scope, courier.Id, 50, ct));
                // The stored replay points at entryId, so a repeat returns this same snapshot
                // rather than a fresh one.
                await CourierOperationRequests.StoreAsync(conn, tx, scope, operation, request.ClientRequestId, entryId, requestHash, result, now, ct);
                tx.Commit();
                return result;
            }
            catch
            {
                // Same rule as the collection path: roll back, then rethrow to the retry wrapper.
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }, ct);
    }

    /// <summary>
    /// Cancels one ledger entry by inserting an opposite entry of the same amount. The original row
    /// is left as it is.
    /// </summary>
    public async Task<CourierDispatchResult> ReverseAsync(
        string entryId, ReverseCourierEntryRequest request, AuthenticatedScope scope, CancellationToken ct)
    {
        // Unlike the other writes there is no amount check, because the amount is taken from the
        // original entry.
        if (!Ulid.IsValid(request.ClientRequestId))
            return Invalid("Geçersiz istek kimliği.", "CLIENT_REQUEST_ID_INVALID");
        var reason = request.Reason?.Trim();
        if (string.IsNullOrWhiteSpace(reason)) return Invalid("Gerekçe zorunludur.", "REASON_REQUIRED");

        var now = _clock.GetUtcNow();
        // The entry id is part of the hash, so a client request id reused against another entry
        // hashes differently.
        var requestHash = CourierOperationRequests.Hash(new { entryId, request });
        return await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            using var conn = _factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // The replay lookup runs before the entry is loaded, so a repeated reversal
                // returns its stored result.
                var replay = await CourierOperationRequests.TryGetCachedAsync(conn, tx, scope, "REVERSE", request.ClientRequestId, requestHash, ct);
                if (replay is not null) { tx.Commit(); return replay; }

                // The entry is looked up only within the caller's tenant; a missing entry returns
                // 404.
                var entry = await CourierLedger.LoadEntryAsync(conn, tx, _dialect, scope.TenantId, entryId, ct);
                if (entry is null) return Rollback(tx, NotFound("Defter kaydı bulunamadı."));
                // A reversal cannot itself be reversed. To restore an amount, a new entry has to
                // be written instead.
                if (entry.EntryType == "REVERSAL")
                    return Rollback(tx, Invalid("Ters kayıt ters çevrilemez.", "REVERSAL_OF_REVERSAL"));
                // Hesap kapamaya bağlı kayıt ters çevrilemez; önce o kapama iptal edilmelidir.
                if (entry.SettlementId is not null)
                    return Rollback(tx, Invalid("Hesap kapamaya bağlı kayıt ters çevrilemez; kapamayı iptal edin.", "ENTRY_SETTLED"));
                // Counts the rows that point back to this entry through reversal_of_entry_id. Any
                // count above zero returns 409.
                var alreadyReversed = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM courier_account_entries WHERE reversal_of_entry_id=@Id",
                    new { Id = entryId }, tx, cancellationToken: ct));
                if (alreadyReversed > 0)
                    return Rollback(tx, Conflict("Bu kayıt zaten ters çevrilmiş.", "ALREADY_REVERSED"));

                // Derived from "reverse" and the client request id, the same way the other entry
                // ids are built.
                var reversalId = CourierLedger.EntryIdFor("reverse", request.ClientRequestId);
                // The opposite direction with the same amount cancels the original out of the net
                // balance. For example, a DEBIT 200 reversed becomes a CREDIT 200. entry.Id is
                // passed as the source id and again as the trailing argument.
                await CourierLedger.TryInsertEntryAsync(conn, tx, _dialect, scope, reversalId, entry.CourierId, entry.DispatchId,
                    null, "REVERSAL", CourierEntryDirections.Opposite(entry.Direction), entry.Amount,
                    "CourierAccountEntry", entry.Id, reason, request.ClientRequestId, null, now, ct, entry.Id);

                // Only entries linked to a dispatch get a REVERSAL event, carrying the original
                // id, type and amount.
                if (entry.DispatchId is not null)
                    await _dispatches.InsertEventAsync(conn, tx, scope, entry.DispatchId, "REVERSAL", entry.CourierId,
                        null, reason, new { originalEntryId = entry.Id, originalType = entry.EntryType, amount = entry.Amount }, null, now, ct);

                // The original entry's values go in as the audit "before" payload and the reason
                // as the "after" payload.
                await CariLedger.InsertAuditAsync(conn, tx, _dialect, scope, "courier.account.reverse", "CourierAccountEntry", reversalId,
                    new { original = entry.Id, entry.EntryType, entry.Direction, entry.Amount },
                    new { reason }, now, ct);

                // The same 50-entry account snapshot as WriteEntryAsync, built for the original
                // entry's courier.
                var result = new CourierDispatchResult(201, await BuildAccountAsync(conn, tx, scope, entry.CourierId, 50, ct));
                await CourierOperationRequests.StoreAsync(conn, tx, scope, "REVERSE", request.ClientRequestId, reversalId, requestHash, result, now, ct);
                tx.Commit();
                return result;
            }
            catch (Exception ex) when (TransactionRetry.IsUniqueViolation(ex))
            {
                // A unique-violation exception anywhere in the try is turned into the same 409
                // ALREADY_REVERSED answer instead of being rethrown.
                TransactionRetry.SafeRollback(tx);
                return Conflict("Bu kayıt zaten ters çevrilmiş.", "ALREADY_REVERSED");
            }
            catch
            {
                // Any other exception rolls back and is rethrown.
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }, ct);
    }

    // ===================== Okuma / raporlar =====================

    public async Task<object?> GetAccountAsync(string courierId, int limit, AuthenticatedScope scope, CancellationToken ct)
    {
        // This read path uses no transaction, and `tx` is passed as null further down.
        using var conn = _factory.Create();
        conn.Open();
        // Soft-deleted couriers, or couriers of another tenant, make the method return null.
        var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM couriers WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = courierId, scope.TenantId }, cancellationToken: ct));
        if (exists == 0) return null;
        // With limit 0 or -5 the default is 100, limit 1000 is clamped to 500, and limit 20 stays
        // 20.
        return await BuildAccountAsync(conn, null, scope, courierId, Math.Clamp(limit <= 0 ? 100 : limit, 1, 500), ct);
    }

    /// <summary>
    /// Builds the account view shared by the read path (no transaction) and the write paths, which
    /// pass their open transaction so uncommitted rows are included.
    /// </summary>
    private async Task<object> BuildAccountAsync(
        IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, string courierId, int limit, CancellationToken ct)
    {
        // The top-level balance, debitTotal and creditTotal come from CourierLedger rather than
        // from the per-type grouping below.
        var balance = await CourierLedger.GetBalanceAsync(conn, tx, _dialect, scope.TenantId, courierId, ct);
        // The grouping query is skipped for couriers with no entries, so every per-type total then
        // comes out as 0.
        var hasType = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM courier_account_entries WHERE tenant_id=@TenantId AND courier_id=@CourierId",
            new { scope.TenantId, CourierId = courierId }, tx, cancellationToken: ct)) > 0;
        // One row per (entry_type, direction) pair. AsLong wraps the SUM so Total maps onto a
        // long.
        var byType = hasType
            ? (await conn.QueryAsync<TypeSumRow>(new CommandDefinition(
                "SELECT entry_type AS EntryType, direction AS Direction, " + _dialect.AsLong("COALESCE(SUM(amount),0)") +
                " AS Total FROM courier_account_entries WHERE tenant_id=@TenantId AND courier_id=@CourierId GROUP BY entry_type, direction",
                new { scope.TenantId, CourierId = courierId }, tx, cancellationToken: ct))).ToList()
            : new List<TypeSumRow>();
        // Returns 0 when no row matches a pair. For example, a courier with only advances gets
        // cashCollected = 0.
        long Sum(string type, string dir) => byType.Where(x => x.EntryType == type && x.Direction == dir).Sum(x => x.Total);
        // The entry list is limited, but the totals above cover every entry of the courier.
        var entries = await CourierLedger.ListEntriesAsync(conn, tx, _dialect, scope.TenantId, courierId, limit, ct);
        // byType splits MANUAL_ADJUSTMENT and REVERSAL by direction, because either direction is
        // possible for those types.
        return new
        {
            courierId,
            balance = balance.Net, debitTotal = balance.Debit, creditTotal = balance.Credit,
            byType = new
            {
                cashCollected = Sum("CASH_COLLECTED", "DEBIT"),
                cashSettled = Sum("CASH_SETTLED", "CREDIT"),
                cashAdvance = Sum("CASH_ADVANCE", "DEBIT"),
                advanceReturned = Sum("ADVANCE_RETURNED", "CREDIT"),
                shortage = Sum("SHORTAGE", "DEBIT"),
                overage = Sum("OVERAGE", "CREDIT"),
                shortageWriteoff = Sum("SHORTAGE_WRITEOFF", "CREDIT"),
                adjustDebit = Sum("MANUAL_ADJUSTMENT", "DEBIT"),
                adjustCredit = Sum("MANUAL_ADJUSTMENT", "CREDIT"),
                reversalDebit = Sum("REVERSAL", "DEBIT"),
                reversalCredit = Sum("REVERSAL", "CREDIT"),
            },
            entries,
        };
    }

    /// <summary>Açık borç / mutabakat bekleyen nakitler — kurye bazında güncel özet.</summary>
    public async Task<IReadOnlyList<object>> OutstandingReportAsync(AuthenticatedScope scope, CancellationToken ct)
    {
        // Read-only report with no transaction.
        using var conn = _factory.Create();
        conn.Open();
        // Dispatch counts and expected cash are limited to the caller's branch, but the ledger
        // sums cover the whole tenant. Balance counts every entry, reversals included, while the
        // two cash totals skip any entry that some reversal row points at.
        var rows = (await conn.QueryListSafeAsync<OutstandingRow>(new CommandDefinition(
            $@"SELECT c.id AS CourierId, c.name AS CourierName,
       {_dialect.AsLong("COALESCE((SELECT COUNT(*) FROM courier_dispatches d WHERE d.courier_id=c.id AND d.branch_id=@BranchId AND d.delivery_status='Out'), 0)")} AS OutCount,
       {_dialect.AsLong("COALESCE((SELECT SUM(x.expected_amount) FROM courier_dispatches d JOIN courier_dispatch_payment_expectations x ON x.dispatch_id=d.id AND x.payment_method='CASH' WHERE d.courier_id=c.id AND d.branch_id=@BranchId AND d.delivery_status='Out' AND d.financial_tracking=1), 0)")} AS ExpectedCashInTransit,
       {_dialect.AsLong("COALESCE((SELECT COUNT(*) FROM courier_dispatches d WHERE d.courier_id=c.id AND d.branch_id=@BranchId AND d.settlement_status IN ('Unsettled','Partial')), 0)")} AS UnsettledCount,
       {_dialect.AsLong("COALESCE((SELECT SUM(CASE WHEN e.direction='DEBIT' THEN e.amount ELSE -e.amount END) FROM courier_account_entries e WHERE e.courier_id=c.id AND e.tenant_id=@TenantId), 0)")} AS Balance,
       {_dialect.AsLong("COALESCE((SELECT SUM(e.amount) FROM courier_account_entries e WHERE e.courier_id=c.id AND e.tenant_id=@TenantId AND e.entry_type='CASH_COLLECTED' AND e.direction='DEBIT' AND NOT EXISTS (SELECT 1 FROM courier_account_entries r WHERE r.reversal_of_entry_id=e.id)), 0)")} AS CashCollectedTotal,
       {_dialect.AsLong("COALESCE((SELECT SUM(e.amount) FROM courier_account_entries e WHERE e.courier_id=c.id AND e.tenant_id=@TenantId AND e.entry_type='CASH_SETTLED' AND e.direction='CREDIT' AND NOT EXISTS (SELECT 1 FROM courier_account_entries r WHERE r.reversal_of_entry_id=e.id)), 0)")} AS CashSettledTotal
  FROM couriers c
 WHERE c.tenant_id=@TenantId AND c.deleted_at IS NULL AND (c.branch_id IS NULL OR c.branch_id=@BranchId)
 ORDER BY c.name",
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct))).ToList();
        // cashPackageOutstanding is collected minus settled. For example, 1500 collected and 1000
        // settled gives 500, and it goes negative if more was settled than collected.
        return rows.Select(r => (object)new
        {
            // Couriers appear ordered by name, including couriers with no dispatch, whose counts
            // are 0.
            courierId = r.CourierId, courierName = r.CourierName,
            outCount = r.OutCount, expectedCashInTransit = r.ExpectedCashInTransit,
            unsettledCount = r.UnsettledCount,
            cashCollectedTotal = r.CashCollectedTotal, cashSettledTotal = r.CashSettledTotal,
            cashPackageOutstanding = r.CashCollectedTotal - r.CashSettledTotal,
            balance = r.Balance,
        }).ToList();
    }

    /// <summary>Kurye bazında dönem özeti + teslim süreleri (dakika).</summary>
    public async Task<IReadOnlyList<object>> SummaryReportAsync(string? from, string? to, AuthenticatedScope scope, CancellationToken ct)
    {
        // Read-only report with no transaction.
        using var conn = _factory.Create();
        conn.Open();
        // One parameter object serves all three queries. @From and @To are text turned into dates
        // by DateFromText, and both ends of the range are inclusive.
        var parameters = new { scope.TenantId, scope.BranchId, From = from, To = to };
        // The early exit spares the large correlated query when the scope has no couriers.
        var couriers = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM couriers c WHERE c.tenant_id=@TenantId AND c.deleted_at IS NULL AND (c.branch_id IS NULL OR c.branch_id=@BranchId)",
            parameters, cancellationToken: ct));
        // With no couriers the result is an empty array, not null.
        if (couriers == 0) return Array.Empty<object>();
        // Status counts and delivered amounts use the dispatch business date in range.
        // CashCollected uses the business date of the linked dispatch and skips reversed entries,
        // while CashSettled, Shortage and Overage use the entry's own business date and do not
        // skip reversed ones. Balance is all-time.
        var rows = (await conn.QueryAsync<SummaryRow>(new CommandDefinition(
            $@"SELECT c.id AS CourierId, c.name AS CourierName,
       {_dialect.AsLong("COALESCE((SELECT COUNT(*) FROM courier_dispatches d WHERE d.courier_id=c.id AND d.tenant_id=@TenantId AND d.branch_id=@BranchId AND d.business_date >= " + _dialect.DateFromText("@From") + " AND d.business_date <= " + _dialect.DateFromText("@To") + " AND d.delivery_status='Delivered'), 0)")} AS DeliveredCount,
       {_dialect.AsLong("COALESCE((SELECT COUNT(*) FROM courier_dispatches d WHERE d.courier_id=c.id AND d.tenant_id=@TenantId AND d.branch_id=@BranchId AND d.business_date >= " + _dialect.DateFromText("@From") + " AND d.business_date <= " + _dialect.DateFromText("@To") + " AND d.delivery_status IN ('Failed','Returned')), 0)")} AS FailedCount,
       {_dialect.AsLong("COALESCE((SELECT COUNT(*) FROM courier_dispatches d WHERE d.courier_id=c.id AND d.tenant_id=@TenantId AND d.branch_id=@BranchId AND d.business_date >= " + _dialect.DateFromText("@From") + " AND d.business_date <= " + _dialect.DateFromText("@To") + " AND d.delivery_status='Cancelled'), 0)")} AS CancelledCount,
       {_dialect.AsLong("COALESCE((SELECT COUNT(*) FROM courier_dispatches d WHERE d.courier_id=c.id AND d.tenant_id=@TenantId AND d.branch_id=@BranchId AND d.business_date >= " + _dialect.DateFromText("@From") + " AND d.business_date <= " + _dialect.DateFromText("@To") + " AND d.delivery_status IN ('Assigned','Out')), 0)")} AS OpenCount,
       {_dialect.AsLong("COALESCE((SELECT SUM(d.amount_due) FROM courier_dispatches d WHERE d.courier_id=c.id AND d.tenant_id=@TenantId AND d.branch_id=@BranchId AND d.business_date >= " + _dialect.DateFromText("@From") + " AND d.business_date <= " + _dialect.DateFromText("@To") + " AND d.delivery_status='Delivered'), 0)")} AS DeliveredAmount,
       {_dialect.AsLong("COALESCE((SELECT COUNT(*) FROM courier_dispatches d WHERE d.courier_id=c.id AND d.tenant_id=@TenantId AND d.branch_id=@BranchId AND d.business_date >= " + _dialect.DateFromText("@From") + " AND d.business_date <= " + _dialect.DateFromText("@To") + " AND d.delivery_status='Delivered' AND d.promised_at IS NOT NULL AND d.delivered_at > d.promised_at), 0)")} AS LateCount,
       {_dialect.AsLong("COALESCE((SELECT SUM(e.amount) FROM courier_account_entries e JOIN courier_dispatches d ON d.id=e.dispatch_id WHERE e.courier_id=c.id AND d.tenant_id=@TenantId AND d.branch_id=@BranchId AND d.business_date >= " + _dialect.DateFromText("@From") + " AND d.business_date <= " + _dialect.DateFromText("@To") + " AND e.entry_type='CASH_COLLECTED' AND e.direction='DEBIT' AND NOT EXISTS (SELECT 1 FROM courier_account_entries r WHERE r.reversal_of_entry_id=e.id)), 0)")} AS CashCollected,
       {_dialect.AsLong($"COALESCE((SELECT SUM(e.amount) FROM courier_account_entries e WHERE e.courier_id=c.id AND e.tenant_id=@TenantId AND e.business_date >= {_dialect.DateFromText("@From")} AND e.business_date <= {_dialect.DateFromText("@To")} AND e.entry_type='CASH_SETTLED' AND e.direction='CREDIT'), 0)")} AS CashSettled,
       {_dialect.AsLong($"COALESCE((SELECT SUM(e.amount) FROM courier_account_entries e WHERE e.courier_id=c.id AND e.tenant_id=@TenantId AND e.business_date >= {_dialect.DateFromText("@From")} AND e.business_date <= {_dialect.DateFromText("@To")} AND e.entry_type='SHORTAGE' AND e.direction='DEBIT'), 0)")} AS Shortage,
       {_dialect.AsLong($"COALESCE((SELECT SUM(e.amount) FROM courier_account_entries e WHERE e.courier_id=c.id AND e.tenant_id=@TenantId AND e.business_date >= {_dialect.DateFromText("@From")} AND e.business_date <= {_dialect.DateFromText("@To")} AND e.entry_type='OVERAGE' AND e.direction='CREDIT'), 0)")} AS Overage,
       {_dialect.AsLong("COALESCE((SELECT SUM(CASE WHEN e.direction='DEBIT' THEN e.amount ELSE -e.amount END) FROM courier_account_entries e WHERE e.courier_id=c.id AND e.tenant_id=@TenantId), 0)")} AS Balance
  FROM couriers c
 WHERE c.tenant_id=@TenantId AND c.deleted_at IS NULL AND (c.branch_id IS NULL OR c.branch_id=@BranchId)
 ORDER BY c.name",
            parameters, cancellationToken: ct))).ToList();
        // Teslim süreleri: yalnız delivered_at dolu kayıtlardan (çıkış → teslim) ortalama/en uzun.
        var timeRows = (await conn.QueryAsync<TimeRow>(new CommandDefinition(
            $@"SELECT d.courier_id AS CourierId, {_dialect.TimestampAsText("d.dispatched_at")} AS DispatchedAt,
       {_dialect.TimestampAsText("d.departed_at")} AS DepartedAt, {_dialect.TimestampAsText("d.delivered_at")} AS DeliveredAt,
       {_dialect.AsLong("CASE WHEN d.promised_at IS NULL THEN 0 ELSE 1 END")} AS Promised
  FROM courier_dispatches d
 WHERE d.tenant_id=@TenantId AND d.branch_id=@BranchId AND d.business_date >= {_dialect.DateFromText("@From")} AND d.business_date <= {_dialect.DateFromText("@To")} AND d.delivery_status='Delivered' AND d.delivered_at IS NOT NULL",
            parameters, cancellationToken: ct))).ToList();
        // Road time runs from departure to delivery, wait time from dispatch to departure, and
        // total time from dispatch to delivery. A value that cannot be parsed, or a negative one,
        // is left out of that average.
        var timing = timeRows.GroupBy(t => t.CourierId).ToDictionary(g => g.Key, g =>
        {
            var minutes = g.Select(t => ParseMinutes(t.DepartedAt, t.DeliveredAt)).ToList();
            // -1 stands for "no valid duration" and becomes null below. Durations of 12.5 and 30
            // give longestMin 30.
            var longest = minutes.Where(v => v.HasValue).Select(v => v!.Value).DefaultIfEmpty(-1).Max();
            // `promised` counts delivered dispatches in the group that had promised_at set,
            // whether or not their times could be parsed.
            return new { avgMin = Round1(minutes), waitMin = Round1(g.Select(t => ParseMinutes(t.DispatchedAt, t.DepartedAt))), totalMin = Round1(g.Select(t => ParseMinutes(t.DispatchedAt, t.DeliveredAt))),
                longestMin = longest < 0 ? (double?)null : Math.Round(longest, 1), promised = g.LongCount(t => t.Promised == 1) };
        });
        // A courier with no dispatch in the range and a zero balance is left out of the report.
        return rows
            .Where(r => r.DeliveredCount + r.FailedCount + r.CancelledCount + r.OpenCount > 0 || r.Balance != 0)
            .Select(r => (object)new
            {
                // A courier with no timing group gets null for every time value and 0 for
                // promisedCount.
                courierId = r.CourierId, courierName = r.CourierName,
                deliveredCount = r.DeliveredCount, failedCount = r.FailedCount, cancelledCount = r.CancelledCount, openCount = r.OpenCount,
                deliveredAmount = r.DeliveredAmount, lateCount = r.LateCount,
                cashCollected = r.CashCollected, cashSettled = r.CashSettled, shortage = r.Shortage, overage = r.Overage,
                balance = r.Balance,
                roadMinutes = timing.TryGetValue(r.CourierId, out var t) ? t.avgMin : null,
                waitMinutes = timing.TryGetValue(r.CourierId, out var t2) ? t2.waitMin : null,
                totalMinutes = timing.TryGetValue(r.CourierId, out var t3) ? t3.totalMin : null,
                longestMinutes = timing.TryGetValue(r.CourierId, out var t4) ? t4.longestMin : null,
                promisedCount = timing.TryGetValue(r.CourierId, out var t5) ? t5.promised : 0,
            }).ToList();
    }

    /// <summary>
    /// Returns the minutes between two text timestamps. If either text fails to parse, or the
    /// second is earlier than the first, it returns null. 10:00 to 10:25 gives 25.0.
    /// </summary>
    private static double? ParseMinutes(string? departed, string? delivered)
    {
        // AssumeUniversal treats a timestamp written without an offset as UTC.
        if (!DateTimeOffset.TryParse(departed, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)) return null;
        if (!DateTimeOffset.TryParse(delivered, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var e)) return null;
        var minutes = (e - d).TotalMinutes;
        return minutes >= 0 ? minutes : null;
    }

    /// <summary>
    /// Timestamps arrive as text from TimestampAsText and are parsed by ParseMinutes, not mapped
    /// directly to date types.
    /// </summary>
    private sealed record TimeRow(string CourierId, string? DispatchedAt, string? DepartedAt, string? DeliveredAt, long Promised);
    /// <summary>
    /// Averages only the non-null values and rounds to one decimal. [10, null, 14.2] gives 12.1,
    /// and an empty or all-null input gives null.
    /// </summary>
    internal static double? Round1(IEnumerable<double?> values)
    {
        var nonNull = values.Where(v => v.HasValue).Select(v => v!.Value).ToList();
        return nonNull.Count == 0 ? null : Math.Round(nonNull.Average(), 1);
    }

    /// <summary>
    /// Each helper pairs an HTTP-style status code with an anonymous body that has `error` and
    /// `code` fields.
    /// </summary>
    private static CourierDispatchResult Ok(object body) => new(200, body);
    private static CourierDispatchResult Invalid(string message, string code) => new(400, new { error = message, code });
    private static CourierDispatchResult NotFound(string message) => new(404, new { error = message, code = "NOT_FOUND" });

    /// <summary>
    /// `extra` is added to the body only when one is given, as the status-transition conflict in
    /// CollectCoreAsync does.
    /// </summary>
    private static CourierDispatchResult Conflict(string message, string code, object? extra = null)
        => new(409, extra is null ? new { error = message, code } : new { error = message, code, extra });

    /// <summary>
    /// 403 for a branch where courier dispatch is turned off.
    /// </summary>
    private static CourierDispatchResult Disabled()
        => new(403, new { error = "Kurye zimmeti bu şubede kapalı.", code = "COURIER_DISPATCH_DISABLED" });

    /// <summary>
    /// Rolls back and returns the given result in one step, so each validation exit leaves no open
    /// transaction behind.
    /// </summary>
    private static CourierDispatchResult Rollback(IDbTransaction tx, CourierDispatchResult result)
    {
        TransactionRetry.SafeRollback(tx);
        return result;
    }

    /// <summary>
    /// One grouped (entry_type, direction) total, read by BuildAccountAsync.
    /// </summary>
    private sealed record TypeSumRow(string EntryType, string Direction, long Total);
    /// <summary>
    /// Column aliases in OutstandingReportAsync must match these member names for Dapper to map
    /// them.
    /// </summary>
    private sealed record OutstandingRow(
        string CourierId, string CourierName, long OutCount, long ExpectedCashInTransit,
        long UnsettledCount, long Balance, long CashCollectedTotal, long CashSettledTotal);
    /// <summary>
    /// Every member except the id and name is a long, because each correlated subquery is wrapped
    /// in COALESCE(…, 0) and AsLong.
    /// </summary>
    private sealed record SummaryRow(
        string CourierId, string CourierName, long DeliveredCount, long FailedCount, long CancelledCount, long OpenCount,
        long DeliveredAmount, long LateCount, long CashCollected, long CashSettled, long Shortage, long Overage, long Balance);
}
