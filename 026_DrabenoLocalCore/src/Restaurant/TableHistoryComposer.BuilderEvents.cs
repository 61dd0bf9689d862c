/*
 * Collects the history of one check as ranked event drafts, one Builder per check, which the
 * caller creates and then feeds with line, adjustment, payment, table-event, reopen and return
 * rows. Table events that involve two checks go through a static entry point that looks up both
 * Builders in a shared dictionary keyed by check id, so each side records its own view of the same
 * event. Names for users, tables and check numbers come from the shared Context. Alongside the
 * events, a Builder keeps running state: lines it started or ended with, per-method payment
 * totals, refunded total, first table, closing user and reopen moves.
 */
using System.Text.Json;
using Drabeno.LocalCore.Features.Reports.Queries;

namespace Drabeno.LocalCore.Restaurant;

public static partial class TableHistoryComposer
{
    /// <summary>
    /// Read-only lookups shared by every Builder; AllLines holds all line rows, not only those of
    /// one check.
    /// </summary>
    private sealed record Context(
        IReadOnlyDictionary<string, string> Users,
        IReadOnlyDictionary<string, TableInfo> Tables,
        IReadOnlyDictionary<string, string> CheckNos,
        IReadOnlyList<LineRow> AllLines)
    {
        /// <summary>
        /// Each helper returns null both for a null id and for an id missing from its dictionary,
        /// so callers can pass metadata ids straight through without checking them first.
        /// </summary>
        public string? User(string? id) => id is not null && Users.TryGetValue(id, out var v) ? v : null;
        public string? Table(string? id) => id is not null && Tables.TryGetValue(id, out var v) ? v.Name : null;
        public string? CheckNo(string? id) => id is not null && CheckNos.TryGetValue(id, out var v) ? v : null;
    }

    // wire'daki bir olay + okunacağı sıra: aynı sütuna düşenlerin hangisinin önce olacağı (hareket, kalemlerin
    // gittiği yüzden hemen önce; kapanış, sonrakilerden önce — evrenin anlatıldığı sıra).
    private sealed record Draft(int Order, HistoryEvent Event);

    private sealed record CheckNoRow(string id, string check_no);

    private sealed partial class Builder
    {
        /// <summary>
        /// Only stores the check row and context; all events and totals come from the Add calls
        /// made afterwards.
        /// </summary>
        public Builder(CheckRow c, Context ctx) { _c = c; _ctx = ctx; }

        private readonly CheckRow _c;
        private readonly Context _ctx;
        private readonly List<Draft> _events = new();
        /// <summary>
        /// A line is kept here under the check it started on (source_check_id, or check_id when
        /// that is null), and in _finalLines under the check it ended on.
        /// </summary>
        private readonly List<LineRow> _ownLines = new();
        private readonly List<LineRow> _finalLines = new();
        /// <summary>
        /// One entry per payment method, summed, holding only counted payments (see AddPayment).
        /// </summary>
        private readonly List<PaymentPart> _payments = new();
        // yeniden açan hareketler: yeniden açılışın anı ve çekin taşındığı masa.
        private readonly List<(DateTimeOffset At, string TableId)> _reopenMoves = new();
        /// <summary>
        /// Set only by TABLE_CLOSED; a later close with no user keeps the earlier value.
        /// </summary>
        private string? _closedByUserId;
        /// <summary>
        /// Keeps the first table seen: a TABLE_OPENED table id, or a transfer's fromTableId when no
        /// opening has set it yet.
        /// </summary>
        private string? _openedTableId;
        /// <summary>
        /// Sums every return, including those whose event is folded into a reopen.
        /// </summary>
        private long _refundedTotal;
        private bool _hasOpenedEvent;

