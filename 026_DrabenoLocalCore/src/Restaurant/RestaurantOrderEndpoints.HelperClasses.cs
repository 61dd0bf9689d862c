/*
 * Private helper classes hold the state that the restaurant order endpoints' lambdas and callbacks
 * use. They turn pending kitchen lines into ticket, info and label items, turn closed-check rows
 * into sale lines and payments, track transaction retries, slice partial sales, and list the
 * printers for cancel tickets. The largest helper, CloseReversal, reopens a closed check inside
 * one serializable transaction. Fields are public and have no initialisers, so the caller must set
 * every field a method reads before calling it; an unset collection throws when it is used.
 */
using Dapper;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Labels.PreparationLabels;
using Drabeno.LocalCore.Printing;
using Drabeno.Primitives;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    private sealed partial class StaticLambdas
    {
        /// <summary>
        /// Reads the credit-limit approver user id from a close payment row; IsPresent rejects
        /// null, empty and whitespace-only values.
        /// </summary>
        internal string? CreditApproverId(RestaurantOrderEndpoints.ClosePaymentRow p) =>
            p.credit_limit_approved_by_user_id;

        internal bool IsPresent(string? a) =>
            !string.IsNullOrWhiteSpace(a);
    }

    /// <summary>
    /// Holds the lookups that the projection methods read. The three delegate fields are typed to
    /// match IsDispatched, ToTicketItem and ToInfoItem.
    /// </summary>
    private sealed class PendingLineProjections
    {
        public System.Collections.Generic.IReadOnlySet<string> extraPreparationPrinters;
        public System.Collections.Generic.List<string> dispatchedLineIds;
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> modifierNamesByLine;
        public System.Collections.Generic.Dictionary<string, string> infoStationNames;
        public System.Func<RestaurantOrderEndpoints.PendingLineRow, bool> dispatchedFilter;
        public System.Func<RestaurantOrderEndpoints.PendingLineRow, Drabeno.DeviceSdk.Printing.PreparationTicketItem> ticketItemSelector;
        public System.Func<RestaurantOrderEndpoints.PendingLineRow, Drabeno.DeviceSdk.Printing.PreparationTicketInfoItem> infoItemSelector;

        /// <summary>
        /// Works out both eligibility flags from the row's role and printer id, checked against
        /// extraPreparationPrinters. The with expression returns a changed copy and leaves the row
        /// passed in untouched.
        /// </summary>
        internal RestaurantOrderEndpoints.PendingLineRow WithEligibility(RestaurantOrderEndpoints.PendingLineRow l)
        {
            return l with
            {
                product_printer_eligible = PreparationPrintingEndpointExtensions.IsPreparationEligible(
                    l.product_printer_role, l.product_printer_id, extraPreparationPrinters),
                category_printer_eligible = PreparationPrintingEndpointExtensions.IsPreparationEligible(
                    l.category_printer_role, l.category_printer_id, extraPreparationPrinters),
            };
        }

        /// <summary>
        /// List.Contains scans the list on every call, so filtering N lines against M dispatched
        /// ids costs up to N×M string comparisons.
        /// </summary>
        internal bool IsDispatched(RestaurantOrderEndpoints.PendingLineRow l)
        {
            return dispatchedLineIds.Contains(l.id);
        }

        /// <summary>
        /// A line with no entry in modifierNamesByLine gets an empty list rather than null, so
        /// callers can enumerate the modifiers without a null check.
        /// </summary>
        internal Drabeno.DeviceSdk.Printing.PreparationTicketItem ToTicketItem(RestaurantOrderEndpoints.PendingLineRow l)
        {
            return new PreparationTicketItem(
                l.id,
                l.product_id,
                l.kitchen_label,
                null,
                new QuantityScaled(l.quantity),
                l.unit,
                l.note,
                modifierNamesByLine.TryGetValue(l.id, out var names) ? names : []);
        }

        /// <summary>
        /// The station name is null both when the line has no printer_id and when that printer id
        /// is not a key in infoStationNames.
        /// </summary>
        internal Drabeno.DeviceSdk.Printing.PreparationTicketInfoItem ToInfoItem(RestaurantOrderEndpoints.PendingLineRow l)
        {
            return new PreparationTicketInfoItem(
                l.kitchen_label,
                new QuantityScaled(l.quantity),
                l.unit,
                l.printer_id is null ? null : infoStationNames.GetValueOrDefault(l.printer_id));
        }

        /// <summary>
        /// Modifier names and the note are combined through WithNote. The ?? [] guarantees a
        /// non-null list even when WithNote returns null, for example when there are no modifiers
        /// and no note.
        /// </summary>
        internal Drabeno.LocalCore.Labels.PreparationLabels.CheckBatchLabelLine ToBatchLabelLine(RestaurantOrderEndpoints.PendingLineRow l)
        {
            return new CheckBatchLabelLine(
                l.id,
                l.kitchen_label,
                l.quantity,
                l.unit,
                l.unit_price,
                l.line_total,
                l.mode,
                l.product_label_printer_id,
                l.category_label_printer_id,
                Labels.SaleLabels.SaleLabelService.WithNote(
                    modifierNamesByLine.TryGetValue(l.id, out var names) ? names : [], l.note) ?? []);
        }

        /// <summary>
        /// Builds the same item as ToTicketItem and adds unit_price and line_total, so the ticket
        /// can show prices.
        /// </summary>
        internal Drabeno.DeviceSdk.Printing.PreparationTicketItem ToPricedTicketItem(RestaurantOrderEndpoints.PendingLineRow l)
        {
            return new PreparationTicketItem(
                l.id,
                l.product_id,
                l.kitchen_label,
                null,
                new QuantityScaled(l.quantity),
                l.unit,
                l.note,
                modifierNamesByLine.TryGetValue(l.id, out var names) ? names : [],
                l.unit_price,
                l.line_total);
        }
    }

    private sealed class InfoLineFilter
    {
        public System.Collections.Generic.List<string> infoLineIds;

        /// <summary>
        /// Uses an ordinal comparison, so ids that differ only in letter case do not match.
        /// </summary>
        internal bool IsInfoLine(RestaurantOrderEndpoints.PendingLineRow l)
        {
            return infoLineIds.Contains(l.id, StringComparer.Ordinal);
        }
    }

    private sealed class RetryTracker
    {
        public Action<int>? onRetry;
        public int attempts;
        public Data.PgQueryTelemetry? telemetry;

        /// <summary>
        /// Stores n + 1 in attempts, so after a callback with n = 2 attempts reads 3. Telemetry is
        /// recorded before the optional onRetry callback runs, so it is logged even if the callback
        /// throws.
        /// </summary>
        internal void OnRetry(Exception ex, int n, double delayMs)
        {
            attempts = n + 1;
            Data.TransactionRetry.RecordRetryTelemetry(telemetry, ex, n, delayMs);
            onRetry?.Invoke(n);
        }
    }

    private sealed class PartialSliceBuilder
    {
        public System.Collections.Generic.HashSet<string> lineIds;
        public System.Collections.Generic.Dictionary<(string, string), (long total, long qty)> soldByKey;
        /// <summary>
        /// Indexed in parallel with the items passed to ToSliceItem; i must be a valid index into
        /// this array or ToSliceItem throws.
        /// </summary>
        public long[] shares;

        /// <summary>
        /// Rows with a null check_line_id are never counted as belonging to the selected lines.
        /// </summary>
        internal bool BelongsToLines(RestaurantOrderEndpoints.PartialAdjustmentRow a)
        {
            return a.check_line_id != null && lineIds.Contains(a.check_line_id);
        }

        /// <summary>
        /// The remaining quantity is the item quantity minus its share: qty 5 with shares[i] = 2
        /// gives 3. A key missing from soldByKey yields the default (0, 0) for sold total and sold
        /// quantity.
        /// </summary>
        internal CheckPartialSaleSlicer.Item ToSliceItem((string checkLineId, string itemId, long total, long qty) k, int i)
        {
            var (soldTotal, soldQty) = soldByKey.GetValueOrDefault((k.checkLineId, k.itemId));
            return new CheckPartialSaleSlicer.Item(
                k.checkLineId, k.itemId, k.total, k.qty - shares[i], soldTotal, soldQty);
        }
    }

    private sealed class CloseAttempt
    {
        public RestaurantOrderEndpoints.CloseTxCommit commit;
        public string id;
        public System.Security.Claims.ClaimsPrincipal user;
        public bool waiterOrigin;
        public bool handheldOwnDevice;
        public Drabeno.LocalCore.Data.IDbConnectionFactory factory;
        public Drabeno.LocalCore.Data.SqlDialect dialect;
        public Drabeno.LocalCore.Sales.SalesService sales;
        public System.DateTimeOffset now;
        public System.Threading.CancellationToken ct;
        public Drabeno.DeviceSdk.Fiscal.FiscalInvoiceCustomer invoiceCustomer;
        public Drabeno.LocalCore.EInvoice.SaleEInvoicePlan eInvoicePlan;

        /// <summary>
        /// A new CloseTxCommit is created on every run, so a retried attempt starts from empty
        /// commit state. The caller can read commit after the run returns.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> RunAsync()
        {
            commit = new RestaurantOrderEndpoints.CloseTxCommit();
            return await RestaurantOrderEndpoints.CloseCheckTxOnceAsync(
                id, user, waiterOrigin, handheldOwnDevice,
                factory, dialect, sales, now, commit, ct, invoiceCustomer, eInvoicePlan);
        }
    }

    private sealed class CloseSaleBuilder
    {
        public System.Collections.Generic.Dictionary<string, long> lineIkrams;
        public System.Collections.Generic.Dictionary<string, string> lineIkramReasons;
        public bool waiterCanCollectCash;
        public System.Collections.Generic.Dictionary<string, long> lineDiscounts;
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<Drabeno.LocalCore.Restaurant.Recipes.SelectedModifierLine>> modifiersByLine;
        public long[] effectiveChange;

        /// <summary>
        /// Ikram is attached only when a positive amount exists for the check line; a zero or
        /// negative amount leaves the line unchanged. The reason may be null when no reason is
        /// stored.
        /// </summary>
        internal Drabeno.LocalCore.Sales.CreateSaleLine ApplyIkram(Drabeno.LocalCore.Sales.CreateSaleLine line, string checkLineId)
        {
            if (!lineIkrams.TryGetValue(checkLineId, out var amount) || amount <= 0)
            {
                return line;
            }
            return line with
            {
                IkramAmount = new Primitives.MoneyMinor(amount),
                IkramReason = lineIkramReasons.GetValueOrDefault(checkLineId),
            };
        }

        /// <summary>
        /// CARD always counts as collected by the waiter, and CASH only when waiterCanCollectCash
        /// is set. Method names are compared case-sensitively.
        /// </summary>
        internal bool IsCollectedByWaiter(RestaurantOrderEndpoints.ClosePaymentRow p)
        {
            return p.method == "CARD" || (waiterCanCollectCash && p.method == "CASH");
        }

        internal IEnumerable<Drabeno.LocalCore.Sales.CreateSaleLine> ToSaleLines(IGrouping<(string product_id, long unit_price, string? modifier_signature, string? note), RestaurantOrderEndpoints.CloseLineRow> g)
        {
            var rows = g.ToList();
            // Rows are merged only when there are at least two and none has a discount or selected
            // modifiers. Rows already share product, unit price, modifier signature
            // and note through the grouping key.
            bool canMerge = rows.Count > 1
                            && rows.All(r => lineDiscounts.GetValueOrDefault(r.id, 0) == 0)
                            && rows.All(r => !modifiersByLine.ContainsKey(r.id));
            // The merged line sums the quantities of all rows, uses the first row's unit price and
            // note, and takes its check-line link from the first row only. For example, rows with
            // quantities 1 and 2 become one line with quantity 3 and discount 0. ApplyIkram is not
            // called on this path.
            if (canMerge)
            {
                var first = rows[0];
                return [first.WithCheckLine(new Sales.CreateSaleLine(
                    first.product_id,
                    new Primitives.QuantityScaled(rows.Sum(r => r.quantity)),
                    new Primitives.MoneyMinor(first.unit_price),
                    new Primitives.MoneyMinor(0),
                    null,
                    Note: first.note))];
            }
            // Otherwise every row becomes its own sale line, carrying its own discount, modifiers
            // and any ikram.
            return rows.Select(l => ApplyIkram(l.WithCheckLine(new Sales.CreateSaleLine(
                    l.product_id,
                    new Primitives.QuantityScaled(l.quantity),
                    new Primitives.MoneyMinor(l.unit_price),
                    new Primitives.MoneyMinor(lineDiscounts.GetValueOrDefault(l.id, 0)),
                    null,
                    Modifiers: modifiersByLine.GetValueOrDefault(l.id),
                    Note: l.note)),
                l.id));
        }

        /// <summary>
        /// Single-row form of the unmerged path in ToSaleLines, producing the same line for one
        /// row.
        /// </summary>
        internal Drabeno.LocalCore.Sales.CreateSaleLine ToSaleLine(RestaurantOrderEndpoints.CloseLineRow l)
        {
            return ApplyIkram(l.WithCheckLine(new Sales.CreateSaleLine(
                    l.product_id,
                    new Primitives.QuantityScaled(l.quantity),
                    new Primitives.MoneyMinor(l.unit_price),
                    new Primitives.MoneyMinor(lineDiscounts.GetValueOrDefault(l.id, 0)),
                    null,
                    Modifiers: modifiersByLine.GetValueOrDefault(l.id),
                    Note: l.note)),
                l.id);
        }

        /// <summary>
        /// effectiveChange is indexed in parallel with the payment rows. Here only
        /// externally_collected == 1 counts as externally collected; any other value maps to false.
        /// </summary>
        internal Drabeno.LocalCore.Sales.CreateSalePayment ToSalePayment(RestaurantOrderEndpoints.ClosePaymentRow p, int i)
        {
            return new Sales.CreateSalePayment(
                p.method,
                new Primitives.MoneyMinor(p.tendered_amount),
                new Primitives.MoneyMinor(effectiveChange[i]),
                p.reference,
                p.customer_id,
                null,
                null,
                null,
                p.externally_collected == 1,
                p.odenmez_kisi_id,
                p.payment_method_kod);
        }
    }

    private sealed class OkcCardLegFilter
    {
        public System.Collections.Generic.IReadOnlySet<string> okcDisiKods;

        /// <summary>
        /// Here any non-zero externally_collected counts as external. The OKC-dışı check matches
        /// the method and payment_method_kod against okcDisiKods.
        /// </summary>
        internal bool IsOkcCardLeg(RestaurantOrderEndpoints.ClosePaymentRow p)
        {
            return Drabeno.LocalCore.EInvoice.EInvoiceSaleChannel.IsOkcCardLeg(
                p.method,
                p.externally_collected != 0,
                Drabeno.LocalCore.PaymentMethods.OkcDisiPolicy.IsOkcDisiLeg(
                    okcDisiKods,
                    p.method,
                    p.payment_method_kod));
        }
    }

    private sealed class PartialPriceCalculator
    {
        public RestaurantOrderEndpoints.PartialSaleContext partialContext;

        /// <summary>
        /// Delegates to PartialDisplayUnitPrice with the stored partial-sale context.
        /// </summary>
        internal long DisplayUnitPrice(CheckPartialSaleSlicer.Item item)
        {
            return RestaurantOrderEndpoints.PartialDisplayUnitPrice(partialContext, item);
        }
    }

    private sealed class CloseReversal
    {
        public Drabeno.LocalCore.Data.IDbConnectionFactory factory;
        public Drabeno.LocalCore.Data.SqlDialect dialect;
        public string checkId;
        public System.Threading.CancellationToken ct;
        public Drabeno.LocalCore.Auth.AuthenticatedScope scope;
        public System.DateTimeOffset now;
        public bool keepExternalCardLegs;
        public string saleId;
        public string? settleDeclaredPaymentKey;
        public Drabeno.LocalCore.Courier.CourierDispatchService? couriers;
        public Microsoft.Extensions.Logging.ILogger log;

        /// <summary>
        /// Lets the table occupancy decide whether the reopened check is detached from its table;
        /// ReopenDetachedAsync always detaches when the check has a table.
        /// </summary>
        internal System.Threading.Tasks.Task<RestaurantOrderEndpoints.ReversedReopen> ReopenAsync() =>
            ReopenCoreAsync(false);

        internal System.Threading.Tasks.Task<RestaurantOrderEndpoints.ReversedReopen> ReopenDetachedAsync() =>
            ReopenCoreAsync(true);

        /// <summary>
        /// Runs every step in one serializable transaction, in this order: read the check, decide
        /// whether to detach it from its table, reopen the check row, cancel payments not kept,
        /// recompute totals, refresh the courier expectation, reattach the table session, write the
        /// change log and insert the reversal trace. Any exception rolls the transaction back and
        /// is rethrown.
        /// </summary>
        internal async System.Threading.Tasks.Task<RestaurantOrderEndpoints.ReversedReopen> ReopenCoreAsync(bool forceDetach)
        {
            using var conn = factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
            try
            {
                var info = await conn.QuerySingleOrDefaultAsync<ReversalCheckRow>(
                    new CommandDefinition(
                        $"SELECT table_id AS TableId, guest_count AS GuestCount, grand_total AS GrandTotal, check_type AS CheckType,\r\n       {dialect.TimestampAsText("closed_at")} AS ClosedAt\r\n  FROM restaurant_checks WHERE id=@Id",
                        new { Id = checkId }, tx, cancellationToken: ct));
                // When the check row is missing, info is null and tableId is null, so no detach or
                // session work happens, but the reopen UPDATE and later steps still run.
                var tableId = info?.TableId;
                bool detach = false;
                if (tableId is not null)
                {
                    detach = forceDetach || await RestaurantCheckReopener.IsTableHeldByAnotherCheckAsync(
                        conn, tx, scope.TenantId, scope.BranchId, tableId, checkId, ct);
                    // Before detaching, empty checks holding the table are cancelled. If any were
                    // cancelled, occupancy is checked again so the check can return to its own
                    // table.
                    if (detach && !forceDetach)
                    {
                        var cancelled = await RestaurantCheckReopener.CancelEmptyChecksHoldingTableAsync(
                            conn, tx, dialect, scope, tableId, checkId, info?.ClosedAt, now, ct);
                        if (cancelled.Count > 0)
                        {
                            detach = await RestaurantCheckReopener.IsTableHeldByAnotherCheckAsync(
                                conn, tx, scope.TenantId, scope.BranchId, tableId, checkId, ct);
                        }
                    }
                }
                // Kept payments exist only when keepExternalCardLegs is set. Their ids are
                // excluded from cancellation below, and keptMinor sums their applied amounts.
                IReadOnlyList<RestaurantCheckReopener.KeptCheckPayment> keep = keepExternalCardLegs
                    ? await RestaurantCheckReopener.ExternalCardCheckPaymentsAsync(
                        conn, tx, dialect, checkId, saleId, ct, settleDeclaredPaymentKey)
                    : [];
                long keptMinor = keep.Sum(k => k.AppliedAmount);

                // Detach = 1 clears table_id. Incrementing row_version marks the row as changed
                // for readers that compare versions.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE restaurant_checks\r\n   SET lifecycle_status='Open', sale_id=NULL, settlement_status='Unpaid',\r\n       table_id=CASE WHEN @Detach=1 THEN NULL ELSE table_id END,\r\n       closed_at=NULL, row_version=row_version+1, last_modified_by_user_id=@UserId\r\n WHERE id=@Id",
                    new { Id = checkId, UserId = scope.UserId, Detach = detach ? 1 : 0 }, tx, cancellationToken: ct));

                await RestaurantCheckReopener.CancelPaymentsExceptAsync(
                    conn, tx, checkId, keep.Select(k => k.Id).ToList(), ct);

                // Totals are recomputed after payments are cancelled, so remaining_amount reflects
                // only the kept payments.
                await RecomputeTotalsAsync(conn, tx, dialect, scope, checkId, now, ct);

                // Only Delivery checks with a courier service get a refresh, and it uses the
                // remaining_amount read after the recompute.
                if (couriers is not null && info?.CheckType == "Delivery")
                {
                    var rem = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT remaining_amount FROM restaurant_checks WHERE id=@Id",
                        new { Id = checkId }, tx, cancellationToken: ct));
                    await couriers.RefreshRestaurantCheckExpectationAsync(
                        conn, tx, scope, checkId, rem, null,
                        "ADJUSTMENT", "Mali fiş kesilemedi, adisyon geri açıldı", now, ct);
                }

                // A table session is opened or attached only when the check stays on its table;
                // guest count falls back to 1 when the check row is missing.
                if (tableId is not null && !detach)
                {
                    await RestaurantTableSessions.OpenOrAttachSessionAsync(
                        conn, tx, scope, tableId, checkId, (int)(info?.GuestCount ?? 1), null, now, ct);
                }

                await InsertChangeLogAsync(conn, tx, scope, checkId, "RestaurantCheck", checkId,
                    "CheckCloseCancelled", now, ct);

                // The trace request id is derived from the sale id, so reversing the same sale
                // again inserts no second trace and emits no repeat events.
                var crid = RestaurantCheckReopener.SaleReopenRequestId(saleId);
                if (!await RestaurantCheckReopener.TraceExistsAsync(conn, tx, scope.TenantId, crid, ct))
                {
                    var traceId = await RestaurantCheckReopener.InsertSaleReversedTraceAsync(
                        conn, tx, scope.TenantId, scope.BranchId, scope.TerminalId, checkId, crid, saleId,
                        info?.GrandTotal ?? 0, info?.ClosedAt, CloseReversalReopenReasonCode,
                        tableId, detach ? null : tableId,
                        scope.UserId,
                        keptMinor > 0 ? RestaurantCheckReopener.KeptExternalTraceReason(keptMinor) : null,
                        now, ct);
                    await RestaurantCheckReopenEvents.EmitAsync(
                        conn, tx, dialect, scope.TenantId, traceId, now, ct);
                }
                tx.Commit();
                // The warnings are written only after the commit, so they appear only for
                // reversals that were saved.
                if (detach) log.LogWarning(
                    "Kapanış geri alındı; masa başka adisyonla dolu olduğundan adisyon MASASIZ açıldı (Tüm Siparişler). check={CheckId} saleId={SaleId} masa={TableId}",
                    checkId, saleId, tableId);
                if (keptMinor > 0) log.LogWarning(
                    "Kapanış geri alındı; ÖKC dışında tahsil edilmiş {KeptMinor} kuruş adisyonda ödenmiş olarak korundu. check={CheckId} saleId={SaleId}",
                    keptMinor, checkId, saleId);
                // The third value is true only when the check went back onto its table, matching
                // the condition for session reattachment above.
                return new RestaurantOrderEndpoints.ReversedReopen(detach, keptMinor, tableId is not null && !detach);
            }
            catch
            {
                // Rolls back before rethrowing the original exception, so no partial reopen is
                // committed.
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }
    }

    private sealed partial class CancelTicketTargets
    {
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>> printersByLine;
        public System.Collections.Generic.List<RestaurantOrderEndpoints.InfoLineRow> infoRows;
        public System.Collections.Generic.Dictionary<string, string> stationNames;

        internal IEnumerable<string> PrintersFor(RestaurantOrderEndpoints.CancelTicketLine l)
        {
            // A missing or empty printer set yields no printers. Ordinal sorting gives the same
            // printer order on every call.
            if (!printersByLine.TryGetValue(l.LineId, out var ids) || ids.Count == 0)
            {
                return [];
            }
            return ids.Order(StringComparer.Ordinal);
        }

        /// <summary>
        /// Printer ids come out in infoRows order; a line with several matching rows yields one id
        /// per row, including duplicates.
        /// </summary>
        internal IEnumerable<string> InfoPrintersFor(RestaurantOrderEndpoints.CancelTicketLine l)
        {
            return infoRows
                .Where(r => r.LineId == l.LineId)
                .Select(r => r.PrinterId);
        }
    }
}
