/*
 * Runs a courier's cash settlement from opening to close: it opens a settlement over the cash
 * still owed on the courier's dispatches, records cash the courier hands in (partial or closing),
 * cancels an untouched settlement, and reads or lists settlements. Create and receive each run one
 * serializable transaction inside TransactionRetry's serialization retry. Each first replays a
 * stored result for the same client request id and request hash through CourierOperationRequests,
 * and stores its own result before committing. Receive spreads cash over the allocations opened at
 * creation and books shortage or overage when closing. After a successful close, retail package
 * dispatches are closed one by one outside that transaction.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Courier;

/// <summary>
/// Kurye hesap kapama akışı. Eksik teslim SHORTAGE, fazla teslim OVERAGE olarak yazılır.
/// </summary>
public sealed class CourierSettlementService
{
    /// <summary>
    /// Opens a fresh connection for every transaction attempt and for each read-only call.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Supplies database-specific SQL fragments (date from text, timestamp as text, boolean as
    /// integer), so the queries here never hard-code those conversions.
    /// </summary>
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Read once per public call. The same instant then stamps every row, event and ULID that call
    /// writes.
    /// </summary>
    private readonly TimeProvider _clock;
    /// <summary>
    /// Used for the branch dispatch-enabled check, loading an active courier and writing dispatch
    /// events, all on the caller's connection and transaction.
    /// </summary>
    private readonly CourierDispatchService _dispatches;
    /// <summary>
    /// This and the next three services are only passed through to RetailPackageCloseFlow when
    /// ClosePackageAsync closes a package.
    /// </summary>
    private readonly Sales.RetailPackageOrderService _packages;
    private readonly Fiscal.FiscalCoordinator _fiscal;
    private readonly Sales.SalesService _sales;
    private readonly Printing.PrintQueueService _printQueue;
    private readonly ILogger<CourierSettlementService> _log;

    public CourierSettlementService(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CourierDispatchService dispatches,
        Sales.RetailPackageOrderService packages,
        Fiscal.FiscalCoordinator fiscal,
        Sales.SalesService sales,
        Printing.PrintQueueService printQueue,
        ILogger<CourierSettlementService> log)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _dispatches = dispatches;
        _packages = packages;
        _fiscal = fiscal;
        _sales = sales;
        _printQueue = printQueue;
        _log = log;
    }

    /// <summary>
    /// Opens a settlement for one courier over every eligible dispatch, or a chosen subset, that
    /// still has cash owing. It returns 201 with the detail view. It returns 400 for a bad request
    /// id, a missing courier id, unsettleable dispatch ids or nothing owed, 403 when dispatch is
    /// disabled, 404 for an unknown or inactive courier, and 409 when the courier already has an
    /// OPEN or PARTIAL settlement.
    /// </summary>
    public async Task<CourierDispatchResult> CreateAsync(
        CreateCourierSettlementRequest request, AuthenticatedScope scope, CancellationToken ct)
    {
        // These checks run before any connection is opened, so their 400 results are never stored
        // as cached operation results.
        if (!Ulid.IsValid(request.ClientRequestId))
        {
            return Invalid("Geçersiz istek kimliği.", "CLIENT_REQUEST_ID_INVALID");
        }
        if (string.IsNullOrWhiteSpace(request.CourierId))
        {
            return Invalid("Kurye seçilmelidir.", "COURIER_REQUIRED");
        }

        // Taken outside the retry delegate, so a retried attempt reuses the same timestamp.
        var now = _clock.GetUtcNow();
        // The hash covers the whole request and is looked up together with the client request id
        // under the SETTLEMENT_CREATE operation name.
        var requestHash = CourierOperationRequests.Hash(request);

        // The whole delegate runs again on a serialization retry. Each attempt opens its own
        // connection and serializable transaction and re-reads everything.
        return await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            using var conn = _factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // A replay commits the transaction, which has written nothing, and returns the
                // stored result. Repeating a client request id therefore returns the first
                // settlement instead of opening a second one.
                var cached = await CourierOperationRequests.TryGetCachedAsync(
                    conn, tx, scope, "SETTLEMENT_CREATE", request.ClientRequestId, requestHash, ct);
                if (cached is not null)
                {
                    tx.Commit();
                    return cached;
                }

                if (!await _dispatches.IsDispatchEnabledAsync(conn, tx, scope, ct))
                {
                    return Rollback(tx, Disabled());
                }

                var courier = await _dispatches.LoadActiveCourierAsync(conn, tx, scope, request.CourierId, ct);
                if (courier is null)
                {
                    return Rollback(tx, NotFound("Kurye bulunamadı veya pasif."));
                }

                // Allows at most one OPEN or PARTIAL settlement per courier. A race between two
                // creations that both pass this check ends in the unique-violation catch below,
                // which returns the same 409 without the settlement id.
                var openExists = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                    "SELECT id FROM courier_settlements WHERE tenant_id=@TenantId AND courier_id=@CourierId AND status IN ('OPEN','PARTIAL')",
                    new { scope.TenantId, CourierId = courier.Id }, tx, cancellationToken: ct));
                if (openExists is not null)
                {
                    return Rollback(tx, Conflict("Bu kuryenin zaten açık bir hesap kapaması var.", "SETTLEMENT_OPEN", new { settlementId = openExists }));
                }

                // A dispatch is a candidate when it is in this branch, belongs to the courier, has
                // financial tracking on, is Unsettled or Partial, and is not allocated to any OPEN
                // or PARTIAL settlement. Ordering by dispatch time and then id fixes the order in
                // which ReceiveAsync later pays allocations.
                var candidates = (await conn.QueryAsync<CandidateRow>(new CommandDefinition(
                    """
                    SELECT d.id AS Id, d.source_type AS SourceType, d.source_id AS SourceId, d.delivery_status AS DeliveryStatus
                      FROM courier_dispatches d
                     WHERE d.tenant_id=@TenantId AND d.branch_id=@BranchId AND d.courier_id=@CourierId
                       AND d.financial_tracking=1 AND d.settlement_status IN ('Unsettled','Partial')
                       AND NOT EXISTS (SELECT 1 FROM courier_settlement_allocations a JOIN courier_settlements s ON s.id=a.settlement_id
                                        WHERE a.dispatch_id=d.id AND s.status IN ('OPEN','PARTIAL'))
                     ORDER BY d.dispatched_at, d.id
                    """, new { scope.TenantId, scope.BranchId, CourierId = courier.Id }, tx, cancellationToken: ct))).ToList();

                // A null or empty list means all candidates. Duplicate ids collapse in the set. If
                // even one requested id is not a candidate, the whole request is rejected rather
                // than narrowed.
                if (request.DispatchIds is { Count: > 0 })
                {
                    var wanted = request.DispatchIds.ToHashSet(StringComparer.Ordinal);
                    var unknown = wanted.Except(candidates.Select(c => c.Id)).ToList();
                    if (unknown.Count > 0)
                    {
                        return Rollback(tx, Invalid("Seçilen zimmet(ler) bu kuryenin açık hesabında değil.", "DISPATCH_NOT_SETTLEABLE"));
                    }
                    candidates = candidates.Where(c => wanted.Contains(c.Id)).ToList();
                }

                // Owed cash per dispatch is collected DEBIT minus settled CREDIT from the courier
                // ledger. For example, 15000 collected and 5000 settled earlier gives 10000. A
                // dispatch at zero or below gets no allocation.
                var allocations = new List<(CandidateRow Dispatch, long Kalan)>();
                foreach (var c in candidates)
                {
                    var collected = await CourierLedger.SumForDispatchAsync(conn, tx, _dialect, c.Id, "CASH_COLLECTED", "DEBIT", ct);
                    var settled = await CourierLedger.SumForDispatchAsync(conn, tx, _dialect, c.Id, "CASH_SETTLED", "CREDIT", ct);
                    var kalan = collected - settled;
                    if (kalan > 0)
                    {
                        allocations.Add((c, kalan));
                    }
                }
                // Candidates can exist with nothing owed, for example when all their collected
                // cash has already been settled. That case is reported as a 400 rather than
                // opening an empty settlement.
                if (allocations.Count == 0)
                {
                    return Rollback(tx, Invalid("Kapatılacak açık nakit zimmeti yok.", "NOTHING_TO_SETTLE"));
                }

                var settlementId = Ulid.NewUlid(now);
                // The expected total is the sum of the per-dispatch amounts. Received cash and
                // difference start at 0 and are only changed by ReceiveAsync.
                var expectedTotal = allocations.Sum(a => a.Kalan);
                // The business date comes from the branch's business day for this instant, which
                // can differ from the calendar date of now.
                var businessDate = await BusinessDay.ForBranchAsync(conn, tx, scope.BranchId, now, ct);

                // The raw string is not a format string. Replace swaps the {0} placeholder for the
                // dialect's date-from-text expression over @BusinessDate.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO courier_settlements
                     (id, tenant_id, branch_id, courier_id, status, business_date, expected_cash, received_cash, difference,
                      opened_by_user_id, note, client_request_id, opened_at, created_at, updated_at, version)
                    VALUES (@Id, @TenantId, @BranchId, @CourierId, 'OPEN', {0}, @Expected, 0, 0,
                      @UserId, @Note, @ClientRequestId, @Now, @Now, @Now, 1)
                    """.Replace("{0}", _dialect.DateFromText("@BusinessDate")),
                    new
                    {
                        Id = settlementId,
                        scope.TenantId,
                        scope.BranchId,
                        CourierId = courier.Id,
                        Expected = expectedTotal,
                        BusinessDate = businessDate,
                        UserId = scope.UserId,
                        Note = NormalizeOptional(request.Note),
                        request.ClientRequestId,
                        Now = now,
                    }, tx, cancellationToken: ct));

                // Each allocation freezes the dispatch's owed amount as expected_cash, with
                // settled_cash at 0. A SETTLEMENT_STARTED event is written on the dispatch
                // carrying the same amount.
                foreach (var (c, kalan) in allocations)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        "INSERT INTO courier_settlement_allocations (id, settlement_id, dispatch_id, expected_cash, settled_cash, created_at, updated_at) VALUES (@Id, @SettlementId, @DispatchId, @Expected, 0, @Now, @Now)",
                        new { Id = Ulid.NewUlid(now), SettlementId = settlementId, DispatchId = c.Id, Expected = kalan, Now = now }, tx, cancellationToken: ct));

                    await _dispatches.InsertEventAsync(conn, tx, scope, c.Id, "SETTLEMENT_STARTED", courier.Id, null, null,
                        new { settlementId, expected = kalan }, null, now, ct);
                }

                await CariLedger.InsertAuditAsync(conn, tx, _dialect, scope, "courier.settlement.create", "CourierSettlement", settlementId,
                    null, new { courier.Id, total = expectedTotal, count = allocations.Count }, now, ct);
                await CourierEvents.EmitSettlementAsync(conn, tx, _dialect, scope, settlementId, now, ct);

                // The detail is loaded inside the transaction and stored with the request hash
                // before commit. The settlement and its replay record therefore commit or roll
                // back together.
                var detail = await LoadDetailAsync(conn, tx, scope, settlementId, ct);
                var result = new CourierDispatchResult(201, detail);
                await CourierOperationRequests.StoreAsync(conn, tx, scope, "SETTLEMENT_CREATE", request.ClientRequestId, settlementId, requestHash, result, now, ct);
                tx.Commit();
                return result;
            }
            catch (Exception ex) when (TransactionRetry.IsUniqueViolation(ex))
            {
                TransactionRetry.SafeRollback(tx);
                return Conflict("Bu kuryenin zaten açık bir hesap kapaması var.", "SETTLEMENT_OPEN");
            }
            catch
            {
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }, ct);
    }

    /// <summary>
    /// Records cash the courier hands in against an OPEN or PARTIAL settlement. With Close false,
    /// the amount may not exceed what is still owed and the settlement becomes PARTIAL. With Close
    /// true, every allocation is closed out, any gap is booked as SHORTAGE and any excess as
    /// OVERAGE, and the settlement becomes CLOSED.
    /// </summary>
    public async Task<CourierDispatchResult> ReceiveAsync(
        string id, ReceiveCourierSettlementRequest request, AuthenticatedScope scope, CancellationToken ct)
    {
        if (!Ulid.IsValid(request.ClientRequestId))
        {
            return Invalid("Geçersiz istek kimliği.", "CLIENT_REQUEST_ID_INVALID");
        }
        // Zero is accepted only when closing, which closes the settlement with nothing handed in.
        // All outstanding cash then becomes shortage.
        if (request.ReceivedCash < 0)
        {
            return Invalid("Alınan nakit negatif olamaz.", "AMOUNT_INVALID");
        }
        if (request.ReceivedCash == 0 && !request.Close)
        {
            return Invalid("Kısmi teslimde tutar pozitif olmalı.", "AMOUNT_INVALID");
        }

        var now = _clock.GetUtcNow();
        // Including the settlement id in the hash means the same client request id sent against a
        // different settlement no longer produces the same hash.
        var requestHash = CourierOperationRequests.Hash(new { id, request });

        // This list is filled inside the transaction and read after it. Clearing it at the start
        // of each attempt stops packages from a failed attempt being closed.
        var packagesToClose = new List<PackageToClose>();
        var result = await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            packagesToClose = [];
            using var conn = _factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                var cached = await CourierOperationRequests.TryGetCachedAsync(
                    conn, tx, scope, "SETTLEMENT_RECEIVE", request.ClientRequestId, requestHash, ct);
                if (cached is not null)
                {
                    tx.Commit();
                    return cached;
                }

                if (!await _dispatches.IsDispatchEnabledAsync(conn, tx, scope, ct))
                {
                    return Rollback(tx, Disabled());
                }

                // The lookup is scoped by tenant and branch, so a settlement from another branch
                // gives 404.
                var s = await LoadRowAsync(conn, tx, scope, id, ct);
                if (s is null)
                {
                    return Rollback(tx, NotFound("Hesap kapaması bulunamadı."));
                }
                if (s.Status is not ("OPEN" or "PARTIAL"))
                {
                    return Rollback(tx, Conflict("Hesap kapaması açık değil.", "SETTLEMENT_NOT_OPEN", new { s.Status }));
                }

                // Allocations come back in the same dispatch order used at creation, so received
                // cash pays the oldest dispatch first.
                var allocations = (await conn.QueryAsync<AllocationRow>(new CommandDefinition(
                    """
                    SELECT a.id AS Id, a.dispatch_id AS DispatchId, a.expected_cash AS Expected, a.settled_cash AS Settled,
                           d.source_type AS SourceType, d.source_id AS SourceId
                      FROM courier_settlement_allocations a JOIN courier_dispatches d ON d.id=a.dispatch_id
                     WHERE a.settlement_id=@Id ORDER BY d.dispatched_at, d.id
                    """, new { Id = id }, tx, cancellationToken: ct))).ToList();

                // Example: allocations owe 3000 and 5000, and 6000 is received. The first gets
                // 3000 and the second 3000, remaining cash drops to 0, and the second still owes
                // 2000.
                var remainingCash = request.ReceivedCash;
                foreach (var a in allocations)
                {
                    var kalan = a.Expected - a.Settled;
                    if (kalan <= 0 || remainingCash <= 0)
                    {
                        continue;
                    }
                    var part = Math.Min(kalan, remainingCash);
                    remainingCash -= part;
                    // The in-memory Settled is kept in step with the row, so the close pass and
                    // the status pass below see the new totals.
                    await SettleAllocationAsync(conn, tx, scope, s, a, part, "settle", request.ClientRequestId, now, ct);
                    a.Settled += part;
                }

                var shortage = 0L;
                // Whatever cash is left after every allocation is filled is the excess. In the
                // example above it is 0.
                var overage = remainingCash;

                // Continuing the example with Close true, the second allocation's 2000 is settled
                // as settle-short, shortage becomes 2000, and one SHORTAGE debit plus one cash
                // register entry are written. Had 9000 been received, both allocations would fill,
                // overage would be 1000, and an OVERAGE credit would be written instead.
                if (request.Close)
                {
                    // Hâlâ açık kalan her zimmet kapatılır; toplam zimmete yazılmış kısma göre
                    // borç = beklenen − alınan.
                    foreach (var a in allocations)
                    {
                        var kalan = a.Expected - a.Settled;
                        if (kalan <= 0)
                        {
                            continue;
                        }
                        shortage += kalan;
                        await SettleAllocationAsync(conn, tx, scope, s, a, kalan, "settle-short", request.ClientRequestId, now, ct);
                        a.Settled += kalan;
                    }

                    if (shortage > 0)
                    {
                        // The entry id and reference key are derived from the client request id,
                        // so one request always produces the same shortage identifiers.
                        await CourierLedger.TryInsertEntryAsync(conn, tx, _dialect, scope,
                            CourierLedger.EntryIdFor("shortage", request.ClientRequestId), s.CourierId, null, s.Id,
                            "SHORTAGE", "DEBIT", shortage, "CourierSettlement", s.Id,
                            "Hesap kapamada eksik teslim", request.ClientRequestId + ":shortage", null, now, ct);
                        await CourierCashRegister.WriteAsync(conn, tx, _dialect, scope, "SHORTAGE", request.ClientRequestId,
                            "CIKIS", "ODEME", shortage,
                            "CourierSettlement", s.Id, $"Kurye eksik teslim ({shortage} kuruş)", now, ct);
                    }
                    if (overage > 0)
                    {
                        await CourierLedger.TryInsertEntryAsync(conn, tx, _dialect, scope,
                            CourierLedger.EntryIdFor("overage", request.ClientRequestId), s.CourierId, null, s.Id,
                            "OVERAGE", "CREDIT", overage, "CourierSettlement", s.Id,
                            "Hesap kapamada fazla teslim", request.ClientRequestId + ":overage", null, now, ct);
                        await CourierCashRegister.WriteAsync(conn, tx, _dialect, scope, "OVERAGE", request.ClientRequestId,
                            "GIRIS", "TAHSILAT", overage,
                            "CourierSettlement", s.Id, $"Kurye fazla teslim ({overage} kuruş)", now, ct);
                    }
                }
                else if (overage > 0)
                {
                    return Rollback(tx, Invalid("Kısmi teslimde alınan nakit beklenenden fazla olamaz; kapama ile girin.", "PARTIAL_EXCEEDS_EXPECTED"));
                }

                // Zimmet durumu: tamamen kapandıysa Settled, kısmen kapandıysa Partial.
                foreach (var a in allocations)
                {
                    // Fully paid becomes Settled, some payment becomes Partial, and none becomes
                    // Unsettled. Every allocated dispatch is updated and its version bumped,
                    // including ones this receipt did not touch.
                    var status = a.Settled >= a.Expected
                        ? "Settled"
                        : a.Settled > 0 ? "Partial" : "Unsettled";
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE courier_dispatches SET settlement_status=@Status, updated_at=@Now, version=version+1 WHERE id=@Id",
                        new { Id = a.DispatchId, Status = status, Now = now }, tx, cancellationToken: ct));

                    // Closing writes SETTLEMENT_COMPLETED on each dispatch and queues retail
                    // package dispatches for closing after commit. A partial receipt only emits a
                    // dispatch change event.
                    if (request.Close)
                    {
                        await _dispatches.InsertEventAsync(conn, tx, scope, a.DispatchId, "SETTLEMENT_COMPLETED",
                            s.CourierId, null, null, new { settlementId = s.Id, expected = a.Expected, settled = a.Settled }, null, now, ct);
                        if (a.SourceType == "RetailPackage")
                        {
                            packagesToClose.Add(new PackageToClose(a.DispatchId, a.SourceId));
                        }
                    }
                    else
                    {
                        await CourierEvents.EmitDispatchAsync(conn, tx, _dialect, scope, a.DispatchId, now, ct);
                    }
                }

                // Received cash accumulates across receipts, and difference is recomputed in SQL
                // against expected_cash. Example: expected 8000, 3000 received earlier and 4000
                // now gives received 7000 and difference -1000.
                var newReceived = s.ReceivedCash + request.ReceivedCash;
                var newStatus = request.Close ? "CLOSED" : "PARTIAL";
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE courier_settlements
                       SET status=@Status, received_cash=@Received, difference=@Received - expected_cash,
                           receiving_terminal_id=@TerminalId, received_by_user_id=@UserId, note=COALESCE(@Note, note),
                           closed_at=CASE WHEN @Status='CLOSED' THEN @Now ELSE closed_at END, updated_at=@Now, version=version+1
                     WHERE id=@Id
                    """, new
                    {
                        Id = id,
                        Status = newStatus,
                        Received = newReceived,
                        scope.TerminalId,
                        scope.UserId,
                        Note = NormalizeOptional(request.Note),
                        Now = now,
                    }, tx, cancellationToken: ct));

                await CariLedger.InsertAuditAsync(conn, tx, _dialect, scope,
                    request.Close ? "courier.settlement.close" : "courier.settlement.receive", "CourierSettlement", id,
                    new { s.Status, s.ReceivedCash },
                    new { Status = newStatus, Received = request.ReceivedCash, shortage, overage }, now, ct);
                await CourierEvents.EmitSettlementAsync(conn, tx, _dialect, scope, id, now, ct);

                // The stored replay result is this settlement detail only. It holds none of the
                // package outcomes added after commit.
                var body = await LoadDetailAsync(conn, tx, scope, id, ct);
                var ok = Ok(body);
                await CourierOperationRequests.StoreAsync(conn, tx, scope, "SETTLEMENT_RECEIVE", request.ClientRequestId, id, requestHash, ok, now, ct);
                tx.Commit();
                return ok;
            }
            catch
            {
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }, ct);

        // Package closing happens only after a committed 200 that queued packages. A cached replay
        // leaves the list empty, so it never closes packages a second time.
        if (result.StatusCode != StatusCodes.Status200OK || packagesToClose.Count == 0)
        {
            return result;
        }

        var packageResults = new List<object?>();
        // Packages are closed one at a time, each with its own connection. Their outcomes are
        // collected, the settlement is reloaded on a new connection, and both are returned
        // together.
        foreach (var p in packagesToClose)
        {
            packageResults.Add(await ClosePackageAsync(p, scope, ct));
        }
        var refreshed = await GetAsync(id, scope, ct);
        return Ok(new { settlement = refreshed, packages = packageResults });
    }

    /// <summary>
    /// Books a CASH_SETTLED credit for the allocation's dispatch and raises the allocation's
    /// settled_cash in SQL. These credits are what CreateAsync subtracts when it computes owed
    /// cash, so a dispatch closed short owes nothing afterwards. The purpose and allocation id are
    /// part of the entry id and reference key, so settle and settle-short on the same allocation in
    /// one request stay distinct.
    /// </summary>
    private async Task SettleAllocationAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, SettlementRow s, AllocationRow a,
        long amount, string purpose, string clientRequestId, DateTimeOffset now, CancellationToken ct)
    {
        await CourierLedger.TryInsertEntryAsync(conn, tx, _dialect, scope,
            CourierLedger.EntryIdFor(purpose + ":" + a.Id, clientRequestId), s.CourierId, a.DispatchId, s.Id,
            "CASH_SETTLED", "CREDIT", amount, "CourierSettlement", s.Id,
            purpose == "settle" ? "Kasaya teslim" : "Eksik teslim — zimmet kapatıldı (borç SHORTAGE'da)",
            $"{clientRequestId}:{purpose}:{a.Id}", null, now, ct);
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE courier_settlement_allocations SET settled_cash=settled_cash+@Amount, updated_at=@Now WHERE id=@Id",
            new { Id = a.Id, Amount = amount, Now = now }, tx, cancellationToken: ct));
    }

    /// <summary>Kurye tahsil etti diye kapanan paket, kasadan kapanan paketle aynı kapatma akışından
    /// geçer. Usulüne uygun kapatılamayan paket sonucunda uyarıyla döner.</summary>
    private async Task<object?> ClosePackageAsync(PackageToClose p, AuthenticatedScope scope, CancellationToken ct)
    {
        // Works after the settlement transaction has committed and uses no transaction of its own
        // for its reads. The connection below only reads and is disposed before the close flow
        // runs. Each outcome is an anonymous object, so a failed package becomes a warning instead
        // of undoing the settlement.
        try
        {
            // Kart kapıda çekildiyse ödeme aynı kanalla kapanır — burada cihaz kartı TEKRAR çekmesin.
            var cardCollectedExternally = false;
            // Stays 0 for a card-only package and carries the card part only when cash and card
            // were both collected at the door.
            var externalCardAmount = 0L;

            string method;
            using (var conn = _factory.Create())
            {
                conn.Open();
                var status = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                    "SELECT status FROM retail_package_orders WHERE id=@Id AND tenant_id=@TenantId",
                    new { Id = p.SourceId, scope.TenantId }, cancellationToken: ct));
                // A missing package is still reported with closed true, together with a warning.
                if (status is null)
                {
                    return new { packageOrderId = p.SourceId, closed = true, warning = "Paket bulunamadı." };
                }
                // Any status other than Open ends here without closing. The settled_at_order flag
                // decides which warning is returned.
                if (status != "Open")
                {
                    // Sipariş anında kapatıldıysa bu bir başarı; aksi halde paketin durumu uyarıyla döner.
                    var settledAtOrder = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        $"SELECT {_dialect.BoolAsInt("settled_at_order")} FROM retail_package_orders WHERE id=@Id",
                        new { Id = p.SourceId }, cancellationToken: ct)) == 1;
                    return settledAtOrder
                        ? new { packageOrderId = p.SourceId, closed = true, settledAtOrder = true, warning = (string?)"Sipariş anında kapatılmıştı." }
                        : new { packageOrderId = p.SourceId, closed = true, settledAtOrder = false, warning = (string?)$"Paket zaten {status}." };
                }

                // Cash comes from the dispatch's CASH_COLLECTED ledger debits, and card from door
                // collections recorded for the same dispatch.
                var cash = await CourierLedger.SumForDispatchAsync(conn, null, _dialect, p.DispatchId, "CASH_COLLECTED", "DEBIT", ct);
                var card = await CourierDoorCollection.SumCardAsync(conn, p.DispatchId, ct);
                // When card was taken and the branch has a cloud fiscal device for the package
                // channel, the package is left open for that device. Otherwise cash plus card must
                // equal grand_total exactly. Example: total 10000, cash 4000 and card 6000 gives
                // CASH with 6000 external card. Card 10000 alone gives CARD with 0 external.
                if (card > 0)
                {
                    if (await Fiscal.FiscalSaleFlow.HasCloudDeviceForChannelAsync(conn, null, scope.TenantId, scope.BranchId, "package", ct))
                    {
                        _log.LogWarning("Kurye kapaması: kartlı paket kurye mali cihazından kapanmamış; otomatik kapatılmadı. packageOrderId={Id}", p.SourceId);
                        return new
                        {
                            packageOrderId = p.SourceId,
                            closed = true,
                            code = "COURIER_DEVICE_CLOSE_PENDING",
                            warning = "Kart kurye mali cihazında çekildi; paket o cihazdan kapanmalıydı. Kurye cihazını kontrol edip paketi kasadan kapatın.",
                        };
                    }

                    var total = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT grand_total FROM retail_package_orders WHERE id=@Id",
                        new { Id = p.SourceId }, cancellationToken: ct));
                    if (cash + card != total)
                    {
                        _log.LogWarning("Kurye kapaması: kapıda tahsilat (nakit {Cash} + kart {Card}) paket tutarıyla ({Total}) uyuşmuyor; otomatik kapatılmadı. packageOrderId={Id}",
                            cash, card, total, p.SourceId);
                        return new
                        {
                            packageOrderId = p.SourceId,
                            closed = true,
                            code = "COURIER_COLLECTION_MISMATCH",
                            warning = $"Kapıda tahsilat (nakit {cash} + kart {card} kuruş) paket tutarıyla ({total} kuruş) uyuşmuyor. Paketi kasadan doğru ödemeyle kapatın.",
                        };
                    }

                    method = cash > 0 ? "CASH" : "CARD";
                    cardCollectedExternally = true;
                    externalCardAmount = cash > 0 ? card : 0L;
                }
                else if (cash > 0)
                {
                    method = "CASH";
                }
                else
                {
                    // With no door collection, the method declared on the order is used, falling
                    // back to CASH when it is null.
                    method = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                        "SELECT declared_method FROM retail_package_orders WHERE id=@Id",
                        new { Id = p.SourceId }, cancellationToken: ct)) ?? "CASH";
                }
            }

            // The card flag and amount tell the close flow how much card was already collected
            // outside it.
            var close = await Sales.RetailPackageCloseFlow.CloseWithFiscalAsync(
                p.SourceId, method, scope, fiscalNotRequired: false, fiscalNotRequiredReason: null, _packages, _fiscal, _sales, _printQueue, _log, ct,
                null, cardCollectedExternally, externalCardAmount);
            return new
            {
                packageOrderId = close.PackageOrderId,
                status = close.Status,
                paymentMethod = method,
                sale = close.SaleId,
                documentNo = close.DocumentNo,
                fiscalStatus = close.FiscalStatus,
                fiscalReceiptNo = close.FiscalReceiptNo,
                warning = close.Warning,
                reopenedForNoFiscal = close.ReopenedForNoFiscal,
                printJobId = close.PrintJobId,
            };
        }
        catch (Sales.RetailPackageOrderValidationException ex)
        {
            _log.LogWarning("Kurye kapaması: paket otomatik kapatılamadı ({Code}). packageOrderId={Id}", ex.Code, p.SourceId);
            return new { packageOrderId = p.SourceId, closed = true, warning = ex.Message, code = ex.Code };
        }
        catch (Sales.SaleValidationException ex)
        {
            _log.LogWarning("Kurye kapaması: paket satışı reddedildi ({Code}). packageOrderId={Id}", ex.Code, p.SourceId);
            return new { packageOrderId = p.SourceId, closed = true, warning = ex.Message, code = ex.Code };
        }
    }

    /// <summary>
    /// Cancels a settlement that is OPEN and has no cash received. The client request id is
    /// validated but nothing is cached. Allocation rows are left in place, and their dispatches can
    /// be allocated again because candidate selection only excludes OPEN and PARTIAL settlements.
    /// </summary>
    public async Task<CourierDispatchResult> CancelAsync(
        string id, CancelCourierSettlementRequest request, AuthenticatedScope scope, CancellationToken ct)
    {
        if (!Ulid.IsValid(request.ClientRequestId))
        {
            return Invalid("Geçersiz istek kimliği.", "CLIENT_REQUEST_ID_INVALID");
        }

        var now = _clock.GetUtcNow();

        return await TransactionRetry.ExecuteWithSerializationRetryAsync(() =>
            CancelOnceAsync(id, request, scope, now, ct), ct);
    }

    /// <summary>
    /// Runs a single attempt in its own serializable transaction, and TransactionRetry reruns it on
    /// a serialization failure.
    /// </summary>
    private async Task<CourierDispatchResult> CancelOnceAsync(
        string id, CancelCourierSettlementRequest request, AuthenticatedScope scope, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var s = await LoadRowAsync(conn, tx, scope, id, ct);
            if (s is null)
            {
                return Rollback(tx, NotFound("Hesap kapaması bulunamadı."));
            }
            // A PARTIAL settlement, or one with any received cash, cannot be cancelled and returns
            // 409 with its current status.
            if (s.Status != "OPEN" || s.ReceivedCash != 0)
            {
                return Rollback(tx, Conflict("Yalnız nakit alınmamış açık kapama iptal edilebilir.", "SETTLEMENT_NOT_CANCELLABLE", new { s.Status }));
            }

            // The reason is stored in note. A blank reason normalizes to null and COALESCE keeps
            // the existing note.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE courier_settlements SET status='CANCELLED', cancelled_at=@Now, note=COALESCE(@Reason, note), updated_at=@Now, version=version+1 WHERE id=@Id",
                new { Id = id, Now = now, Reason = NormalizeOptional(request.Reason) }, tx, cancellationToken: ct));

            await CariLedger.InsertAuditAsync(conn, tx, _dialect, scope, "courier.settlement.cancel", "CourierSettlement", id,
                new { s.Status }, new { request.Reason }, now, ct);
            await CourierEvents.EmitSettlementAsync(conn, tx, _dialect, scope, id, now, ct);

            var body = await LoadDetailAsync(conn, tx, scope, id, ct);
            var ok = Ok(body);
            tx.Commit();
            return ok;
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Reads the detail without a transaction and returns null when the id is not in the caller's
    /// tenant and branch.
    /// </summary>
    public async Task<object?> GetAsync(string id, AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return await LoadDetailAsync(conn, null, scope, id, ct);
    }

    /// <summary>
    /// Lists settlements in the caller's branch, newest opened first. Blank filters are treated as
    /// absent. From and to are date text compared against business_date. A limit of zero or less
    /// becomes 100, and the result is clamped to 1–500, so 1000 gives 500.
    /// </summary>
    public async Task<IReadOnlyList<SettlementRow>> ListAsync(
        string? status, string? courierId, string? from, string? to, int limit, AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync<SettlementRow>(new CommandDefinition(
            $"""
            SELECT {SelectColumns}
              FROM courier_settlements s JOIN couriers c ON c.id=s.courier_id
             WHERE s.tenant_id=@TenantId AND s.branch_id=@BranchId
               AND (@Status IS NULL OR s.status=@Status) AND (@CourierId IS NULL OR s.courier_id=@CourierId)
               AND (@From IS NULL OR s.business_date >= {_dialect.DateFromText("@From")})
               AND (@To IS NULL OR s.business_date <= {_dialect.DateFromText("@To")})
             ORDER BY s.opened_at DESC LIMIT @Limit
            """,
            new
            {
                scope.TenantId,
                scope.BranchId,
                Status = NormalizeOptional(status),
                CourierId = NormalizeOptional(courierId),
                From = NormalizeOptional(from),
                To = NormalizeOptional(to),
                Limit = Math.Clamp(limit <= 0 ? 100 : limit, 1, 500),
            }, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// Shared by LoadRowAsync and ListAsync and needs aliases s and c with couriers joined.
    /// Timestamps are rendered as text through the dialect, to fit the string properties of
    /// SettlementRow.
    /// </summary>
    private string SelectColumns => $"""
        s.id AS Id, s.courier_id AS CourierId, c.name AS CourierName, s.status AS Status, {_dialect.TimestampAsText("s.business_date")} AS BusinessDate,
        s.expected_cash AS ExpectedCash, s.received_cash AS ReceivedCash, s.difference AS Difference,
        s.receiving_terminal_id AS ReceivingTerminalId, s.received_by_user_id AS ReceivedByUserId, s.opened_by_user_id AS OpenedByUserId, s.note AS Note,
        {_dialect.TimestampAsText("s.opened_at")} AS OpenedAt, {_dialect.TimestampAsText("s.closed_at")} AS ClosedAt,
        {_dialect.TimestampAsText("s.cancelled_at")} AS CancelledAt, s.version AS Version
        """;

    /// <summary>
    /// Dapper maps columns to this positional record by alias, so the aliases in SelectColumns must
    /// match these parameter names.
    /// </summary>
    public sealed record SettlementRow(
        string Id, string CourierId, string CourierName, string Status, string BusinessDate,
        long ExpectedCash, long ReceivedCash, long Difference,
        string? ReceivingTerminalId, string? ReceivedByUserId, string OpenedByUserId, string? Note,
        string OpenedAt, string? ClosedAt, string? CancelledAt, long Version);

    private sealed record CandidateRow(string Id, string SourceType, string SourceId, string DeliveryStatus);

    /// <summary>
    /// A mutable class rather than a record, because ReceiveAsync updates Settled as it pays and
    /// closes allocations.
    /// </summary>
    private sealed class AllocationRow
    {
        public string Id { get; init; } = "";
        public string DispatchId { get; init; } = "";
        public string SourceType { get; init; } = "";
        public string SourceId { get; init; } = "";
        public long Expected { get; init; }
        public long Settled { get; set; }
    }

    /// <summary>
    /// The allocation view used in the detail response, joined with the dispatch's delivery and
    /// settlement status.
    /// </summary>
    private sealed record AllocationDetailRow(
        string Id, string DispatchId, string SourceType, string SourceId,
        string DeliveryStatus, string SettlementStatus, long ExpectedCash, long SettledCash);

    /// <summary>
    /// Rows of kasa_hareket that reference this settlement, shown in the detail response.
    /// </summary>
    private sealed record KasaRow(string Id, string Yon, string HareketTipi, string HareketRolu, long TutarKurus);

    /// <summary>
    /// The dispatch id is used for ledger and door-collection sums, and the source id for the
    /// package order.
    /// </summary>
    private sealed record PackageToClose(string DispatchId, string SourceId);

    /// <summary>
    /// Tenant and branch scoped. QuerySingleOrDefault returns null when no row matches and throws
    /// if more than one does.
    /// </summary>
    private async Task<SettlementRow?> LoadRowAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, string id, CancellationToken ct)
    {
        return await conn.QuerySingleOrDefaultAsync<SettlementRow>(new CommandDefinition(
            $"SELECT {SelectColumns} FROM courier_settlements s JOIN couriers c ON c.id=s.courier_id WHERE s.id=@Id AND s.tenant_id=@TenantId AND s.branch_id=@BranchId",
            new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Returns null when the head is out of scope. Otherwise child rows are selected by settlement
    /// id: allocations in dispatch order, ledger entries in creation order, and cash movements by
    /// reference type and id.
    /// </summary>
    private async Task<object?> LoadDetailAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, string id, CancellationToken ct)
    {
        var head = await LoadRowAsync(conn, tx, scope, id, ct);
        if (head is null)
        {
            return null;
        }

        var allocations = (await conn.QueryAsync<AllocationDetailRow>(new CommandDefinition(
            """
            SELECT a.id AS Id, a.dispatch_id AS DispatchId, d.source_type AS SourceType, d.source_id AS SourceId, d.delivery_status AS DeliveryStatus,
                   d.settlement_status AS SettlementStatus, a.expected_cash AS ExpectedCash, a.settled_cash AS SettledCash
              FROM courier_settlement_allocations a JOIN courier_dispatches d ON d.id=a.dispatch_id
             WHERE a.settlement_id=@Id ORDER BY d.dispatched_at, d.id
            """, new { Id = id }, tx, cancellationToken: ct))).ToList();

        var entries = (await conn.QueryAsync<CourierLedger.EntryRow>(new CommandDefinition(
            $"""
            SELECT e.id AS Id, e.courier_id AS CourierId, e.dispatch_id AS DispatchId, e.settlement_id AS SettlementId, e.entry_type AS EntryType,
                   e.direction AS Direction, e.amount AS Amount, e.reference_type AS ReferenceType, e.reference_id AS ReferenceId,
                   e.description AS Description, e.actor_user_id AS ActorUserId, e.reversal_of_entry_id AS ReversalOfEntryId,
                   {_dialect.TimestampAsText("e.business_date")} AS BusinessDate, {_dialect.TimestampAsText("e.created_at")} AS CreatedAt
              FROM courier_account_entries e WHERE e.settlement_id=@Id ORDER BY e.created_at, e.id
            """, new { Id = id }, tx, cancellationToken: ct))).ToList();

        // Bu kapamaya bağlı kasa hareketleri.
        var kasa = (await conn.QueryAsync<KasaRow>(new CommandDefinition(
            "SELECT id AS Id, yon AS Yon, hareket_tipi AS HareketTipi, hareket_rolu AS HareketRolu, tutar_kurus AS TutarKurus FROM kasa_hareket "
            + "WHERE tenant_id=@TenantId AND reference_type=@Ref AND reference_id=@Id",
            new { scope.TenantId, Ref = "CourierSettlement", Id = id }, tx, cancellationToken: ct))).ToList();

        return new { settlement = head, allocations, entries, kasa };
    }

    /// <summary>
    /// Turns blank text into null, which lets COALESCE keep stored notes and lets list filters fall
    /// back to IS NULL.
    /// </summary>
    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// These helpers map outcomes to HTTP status codes. Error bodies carry a message and a
    /// machine-readable code.
    /// </summary>
    private static CourierDispatchResult Ok(object? body) => new(StatusCodes.Status200OK, body);
    private static CourierDispatchResult Invalid(string message, string code) => new(StatusCodes.Status400BadRequest, new { message, code });
    private static CourierDispatchResult NotFound(string message) => new(StatusCodes.Status404NotFound, new { message, code = "NOT_FOUND" });
    /// <summary>
    /// Extra data, such as the existing settlement id, is nested under extra only when given.
    /// </summary>
    private static CourierDispatchResult Conflict(string message, string code, object? extra = null) =>
        new(StatusCodes.Status409Conflict, extra is null ? new { message, code } : new { message, code, extra });
    private static CourierDispatchResult Disabled() => new(StatusCodes.Status403Forbidden, new { message = "Kurye zimmeti bu şubede kapalı.", code = "COURIER_DISPATCH_DISABLED" });

    /// <summary>
    /// Lets early exits roll back and return a result in one expression.
    /// </summary>
    private static CourierDispatchResult Rollback(IDbTransaction tx, CourierDispatchResult result)
    {
        TransactionRetry.SafeRollback(tx);
        return result;
    }
}