        /// <summary>
        /// Starts an event with this check's id and number and every optional field null; callers
        /// fill only what their kind needs through a with expression.
        /// </summary>
        private HistoryEvent New(string id, string kind, string group, string tone, DateTimeOffset at,
            string? userId = null) => new(id, kind, group, tone, at, _c.id, _c.check_no,
            TableId: null, TableName: null, UserId: userId, UserName: _ctx.User(userId),
            OtherUserName: null, Amount: null, GuestCount: null, PercentBp: null,
            DocumentNo: null, Method: null, MethodLabel: null,
            ApproverName: null, Reason: null, ReasonCode: null, OtherCheckId: null, OtherCheckNo: null,
            OtherTableId: null, OtherTableName: null, Items: null);

        /// <summary>
        /// The order rank is stored beside the event; in this file it runs from 0 for an opening to
        /// 95 for a refund.
        /// </summary>
        private void Add(HistoryEvent e, int order) => _events.Add(new Draft(order, e));

        /// <summary>
        /// Static because one line can belong to two Builders: a line that came from check A and
        /// ended on check B goes to A's own lines and B's final lines, while a line with no
        /// source_check_id goes to both lists of its own check.
        /// </summary>
        public static void AddLine(Dictionary<string, Builder> byCheck, LineRow l)
        {
            if (byCheck.TryGetValue(l.source_check_id ?? l.check_id, out var own)) own._ownLines.Add(l);
            if (byCheck.TryGetValue(l.check_id, out var final)) final._finalLines.Add(l);
        }

        public void AddAdjustment(AdjustmentRow a)
        {
            // An adjustment whose creation time gives no value from Parse adds nothing, not even
            // its cancellation.
            if (Parse(a.created_at) is not { } at) return;
            // Any adjustment type not listed, including null, falls through to PRICE_ADJUSTMENT in
            // the price group.
            var (kind, group, tone) = a.adjustment_type switch
            {
                "Complimentary" => ("IKRAM", "ikram", "warning"),
                "Discount" => ("DISCOUNT", "discount", "warning"),
                "ServiceCharge" => ("SERVICE_CHARGE", "other", "neutral"),
                "CoverCharge" => ("COVER_CHARGE", "other", "neutral"),
                "DeliveryFee" => ("DELIVERY_FEE", "other", "neutral"),
                _ => ("PRICE_ADJUSTMENT", "price", "warning"),
            };

            // satır-kapsamlı bir düzeltme o kalemin "Kalem Akışı" dizisinde de görünür.
            IReadOnlyList<HistoryItem>? items = a.line_name is null ? null
                : new[] { new HistoryItem(a.line_name, 0, "", a.amount, Voided: false) };

            // Rank 40 puts adjustments after item moves at 30 and before payments at 50.
            Add(New(a.id, kind, group, tone, at, userId: a.requested_by_user_id) with
            {
                ApproverName = Approver(a.authorized_by_user_id, a.requested_by_user_id),
                Amount = a.amount,
                PercentBp = a.percent_bp,
                Reason = Clean(a.reason),
                Items = items,
            }, 40);

            // The cancellation reuses the adjustment id with ":x" so both ids differ, and carries
            // the adjustment kind in Method so it can be read alone.
            if (Parse(a.cancelled_at) is { } cancelledAt) Add(New(a.id + ":x", "ADJUSTMENT_CANCELLED", group, "neutral", cancelledAt) with
            {
                Amount = a.amount,
                Method = kind,
                Items = items,
            }, 41);
        }

