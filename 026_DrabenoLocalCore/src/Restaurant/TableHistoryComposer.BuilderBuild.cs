/*
 * Assembles the final history view of one check from the builder's already-collected state. It
 * adds derived events taken from the check row and its own lines: opening, grouped line additions,
 * voids, price overrides, close or cancel, and continuation. It then sorts every event by time and
 * then by its stored order, and walks them to stamp each one with the table it happened at. Last,
 * it builds a summary of totals and event counts plus the final line list. Build only reads
 * fields, so those must already hold the events, reopen moves and lines.
 */
using System.Globalization;

namespace Drabeno.LocalCore.Restaurant;

public static partial class TableHistoryComposer
{
    private sealed partial class Builder
    {
        private IReadOnlyList<HistoryItem> ItemsByIds(IReadOnlyList<string> ids)
        {
            // Ordinal matching means duplicate ids collapse and ids missing from AllLines are
            // skipped; the result follows line_no, not the order of ids.
            var set = ids.ToHashSet(StringComparer.Ordinal);
            return _ctx.AllLines
                .Where(l => set.Contains(l.id))
                .OrderBy(l => l.line_no)
                .Select(Item)
                .ToList();
        }

        /// <summary>
        /// Only an is_voided value of exactly 1 marks the item as voided.
        /// </summary>
        private static HistoryItem Item(LineRow l) =>
            new(l.product_name, l.quantity, l.unit, l.line_total, l.is_voided == 1);

        /// <summary>
        /// An approver equal to the acting user yields null, so self-approval is not shown as a
        /// second person.
        /// </summary>
        private string? Approver(string? approverId, string? actorId) =>
            approverId is null || approverId == actorId ? null : _ctx.User(approverId);

