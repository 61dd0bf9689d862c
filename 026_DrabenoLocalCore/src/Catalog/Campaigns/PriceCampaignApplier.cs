/*
 * Moves time-boxed price campaigns through their statuses, then writes or restores catalog sale
 * prices for each campaign item. RunAsync visits every tenant with campaign pricing enabled. For
 * each tenant it runs the status transitions in one serializable transaction, then reverts items
 * of ended or cancelled campaigns, then applies items of active campaigns, each item in its own
 * serializable transaction passed to the retry helper. An item's progress is kept in its
 * applied_at, reverted_at and conflict_at columns, so a skipped item is read again next tick while
 * a conflict-marked item leaves both queues. Scale job ids returned by the catalog price routines
 * are collected and signalled once per tenant, and the QR menu signal is raised only when a price
 * actually changed; RevertCampaignAsync reuses the revert path on demand.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Scale.PriceLabel;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Catalog.Campaigns;

/// <summary>
/// Fiyat kampanyalarını zaman penceresine göre uygular ve biter/iptal edilince
/// kampanya öncesi fiyata geri çevirir.
///
/// Tenant başına iki adım:
///   1. Durum geçişleri: planlı başlayan/bitenler, açık bitenler (tek transaction).
///   2. Kalem uygulama/geri alma (her kalem kendi transaction'ında): kampanya
///      fiyatı <see cref="PriceCampaignStore.ComputeCampaignPrice"/> ile hesaplanır.
/// </summary>
public sealed class PriceCampaignApplier
{
    private const int BatchSize = 200;

    /// <summary>Tek tick'te işlenecek en fazla kalem. Aşan kalemler sonraki
    /// tick'te işlenir.</summary>
    private const int MaxItemsPerTick = 5000;

    /// <summary>
    /// Each query and each item transaction asks the factory for a fresh connection; no connection
    /// is held across calls, so every item's work runs on its own connection.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly ILogger<PriceCampaignApplier> _log;
    /// <summary>
    /// Both signals are optional; a null _qrSignal turns the QR raise into a no-op through the
    /// null-conditional call, while _scaleSignal is handed to ScaleSyncHooks as it is.
    /// </summary>
    private readonly ScaleSyncQueueSignal? _scaleSignal;
    private readonly QrMenuPublishSignal? _qrSignal;

    public PriceCampaignApplier(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        ILogger<PriceCampaignApplier> log,
        ScaleSyncQueueSignal? scaleSignal = null,
        QrMenuPublishSignal? qrSignal = null)
    {
        _factory = factory;
        _dialect = dialect;
        _log = log;
        _scaleSignal = scaleSignal;
        _qrSignal = qrSignal;
    }

    /// <summary>
    /// Scale job ids always go to ScaleSyncHooks, but the QR menu is raised only when priceChanged
    /// is true, so a tick that only moved statuses or marked conflicts does not republish the menu.
    /// </summary>
    private async Task SignalAsync(List<string> scaleJobs, bool priceChanged, CancellationToken ct)
    {
        await ScaleSyncHooks.SignalAsync(_scaleSignal, scaleJobs, ct);
        if (priceChanged) _qrSignal?.Raise();
    }

    /// <summary>
    /// The enabled tenant ids are read on a short-lived connection that is disposed before any
    /// tenant work starts; tenants are then processed one after another in tenant_id order and
    /// their counters summed.
    /// </summary>
    public async Task<PriceCampaignTickResult> RunAsync(DateTimeOffset now, CancellationToken ct)
    {
        List<string> tenantIds;
        using (var conn = _factory.Create())
        {
            conn.Open();
            var enabled = await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT tenant_id FROM price_campaign_settings WHERE campaign_pricing_enabled=1 ORDER BY tenant_id",
                cancellationToken: ct));
            tenantIds = [.. enabled];
        }

        var total = PriceCampaignTickResult.Empty;
        foreach (var tenantId in tenantIds)
        {
            // Cancellation is checked between tenants; work already committed for earlier tenants
            // stays in place.
            ct.ThrowIfCancellationRequested();
            var result = await RunTenantAsync(tenantId, now, ct);
            // Example: tenant A returns (1,0,3,0,0) and tenant B returns (0,2,0,4,1), so total
            // becomes (1,2,3,4,1) in Activated, Ended, Applied, Reverted, Conflicts order.
            total = new PriceCampaignTickResult(
                total.Activated + result.Activated,
                total.Ended + result.Ended,
                total.Applied + result.Applied,
                total.Reverted + result.Reverted,
                total.Conflicts + result.Conflicts);
        }

        // The summary line is written only when the summed result reports activity through Any,
        // which keeps idle ticks out of the log.
        if (total.Any)
        {
            _log.LogInformation(
                "PriceCampaign: {Activated} başladı, {Ended} bitti, {Applied} kalem uygulandı, {Reverted} kalem geri döndü, {Conflicts} çakışma.",
                total.Activated, total.Ended, total.Applied, total.Reverted, total.Conflicts);
        }

        return total;
    }

    private async Task<PriceCampaignTickResult> RunTenantAsync(string tenantId, DateTimeOffset now, CancellationToken ct)
    {
        // The transitions commit before the item queries run, so the revert pass below picks up
        // the items of a campaign that ends in this tick, and the apply pass picks up the items of
        // one that starts.
        var (activated, ended) = await TransitionAsync(tenantId, now, ct);

        var applied = 0;
        var reverted = 0;
        var conflicts = 0;
        var scaleJobs = new List<string>();

        // Önce geri alımlar: bir üründe bir kampanya biterken diğeri uygulanmayı
        // bekliyorsa, bekleyen kampanya ancak önceki geri alındıktan sonra uygulanabilir.
        foreach (var item in await PendingAsync(tenantId, now, revert: true, ct))
        {
            ct.ThrowIfCancellationRequested();
            // actingUserId is null on the scheduled path, so RevertItemAsync records the
            // campaign's cancelled_by, or failing that its created_by, as the actor. A Skipped
            // outcome adds to no counter.
            var outcome = await SafeAsync(item, () => RevertItemAsync(item, null, now, scaleJobs, ct), ct);
            if (outcome == PriceCampaignItemOutcome.Reverted) reverted++;
            else if (outcome == PriceCampaignItemOutcome.Conflict) conflicts++;
        }

        // The apply query runs only after every revert above has committed, so an item blocked by
        // another campaign's applied price can go through in the same tick once that other item is
        // reverted.
        foreach (var item in await PendingAsync(tenantId, now, revert: false, ct))
        {
            ct.ThrowIfCancellationRequested();
            var outcome = await SafeAsync(item, () => ApplyItemAsync(item, now, scaleJobs, ct), ct);
            if (outcome == PriceCampaignItemOutcome.Applied) applied++;
            else if (outcome == PriceCampaignItemOutcome.Conflict) conflicts++;
        }

        // Called once per tenant after both passes; scaleJobs holds the ids from every successful
        // price write of this tenant.
        await SignalAsync(scaleJobs, priceChanged: applied + reverted > 0, ct);

        return new PriceCampaignTickResult(activated, ended, applied, reverted, conflicts);
    }

    /// <summary>Bitmiş/iptal edilmiş kampanyaların uygulanmış kalemlerini hemen
    /// geri alır (endpoint yolu). <paramref name="campaignId"/> verilince yalnız o
    /// kampanyanın kalemlerini; null ise tenant'ın geri alınmayı bekleyen tüm
    /// kalemlerini işler.</summary>
    public async Task<(int Reverted, int Conflicts, IReadOnlyList<string> ScaleJobIds)> RevertCampaignAsync(
        string tenantId, string? campaignId, string actingUserId, DateTimeOffset now, CancellationToken ct)
    {
        // No status transition runs here, so only campaigns that are already ENDED or CANCELLED
        // match. Unlike the tick path, the scale job ids are returned to the caller rather than
        // signalled, and only the QR signal is raised here.
        var reverted = 0;
        var conflicts = 0;
        var scaleJobs = new List<string>();

        // A null campaignId goes to the query as an empty string, which switches off the campaign
        // filter and takes every pending revert of the tenant, up to MaxItemsPerTick rows.
        foreach (var item in await PendingAsync(tenantId, now, revert: true, ct, campaignId))
        {
            // The acting user is passed through, so it is recorded as the actor ahead of the
            // campaign's cancelled_by and created_by.
            var outcome = await SafeAsync(item, () => RevertItemAsync(item, actingUserId, now, scaleJobs, ct), ct);
            if (outcome == PriceCampaignItemOutcome.Reverted) reverted++;
            else if (outcome == PriceCampaignItemOutcome.Conflict) conflicts++;
        }

        if (reverted > 0) _qrSignal?.Raise();
        return (reverted, conflicts, scaleJobs);
    }

    // ── Durum geçişleri ──────────────────────────────────────────

    private async Task<(int Activated, int Ended)> TransitionAsync(string tenantId, DateTimeOffset now, CancellationToken ct)
        => await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            // The connection and the transaction are created inside the lambda, so each attempt
            // the retry helper makes starts with a new connection and a new serializable
            // transaction.
            using var conn = _factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // All three updates use this one UTC timestamp, so every step judges a campaign
                // against the same instant.
                var ts = now.ToUniversalTime();

                // Bitişi geçmiş planlı kampanya hiç ACTIVE'e geçmemiş olsa bile
                // (ör. worker bu sırada kapalıydı) ENDED'a alınır; uygulanmış kalemi
                // olmadığından geri alınacak bir şey de yoktur.
                var missed = await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE price_campaigns
                       SET status='ENDED', ended_at=@Now, updated_at=@Now, row_version=row_version + 1
                     WHERE tenant_id=@TenantId AND status='SCHEDULED' AND ends_at <= @Now
                    """,
                    new { TenantId = tenantId, Now = ts },
                    tx, cancellationToken: ct));

                // This runs after the missed-campaign update, and its ends_at > @Now test excludes
                // any campaign whose end has passed, so in one tick a scheduled campaign either
                // activates or ends, not both. Example: starts 10:00, ends 12:00; at 11:00 it
                // activates, at 12:30 the earlier update ends it instead.
                var activated = await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE price_campaigns
                       SET status='ACTIVE', activated_at=@Now, updated_at=@Now, row_version=row_version + 1
                     WHERE tenant_id=@TenantId AND status='SCHEDULED' AND starts_at <= @Now AND ends_at > @Now
                    """,
                    new { TenantId = tenantId, Now = ts },
                    tx, cancellationToken: ct));

                // Campaigns activated just above all have ends_at after @Now, so only campaigns
                // that were ACTIVE before this tick can match.
                var ended = await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE price_campaigns
                       SET status='ENDED', ended_at=@Now, updated_at=@Now, row_version=row_version + 1
                     WHERE tenant_id=@TenantId AND status='ACTIVE' AND ends_at <= @Now
                    """,
                    new { TenantId = tenantId, Now = ts },
                    tx, cancellationToken: ct));

                tx.Commit();

                if (missed > 0)
                    _log.LogWarning("PriceCampaign: {Count} planlı kampanya bitişi geçtiği için uygulanmadan sonlandı.", missed);

                // Missed campaigns are reported as Ended, so the count is missed plus ended; for
                // example, 2 missed and 3 ended give 5.
                return (activated, missed + ended);
            }
            catch
            {
                // Any failure rolls back all three transitions together before the exception
                // leaves the lambda for the retry helper.
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }, ct);

    // ── Uygulama / geri alma ─────────────────────────────────────

    /// <summary>ACTIVE kampanyaların henüz uygulanmamış (revert=false) ya da
    /// ENDED/CANCELLED kampanyaların uygulanmış ama henüz geri alınmamış
    /// (revert=true) kalemleri.</summary>
    private async Task<List<PendingItem>> PendingAsync(
        string tenantId, DateTimeOffset now, bool revert, CancellationToken ct, string? campaignId = null)
    {
        // The revert filter takes items that were applied but not yet reverted. The apply filter
        // also requires ends_at > @Now, so a campaign whose end has passed gets no new items
        // applied even before it moves to ENDED. Both filters exclude conflict-marked items, so
        // this class does not pick a marked item up again.
        var stateFilter = revert
            ? "c.status IN ('ENDED','CANCELLED') AND i.applied_at IS NOT NULL AND i.reverted_at IS NULL AND i.conflict_at IS NULL"
            : "c.status='ACTIVE' AND c.ends_at > @Now AND i.applied_at IS NULL AND i.conflict_at IS NULL";

        using var conn = _factory.Create();
        conn.Open();
        // Rows come in order of campaign start, then by ids, at most MaxItemsPerTick per call;
        // items past the limit keep their state and are read again on a later tick. COALESCE reads
        // a missing pre_campaign_had_branch_price as 1, so such an item is reverted by writing the
        // old price, not by deleting the branch price row.
        var rows = await conn.QueryAsync<PendingItem>(new CommandDefinition(
            $"""
            SELECT i.id AS "Id", i.tenant_id AS "TenantId", i.campaign_id AS "CampaignId", c.name AS "CampaignName",
                   i.product_id AS "ProductId", i.variant_id AS "VariantId", i.branch_id AS "BranchId", i.fixed_price AS "FixedPrice",
                   c.kind AS "Kind", c.value AS "Value", i.pre_campaign_price AS "PreCampaignPrice", i.applied_price AS "AppliedPrice",
                   CAST(COALESCE(i.pre_campaign_had_branch_price, 1) AS BIGINT) AS "PreCampaignHadBranchPrice",
                   c.created_by AS "CreatedBy", c.cancelled_by AS "CancelledBy"
              FROM price_campaign_items i
              JOIN price_campaigns c ON c.id=i.campaign_id
             WHERE c.tenant_id=@TenantId AND {stateFilter}
               AND (@CampaignId = '' OR c.id=@CampaignId)
             ORDER BY c.starts_at, c.id, i.id
             LIMIT {MaxItemsPerTick}
            """,
            new { TenantId = tenantId, Now = now.ToUniversalTime(), CampaignId = campaignId ?? string.Empty },
            cancellationToken: ct));
        return [.. rows];
    }

    private async Task<PriceCampaignItemOutcome> SafeAsync(
        PendingItem item, Func<Task<PriceCampaignItemOutcome>> action, CancellationToken ct)
    {
        // The whole item action, including its own connection and transaction, goes to the retry
        // helper, so a retried attempt re-reads the item's state from the start.
        try
        {
            return await TransactionRetry.ExecuteWithSerializationRetryAsync(action, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // An OperationCanceledException is rethrown only when this token was cancelled; one
            // from any other source falls to the catch below and the item counts as Skipped.
            throw;
        }
        catch (Exception ex)
        {
            // Tek bir kalemin beklenmeyen hatası (ör. DB) o anki turu bozmamalı;
            // olay log'lanır, yapıldı/işlendi işareti atılmadığından sonraki tick'te
            // yeniden denenir.
            _log.LogError(ex, "PriceCampaign: kalem {ItemId} (kampanya {CampaignId}) işlenemedi; sonraki turda yeniden denenir.", item.Id, item.CampaignId);
            return PriceCampaignItemOutcome.Skipped;
        }
    }

    /// <summary>
    /// Builds the scope the catalog routines run under: the item's tenant and branch, the fixed
    /// CAMPAIGN value and the given user id.
    /// </summary>
    private static AuthenticatedScope ScopeFor(PendingItem item, string userId)
        => new(item.TenantId, item.BranchId, "CAMPAIGN", string.Empty, userId);

    /// <summary>Kalemin şu anki geçerli fiyatı: ürün kalemi için şubedeki etkin
    /// fiyat, varyant kalemi için varyantın kendi fiyatı. requireActive=true
    /// (uygulama yolu) ise pasif varyant "Varyant pasif" sorunu döner; geri
    /// almada pasif varyantın fiyatı da geri çevrilir.</summary>
    private static async Task<(long? Price, string? Problem, bool OwnPriceRemoved)> LoadCurrentAsync(
        IDbConnection conn, IDbTransaction tx, PendingItem item, bool requireActive, CancellationToken ct)
    {
        // Product items read the effective price at the item's branch; a null price is reported as
        // a missing product.
        if (item.VariantId is null)
        {
            var price = await PriceCampaignStore.LoadEffectivePriceAsync(conn, tx, item.TenantId, item.BranchId, item.ProductId, ct);
            return (price, price is null ? "Ürün bulunamadı" : null, false);
        }

        // Variant items read the variant's own row. The checks run in order, so a missing variant
        // is reported before an inactive one, and an inactive one before a missing own price.
        var (variantExists, isActive, branchRow) = await PriceCampaignStore.LoadVariantPriceAsync(conn, tx, item.TenantId, item.ProductId, item.VariantId, ct);
        if (!variantExists)
            return (null, "Varyant bulunamadı", false);
        if (requireActive && !isActive)
            return (null, "Varyant pasif", false);
        // A variant without its own price row is a problem on both paths; OwnPriceRemoved lets
        // RevertItemAsync word its note as a removed price rather than a generic failure.
        if (branchRow is null)
            return (null, "Varyantın kendi fiyatı yok (ana ürün fiyatını izliyor)", true);
        return (branchRow, null, false);
    }

    /// <summary>
    /// Product items are written at BRANCH level with an empty variant id, and variant items at
    /// CENTRAL level; in every case the price goes in as the sale price with CAMPAIGN as its
    /// source.
    /// </summary>
    private Task<CatalogEndpointRouteBuilderExtensions.CatalogCoreOutcome> WritePriceAsync(
        IDbConnection conn, IDbTransaction tx, PendingItem item, string userId, long price, DateTimeOffset now, CancellationToken ct)
        => CatalogEndpointRouteBuilderExtensions.ChangeProductPriceCoreAsync(
            conn, tx, _dialect, ScopeFor(item, userId), item.ProductId, item.VariantId ?? string.Empty,
            item.VariantId is null ? "BRANCH" : "CENTRAL", "sale", price, null, "CAMPAIGN", now, ct);

    private async Task<PriceCampaignItemOutcome> ApplyItemAsync(
        PendingItem item, DateTimeOffset now, List<string> scaleJobs, CancellationToken ct)
    {
        // The price read, the conflict check, the claim on the item and the price write share one
        // serializable transaction, so the stored pre-campaign price and the written campaign
        // price come from the same transaction.
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // requireActive is true here, so an inactive variant becomes a problem and the item is
            // marked rather than applied.
            var (current, currentProblem, _) = await LoadCurrentAsync(conn, tx, item, requireActive: true, ct);
            string? problem = null;
            long campaignPrice = 0;

            if (current is null)
            {
                // The note starts with the reason LoadCurrentAsync gave, such as a missing product
                // or an inactive variant.
                problem = currentProblem + "; kampanya fiyatı uygulanmadı.";
            }
            else
            {
                // Aynı ürün/şube (veya varyant) başka bir kampanyada uygulanmış ve
                // henüz geri alınmamışsa bu kalem beklemeye alınır; o kampanya geri
                // alındıktan sonraki bir turda yeniden denenir.
                var conflictingCampaign = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    item.VariantId is null
                        ? """
                          SELECT c.name FROM price_campaign_items i
                           JOIN price_campaigns c ON c.id=i.campaign_id
                          WHERE i.tenant_id=@TenantId AND i.product_id=@ProductId AND i.branch_id=@BranchId AND i.variant_id IS NULL
                            AND i.campaign_id <> @CampaignId
                            AND i.applied_at IS NOT NULL AND i.reverted_at IS NULL AND i.conflict_at IS NULL
                          LIMIT 1
                          """
                        : """
                          SELECT c.name FROM price_campaign_items i
                           JOIN price_campaigns c ON c.id=i.campaign_id
                          WHERE i.tenant_id=@TenantId AND i.variant_id=@VariantId AND i.campaign_id <> @CampaignId
                            AND i.applied_at IS NOT NULL AND i.reverted_at IS NULL AND i.conflict_at IS NULL
                          LIMIT 1
                          """,
                    new { item.TenantId, item.ProductId, item.BranchId, item.CampaignId, VariantId = item.VariantId ?? string.Empty },
                    tx, cancellationToken: ct));
                // The item is neither marked nor changed, so it stays pending. The variant query
                // matches on variant id alone, while the product query also requires the same
                // branch and a null variant.
                if (conflictingCampaign is not null)
                {
                    TransactionRetry.SafeRollback(tx);
                    _log.LogInformation("PriceCampaign: kalem {ItemId} bekliyor — ürün şu an '{Other}' kampanyasında.", item.Id, conflictingCampaign);
                    return PriceCampaignItemOutcome.Skipped;
                }
                // Only a price strictly above zero and strictly below the current price is
                // applied. Example: with a current price of 10000, a computed 8000 is applied,
                // while a computed 10000 or 0 marks the item as a conflict.
                campaignPrice = PriceCampaignStore.ComputeCampaignPrice(item.Kind, item.Value, item.FixedPrice, current.Value);
                if (campaignPrice <= 0)
                {
                    problem = $"Kampanya fiyatı ({PriceCampaignStore.FormatMoney(campaignPrice)}) sıfır veya negatif; uygulanmadı.";
                }
                else if (campaignPrice >= current.Value)
                {
                    problem = $"Kampanya fiyatı ({PriceCampaignStore.FormatMoney(campaignPrice)}) mevcut fiyattan ({PriceCampaignStore.FormatMoney(current.Value)}) düşük değil; uygulanmadı.";
                }
            }

            // A marked item leaves the apply queue for good. If the mark matched no row because
            // another path changed the item first, the commit writes nothing and the result is
            // Skipped.
            if (problem is not null)
            {
                var marked = await MarkConflictAsync(conn, tx, item.Id, problem, applied: false, now, ct);
                tx.Commit();
                return marked ? PriceCampaignItemOutcome.Conflict : PriceCampaignItemOutcome.Skipped;
            }

            // Şubede hiç kaydı olmayan ÜRÜN kalemi, geri almada branch-price
            // satırının tamamen silinmesini gerektirir; variant kalemi veya önceden
            // mevcut olan kayıt durumunda geri almada eski satıra eski fiyat yazılır.
            var hadBranchPrice = item.VariantId is not null
                || await PriceCampaignStore.HasBranchPriceAsync(conn, tx, item.TenantId, item.BranchId, item.ProductId, ct);

            // Tek koşullu UPDATE yarış penceresini kapatır — 0 satır dönerse
            // (kampanya artık aktif değil ya da kalem zaten işlendi) transaction
            // terk edilir ve fiyata dokunulmaz.
            var args = new
            {
                item.Id, item.CampaignId, Pre = current.Value, Applied = campaignPrice,
                HadBranchPrice = hadBranchPrice ? 1 : 0, Now = now.ToUniversalTime(),
            };
            // The EXISTS clause rechecks inside this transaction that the campaign is still ACTIVE
            // and unexpired, so a campaign cancelled after PendingAsync read it is not applied.
            var updated = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE price_campaign_items
                   SET applied_at=@Now, pre_campaign_price=@Pre, applied_price=@Applied, pre_campaign_had_branch_price=@HadBranchPrice,
                       updated_at=@Now
                 WHERE id=@Id AND applied_at IS NULL AND conflict_at IS NULL
                   AND EXISTS (SELECT 1 FROM price_campaigns c WHERE c.id=@CampaignId AND c.status='ACTIVE' AND c.ends_at > @Now)
                """,
                args, tx, cancellationToken: ct));
            if (updated != 1)
            {
                TransactionRetry.SafeRollback(tx);
                return PriceCampaignItemOutcome.Skipped;
            }

            // Fiyat yazımı aynı transaction'da; başarısız olursa tx geri alınır ve
            // kalem ayrı bir tx'te çakışma olarak işaretlenir — aksi hâlde sahte bir
            // "uygulandı" kaydı kalırdı.
            var outcome = await WritePriceAsync(conn, tx, item, item.CreatedBy, campaignPrice, now, ct);
            if (!outcome.Success)
            {
                TransactionRetry.SafeRollback(tx);
                // This runs after the rollback, on a new connection, so the conflict note is kept
                // even though the claim on the item was undone; applied:false matches the item's
                // unapplied state.
                await MarkConflictInNewTxAsync(item.Id, $"Fiyat yazılamadı ({outcome.Code}): {outcome.Message}", applied: false, now, ct);
                return PriceCampaignItemOutcome.Conflict;
            }

            tx.Commit();
            // Job ids are collected only after the commit, so a rolled-back write never reaches
            // the scale signal.
            if (outcome.ScaleJobIds is { Count: > 0 }) scaleJobs.AddRange(outcome.ScaleJobIds);
            return PriceCampaignItemOutcome.Applied;
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    private async Task<PriceCampaignItemOutcome> RevertItemAsync(
        PendingItem item, string? actingUserId, DateTimeOffset now, List<string> scaleJobs, CancellationToken ct)
    {
        // The steps follow ApplyItemAsync: read, check, claim the item through reverted_at, then
        // write, all in one serializable transaction.
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // requireActive=false: pasif varyantın fiyatı da kampanya öncesine döndürülür.
            var (current, currentProblem, ownPriceRemoved) = await LoadCurrentAsync(conn, tx, item, requireActive: false, ct);
            string? problem = null;
            // A revert stops on three problems: no current price, no recorded pre-campaign or
            // applied price, or a current price that differs from the applied one. Example:
            // applied 8000 over a pre-campaign 10000; a current 8000 restores 10000, while a
            // current 8500 marks a conflict and leaves 8500 in place.
            if (current is null)
            {
                problem = ownPriceRemoved
                    ? $"Kampanya sırasında varyantın kendi fiyatı elle kaldırıldı; kampanya öncesi fiyata ({PriceCampaignStore.FormatMoney(item.PreCampaignPrice.GetValueOrDefault())}) dönülmedi."
                    : currentProblem + "; kampanya öncesi fiyata dönülmedi.";
            }
            else if (item.PreCampaignPrice is null || item.AppliedPrice is null)
            {
                problem = "Kampanya öncesi fiyat kaydı yok; geri dönülmedi.";
            }
            else if (current.Value != item.AppliedPrice.Value)
            {
                problem = $"Kampanya sırasında fiyat elle değiştirildi ({PriceCampaignStore.FormatMoney(current.Value)}); kampanya öncesi fiyata ({PriceCampaignStore.FormatMoney(item.PreCampaignPrice.Value)}) dönülmedi.";
            }

            if (problem is not null)
            {
                // applied:true matches the item's applied-but-not-reverted state, so a marked item
                // also leaves the revert queue.
                var marked = await MarkConflictAsync(conn, tx, item.Id, problem, applied: true, now, ct);
                tx.Commit();
                return marked ? PriceCampaignItemOutcome.Conflict : PriceCampaignItemOutcome.Skipped;
            }

            var updated = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE price_campaign_items
                   SET reverted_at=@Now, updated_at=@Now
                 WHERE id=@Id AND applied_at IS NOT NULL AND reverted_at IS NULL AND conflict_at IS NULL
                """,
                new { item.Id, Now = now.ToUniversalTime() }, tx, cancellationToken: ct));
            // Zero rows means another path has already reverted or marked this item, so no price
            // is written.
            if (updated != 1)
            {
                TransactionRetry.SafeRollback(tx);
                return PriceCampaignItemOutcome.Skipped;
            }

            // The endpoint's user comes first; otherwise the user who cancelled the campaign, then
            // its creator, is recorded as the actor.
            var actor = actingUserId ?? item.CancelledBy ?? item.CreatedBy;

            CatalogEndpointRouteBuilderExtensions.CatalogCoreOutcome outcome;
            // Variant items always take the write branch, because ApplyItemAsync always stores a
            // branch price flag of 1 for them.
            if (item.VariantId is null && item.PreCampaignHadBranchPrice == 0)
            {
                // Kampanya öncesi şubede kaydı olmayan ÜRÜN kalemi: geri dönüş
                // branch-price satırının tamamen silinmesi demektir; aksi hâlde
                // kampanyadan kalma bir şube fiyatı kalırdı.
                outcome = await CatalogEndpointRouteBuilderExtensions.RemoveBranchPriceCoreAsync(
                    conn, tx, _dialect, ScopeFor(item, actor), item.ProductId, "CAMPAIGN", now, ct);
            }
            else
            {
                // PreCampaignPrice cannot be null here, because the check above turned that case
                // into a problem.
                outcome = await WritePriceAsync(conn, tx, item, actor, item.PreCampaignPrice.Value, now, ct);
            }

            if (!outcome.Success)
            {
                TransactionRetry.SafeRollback(tx);
                await MarkConflictInNewTxAsync(item.Id, $"Geri dönüş yazılamadı ({outcome.Code}): {outcome.Message}", applied: true, now, ct);
                return PriceCampaignItemOutcome.Conflict;
            }

            tx.Commit();
            if (outcome.ScaleJobIds is { Count: > 0 }) scaleJobs.AddRange(outcome.ScaleJobIds);
            return PriceCampaignItemOutcome.Reverted;
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Returns true only when exactly one row changed. The state filter has to match the caller's
    /// view of the item, applied or not, so a conflict is never written onto an item that another
    /// path has already moved on.
    /// </summary>
    private static async Task<bool> MarkConflictAsync(
        IDbConnection conn, IDbTransaction tx, string itemId, string note, bool applied, DateTimeOffset now, CancellationToken ct)
    {
        // Kalem/başka yol sonradan temizlediyse (applied tersine döndüyse) veya
        // başka bir yol aynı anda conflict'i yazdıysa 0 satır — işaretlendi sayılmaz.
        var stateFilter = applied
            ? "applied_at IS NOT NULL AND reverted_at IS NULL AND conflict_at IS NULL"
            : "applied_at IS NULL AND conflict_at IS NULL";
        // The note is cut to 500 characters before it is stored.
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            $"UPDATE price_campaign_items SET conflict_at=@Now, conflict_note=@Note, updated_at=@Now WHERE id=@Id AND {stateFilter}",
            new { Id = itemId, Note = Truncate(note), Now = now.ToUniversalTime() },
            tx, cancellationToken: ct));
        return updated == 1;
    }

    /// <summary>
    /// Opens its own connection with the default isolation level. If it throws, the item is left
    /// unmarked and in its earlier state, so PendingAsync returns it again later.
    /// </summary>
    private async Task MarkConflictInNewTxAsync(string itemId, string note, bool applied, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            await MarkConflictAsync(conn, tx, itemId, note, applied, now, ct);
            tx.Commit();
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Example: a 620-character note keeps its first 500 characters, and a 500-character note is
    /// stored unchanged.
    /// </summary>
    private static string Truncate(string note) => note.Length <= 500 ? note : note[..500];

    /// <summary>
    /// The row shape for PendingAsync; each property matches a column alias in its SELECT.
    /// </summary>
    internal sealed class PendingItem
    {
        public string Id { get; set; } = string.Empty;
        public string TenantId { get; set; } = string.Empty;
        public string CampaignId { get; set; } = string.Empty;
        public string CampaignName { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
        /// <summary>
        /// Null marks a product item; otherwise the item targets that variant.
        /// </summary>
        public string? VariantId { get; set; }
        public string BranchId { get; set; } = string.Empty;
        public long? FixedPrice { get; set; }
        public string Kind { get; set; } = string.Empty;
        public long Value { get; set; }
        /// <summary>
        /// Filled in when ApplyItemAsync applies the item, so rows read on the apply path carry
        /// null.
        /// </summary>
        public long? PreCampaignPrice { get; set; }
        public long? AppliedPrice { get; set; }
        /// <summary>
        /// 1 means the product had a branch price before the campaign, so a revert writes the old
        /// price back; 0 means the revert deletes the branch price row. The default of 1 matches
        /// the query's COALESCE.
        /// </summary>
        public long PreCampaignHadBranchPrice { get; set; } = 1;
        public string CreatedBy { get; set; } = string.Empty;
        public string? CancelledBy { get; set; }
    }
}