        public void AddPayment(PaymentRow pm)
        {
            // The display name is worked out once and used by both events and by the per-method
            // totals.
            var method = PaymentTypeNames.DisplayName(pm.method);
            // The received and cancelled events are independent: a payment with no parseable
            // received time can still show its cancellation.
            if (Parse(pm.received_at) is { } at)
            {
                var (kind, group, tone) = pm.payment_kind switch
                {
                    "Refund" => ("PAYMENT_REFUND", "refund", "danger"),
                    "CreditTransfer" => ("CREDIT_TRANSFER", "payment", "success"),
                    _ => ("PAYMENT", "payment", "success"),
                };
                // The other person's name takes odenmez_kisi_adi first and falls back to
                // payer_name.
                Add(New(pm.id, kind, group, tone, at, pm.received_by_user_id) with
                {
                    ApproverName = Approver(pm.authorized_by_user_id, pm.received_by_user_id),
                    Amount = pm.applied_amount,
                    Method = pm.method,
                    MethodLabel = method,
                    OtherUserName = Clean(pm.odenmez_kisi_adi) ?? Clean(pm.payer_name),
                }, 50);
            }
            // Needs both the Cancelled status and a cancellation time that Parse turns into a
            // value.
            if (pm.status == "Cancelled" && Parse(pm.cancelled_at) is { } cancelledAt)
            {
                Add(New(pm.id + ":x", "PAYMENT_CANCELLED", "payment", "danger", cancelledAt, pm.cancelled_by_user_id) with
                {
                    Amount = pm.applied_amount,
                    Method = pm.method,
                    MethodLabel = method,
                    Reason = Clean(pm.cancellation_reason),
                }, 51);
            }

            // Gerçek tahsilâtların toplamı (iptal edilenler UYGULANMAZ, Olay Sonrası Durumu'nda olduğu gibi —
            // yerine yenisi alındıysa o Posted olarak sayılır).
            if (pm.payment_kind == "Payment" && pm.status is "Posted" or "TransferredToSale")
            {
                // Merges by method code, so two Posted cash payments of 500 and 300 leave one cash
                // entry of 800; refunds and credit transfers never count here.
                var i = _payments.FindIndex(x => x.Method == pm.method);
                if (i >= 0) _payments[i] = _payments[i] with { Amount = _payments[i].Amount + pm.applied_amount };
                else _payments.Add(new PaymentPart(pm.method, method, pm.applied_amount));
            }
        }

