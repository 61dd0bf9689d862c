/*
 * Publishes the timelines of closed or cancelled table checks to the outbox, and runs that
 * publishing on a timer. On each pass the publisher reads the tenant's table checks that were
 * closed or cancelled in the last 72 hours, oldest first. It gives each one an event id derived
 * from its check id and current row version, and skips checks whose id already exists in
 * outbox_events. For the rest, it builds the timeline with TableHistoryComposer, maps it to the
 * contract payload and emits it through MasterDataEvents. The worker runs a pass only when startup
 * is ready, the node is not degraded and it holds leadership (or no leadership service is
 * registered); it resolves the tenant scope once and then caches it.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Commands;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Patron;
using Drabeno.Sync.Contracts.Payloads;
using Drabeno.LocalCore.Domain;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Kapanmış/iptal masa adisyonlarının zaman çizelgesini (<c>RestaurantCheckTimelinePublished</c>)
/// üretip outbox'a yazar. Son 72 saatte kapanan ve henüz yazılmamış çizelgeleri
/// tarayan periyodik, idempotent bir taramadır.
///
/// Event id <b>deterministik</b>: <c>Ulid.Derive($"RestaurantCheckTimelinePublished:{rowVersion}", checkId)</c>.
/// Aynı adisyon sürümü aynı id ile bir kez yazılır; adisyon değiştiğinde
/// <c>row_version</c> artar ve çizelge yeni id ile tekrar yazılır.
/// </summary>
public sealed class TableHistoryCloudPublisher
{
    /// <summary>
    /// A check closed or cancelled earlier than this window is never selected again, even if its
    /// timeline was never written.
    /// </summary>
    public const int LookbackHours = 72;
    /// <summary>
    /// Caps how many missing timelines one call tries to write; the remaining ones stay missing
    /// from the outbox, so later ticks pick them up.
    /// </summary>
    public const int MaxPerTick = 100;

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly ILogger<TableHistoryCloudPublisher> _log;

    public TableHistoryCloudPublisher(IDbConnectionFactory factory, SqlDialect dialect, ILogger<TableHistoryCloudPublisher> log)
    {
        _factory = factory;
        _dialect = dialect;
        _log = log;
    }

    /// <summary>Yayımlanmamış çizelgeleri yazar; sayı yazılan olay sayısı.</summary>
    public async Task<int> PublishDueAsync(AuthenticatedScope scope, DateTimeOffset now, CancellationToken ct)
    {
        // One connection serves the whole pass: the candidate query, the outbox lookup, composing
        // each check and emitting its event.
        using var conn = _factory.Create();
        conn.Open();

        // The window starts from UTC: if now is 12:00 UTC, checks closed or cancelled at or after
        // 12:00 UTC three days earlier qualify.
        var since = now.ToUniversalTime().AddHours(-LookbackHours);
        // 72 saatlik pencere içinde kapanan adisyonları tara; teslim edilip edilmediği
        // outbox_events üzerinden belli (deterministik id). Önce hepsini id ile topla,
        // sonra eksik olanları eski→yeni sırayla yaz.
        var candidates = (await conn.QueryAsync<DueRow>(new CommandDefinition(
            @"SELECT c.id, c.branch_id, c.terminal_id, c.row_version
  FROM restaurant_checks c
 WHERE c.tenant_id=@TenantId AND c.check_type='Table' AND c.lifecycle_status IN ('Closed','Cancelled')
   AND COALESCE(c.closed_at, c.cancelled_at) >= @Since
 ORDER BY COALESCE(c.closed_at, c.cancelled_at), c.id",
            new { scope.TenantId, Since = since }, cancellationToken: ct))).AsList();
        // Returning here also skips the outbox lookup, so no IN query runs with an empty list.
        if (candidates.Count == 0) return 0;

        // Maps each check id to the event id for its current row_version, so a check whose version
        // changed gets a new id that is not found in the outbox.
        var idOf = candidates.ToDictionary(c => c.id, c => EventId(c.id, c.row_version), StringComparer.Ordinal);
        var existing = new HashSet<string>(StringComparer.Ordinal);
        // Dapper expands the IN @Ids list into one parameter per id; chunks of 500 keep each
        // query's parameter count bounded.
        foreach (var chunk in idOf.Values.Chunk(500))
            existing.UnionWith(await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT id FROM outbox_events WHERE id IN @Ids", new { Ids = chunk }, cancellationToken: ct)));

        var written = 0;
        // Candidates keep the query's oldest-first order before Take: with 250 missing timelines,
        // the 100 oldest are attempted now and the other 150 on later ticks.
        foreach (var c in candidates.Where(c => !existing.Contains(idOf[c.id])).Take(MaxPerTick))
        {
            // Cancellation is checked between checks, so a stop request does not wait for the
            // whole batch.
            ct.ThrowIfCancellationRequested();
            try
            {
                // Each check is emitted under its own branch, copied into the scope with a record
                // with-expression.
                if (await PublishCheckAsync(conn, scope with { BranchId = c.branch_id }, c, now, ct))
                    written++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Bozuk bir adisyon tüm kuyruğu tıkamasın; sonrakiyle devam.
                _log.LogWarning(ex, "Masa geçmişi çizelgesi yazılamadı: adisyon={CheckId}", c.id);
            }
        }
        // Only emits that succeeded are counted; checks the composer returned nothing for, and
        // failed checks, are not.
        return written;
    }

    /// <summary>Çizelgenin outbox event id'si — deterministik, adisyon sürümüne bağlı.</summary>
    public static string EventId(string checkId, long rowVersion) =>
        Ulid.Derive($"RestaurantCheckTimelinePublished:{rowVersion}", checkId);

    /// <summary>
    /// Composes only this check, passing null for the two optional arguments, and uses only the
    /// first composed check; returns false when the composer finds none. The event is emitted with
    /// no transaction.
    /// </summary>
    private async Task<bool> PublishCheckAsync(IDbConnection conn, AuthenticatedScope scope, DueRow row, DateTimeOffset now, CancellationToken ct)
    {
        var composed = await TableHistoryComposer.ComposeAsync(conn, _dialect, scope, row.id, null, null, ct);
        if (composed.Checks.Count == 0) return false;
        // An empty terminal_id is sent as null in the emit call below.
        var payload = ToPayload(composed.Checks[0]);
        await MasterDataEvents.EmitAsync(
            conn, tx: null, _dialect, scope.TenantId, row.branch_id,
            string.IsNullOrEmpty(row.terminal_id) ? null : row.terminal_id,
            "RestaurantCheckTimeline", row.id,
            "RestaurantCheckTimelinePublished", row.row_version,
            payload, now, ct, schemaVersion: 1);
        return true;
    }

    /// <summary>Tek adisyonu sözleşme payload'ına çevirir (çok olay varsa başı+sonu korunur).</summary>
    public static RestaurantCheckTimelineV1 ToPayload(TableHistoryComposer.ComposedCheck composed)
    {
        var s = composed.Summary;
        var events = composed.Events;
        var truncated = events.Count > 300;
        if (truncated)
        {
            // İlk olayları ve son olayı tut (kapanış/iade sonda), aradakileri kırp.
            var kept = new List<TableHistoryComposer.HistoryEvent>();
            kept.AddRange(events.Take(299));
            kept.Add(events[^1]);
            events = kept;
        }
        return new RestaurantCheckTimelineV1
        {
            EventsTruncated = truncated,
            Check = new TimelineCheckV1
            {
                CheckId = s.CheckId, CheckNo = s.CheckNo, CheckType = s.CheckType, Status = s.Status,
                SettlementStatus = s.SettlementStatus, TableId = s.TableId, TableName = s.TableName,
                HallName = s.HallName, TablePath = s.TablePath.ToList(),
                OpenedAt = Iso(s.OpenedAt), ClosedAt = Iso(s.ClosedAt), DurationMinutes = s.DurationMinutes,
                GuestCount = s.GuestCount, WaiterName = s.WaiterName, OpenedByName = s.OpenedByName, ClosedByName = s.ClosedByName,
                GrandTotal = s.GrandTotal, DiscountTotal = s.DiscountTotal, IkramTotal = s.IkramTotal, TipAmount = s.TipAmount,
                Payments = s.Payments.Select(p => new TimelinePaymentV1 { Method = p.Method, MethodLabel = p.MethodLabel, Amount = p.Amount }).ToList(),
                SaleId = s.SaleId, DocumentNo = s.DocumentNo, FiscalReceiptNo = s.FiscalReceiptNo, SaleStatus = s.SaleStatus,
                FiscalStatus = s.FiscalStatus, RefundedTotal = s.RefundedTotal,
                MergedIntoCheckId = s.MergedIntoCheckId, MergedIntoCheckNo = s.MergedIntoCheckNo,
                SupplementOfCheckId = s.SupplementOfCheckId, SupplementOfCheckNo = s.SupplementOfCheckNo,
                BusinessDate = s.BusinessDate, CancelReason = s.CancelReason,
                VoidCount = s.VoidCount, VoidTotal = s.VoidTotal, IkramCount = s.IkramCount, DiscountCount = s.DiscountCount,
                PriceChangeCount = s.PriceChangeCount, TransferCount = s.TransferCount, MergeCount = s.MergeCount,
                ItemsMovedCount = s.ItemsMovedCount, ReopenCount = s.ReopenCount, RefundCount = s.RefundCount,
            },
            Events = events.Select(e => new TimelineEventV1
            {
                Id = e.Id, Kind = e.Kind, Group = e.Group, Tone = e.Tone, At = Iso(e.At),
                CheckId = e.CheckId, CheckNo = e.CheckNo, TableId = e.TableId, TableName = e.TableName,
                UserId = e.UserId, UserName = e.UserName, ApproverName = e.ApproverName,
                // Diğer kullanıcı adı yalnız WAITER_CHANGED olayında gönderilir.
                OtherUserName = e.Kind == "WAITER_CHANGED" ? e.OtherUserName : null,
                DocumentNo = e.DocumentNo,
                Amount = e.Amount, FromAmount = e.FromAmount, ToAmount = e.ToAmount,
                PercentBp = e.PercentBp, GuestCount = e.GuestCount, Method = e.Method, MethodLabel = e.MethodLabel,
                Reason = e.Reason, ReasonCode = e.ReasonCode, OtherTableId = e.OtherTableId, OtherTableName = e.OtherTableName,
                OtherCheckId = e.OtherCheckId, OtherCheckNo = e.OtherCheckNo,
                // Kırpma: olay başına en çok 30 kalem.
                Items = e.Items?.Take(30).Select(i => new TimelineItemV1
                {
                    Name = i.Name, Quantity = i.Quantity, Unit = i.Unit, Amount = i.Amount, Voided = i.Voided,
                }).ToList(),
            }).ToList(),
        };
    }

    /// <summary>
    /// Null stays null; other values are converted to UTC and written in the round-trip "O" format,
    /// so an input at +03:00 comes out with +00:00.
    /// </summary>
    private static string? Iso(DateTimeOffset? at) =>
        at?.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Property names match the selected column names exactly, which lets Dapper map the rows by
    /// name.
    /// </summary>
    private sealed record DueRow(string id, string branch_id, string terminal_id, long row_version);
}

/// <summary>Masa geçmişi çizelgesi bulut itim işçisi.</summary>
public sealed class TableHistoryCloudWorker : BackgroundService
{
    private readonly TableHistoryCloudPublisher _publisher;
    private readonly TimeProvider _clock;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Drabeno.LocalCore.Infrastructure.StartupState _startup;
    private readonly Drabeno.LocalCore.Infrastructure.DegradedModeState _degraded;
    private readonly TimeSpan _interval;
    private readonly ILogger<TableHistoryCloudWorker> _log;
    private readonly Drabeno.LocalCore.Infrastructure.SharedWorkerLeadership? _leadership;
    /// <summary>
    /// Resolved on the first tick that succeeds, then reused for the worker's lifetime; it is never
    /// refreshed.
    /// </summary>
    private AuthenticatedScope? _cachedScope;

    public TableHistoryCloudWorker(
        TableHistoryCloudPublisher publisher, TimeProvider clock, IServiceScopeFactory scopeFactory,
        Drabeno.LocalCore.Infrastructure.StartupState startup, Drabeno.LocalCore.Infrastructure.DegradedModeState degraded,
        Microsoft.Extensions.Configuration.IConfiguration config, ILogger<TableHistoryCloudWorker> log,
        Drabeno.LocalCore.Infrastructure.SharedWorkerLeadership? leadership = null)
    {
        _publisher = publisher;
        _clock = clock;
        _scopeFactory = scopeFactory;
        _startup = startup;
        _degraded = degraded;
        // The interval comes from CloudSync:TableHistorySeconds, default 60, with a floor of 15: a
        // configured 10 becomes 15 seconds.
        _interval = TimeSpan.FromSeconds(Math.Max(15, config.GetValue("CloudSync:TableHistorySeconds", 60)));
        _log = log;
        _leadership = leadership;
    }

    /// <summary>
    /// Each loop checks the gates, runs one tick, then waits. A tick that throws is logged and the
    /// loop continues; cancellation of stoppingToken ends the loop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // When any gate fails, the pass is skipped without logging, and the loop still
                // waits the full interval.
                if (_startup.IsReady && !_degraded.IsDegraded &&
                    (_leadership is null || await _leadership.IsLeaderAsync(stoppingToken)))
                    await TickAsync(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogError(ex, "TableHistoryCloudWorker tur hatası; devam.");
            }
            // The delay follows every pass, whether it ran, was skipped or failed, so passes never
            // run back to back.
            try { await Task.Delay(_interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// The installation service and connection factory are taken from a short-lived DI scope, which
    /// is disposed once the tenant scope is resolved. If resolution returns null, the tick does
    /// nothing and the next tick tries again.
    /// </summary>
    private async Task TickAsync(CancellationToken ct)
    {
        if (_cachedScope is null)
        {
            using (var scope = _scopeFactory.CreateScope())
            {
                var installation = scope.ServiceProvider.GetRequiredService<IPatronInstallationService>();
                var factory = scope.ServiceProvider.GetRequiredService<IDbConnectionFactory>();
                _cachedScope = await CommandScopeResolver.ResolveAsync(factory, installation, ct);
                if (_cachedScope is null) return;
            }
        }
        // The number of events written is ignored here; failures for single checks are logged
        // inside the publisher.
        await _publisher.PublishDueAsync(_cachedScope, _clock.GetUtcNow(), ct);
    }
}