        public ComposedCheck Build()
        {
            var openedAt = Parse(_c.opened_at);

            // The opening event is derived only when no recorded one exists and opened_at parses;
            // otherwise nothing is added here.
            if (!_hasOpenedEvent && openedAt is { } openedParsed)
                Add(New(_c.id + ":open", "CHECK_OPENED", "open_close", "neutral", openedParsed,
                        _c.opened_by_user_id) with
                {
                    TableId = _c.table_id,
                    GuestCount = _c.guest_count,
                }, 0);

            // Each line is timed by its kitchen send time, or by the open time when that is
            // missing or unparseable; lines with neither are dropped. Lines are grouped per adding
            // user. Lines with a send time are keyed by the exact stored string; the rest are
            // keyed by the UTC minute of the open time. For example, two unsent lines by one user
            // both fall back to the open time, share one minute key and become one event.
            foreach (var group in _ownLines
                         .Select(l => (Line: l, At: Parse(l.sent_to_kitchen_at) ?? openedAt))
                         .Where(x => x.At is not null)
                         .GroupBy(x => (x.Line.added_by_user_id, Minute: x.Line.sent_to_kitchen_at ?? MinuteKey(x.At!.Value)))
                         .OrderBy(g => g.Min(x => x.At!.Value)))
            {
                // The earliest line, ties broken by lowest line_no, supplies the event id and the
                // actor.
                var first = group.OrderBy(x => x.At!.Value).ThenBy(x => x.Line.line_no).First();
                // The group is labelled KITCHEN if at least one of its lines carried a real send
                // time.
                Add(New(first.Line.id + ":add", "LINES_ADDED", "lines", "neutral", group.Min(x => x.At!.Value),
                        first.Line.added_by_user_id) with
                    {
                        Amount = group.Sum(x => x.Line.line_total),
                        Method = group.Any(x => x.Line.sent_to_kitchen_at is not null) ? "KITCHEN" : null,
                        Items = group.OrderBy(x => x.Line.line_no).Select(x => Item(x.Line)).ToList(),
                    }, 10);
            }

            foreach (var line in _ownLines)
            {
                // A void event needs both the voided flag and a parseable voided_at.
                if (line.is_voided == 1 && Parse(line.voided_at) is { } voidedAt)
                    Add(New(line.id + ":void", "LINE_VOIDED", "void", "danger", voidedAt,
                            line.voided_by_user_id) with
                        {
                            ApproverName = Approver(line.authorized_by_user_id, line.voided_by_user_id),
                            Amount = line.line_total,
                            Reason = Clean(line.voided_reason),
                            Items = new[] { Item(line) },
                        }, 35);
                // A price change likewise needs the flag and a parseable override time; the
                // original unit price is shown against the current one.
                if (line.price_overridden == 1 && Parse(line.price_overridden_at) is { } changedAt)
                    Add(New(line.id + ":price", "PRICE_CHANGED", "price", "warning", changedAt,
                            line.price_overridden_by_user_id) with
                        {
                            ApproverName = Approver(line.price_override_approved_by_user_id, line.price_overridden_by_user_id),
                            FromAmount = line.price_override_original_unit_price,
                            ToAmount = line.unit_price,
                            Items = new[] { Item(line) },
                        }, 36);
            }

            var closedAt = Parse(_c.closed_at);
            // A merged check is reported as Merged whatever its stored status.
            var lifecycleStatus = _c.merged_into_check_id is not null ? "Merged" : _c.lifecycle_status;
            // The closer falls back to the last modifier when no closing user was found.
            var closeByUserId = _closedByUserId ?? _c.last_modified_by_user_id;
            // Close and cancel exclude each other; a cancel of a merged check is not shown, and a
            // missing cancelled_at falls back to closed_at.
            if (_c.lifecycle_status == "Closed" && closedAt is { } closedParsed)
                Add(New(_c.id + ":close", "CHECK_CLOSED", "open_close", "success", closedParsed,
                        closeByUserId) with
                    {
                        Amount = _c.grand_total,
                        DocumentNo = _c.document_no,
                    },
                    99);
            else if (_c.lifecycle_status == "Cancelled" && _c.merged_into_check_id is null &&
                     (Parse(_c.cancelled_at) ?? closedAt) is { } cancelledAt)
                Add(New(_c.id + ":cancel", "CHECK_CANCELLED", "cancel", "danger", cancelledAt,
                        closeByUserId) with
                    {
                        Reason = Clean(_c.cancel_reason),
                    },
                    99);

            // Continuation is placed at the open time, ranked just after the opening event.
            if (_c.supplement_of_check_id is { } continuedFromCheckId && openedAt is { } continuationAt)
                Add(New(_c.id + ":sup", "CONTINUATION_OF", "reopen", "warning", continuationAt,
                        _c.opened_by_user_id) with
                {
                    OtherCheckId = continuedFromCheckId,
                    OtherCheckNo = _ctx.CheckNo(continuedFromCheckId),
                }, 1);

            var ordered = _events.OrderBy(d => d.Event.At).ThenBy(d => d.Order).Select(d => d.Event).ToList();
            // LongCount over the sorted list, used for the summary counts below.
            long Count(string kind) => ordered.LongCount(e => e.Kind == kind);

            // Gösterilen masa yolu gerçek taşıma zinciridir: çek hangi masada açıldıysa oradan sondaki
            // masaya kadar geçilir.
            var path = new List<string>();
            // Consecutive repeats are skipped: moves A, A, B give path [A, B], while A, B, A gives
            // [A, B, A].
            void Step(string tableId) { if (path.Count == 0 || path[^1] != tableId) path.Add(tableId); }
            var currentTable = _openedTableId ?? _c.table_id;
            Step(currentTable);
            // Reopen moves are consumed in time order and match only a REOPENED event with exactly
            // the same timestamp; an unmatched head stays queued and blocks later ones.
            var reopens = new Queue<(DateTimeOffset At, string TableId)>(
                _reopenMoves.OrderBy(m => m.At));
            for (var i = 0; i < ordered.Count; i++)
            {
                var e = ordered[i];
                if (e.Kind == "TABLE_MOVED" && e.TableId is not null) { currentTable = e.TableId; Step(currentTable); }
                if (e.Kind == "REOPENED" && reopens.Count > 0 && reopens.Peek().At == e.At)
                {
                    currentTable = reopens.Dequeue().TableId; Step(currentTable);
                }
                // TABLE_MOVED keeps its own target table; every other event gets the table current
                // at that point.
                ordered[i] = e with { TableId = e.Kind == "TABLE_MOVED" ? e.TableId : currentTable,
                    TableName = _ctx.Table(e.Kind == "TABLE_MOVED" ? e.TableId : currentTable) };
            }

            // Station and hall come from the check's present table_id, not from the start of the
            // path.
            var table = _c.table_id is not null && _ctx.Tables.TryGetValue(_c.table_id, out var tableInfo) ? tableInfo : null;
            var stationName = table?.Name;
            var hallName = table?.HallName;
            // Duration needs both times with close not before open; minutes are truncated, so 95.9
            // becomes 95.
            long? durationMinutes = openedAt is { } start && closedAt is { } close && close >= start
                ? (long)(close - start).TotalMinutes : null;
            var waiterName = _ctx.User(_c.waiter_user_id);
            var openedBy = _ctx.User(_c.opened_by_user_id);
            // A closing user is named only for Closed checks, not for cancelled ones.
            var closedBy = _c.lifecycle_status == "Closed" ? _ctx.User(closeByUserId) : null;
            // Keeps the first ten characters, dropping any time part; shorter values pass through
            // unchanged.
            var businessDate = _c.business_date is { Length: >= 10 } bd ? bd[..10] : _c.business_date;

            // The IKRAM total is netted against cancelled IKRAM adjustments; missing amounts count
            // as zero. The refund count also includes REOPENED events whose Method is Refund.
            var summary = new CheckSummary(_c.id, _c.check_no, _c.check_type, lifecycleStatus, _c.settlement_status, _c.table_id,
                stationName, hallName, path, openedAt, closedAt, durationMinutes, _c.guest_count, waiterName, openedBy, closedBy,
                _c.grand_total, _c.discount_total,
                ordered.Where(e => e.Kind == "IKRAM").Sum(e => e.Amount ?? 0) -
                ordered.Where(e => e.Kind == "ADJUSTMENT_CANCELLED" && e.Method == "IKRAM").Sum(e => e.Amount ?? 0),
                _c.tip_amount, _payments,
                _c.sale_id, _c.document_no, _c.fiscal_receipt_no,
                _c.sale_status, _c.fiscal_status, _refundedTotal,
                _c.merged_into_check_id, _ctx.CheckNo(_c.merged_into_check_id),
                _c.supplement_of_check_id, _ctx.CheckNo(_c.supplement_of_check_id), businessDate,
                Clean(_c.cancel_reason),
                Count("LINE_VOIDED"),
                ordered.Where(e => e.Kind == "LINE_VOIDED").Sum(e => e.Amount ?? 0),
                Count("IKRAM"),
                Count("DISCOUNT"),
                Count("PRICE_CHANGED"),
                Count("TABLE_MOVED"),
                Count("MERGED_IN") + Count("MERGED_OUT"),
                Count("ITEMS_MOVED_IN") + Count("ITEMS_MOVED_OUT"),
                Count("REOPENED"),
                Count("REFUNDED") + ordered.LongCount(e => e.Kind == "REOPENED" && e.Method == "Refund"));

            // Final lines are listed in line_no order, voided ones included with their cleaned
            // reason.
            var items = _finalLines
                .OrderBy(l => l.line_no)
                .Select(l => new FinalLine(l.product_name, l.quantity, l.unit, l.unit_price,
                                           l.line_total, l.is_voided == 1, Clean(l.voided_reason)))
                .ToList();

            return new ComposedCheck(summary, ordered, items);
        }

        /// <summary>
        /// The UTC conversion and invariant culture make equal instants with different offsets
        /// produce the same minute key.
        /// </summary>
        private static string MinuteKey(DateTimeOffset at) =>
            at.UtcDateTime.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
    }
}