        /// <summary>
        /// Static because merges and item transfers write to both the source and destination
        /// Builders; event types not handled here are ignored.
        /// </summary>
        public static void AddTableEvent(Dictionary<string, Builder> byCheck, TableEventRow e)
        {
            if (Parse(e.created_at) is not { } at) return;
            var meta = Meta(e.metadata_json);
            // A null check_id is looked up as an empty key, so c stays null and single-check cases
            // add nothing.
            byCheck.TryGetValue(e.check_id ?? "", out var c);

            switch (e.event_type)
            {
                case "TABLE_OPENED":
                    if (c is null) return;
                    // Only the first opening sets the table, so a later transfer or reopening does
                    // not change it.
                    if (c._openedTableId is null) c._openedTableId = e.table_id;
                    c._hasOpenedEvent = true;
                    c.Add(c.New(e.id, "CHECK_OPENED", "open_close", "neutral", at, e.user_id) with
                    {
                        TableId = e.table_id,
                        GuestCount = c._c.guest_count,
                    }, 0);
                    break;
                case "TABLE_TRANSFERRED":
                    if (c is null) return;
                    var fromId = Str(meta, "fromTableId");
                    var toId = Str(meta, "toTableId") ?? e.table_id;
                    // The transfer's source table stands as the opening table when no TABLE_OPENED
                    // has been seen first.
                    if (c._openedTableId is null) c._openedTableId = fromId;
                    c.Add(c.New(e.id, "TABLE_MOVED", "transfer", "move", at, e.user_id) with
                    {
                        TableId = toId,
                        OtherTableId = fromId,
                        OtherTableName = c._ctx.Table(fromId),
                    }, 20);
                    break;
                case "TABLE_MERGED":
                {
                    // Source ids fall back to the event's own check and table; destination ids
                    // come only from metadata.
                    var sourceCheckId = Str(meta, "sourceCheckId") ?? e.check_id;
                    var destCheckId = Str(meta, "destinationCheckId");
                    var sourceTableId = Str(meta, "sourceTableId") ?? e.table_id;
                    var destTableId = Str(meta, "destinationTableId");
                    // The source records the merge late (60) and the destination early (25); the
                    // ":in" suffix keeps the two event ids distinct.
                    if (sourceCheckId is not null && byCheck.TryGetValue(sourceCheckId, out var src))
                        src.Add(src.New(e.id, "MERGED_OUT", "merge", "move", at, e.user_id) with
                        {
                            OtherCheckId = destCheckId,
                            OtherCheckNo = src._ctx.CheckNo(destCheckId),
                            OtherTableId = destTableId,
                            OtherTableName = src._ctx.Table(destTableId),
                        }, 60);
                    if (destCheckId is not null && byCheck.TryGetValue(destCheckId, out var dest))
                        dest.Add(dest.New(e.id + ":in", "MERGED_IN", "merge", "move", at, e.user_id) with
                        {
                            OtherCheckId = sourceCheckId,
                            OtherCheckNo = dest._ctx.CheckNo(sourceCheckId),
                            OtherTableId = sourceTableId,
                            OtherTableName = dest._ctx.Table(sourceTableId),
                            Items = dest.LinesFrom(sourceCheckId),
                        }, 25);
                    break;
                }
                case "TABLE_MERGE_REVERSED":
                {
                    var sourceCheckId = Str(meta, "sourceCheckId") ?? e.check_id;
                    var destCheckId = Str(meta, "destinationCheckId");
                    // The same event is written once per side, each id suffixed with that side's
                    // check id, and each side points to the other check.
                    foreach (var (forCheckId, otherCheckId) in new[] { (sourceCheckId, destCheckId), (destCheckId, sourceCheckId) })
                        if (forCheckId is not null && byCheck.TryGetValue(forCheckId, out var bld))
                            bld.Add(bld.New(e.id + ":" + forCheckId, "MERGE_REVERSED", "merge", "move", at, e.user_id) with
                            {
                                OtherCheckId = otherCheckId,
                                OtherCheckNo = bld._ctx.CheckNo(otherCheckId),
                            }, 26);
                    break;
                }
                case "TABLE_ITEMS_TRANSFERRED":
                {
                    var sourceCheckId = Str(meta, "sourceCheckId") ?? e.check_id;
                    var destCheckId = Str(meta, "destinationCheckId");
                    var ids = StrArray(meta, "lineIds");
                    // Line ids are resolved through the source Builder when it is loaded,
                    // otherwise through the destination; with neither loaded no event is added.
                    var via = sourceCheckId is not null && byCheck.TryGetValue(sourceCheckId, out var s) ? s
                        : destCheckId is not null && byCheck.TryGetValue(destCheckId, out var d) ? d : null;
                    if (via is null) return;
                    var moved = via.ItemsByIds(ids);
                    // The source side names the destination check's current table, while the
                    // destination side names the event's table_id.
                    var otherTableId = destCheckId is not null && byCheck.TryGetValue(destCheckId, out var od) ? od._c.table_id : null;
                    if (sourceCheckId is not null && byCheck.TryGetValue(sourceCheckId, out var src))
                        src.Add(src.New(e.id, "ITEMS_MOVED_OUT", "items_moved", "move", at, e.user_id) with
                        {
                            OtherCheckId = destCheckId,
                            OtherCheckNo = src._ctx.CheckNo(destCheckId),
                            OtherTableId = otherTableId,
                            OtherTableName = src._ctx.Table(otherTableId),
                            Items = moved,
                        }, 30);
                    if (destCheckId is not null && byCheck.TryGetValue(destCheckId, out var dest))
                        dest.Add(dest.New(e.id + ":in", "ITEMS_MOVED_IN", "items_moved", "move", at, e.user_id) with
                        {
                            OtherCheckId = sourceCheckId,
                            OtherCheckNo = dest._ctx.CheckNo(sourceCheckId),
                            OtherTableId = e.table_id,
                            OtherTableName = dest._ctx.Table(e.table_id),
                            Items = moved,
                        }, 30);
                    break;
                }
                case "GUEST_COUNT_CHANGED":
                    if (c is null) break;
                    c.Add(c.New(e.id, "GUEST_COUNT_CHANGED", "other", "neutral", at, e.user_id) with
                    {
                        GuestCount = Long(meta, "guestCount"),
                    }, 70);
                    break;
                case "WAITER_CHANGED":
                    if (c is null) break;
                    c.Add(c.New(e.id, "WAITER_CHANGED", "other", "neutral", at, e.user_id) with
                    {
                        OtherUserName = c._ctx.User(Str(meta, "waiterUserId")),
                    }, 71);
                    break;
                case "CHECK_REQUESTED":
                    if (c is null) break;
                    c.Add(c.New(e.id, "CHECK_REQUESTED", "other", "neutral", at, e.user_id), 72);
                    break;
                case "TABLE_CLOSED":
                    if (c is null) break;
                    // Closing adds no event here; the CHECK_CLOSED event is built by AddReopen
                    // from the earlier closing time.
                    c._closedByUserId = e.user_id ?? c._closedByUserId;
                    break;
            }
        }

