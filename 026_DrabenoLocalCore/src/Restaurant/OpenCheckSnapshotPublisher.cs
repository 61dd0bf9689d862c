/*
 * Builds and queues outbox envelopes that give the cloud a full picture of each branch's open
 * restaurant checks. PublishBranchAsync reads the branch's latest change sequence and open-check
 * count and compares them with the in-memory record in _last to decide whether a snapshot is due.
 * When it is, it loads the open checks, their non-voided lines and the line modifiers, and renders
 * each check to JSON on its own. It then packs those bodies into one payload, or into several
 * numbered part payloads when the size budget is exceeded. It writes the envelopes on the caller's
 * connection and only then records the published sequence and time, which PublishDueAsync drives
 * per branch and Reset wipes.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Publishes the per-branch <c>RestaurantOpenChecksSnapshot</c> outbox envelope so
/// waiters see table-order-app preorders without the cloud holding restaurant data.
/// <para>
/// The envelope is a <b>full replacement snapshot</b> carrying <c>payload.changeSeq</c>,
/// the branch's latest restaurant change sequence; every snapshot supersedes the one
/// before it.
/// </para>
/// <para>
/// Publish policy per branch (<see cref="PublishBranchAsync"/>): always when forced or
/// on the first publish, whenever the branch's restaurant change stream advanced, plus a
/// heartbeat every <see cref="HeartbeatMinutes"/> while ≥ 1 check is open, so cloud-side
/// TTL purge never hides a still-open order.
/// </para>
/// </summary>
public sealed class OpenCheckSnapshotPublisher
{
    /// <summary>
    /// Aggregate type and event name stamped on every envelope this class writes; the aggregate id
    /// is the branch id.
    /// </summary>
    public const string Aggregate = "RestaurantBranchLive";
    public const string SnapshotEvent = "RestaurantOpenChecksSnapshot";

    /// <summary>Max spacing between snapshots while orders stay open (heartbeat).</summary>
    public const int HeartbeatMinutes = 10;

    /// <summary>Payload budget per envelope; beyond it checks are split into ordered part envelopes.</summary>
    public const int MaxPayloadBytes = 200 * 1024;

    /// <summary>Per-check line cap; a check over it drops its line arrays.</summary>
    public const int MaxLinesPerCheck = 400;

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly ILogger<OpenCheckSnapshotPublisher> _log;

    // Prefix of cloud-session refs on check lines.
    private const string CloudSessionPrefix = "cloud:";

    /// <summary>
    /// Last published (change sequence, time) per branch id, held only in memory, so a new instance
    /// or a Reset makes every branch count as a first publish.
    /// </summary>
    private readonly Dictionary<string, (long Seq, DateTimeOffset At)> _last = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _last; it is held only for the single read or write, never across an await.
    /// </summary>
    private readonly object _gate = new();

    public OpenCheckSnapshotPublisher(
        IDbConnectionFactory factory, SqlDialect dialect, ILogger<OpenCheckSnapshotPublisher> log)
    {
        _factory = factory;
        _dialect = dialect;
        _log = log;
    }

    /// <summary>Clears the per-branch state so every branch republishes on the next pass.</summary>
    public void Reset()
    {
        // Clearing the entries makes last null for every branch, which the due test treats as due.
        lock (_gate) _last.Clear();
    }

    /// <summary>
    /// Publishes a snapshot for every non-deleted branch of <paramref name="scope"/>
    /// when due; returns how many branches got a snapshot this pass.
    /// </summary>
    public async Task<int> PublishDueAsync(AuthenticatedScope scope, DateTimeOffset now, CancellationToken ct)
    {
        // One connection is opened here and shared by every branch's queries and outbox writes in
        // this pass.
        using var conn = _factory.Create();
        conn.Open();
        var branchIds = (await conn.QueryAsync<string>(
            new CommandDefinition(
                "SELECT id FROM branches WHERE tenant_id=@TenantId AND deleted_at IS NULL ORDER BY created_at",
                new { scope.TenantId }, cancellationToken: ct))).ToList();
        var written = 0;
        foreach (var branchId in branchIds)
        {
            // Cancellation is checked between branches, so branches already written in this pass
            // stay written.
            ct.ThrowIfCancellationRequested();
            if (await PublishBranchAsync(conn, scope, branchId, now, force: false, ct))
                written++;
        }

        return written;
    }

    /// <summary>
    /// Writes a snapshot envelope for one branch when due (see class doc). Returns
    /// whether an envelope was written. When <paramref name="force"/>d an envelope
    /// is always written.
    /// </summary>
    public async Task<bool> PublishBranchAsync(
        IDbConnection conn, AuthenticatedScope scope, string branchId,
        DateTimeOffset now, bool force, CancellationToken ct)
    {
        // COALESCE turns "no change rows yet" into 0, so a branch with no changes still gets a
        // numeric sequence to compare.
        var seq = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(MAX(sequence_id), 0) FROM restaurant_change_log WHERE tenant_id=@TenantId AND branch_id=@BranchId",
            new { scope.TenantId, BranchId = branchId }, cancellationToken: ct));
        // This count only feeds the heartbeat test; the payload's openCheckCount comes from the
        // checks loaded later.
        var openCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_checks WHERE tenant_id=@TenantId AND branch_id=@BranchId AND lifecycle_status='Open'",
            new { scope.TenantId, BranchId = branchId }, cancellationToken: ct));

        (long Seq, DateTimeOffset At)? last;
        // The entry is copied out under the lock so the rest of the method works on a local value.
        lock (_gate) last = _last.TryGetValue(branchId, out var v) ? v : null;

        // Example: last = (seq 42, 10:00), seq still 42, two checks open. At 10:09 nothing is
        // written; at 10:10 the heartbeat makes it due. With zero open checks and an unchanged
        // seq, nothing is written until the seq grows.
        var due = force
                  || last == null
                  || seq > last.Value.Seq
                  || (openCount > 0 && now - last.Value.At >= TimeSpan.FromMinutes(HeartbeatMinutes));
        if (!due) return false;

        // Lines are queried only when at least one check is open; with no checks, an empty map is
        // used instead.
        var checks = await LoadOpenChecksAsync(conn, scope.TenantId, branchId, ct);
        var lines = checks.Count == 0
            ? new Dictionary<string, List<LineRow>>(StringComparer.Ordinal)
            : await LoadLinesAsync(conn, checks.Select(c => c.Id).ToList(), ct);
        // The modifier lookup covers the lines of all checks in one query; an empty id list
        // returns at once.
        var modifiers = await LoadModifiersAsync(conn, lines.Values.SelectMany(x => x).Select(x => x.Id).ToList(), ct);

        // Per-check bodies (too-many-line checks arrive as lineCount+lines:[]); then
        // greedy first-fit split into size-capped envelopes.
        var bodies = new List<(string Id, string Json)>(checks.Count);
        foreach (var c in checks)
        {
            // A check with no non-voided lines gets an empty list, giving lineCount 0.
            var ls = lines.GetValueOrDefault(c.Id, new List<LineRow>());
            var json = OutboxWriter.Serialize(BuildCheck(c, ls, modifiers, truncateLines: false));
            // The full body is rendered first. It is rendered again without line arrays if it
            // alone exceeds the byte budget or has more than 400 lines.
            if (Encoding.UTF8.GetByteCount(json) > MaxPayloadBytes || ls.Count > MaxLinesPerCheck)
                json = OutboxWriter.Serialize(BuildCheck(c, ls, modifiers, truncateLines: true));
            bodies.Add((c.Id, json));
        }

        // A stable snapshot id for this change-seq, bucketed so a later change or a
        // new 10-minute heartbeat publishes a distinct record.
        var snapshotId = Ulid.Derive(SnapshotEvent,
            $"{branchId}:{seq}:{now.ToUnixTimeSeconds() / (60 * HeartbeatMinutes)}");

        // SplitIntoParts always returns at least one group, so parts[0] exists even when there are
        // no open checks.
        var parts = SplitIntoParts(bodies, MaxPayloadBytes);
        if (parts.Count == 1)
        {
            // Single-part case: one envelope whose id is snapshotId. It is passed 1 where part
            // envelopes pass 2, with IgnoreDuplicate set.
            var payload = SinglePayload(branchId, now, seq, checks.Count, parts[0]);
            await OutboxWriter.WriteAsync(conn, null, _dialect,
                new OutboxEnvelope(snapshotId, scope.TenantId, branchId, scope.TerminalId,
                    Aggregate, branchId, SnapshotEvent, 1, null, payload, now, IgnoreDuplicate: true), ct);
        }
        else
        {
            // Each part envelope repeats the header and carries the shared snapshotId, its 1-based
            // part number, the part count and every check id of the whole snapshot, not just its
            // own.
            for (var i = 0; i < parts.Count; i++)
            {
                var payload = PartPayload(branchId, now, seq, checks.Count, snapshotId, i + 1, parts.Count,
                    checks.Select(c => c.Id).ToList(), parts[i]);
                // Same bucket number as used for snapshotId. For example, now = 1,700,000,000 s
                // gives 1,700,000,000 / 600 = 2,833,333, and the part id key becomes
                // "branch:seq:2833333:i".
                var bucketN = now.ToUnixTimeSeconds() / (60 * HeartbeatMinutes);
                await OutboxWriter.WriteAsync(conn, null, _dialect,
                    new OutboxEnvelope(Ulid.Derive(SnapshotEvent, $"{branchId}:{seq}:{bucketN}:{i + 1}"),
                        scope.TenantId, branchId, scope.TerminalId, Aggregate, branchId, SnapshotEvent, 2,
                        null, payload, now, IgnoreDuplicate: true), ct);
            }

            _log.LogInformation("Açık adisyon anlık görüntüsü {Parts} parçaya bölündü: şube {Branch}, {Count} adisyon, seq {Seq}",
                parts.Count, branchId, checks.Count, seq);
        }

        // State is recorded only after every envelope was written; if a write throws, the entry
        // keeps its old value and the next pass treats the branch as due again.
        lock (_gate) _last[branchId] = (seq, now);

        _log.LogDebug("Açık adisyon anlık görüntüsü yazıldı: şube {Branch}, {Count} adisyon, seq {Seq}",
            branchId, checks.Count, seq);
        return true;
    }

    /// <summary>One check's snapshot body. <paramref name="truncateLines"/> drops
    /// the line arrays (lineCount stays) for checks over the per-check caps.</summary>
    private static object BuildCheck(
        CheckRow c, List<LineRow> ls, Dictionary<string, List<string>> modifiersByLine, bool truncateLines)
    {
        // Collects the kitchen timestamps of lines that have one and whose status is Queued or
        // Sent. These give unsentLineCount and, via an ordinal string Min, the oldest timestamp;
        // Min picks the earliest instant for values Iso rendered in its uniform "O" form.
        var sentAts = ls
            .Where(l => l.SentToKitchenAt != null && l.KitchenStatus is "Queued" or "Sent")
            .Select(l => Iso(l.SentToKitchenAt))
            .Where(x => x != null)
            .ToList();
        // linesTruncated is null rather than false for untruncated checks, and lineCount always
        // reports the real line count even when lines is emptied.
        return new
        {
            id = c.Id,
            checkNo = c.CheckNo,
            checkType = c.CheckType,
            orderSource = c.OrderSource,
            tableId = c.TableId,
            tableName = c.TableName,
            hallName = c.HallName,
            waiterUserId = c.WaiterUserId,
            customerName = c.CustomerName,
            guestCount = c.GuestCount,
            openedAt = Iso(c.OpenedAt),
            fulfillmentStatus = c.FulfillmentStatus,
            settlementStatus = c.SettlementStatus,
            grandTotal = c.GrandTotal,
            paidTotal = c.PaidTotal,
            remainingAmount = c.RemainingAmount,
            lineCount = ls.Count,
            unsentLineCount = sentAts.Count,
            oldestUnsentLineSentAt = sentAts.Count == 0 ? null : sentAts.Min(),
            checkRequestedAt = Iso(c.CheckRequestedAt),
            linesTruncated = truncateLines ? (bool?)true : null,
            lines = truncateLines
                ? new List<object>()
                : ls.Select(l => (object)new
                {
                    // modifiers is null when the line has none. qrSessionId keeps only refs
                    // starting with "cloud:", minus that prefix: "cloud:abc" becomes "abc", and
                    // any other ref becomes null.
                    lineNo = l.LineNo,
                    id = l.Id,
                    productId = l.ProductId,
                    productName = l.ProductName,
                    quantity = l.Quantity,
                    unitPrice = l.UnitPrice,
                    lineTotal = l.LineTotal,
                    kitchenStatus = l.KitchenStatus,
                    sentToKitchenAt = Iso(l.SentToKitchenAt),
                    courseNo = l.CourseNo,
                    lineSource = l.LineSource,
                    note = l.Note,
                    modifiers = modifiersByLine.TryGetValue(l.Id, out var m) ? m : null,
                    qrSessionId = l.QrSessionRef != null && l.QrSessionRef.StartsWith(CloudSessionPrefix, StringComparison.Ordinal)
                                  ? l.QrSessionRef[CloudSessionPrefix.Length..] : null
                }).ToList()
        };
    }

    /// <summary>Greedy first-fit split of already-rendered per-check bodies into
    /// size-capped groups. A single oversize body always gets its own group.</summary>
    internal static List<List<(string Id, string Json)>> SplitIntoParts(
        List<(string Id, string Json)> bodies, int maxBytes)
    {
        // Bodies keep their input order; a new group starts only when adding the next body would
        // overflow.
        var parts = new List<List<(string Id, string Json)>>();
        var cur = new List<(string Id, string Json)>();
        long curBytes = 0;
        foreach (var b in bodies)
        {
            // Each body costs its UTF-8 length plus one byte for the joining comma.
            var size = Encoding.UTF8.GetByteCount(b.Json) + 1; // + comma
            // The test reserves 2048 bytes plus 30 per body in the whole snapshot for header
            // fields and allCheckIds. With maxBytes 204,800 and 100 bodies, a group closes once
            // curBytes + size exceeds 199,752. The cur.Count > 0 guard puts an oversize body in a
            // group of its own instead of leaving an empty group.
            if (cur.Count > 0 && curBytes + size + 2048 + (bodies.Count * 30) > maxBytes)
            {
                parts.Add(cur);
                cur = new List<(string, string)>();
                curBytes = 0;
            }

            cur.Add(b);
            curBytes += size;
        }

        // The last group is always added, so empty input yields one empty group.
        parts.Add(cur);
        return parts;
    }

    /// <summary>
    /// JSON is assembled by hand so the already-rendered check bodies are inserted verbatim. The
    /// branch id and time go through JsonSerializer for quoting and escaping.
    /// </summary>
    private static string SinglePayload(
        string branchId, DateTimeOffset now, long seq, int openCount, List<(string Id, string Json)> bodies) =>
        "{\"branchId\":" + JsonSerializer.Serialize(branchId) +
        ",\"takenAt\":" + JsonSerializer.Serialize(now) +
        ",\"changeSeq\":" + seq +
        ",\"openCheckCount\":" + openCount +
        ",\"checks\":[" + string.Join(",", bodies.Select(b => b.Json)) + "]}";

    /// <summary>
    /// Same layout as SinglePayload plus snapshotId, part, partCount and allCheckIds.
    /// </summary>
    private static string PartPayload(
        string branchId, DateTimeOffset now, long seq, int openCount, string snapshotId,
        int part, int partCount, List<string> allIds, List<(string Id, string Json)> bodies) =>
        "{\"branchId\":" + JsonSerializer.Serialize(branchId) +
        ",\"takenAt\":" + JsonSerializer.Serialize(now) +
        ",\"changeSeq\":" + seq +
        ",\"openCheckCount\":" + openCount +
        ",\"snapshotId\":" + JsonSerializer.Serialize(snapshotId) +
        ",\"part\":" + part +
        ",\"partCount\":" + partCount +
        ",\"allCheckIds\":" + JsonSerializer.Serialize(allIds) +
        ",\"checks\":[" + string.Join(",", bodies.Select(b => b.Json)) + "]}";

    /// <summary>
    /// The LEFT JOINs keep checks with no table or hall, leaving their names null. Ordering by
    /// opened_at and then id keeps the check order stable between snapshots.
    /// </summary>
    private async Task<List<CheckRow>> LoadOpenChecksAsync(
        IDbConnection conn, string tenantId, string branchId, CancellationToken ct)
    {
        const string sql = @"
SELECT c.id AS Id, c.check_no AS CheckNo, c.check_type AS CheckType, c.order_source AS OrderSource,
       c.table_id AS TableId, t.name AS TableName, h.name AS HallName,
       c.waiter_user_id AS WaiterUserId, c.customer_name_snapshot AS CustomerName,
       c.guest_count AS GuestCount, {0} AS OpenedAt,
       c.fulfillment_status AS FulfillmentStatus, c.settlement_status AS SettlementStatus,
       c.grand_total AS GrandTotal, c.paid_total AS PaidTotal, c.remaining_amount AS RemainingAmount,
       {1} AS CheckRequestedAt
  FROM restaurant_checks c
  LEFT JOIN restaurant_tables t ON t.id = c.table_id
  LEFT JOIN restaurant_halls h ON h.id = t.hall_id
 WHERE c.tenant_id=@TenantId AND c.branch_id=@BranchId AND c.lifecycle_status='Open'
 ORDER BY c.opened_at, c.id";
        // The dialect supplies the SQL that renders each timestamp column as text, filling the {0}
        // and {1} slots; the raw text is later normalised by Iso.
        var rows = await conn.QueryAsync<CheckRow>(new CommandDefinition(
            string.Format(sql, _dialect.TimestampAsText("c.opened_at"), _dialect.TimestampAsText("c.check_requested_at")),
            new { TenantId = tenantId, BranchId = branchId }, cancellationToken: ct));
        return rows.ToList();
    }

    private async Task<Dictionary<string, List<LineRow>>> LoadLinesAsync(
        IDbConnection conn, IReadOnlyList<string> checkIds, CancellationToken ct)
    {
        const string sql = @"SELECT l.id AS Id, l.check_id AS CheckId, l.line_no AS LineNo, l.product_id AS ProductId, l.product_name AS ProductName,
       l.quantity AS Quantity, l.unit_price AS UnitPrice, l.line_total AS LineTotal,
       l.kitchen_status AS KitchenStatus, l.course_no AS CourseNo, l.line_source AS LineSource, l.note AS Note, l.qr_session_id AS QrSessionRef,
       {0} AS SentToKitchenAt
  FROM restaurant_check_lines l
 WHERE l.check_id IN @Ids AND NOT l.is_voided
 ORDER BY l.check_id, l.line_no";
        var rows = await conn.QueryAsync<LineRow>(new CommandDefinition(
            string.Format(sql, _dialect.TimestampAsText("l.sent_to_kitchen_at")),
            new { Ids = checkIds }, cancellationToken: ct));
        // Grouping by check id gives each check its lines in line_no order, as the query sorted
        // them.
        return rows.GroupBy(r => r.CheckId, StringComparer.Ordinal)
                   .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns modifier names per line id in created_at, id order.
    /// </summary>
    private static async Task<Dictionary<string, List<string>>> LoadModifiersAsync(
        IDbConnection conn, IReadOnlyList<string> lineIds, CancellationToken ct)
    {
        // The empty guard skips the query altogether when there are no line ids.
        if (lineIds.Count == 0)
            return new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var rows = await conn.QueryAsync<(string check_line_id, string modifier_name_snapshot)>(new CommandDefinition(
            "SELECT check_line_id, modifier_name_snapshot FROM restaurant_check_line_modifiers WHERE check_line_id IN @Ids ORDER BY created_at, id",
            new { Ids = lineIds }, cancellationToken: ct));
        return rows.GroupBy(r => r.check_line_id, StringComparer.Ordinal)
                   .ToDictionary(g => g.Key, g => g.Select(x => x.modifier_name_snapshot).ToList(), StringComparer.Ordinal);
    }

    /// <summary>Normalises a SQLite/PG <c>_Text</c> timestamp to the instant-safe
    /// ISO-8601 <c>"O"</c> form: PG <c>text</c> yields <c>DateTimeKind.Unspecified</c>
    /// and the cloud must read the exact UTC instant. Blank input yields null; a value
    /// that does not parse passes through unchanged.</summary>
    private static string? Iso(string? raw) =>
        string.IsNullOrWhiteSpace(raw)
            ? null
            : !DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
                ? raw
                : d.ToString("O");

    /// <summary>
    /// Dapper fills these rows by matching the SQL column aliases to property names.
    /// </summary>
    private sealed class CheckRow
    {
        public string Id { get; set; } = string.Empty;
        public string? CheckNo { get; set; }
        public string? CheckType { get; set; }
        public string? OrderSource { get; set; }
        public string? TableId { get; set; }
        public string? TableName { get; set; }
        public string? HallName { get; set; }
        public string? WaiterUserId { get; set; }
        public string? CustomerName { get; set; }
        public long GuestCount { get; set; }
        public string? OpenedAt { get; set; }
        public string? FulfillmentStatus { get; set; }
        public string? SettlementStatus { get; set; }
        public long GrandTotal { get; set; }
        public long PaidTotal { get; set; }
        public long RemainingAmount { get; set; }
        public string? CheckRequestedAt { get; set; }
    }

    /// <summary>
    /// Row shape for the lines query; QrSessionRef holds the raw qr_session_id value that
    /// BuildCheck filters by prefix.
    /// </summary>
    private sealed class LineRow
    {
        public string Id { get; set; } = string.Empty;
        public string CheckId { get; set; } = string.Empty;
        public long LineNo { get; set; }
        public string ProductId { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public long Quantity { get; set; }
        public long UnitPrice { get; set; }
        public long LineTotal { get; set; }
        public string KitchenStatus { get; set; } = string.Empty;
        public long CourseNo { get; set; }
        public string? SentToKitchenAt { get; set; }
        public string? LineSource { get; set; }
        public string? Note { get; set; }
        public string? QrSessionRef { get; set; }
    }
}