        public void AddReopen(ReopenRow r)
        {
            if (Parse(r.created_at) is not { } at) return;
            // A Continue reopen points to the new check and returns early, adding no closing event
            // and no table move.
            if (r.method == "Continue")
            {
                Add(New(r.id, "CONTINUED", "reopen", "warning", at, r.user_id) with
                {
                    OtherCheckId = r.new_check_id,
                    OtherCheckNo = _ctx.CheckNo(r.new_check_id),
                    Reason = Clean(r.reason),
                    ReasonCode = r.reason_code,
                }, 82);
                return;
            }
            // The closing is rebuilt from the reopen row so it sits just before the reopening (90
            // then 91) with the earlier total and document number.
            if (Parse(r.original_closed_at) is { } closedAt)
                Add(New(r.id + ":closed", "CHECK_CLOSED", "open_close", "success", closedAt) with
                {
                    Amount = r.original_total,
                    DocumentNo = r.original_document_no,
                }, 90);
            // A table is named only when the reopen moved the check; the same move is kept in
            // _reopenMoves when the destination is not null.
            Add(New(r.id, "REOPENED", "reopen", "warning", at, r.user_id) with
            {
                Method = r.method,
                Reason = Clean(r.reason),
                ReasonCode = r.reason_code,
                Amount = r.refund_amount,
                DocumentNo = r.original_document_no,
                OtherTableId = r.to_table_id != r.from_table_id ? r.to_table_id : null,
                OtherTableName = r.to_table_id != r.from_table_id ? _ctx.Table(r.to_table_id) : null,
            }, 91);
            if (r.to_table_id is not null && r.to_table_id != r.from_table_id) _reopenMoves.Add((at, r.to_table_id));
        }

        /// <summary>
        /// The caller decides through foldedIntoReopen whether a REFUNDED event is added; the
        /// amount is counted either way.
        /// </summary>
        public void AddReturn(ReturnRow rt, bool foldedIntoReopen)
        {
            _refundedTotal += rt.total_amount;
            // Rank 95 places the refund after the reopening it may follow.
            if (!foldedIntoReopen && Parse(rt.created_at) is { } at)
                Add(New(rt.id, "REFUNDED", "refund", "danger", at, rt.performed_by) with
                {
                    Amount = rt.total_amount,
                    Reason = Clean(rt.reason),
                }, 95);
        }

        /// <summary>Birleştirmeyle gelen kalemler: final satırlardan kaynak çekin kimliğini taşıyanlar.</summary>
        private IReadOnlyList<HistoryItem> LinesFrom(string? sourceCheckId) =>
            sourceCheckId is null ? Array.Empty<HistoryItem>()
            : _finalLines.Where(l => l.source_check_id == sourceCheckId).Select(Item).ToList();
    }
}
