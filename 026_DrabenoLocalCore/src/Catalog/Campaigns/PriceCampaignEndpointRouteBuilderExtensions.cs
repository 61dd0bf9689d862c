/*
 * Exposes back-office HTTP endpoints for price campaigns: a per-tenant on/off setting, plus
 * listing, reading, previewing, creating, editing and cancelling campaigns. Request bodies are
 * first checked in memory by ValidateUpsert, ValidateKind and ValidateItems. BuildPlanAsync then
 * expands the chosen products into one preview row per product and branch, plus rows for variants
 * with their own price, and flags missing prices, non-discounts and time overlaps. Preview returns
 * that plan as it is, while create and update reject it through PlanError when any row has a
 * problem and otherwise store only the clean rows. Writes run in a serializable transaction built
 * inside the delegate passed to TransactionRetry, and the campaign endpoints other than the
 * settings pair refuse to work while campaign pricing is off. Cancel commits the status change
 * first and only then asks PriceCampaignApplier to revert applied prices and signals the scale
 * sync queue.
 */
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Scale.PriceLabel;

namespace Drabeno.LocalCore.Catalog.Campaigns;

/// <summary>
/// Holds the route registrations and their handlers; the handlers are private and are reached only
/// through the routes mapped in MapPriceCampaignEndpoints.
/// </summary>
public static class PriceCampaignEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Warning code put on a variant preview row when the campaign is limited to a branch that is
    /// not the tenant's only active branch. Such rows carry no campaign price and are never saved,
    /// because Plan.SavedRows drops any row with a warning.
    /// </summary>
    internal const string WarningVariantBranchScope = "VARIANT_BRANCH_SCOPE";

    /// <summary>
    /// Reading the settings needs only the product.view policy, and every other route needs
    /// product.price.change. The three routes that change campaigns also run LicenseGuardFilter
    /// with ModifyPrices, and cancel additionally runs QrMenuPublishTriggerFilter. Preview is a
    /// POST but writes nothing. The same builder is returned so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapPriceCampaignEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/price-campaigns/settings", GetSettingsAsync)
            .RequireAuthorization("product.view")
            .Produces<PriceCampaignSettingsResponse>();

        app.MapPut("/backoffice/price-campaigns/settings", UpdateSettingsAsync)
            .RequireAuthorization("product.price.change")
            .Produces<PriceCampaignSettingsResponse>();

        app.MapGet("/backoffice/price-campaigns", ListAsync)
            .RequireAuthorization("product.price.change")
            .Produces<List<PriceCampaignSummary>>();

        app.MapPost("/backoffice/price-campaigns/preview", PreviewAsync)
            .RequireAuthorization("product.price.change")
            .Produces<PriceCampaignPreviewResponse>();

        app.MapGet("/backoffice/price-campaigns/{id}", GetAsync)
            .RequireAuthorization("product.price.change")
            .Produces<PriceCampaignDetailResponse>();

        app.MapPost("/backoffice/price-campaigns", CreateAsync)
            .RequireAuthorization("product.price.change")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyPrices))
            .Produces<PriceCampaignDetailResponse>(StatusCodes.Status201Created);

        app.MapPut("/backoffice/price-campaigns/{id}", UpdateAsync)
            .RequireAuthorization("product.price.change")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyPrices))
            .Produces<PriceCampaignDetailResponse>();

        app.MapPost("/backoffice/price-campaigns/{id}/cancel", CancelAsync)
            .RequireAuthorization("product.price.change")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyPrices))
            .AddEndpointFilter<QrMenuPublishTriggerFilter>()
            .Produces<PriceCampaignDetailResponse>();

        return app;
    }

    /// <summary>
    /// Reports whether campaign pricing is on and how many campaigns CountBlockingAsync finds for
    /// the tenant, reading outside any transaction.
    /// </summary>
    private static async Task<IResult> GetSettingsAsync(ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var enabled = await PriceCampaignStore.IsEnabledAsync(conn, null, scope.TenantId, ct);
        var blocking = await PriceCampaignStore.CountBlockingAsync(conn, null, scope.TenantId, ct);
        return Results.Ok(new PriceCampaignSettingsResponse(enabled, blocking));
    }

    private static async Task<IResult> UpdateSettingsAsync(
        UpdatePriceCampaignSettingsRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Enabled is nullable, so a body without it gets 400 rather than being read as false.
        if (request.Enabled is not { } enabled)
        {
            return Invalid("Ayar değeri (enabled) zorunludur.", "INVALID_CAMPAIGN_SETTINGS");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        // The connection and transaction are created inside the delegate, so each call of it
        // starts from a fresh serializable transaction. The flag, the blocking count, the upsert
        // and the audit entry all share that one transaction.
        return await TransactionRetry.ExecuteWithSerializationRetryAsync<IResult>(async () =>
        {
            using var conn = factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
            try
            {
                var before = await PriceCampaignStore.IsEnabledAsync(conn, tx, scope.TenantId, ct);
                var blocking = await PriceCampaignStore.CountBlockingAsync(conn, tx, scope.TenantId, ct);
                // Switching off is refused only when the flag is currently on and campaigns are
                // blocking: before=true, enabled=false, blocking=3 gives 409 CAMPAIGNS_PENDING
                // with blockingCount 3. Turning it on, or saving false when it is already false,
                // passes even with blocking campaigns.
                if (!enabled && before && blocking > 0)
                {
                    TransactionRetry.SafeRollback(tx);
                    return Results.Conflict(new
                    {
                        error = $"Planlı ya da etkin {blocking} kampanya var; ayarı kapatmadan önce kampanyaları bitirin ya da iptal edin.",
                        code = "CAMPAIGNS_PENDING",
                        blockingCount = blocking
                    });
                }

                // Upsert keyed on tenant_id: the first save inserts the row and later saves
                // overwrite it. The flag is stored as 1 or 0.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO price_campaign_settings (tenant_id, campaign_pricing_enabled, updated_at, updated_by_user_id)
                    VALUES (@TenantId, @Enabled, @Now, @UserId)
                    ON CONFLICT (tenant_id) DO UPDATE SET campaign_pricing_enabled=EXCLUDED.campaign_pricing_enabled,
                                                          updated_at=EXCLUDED.updated_at,
                                                          updated_by_user_id=EXCLUDED.updated_by_user_id
                    """,
                    new { scope.TenantId, Enabled = enabled ? 1 : 0, Now = now, scope.UserId }, tx, cancellationToken: ct));

                // An audit entry is written only when the value actually changes, so re-saving the
                // same value leaves no audit record.
                if (before != enabled)
                {
                    await PriceCampaignStore.InsertAuditAsync(conn, tx, dialect, scope, "price.campaign.settings",
                        scope.TenantId, new { enabled = before }, new { enabled }, now, ct);
                }

                tx.Commit();
                // The blocking count in the response is the one read before the write.
                return Results.Ok(new PriceCampaignSettingsResponse(enabled, blocking));
            }
            catch
            {
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }, ct);
    }

    /// <summary>
    /// Lists campaign summaries for the tenant, optionally filtered by status and by a product that
    /// appears among a campaign's items. At most 500 rows come back, newest start first, because of
    /// the ordering and LIMIT in LoadSummariesAsync.
    /// </summary>
    private static async Task<IResult> ListAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        string? status,
        string? productId,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        if (!await PriceCampaignStore.IsEnabledAsync(conn, null, scope.TenantId, ct))
        {
            return Disabled();
        }

        // Status is trimmed and upper-cased before the whitelist check, so " scheduled " matches
        // SCHEDULED; a blank value means no filter.
        string? filter = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToUpperInvariant();
        if (filter is not null and not ("DRAFT" or "SCHEDULED" or "ACTIVE" or "ENDED" or "CANCELLED"))
        {
            return Invalid("Geçersiz durum filtresi.", "INVALID_CAMPAIGN_STATUS");
        }

        string? productFilter = string.IsNullOrWhiteSpace(productId) ? null : productId.Trim();
        var rows = await LoadSummariesAsync(conn, null, dialect, scope.TenantId, null, filter, ct, productId: productFilter);
        return Results.Ok(rows);
    }

    /// <summary>
    /// Returns one campaign with its items, or 404 CAMPAIGN_NOT_FOUND when the id does not exist
    /// for this tenant.
    /// </summary>
    private static async Task<IResult> GetAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        if (!await PriceCampaignStore.IsEnabledAsync(conn, null, scope.TenantId, ct))
        {
            return Disabled();
        }

        var detail = await LoadDetailAsync(conn, null, dialect, scope.TenantId, id, ct);
        return detail is null ? NotFound() : Results.Ok(detail);
    }

    /// <summary>
    /// Kind, value and items are validated before a connection is opened, so malformed requests
    /// never reach the database. Unlike create, dates are optional here and the plan is returned
    /// even when rows have problems. The caller sees ProblemCount and the per-row codes instead of
    /// the error PlanError would build.
    /// </summary>
    private static async Task<IResult> PreviewAsync(
        PriceCampaignPreviewRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var kindCheck = ValidateKind(request.Kind, request.Value, out var kind, out var value);
        if (kindCheck is not null)
        {
            return kindCheck;
        }

        var itemCheck = ValidateItems(request.Items, out var items);
        if (itemCheck is not null)
        {
            return itemCheck;
        }

        var startsAt = request.StartsAt?.ToUniversalTime();
        var endsAt = request.EndsAt?.ToUniversalTime();
        // Dates are compared only when both are given; a single date is accepted and simply turns
        // off the overlap check below.
        if (startsAt is { } s && endsAt is { } e && e <= s)
        {
            return Invalid("Bitiş zamanı başlangıçtan sonra olmalıdır.", "INVALID_CAMPAIGN_DATES");
        }

        using var conn = factory.Create();
        conn.Open();
        if (!await PriceCampaignStore.IsEnabledAsync(conn, null, scope.TenantId, ct))
        {
            return Disabled();
        }

        // Overlap checking needs a full time window. ExcludeCampaignId lets the preview of an edit
        // skip the campaign being edited, so that campaign is not reported as overlapping itself.
        var (plan, planError) = await BuildPlanAsync(conn, null, scope.TenantId, request.BranchId,
            kind, value, items, startsAt, endsAt,
            checkOverlap: startsAt is not null && endsAt is not null, request.ExcludeCampaignId, ct);
        if (planError is not null)
        {
            return planError;
        }

        return Results.Ok(new PriceCampaignPreviewResponse(plan!.Rows, plan.ProblemCount));
    }

    /// <summary>
    /// The header is validated before the transaction starts. Inside it, the enabled flag is read
    /// again and the plan is rebuilt and rejected on any problem row. Then the header, the clean
    /// item rows and an audit record are written, and the detail is read back before commit.
    /// </summary>
    private static async Task<IResult> CreateAsync(
        PriceCampaignUpsertRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        var headerCheck = ValidateUpsert(request, now, out var header);
        if (headerCheck is not null)
        {
            return headerCheck;
        }

        return await TransactionRetry.ExecuteWithSerializationRetryAsync<IResult>(async () =>
        {
            using var conn = factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
            try
            {
                // The flag is checked again inside the transaction rather than trusting any
                // earlier read.
                if (!await PriceCampaignStore.IsEnabledAsync(conn, tx, scope.TenantId, ct))
                {
                    return Rollback(tx, Disabled());
                }

                // Overlaps are checked only for SCHEDULED campaigns, so a DRAFT may share a time
                // window with another campaign until it is saved as SCHEDULED.
                var (plan, planError) = await BuildPlanAsync(conn, tx, scope.TenantId, header.BranchId, header.Kind,
                    header.Value, header.Items, header.StartsAt, header.EndsAt, checkOverlap: header.Status == "SCHEDULED", null, ct);
                if (planError is not null)
                {
                    return Rollback(tx, planError);
                }

                // Any Problem row, including a variant overlap, blocks the save; variant warnings
                // do not.
                var error = PlanError(plan!);
                if (error is not null)
                {
                    return Rollback(tx, error);
                }

                // The id is a ULID seeded with the request time, and row_version starts at 1 for
                // the optimistic check in UpdateAsync.
                var id = Ulid.NewUlid(now);
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO price_campaigns
                                (id, tenant_id, branch_id, name, kind, value, starts_at, ends_at, status,
                                 created_at, created_by, updated_at, updated_by, row_version)
                    VALUES      (@Id, @TenantId, @BranchId, @Name, @Kind, @Value, @StartsAt, @EndsAt, @Status,
                                 @Now, @UserId, @Now, @UserId, 1)
                    """,
                    new
                    {
                        Id = id,
                        scope.TenantId,
                        header.BranchId,
                        header.Name,
                        header.Kind,
                        header.Value,
                        header.StartsAt,
                        header.EndsAt,
                        header.Status,
                        Now = now,
                        scope.UserId
                    }, tx, cancellationToken: ct));

                await InsertItemsAsync(conn, tx, scope.TenantId, id, plan!, header.Items, now, ct);
                await PriceCampaignStore.InsertAuditAsync(conn, tx, dialect, scope, "price.campaign.create", id,
                    null, AuditPayload(header, plan!), now, ct);

                // The detail is read before Commit, inside the same transaction as the writes, so
                // it includes the rows just inserted.
                var created = await LoadDetailAsync(conn, tx, dialect, scope.TenantId, id, ct);
                tx.Commit();
                return Results.Json(created!, statusCode: StatusCodes.Status201Created);
            }
            catch
            {
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }, ct);
    }

    /// <summary>
    /// Replaces the header and the unapplied items of a DRAFT campaign or a SCHEDULED campaign that
    /// has not started yet. The checks run in this order: enabled flag, existence, EditBlock, the
    /// client's row version, then the plan. Only then is the UPDATE issued, and it repeats the
    /// status and row-version conditions itself.
    /// </summary>
    private static async Task<IResult> UpdateAsync(
        string id,
        PriceCampaignUpsertRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        var headerCheck = ValidateUpsert(request, now, out var header);
        if (headerCheck is not null)
        {
            return headerCheck;
        }

        return await TransactionRetry.ExecuteWithSerializationRetryAsync<IResult>(async () =>
        {
            using var conn = factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
            try
            {
                if (!await PriceCampaignStore.IsEnabledAsync(conn, tx, scope.TenantId, ct))
                {
                    return Rollback(tx, Disabled());
                }

                // Loading by id yields at most one summary. It is the current state used for the
                // edit checks and the old side of the audit record.
                var loaded = await LoadSummariesAsync(conn, tx, dialect, scope.TenantId, id, status: null, ct);
                if (loaded.Count == 0)
                {
                    return Rollback(tx, NotFound());
                }

                var current = loaded[0];
                var editBlock = EditBlock(current, now);
                if (editBlock is not null)
                {
                    return Rollback(tx, editBlock);
                }

                // The optimistic check applies only when the client sends RowVersion; without it,
                // the request runs against whatever version was just loaded. Example: the client
                // sends 3 while 4 is stored, which gives 409 ROW_VERSION_CONFLICT.
                if (request.RowVersion is { } expected && expected != current.RowVersion)
                {
                    return Rollback(tx, Results.Conflict(new
                    {
                        error = "Kampanya başka bir kullanıcı tarafından değiştirildi; yeniden açın.",
                        code = "ROW_VERSION_CONFLICT"
                    }));
                }

                // Passing this campaign's own id as excludeCampaignId keeps its existing items
                // from counting as an overlap.
                var (plan, planError) = await BuildPlanAsync(conn, tx, scope.TenantId, header.BranchId, header.Kind,
                    header.Value, header.Items, header.StartsAt, header.EndsAt, checkOverlap: header.Status == "SCHEDULED",
                    excludeCampaignId: id, ct);
                if (planError is not null)
                {
                    return Rollback(tx, planError);
                }

                var error = PlanError(plan!);
                if (error is not null)
                {
                    return Rollback(tx, error);
                }

                // The WHERE clause repeats the status and row-version conditions and bumps
                // row_version by one. An edit that lands after the campaign changed or left
                // DRAFT/SCHEDULED therefore updates no row.
                var affected = await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE price_campaigns
                       SET branch_id=@BranchId, name=@Name, kind=@Kind, value=@Value, starts_at=@StartsAt, ends_at=@EndsAt,
                           status=@Status, updated_at=@Now, updated_by=@UserId, row_version=row_version + 1
                     WHERE id=@Id AND tenant_id=@TenantId AND status IN ('DRAFT','SCHEDULED') AND row_version=@RowVersion
                    """,
                    new
                    {
                        Id = id,
                        scope.TenantId,
                        header.BranchId,
                        header.Name,
                        header.Kind,
                        header.Value,
                        header.StartsAt,
                        header.EndsAt,
                        header.Status,
                        Now = now,
                        scope.UserId,
                        RowVersion = current.RowVersion
                    }, tx, cancellationToken: ct));
                // Zero affected rows means one of those conditions failed between the load and the
                // update, and the whole transaction is rolled back with 409.
                if (affected != 1)
                {
                    return Rollback(tx, Results.Conflict(new
                    {
                        error = "Kampanya bu sırada başladı ya da değişti; yeniden açın.",
                        code = "CAMPAIGN_NOT_EDITABLE"
                    }));
                }

                // Uygulanmamış (applied_at null) kalemler silinip plana göre yeniden kurulur.
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM price_campaign_items WHERE campaign_id=@Id AND tenant_id=@TenantId AND applied_at IS NULL",
                    new { Id = id, scope.TenantId }, tx, cancellationToken: ct));
                // The insert runs after the delete, so the new rows are not removed by it.
                await InsertItemsAsync(conn, tx, scope.TenantId, id, plan!, header.Items, now, ct);

                // The audit record pairs the loaded summary, including its item count, as the old
                // value with the new header and plan counts.
                await PriceCampaignStore.InsertAuditAsync(conn, tx, dialect, scope, "price.campaign.update", id,
                    new
                    {
                        current.Name,
                        current.BranchId,
                        current.Kind,
                        current.Value,
                        current.StartsAt,
                        current.EndsAt,
                        current.Status,
                        itemCount = current.ItemCount
                    },
                    AuditPayload(header, plan!), now, ct);

                var updated = await LoadDetailAsync(conn, tx, dialect, scope.TenantId, id, ct);
                tx.Commit();
                return Results.Ok(updated);
            }
            catch
            {
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }, ct);
    }

    /// <summary>
    /// Cancels a DRAFT, SCHEDULED or ACTIVE campaign in two phases. The transactional phase returns
    /// null on success or an error result, which is why the delegate's type is IResult?. Only after
    /// that commit does the handler revert applied prices, signal scale sync with the reverted
    /// variant ids and read the detail on a new connection. The status change is already committed
    /// by then, so a failure in the second phase does not undo the cancellation.
    /// </summary>
    private static async Task<IResult> CancelAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        PriceCampaignApplier applier,
        ScaleSyncQueueSignal scaleSignal,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        var result = await TransactionRetry.ExecuteWithSerializationRetryAsync<IResult?>(async () =>
        {
            using var conn = factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
            try
            {
                if (!await PriceCampaignStore.IsEnabledAsync(conn, tx, scope.TenantId, ct))
                {
                    return Rollback(tx, Disabled());
                }

                var loaded = await LoadSummariesAsync(conn, tx, dialect, scope.TenantId, id, status: null, ct);
                if (loaded.Count == 0)
                {
                    return Rollback(tx, NotFound());
                }

                var current = loaded[0];
                // Finished or cancelled campaigns are refused up front with 409. The UPDATE below
                // matches only the allowed statuses again, so a status change between this read
                // and the write yields zero rows and the 409 after it.
                if (current.Status is "ENDED" or "CANCELLED")
                {
                    return Rollback(tx, Results.Conflict(new
                    {
                        error = "Kampanya zaten sona ermiş ya da iptal edilmiş.",
                        code = "CAMPAIGN_NOT_CANCELLABLE"
                    }));
                }

                // Unlike UpdateAsync there is no row-version condition, so cancel goes through
                // regardless of concurrent edits as long as the status is still cancellable;
                // row_version is still incremented.
                var affected = await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE price_campaigns
                       SET status='CANCELLED', cancelled_at=@Now, cancelled_by=@UserId, updated_at=@Now, updated_by=@UserId,
                           row_version=row_version + 1
                     WHERE id=@Id AND tenant_id=@TenantId AND status IN ('DRAFT','SCHEDULED','ACTIVE')
                    """,
                    new { Id = id, scope.TenantId, UserId = scope.UserId, Now = now }, tx, cancellationToken: ct));
                if (affected != 1)
                {
                    return Rollback(tx, Results.Conflict(new
                    {
                        error = "Kampanya bu sırada değişti; yeniden deneyin.",
                        code = "CAMPAIGN_NOT_CANCELLABLE"
                    }));
                }

                await PriceCampaignStore.InsertAuditAsync(conn, tx, dialect, scope, "price.campaign.cancel", id,
                    new { current.Status }, new { Status = "CANCELLED" }, now, ct);
                tx.Commit();
                return null;
            }
            catch
            {
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }, ct);

        // A non-null result is an error produced inside the transaction and is returned without
        // running the revert.
        if (result is not null)
        {
            return result;
        }

        // Runs after the cancel transaction has committed and outside it; of the applier's result,
        // only the reverted variant ids are used, for the scale sync signal.
        var (_, _, revertedVariantIds) = await applier.RevertCampaignAsync(scope.TenantId, id, scope.UserId, now, ct);
        await ScaleSyncHooks.SignalAsync(scaleSignal, revertedVariantIds, ct);
        using var readConn = factory.Create();
        readConn.Open();
        // Read on a separate connection because the transaction's connection was disposed when the
        // delegate finished.
        var afterCancel = await LoadDetailAsync(readConn, null, dialect, scope.TenantId, id, ct);
        return Results.Ok(afterCancel);
    }

    // ---------- Kampanya başlığı doğrulaması ----------

    private static IResult? ValidateUpsert(PriceCampaignUpsertRequest request, DateTimeOffset now, out Header header)
    {
        // header gets a placeholder so the out parameter is assigned on every early return;
        // callers read it only when the result is null.
        header = default!;
        // The name is trimmed before both length checks, so whitespace-only counts as missing and
        // the 120-character limit applies to the trimmed text.
        var name = request.Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            return Invalid("Kampanya adı zorunludur.", "INVALID_CAMPAIGN_NAME");
        }

        if (name.Length > 120)
        {
            return Invalid("Kampanya adı en fazla 120 karakter olabilir.", "INVALID_CAMPAIGN_NAME");
        }

        var kindCheck = ValidateKind(request.Kind, request.Value, out var kind, out var value);
        if (kindCheck is not null)
        {
            return kindCheck;
        }

        // Both dates are required here, unlike in PreviewAsync, and they are converted to UTC
        // before comparing.
        if (request.StartsAt is not { } rawStart || request.EndsAt is not { } rawEnd)
        {
            return Invalid("Başlangıç ve bitiş zamanı zorunludur.", "INVALID_CAMPAIGN_DATES");
        }

        var startsAt = rawStart.ToUniversalTime();
        var endsAt = rawEnd.ToUniversalTime();
        if (endsAt <= startsAt)
        {
            return Invalid("Bitiş zamanı başlangıçtan sonra olmalıdır.", "INVALID_CAMPAIGN_DATES");
        }

        // Only the end has to be in the future; a start in the past is accepted. Example: with now
        // at 10:00, start 09:00 and end 11:00 passes, while end 09:30 fails.
        if (endsAt <= now)
        {
            return Invalid("Bitiş zamanı geçmişte olamaz.", "INVALID_CAMPAIGN_DATES");
        }

        // A blank status defaults to SCHEDULED; ACTIVE, ENDED and CANCELLED can't be set through
        // this path.
        var status = string.IsNullOrWhiteSpace(request.Status) ? "SCHEDULED" : request.Status.Trim().ToUpperInvariant();
        if (status is not ("DRAFT" or "SCHEDULED"))
        {
            return Invalid("Kampanya yalnız taslak (DRAFT) ya da planlı (SCHEDULED) olarak kaydedilebilir.", "INVALID_CAMPAIGN_STATUS");
        }

        var itemCheck = ValidateItems(request.Items, out var items);
        if (itemCheck is not null)
        {
            return itemCheck;
        }

        // A null BranchId makes BuildPlanAsync target every active branch of the tenant.
        var branchId = string.IsNullOrWhiteSpace(request.BranchId) ? null : request.BranchId.Trim();
        header = new Header(name, branchId, kind, value, startsAt, endsAt, status, items);
        return null;
    }

    /// <summary>
    /// Normalises kind to upper case, then checks the value range for that kind. The kind check
    /// runs first, so an unknown kind with no value reports INVALID_CAMPAIGN_KIND. value falls back
    /// to 0 only so the out parameter is assigned.
    /// </summary>
    private static IResult? ValidateKind(string? rawKind, long? rawValue, out string kind, out long value)
    {
        kind = rawKind?.Trim().ToUpperInvariant() ?? string.Empty;
        value = rawValue ?? 0;
        if (!PriceCampaignStore.Kinds.Contains(kind))
        {
            return Invalid("Kampanya türü PERCENT, AMOUNT_OFF ya da FIXED_PRICE olmalıdır.", "INVALID_CAMPAIGN_KIND");
        }

        if (rawValue is null)
        {
            return Invalid("Kampanya değeri zorunludur.", "INVALID_CAMPAIGN_VALUE");
        }

        // PERCENT accepts 1 through 9999, which the message states as 0.01% to 99.99%. AMOUNT_OFF
        // and FIXED_PRICE accept 1 through 100,000,000,000,000. A kind in Kinds that matches
        // neither arm passes with any value.
        return kind switch
        {
            "PERCENT" when value is <= 0 or >= 10_000 =>
                Invalid("İndirim oranı %0,01 ile %99,99 arasında olmalıdır.", "INVALID_CAMPAIGN_VALUE"),
            ("AMOUNT_OFF" or "FIXED_PRICE") when value <= 0 || value > 100_000_000_000_000 =>
                Invalid("Tutar sıfırdan büyük olmalıdır.", "INVALID_CAMPAIGN_VALUE"),
            _ => null
        };
    }

    /// <summary>
    /// Turns request items into PlanItems and stops at the first bad one. The list must hold 1 to
    /// 2000 entries. Product ids are trimmed, must be 1 to 64 characters and must be unique under
    /// ordinal comparison after trimming, so "A" and " A" collide but "A" and "a" do not.
    /// </summary>
    private static IResult? ValidateItems(IReadOnlyList<PriceCampaignItemRequest>? raw, out List<PlanItem> items)
    {
        items = [];
        if (raw is null || raw.Count == 0)
        {
            return Invalid("En az bir ürün seçilmelidir.", "INVALID_PRODUCT_SELECTION");
        }

        if (raw.Count > 2000)
        {
            return Invalid("Bir kampanyada en fazla 2000 ürün olabilir.", "INVALID_PRODUCT_SELECTION");
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw2 in raw)
        {
            var productId = raw2.ProductId?.Trim();
            if (string.IsNullOrEmpty(productId) || productId.Length > 64 || !seen.Add(productId))
            {
                return Invalid("Ürün seçiminde geçersiz veya yinelenen kimlik var.", "INVALID_PRODUCT_SELECTION");
            }

            // A per-item fixed price is optional; when present it has the same 1 to
            // 100,000,000,000,000 range as campaign amounts.
            if (raw2.FixedPrice is { } fixedPrice && (fixedPrice <= 0 || fixedPrice > 100_000_000_000_000))
            {
                return Invalid("Ürün kampanya fiyatı sıfırdan büyük olmalıdır.", "INVALID_CAMPAIGN_PRICE");
            }

            items.Add(new PlanItem(productId, raw2.FixedPrice));
        }

        return null;
    }

    // ---------- Plan (çözümleme + çakışma + önizleme) ----------

    private sealed record PlanItem(string ProductId, long? FixedPrice);

    /// <summary>
    /// Validated header produced by ValidateUpsert: trimmed name, UTC dates, upper-case kind and
    /// status, and deduplicated items.
    /// </summary>
    private sealed record Header(string Name, string? BranchId, string Kind, long Value,
        DateTimeOffset StartsAt, DateTimeOffset EndsAt, string Status, IReadOnlyList<PlanItem> Items);

    /// <summary>
    /// Result of BuildPlanAsync: the branches the campaign targets, every preview row, and the
    /// number of rows counted as problems.
    /// </summary>
    private sealed record Plan(IReadOnlyList<string> BranchIds, IReadOnlyList<PriceCampaignPreviewRow> Rows, int ProblemCount)
    {
        /// <summary>
        /// Rows that become campaign items; a row with either a Problem or a Warning is left out.
        /// Variant rows with price warnings or the branch-scope warning are dropped on save without
        /// any error. Product rows with problems never reach saving, because PlanError rejects the
        /// plan first.
        /// </summary>
        public IEnumerable<PriceCampaignPreviewRow> SavedRows => Rows.Where(r => r.Problem is null && r.Warning is null);

        /// <summary>
        /// Reported in the audit payload as variantItemCount.
        /// </summary>
        public int VariantItemCount => SavedRows.Count(r => r.VariantId is not null);
    }

    /// <summary>
    /// Expands items into preview rows: one row per product and target branch, then one row per
    /// own-priced variant, attributed to the first target branch. Prices, names, overlaps and
    /// variants are loaded in bulk first and then matched in memory. Problem rows increase
    /// ProblemCount; warnings on variant rows do not.
    /// </summary>
    private static async Task<(Plan? Plan, IResult? Error)> BuildPlanAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, string tenantId,
        string? branchId, string kind, long value, IReadOnlyList<PlanItem> items,
        DateTimeOffset? startsAt, DateTimeOffset? endsAt, bool checkOverlap, string? excludeCampaignId, CancellationToken ct)
    {
        List<string> branchIds;
        // With no branch given, the campaign targets every active branch; a tenant with none gets
        // 400 INVALID_BRANCH.
        if (branchId is null)
        {
            branchIds = await PriceCampaignStore.LoadActiveBranchIdsAsync(conn, tx, tenantId, ct);
            if (branchIds.Count == 0)
            {
                return (null, Invalid("İşletmede etkin şube bulunamadı.", "INVALID_BRANCH"));
            }
        }
        else
        {
            // An explicit branch must belong to the tenant, and the plan then targets that branch
            // alone.
            var belongs = await PriceCampaignStore.BranchBelongsToTenantAsync(conn, tx, tenantId, branchId, ct);
            if (!belongs)
            {
                return (null, Invalid("Şube bulunamadı.", "INVALID_BRANCH"));
            }

            branchIds = [branchId];
        }

        var productIds = items.Select(i => i.ProductId).ToList();

        var priceRows = await PriceCampaignStore.LoadEffectivePricesAsync(conn, tx, tenantId, branchIds, productIds, ct);
        // Keyed by product and branch; a pair missing from this map becomes a PRODUCT_NOT_FOUND
        // row below. ToDictionary throws if the store returns the same pair twice.
        var prices = priceRows.ToDictionary(r => (r.ProductId, r.BranchId));
        // Names come from the price rows, so a branch or product without a price row has no name
        // here and its rows show null.
        var branchNames = prices.Values.GroupBy(r => r.BranchId).ToDictionary(g => g.Key, g => g.First().BranchName);
        var productNames = prices.Values.GroupBy(r => r.ProductId).ToDictionary(g => g.Key, g => g.First().ProductName, StringComparer.Ordinal);

        // Only the first conflicting campaign name per product and branch is kept, because TryAdd
        // ignores later ones.
        var overlaps = new Dictionary<(string Product, string Branch), string>();
        if (checkOverlap && startsAt is not null && endsAt is not null)
        {
            var overlapRows = await PriceCampaignStore.FindOverlapsAsync(conn, tx, tenantId, branchIds, productIds,
                startsAt.Value, endsAt.Value, excludeCampaignId, ct);
            foreach (var o in overlapRows)
            {
                overlaps.TryAdd((o.ProductId, o.BranchId), o.CampaignName);
            }
        }

        // Variants are grouped by product id with ordinal comparison, matching how item ids were
        // deduplicated.
        var variants = (await PriceCampaignStore.LoadOwnPricedVariantsAsync(conn, tx, tenantId, productIds, ct))
            .GroupBy(v => v.ProductId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        // Varyant fiyatı tüm şubelerde ortaktır; kampanya tüm etkin şubeleri kapsamıyorsa varyantlar yalnız uyarıyla listelenir.
        var coversAllBranches = branchId is null
            || (await PriceCampaignStore.LoadActiveBranchIdsAsync(conn, tx, tenantId, ct)).All(b => b == branchId);
        // Variant rows are reported under the first target branch only. When all active branches
        // are targeted, this is whichever id LoadActiveBranchIdsAsync returned first.
        var variantWriterBranch = branchIds[0];
        var variantWriterBranchName = branchNames.GetValueOrDefault(variantWriterBranch);
        var variantOverlaps = new Dictionary<string, string>(StringComparer.Ordinal);
        // Variant overlaps are looked up only when variant prices are actually planned: the
        // campaign must cover all branches, a full window must be checked and some variants must
        // exist.
        if (checkOverlap && coversAllBranches && startsAt is not null && endsAt is not null && variants.Count > 0)
        {
            var variantOverlapRows = await PriceCampaignStore.FindVariantOverlapsAsync(conn, tx, tenantId,
                variants.Values.SelectMany(v => v.Select(p => p.VariantId)).ToList(), startsAt.Value, endsAt.Value,
                excludeCampaignId, ct);
            foreach (var o in variantOverlapRows)
            {
                variantOverlaps.TryAdd(o.VariantId, o.CampaignName);
            }
        }

        // The capacity covers only the product rows; variant rows grow the list beyond it.
        var previewRows = new List<PriceCampaignPreviewRow>(items.Count * branchIds.Count);
        var problems = 0;
        foreach (var item in items)
        {
            foreach (var bid in branchIds)
            {
                // A missing price row counts as a problem and is listed without product name or
                // prices; the branch name appears only when known.
                if (!prices.TryGetValue((item.ProductId, bid), out var price))
                {
                    problems++;
                    previewRows.Add(new PriceCampaignPreviewRow(item.ProductId, null, bid,
                        branchNames.GetValueOrDefault(bid), null, null, null, "PRODUCT_NOT_FOUND", null, null, null, null));
                    continue;
                }

                var campaignPrice = PriceCampaignStore.ComputeCampaignPrice(kind, value, item.FixedPrice, price.Price);
                string? problem = null;
                string? overlapWith = null;
                // The first failing check wins: a price of zero or less, then a price not below
                // the current one, then an overlap. For example, a current price of 1000 and a
                // campaign price of 1000 gives NOT_A_DISCOUNT, and an overlapping campaign on that
                // row is not reported.
                if (campaignPrice <= 0)
                {
                    problem = "NON_POSITIVE_PRICE";
                }
                else if (campaignPrice >= price.Price)
                {
                    problem = "NOT_A_DISCOUNT";
                }
                else if (overlaps.TryGetValue((item.ProductId, bid), out var conflict))
                {
                    problem = "OVERLAP";
                    overlapWith = conflict;
                }

                if (problem is not null)
                {
                    problems++;
                }

                // Every product row is added, problem or not, so the preview shows all of them;
                // the discount comes from DiscountBp on the current and campaign prices.
                previewRows.Add(new PriceCampaignPreviewRow(item.ProductId, price.ProductName, bid, price.BranchName,
                    price.Price, campaignPrice, PriceCampaignStore.DiscountBp(price.Price, campaignPrice),
                    problem, overlapWith, null, null, null));
            }

            if (variants.TryGetValue(item.ProductId, out var itemVariants))
            {
                var productName = productNames.GetValueOrDefault(item.ProductId);
                foreach (var variant in itemVariants)
                {
                    // When the campaign does not cover all active branches, variants are listed
                    // only with the branch-scope warning and no campaign price, and they do not
                    // count as problems.
                    if (!coversAllBranches)
                    {
                        previewRows.Add(new PriceCampaignPreviewRow(item.ProductId, productName, variantWriterBranch,
                            variantWriterBranchName, variant.SalePrice, null, null, null, null,
                            variant.VariantId, variant.Name, WarningVariantBranchScope));
                        continue;
                    }

                    var variantPrice = PriceCampaignStore.ComputeCampaignPrice(kind, value, item.FixedPrice, variant.SalePrice);
                    string? priceWarning = null;
                    string? variantProblem = null;
                    string? overlapWith2 = null;
                    // For variants, a non-positive price or a non-discount is only a warning,
                    // neither counted nor blocking, and it drops the variant from SavedRows. Only
                    // an overlap is a problem that blocks create and update.
                    if (variantPrice <= 0)
                    {
                        priceWarning = "NON_POSITIVE_PRICE";
                    }
                    else if (variantPrice >= variant.SalePrice)
                    {
                        priceWarning = "NOT_A_DISCOUNT";
                    }
                    else if (variantOverlaps.TryGetValue(variant.VariantId, out var conflict2))
                    {
                        variantProblem = "OVERLAP";
                        overlapWith2 = conflict2;
                    }

                    if (variantProblem is not null)
                    {
                        problems++;
                    }

                    // A variant's warning goes into the last field, the same slot that carries
                    // WarningVariantBranchScope.
                    previewRows.Add(new PriceCampaignPreviewRow(item.ProductId, productName, variantWriterBranch,
                        variantWriterBranchName, variant.SalePrice, variantPrice,
                        PriceCampaignStore.DiscountBp(variant.SalePrice, variantPrice), variantProblem, overlapWith2,
                        variant.VariantId, variant.Name, priceWarning));
                }
            }
        }

        return (new Plan(branchIds, previewRows, problems), null);
    }

    /// <summary>
    /// Turns a plan with problems into the error response used by create and update; null means the
    /// plan can be saved.
    /// </summary>
    private static IResult? PlanError(Plan plan)
    {
        if (plan.ProblemCount == 0)
        {
            return null;
        }

        var problems = plan.Rows.Where(r => r.Problem is not null).ToList();
        var overlap = problems.Where(r => r.Problem == "OVERLAP").ToList();
        // Overlaps take precedence: if any row overlaps, the response is 409 CAMPAIGN_OVERLAP
        // listing only the overlapping rows, even when other problems exist.
        if (overlap.Count > 0)
        {
            return Results.Conflict(new { error = OverlapMessage(overlap), code = "CAMPAIGN_OVERLAP", rows = overlap });
        }

        // Otherwise the response is 400. If any product is missing, the code is PRODUCT_NOT_FOUND
        // and the message counts only the missing ones, yet rows still lists every problem. Two
        // missing products plus one NOT_A_DISCOUNT give a count of 2 and three rows.
        var notFound = problems.Count(r => r.Problem == "PRODUCT_NOT_FOUND");
        return Results.BadRequest(new
        {
            error = notFound > 0
                ? $"Seçilen ürünlerden {notFound} tanesi bulunamadı."
                : $"{problems.Count} üründe kampanya fiyatı mevcut fiyattan düşük değil ya da sıfır/negatif (kampanya bir indirim olmalıdır).",
            code = notFound > 0 ? "PRODUCT_NOT_FOUND" : "INVALID_CAMPAIGN_PRICE",
            rows = problems
        });
    }

    /// <summary>
    /// Builds the overlap message from product rows and variant rows separately, naming only the
    /// first row's conflicting campaign in each group. It is called only with a non-empty list, so
    /// when no product rows overlap, variants[0] exists.
    /// </summary>
    private static string OverlapMessage(IReadOnlyList<PriceCampaignPreviewRow> overlap)
    {
        var productCount = overlap.Where(r => r.VariantId is null).ToList();
        var variants = overlap.Where(r => r.VariantId is not null).ToList();

        string VariantPart(PriceCampaignPreviewRow first) =>
            $"{variants.Count} varyant ('{first.ProductName ?? first.ProductId} — {first.VariantName ?? first.VariantId}') zamanı örtüşen planlı ya da " +
            $"etkin başka bir kampanyada ('{first.ProblemDetail}'); varyant fiyatı tüm şubelerde ortak olduğundan şube seçimi bu örtüşmeyi önlemez.";

        if (productCount.Count == 0)
        {
            return "Seçilen ürünlerin " + VariantPart(variants[0]);
        }

        var productPart =
            $"Seçilen {productCount.Count} ürün aynı şubede, zamanı örtüşen planlı ya da etkin başka bir kampanyada ('{productCount[0].ProblemDetail}').";

        // The product part comes first, and the variant part is appended only when variant rows
        // overlap as well.
        return variants.Count == 0 ? productPart : productPart + " Ayrıca " + VariantPart(variants[0]);
    }

    /// <summary>
    /// Writes one price_campaign_items row for each SavedRows entry, each with a new ULID. The
    /// product's fixed price from the request is copied onto every row of that product, including
    /// its variant rows.
    /// </summary>
    private static async Task InsertItemsAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        string tenantId,
        string campaignId,
        Plan plan,
        IReadOnlyList<PlanItem> items,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // ToDictionary relies on ValidateItems having already rejected duplicate product ids.
        var fixedByProduct = items.ToDictionary(i => i.ProductId, i => i.FixedPrice, StringComparer.Ordinal);
        var rows = plan.SavedRows
            .Select(row => new
            {
                Id = Ulid.NewUlid(now),
                TenantId = tenantId,
                CampaignId = campaignId,
                row.ProductId,
                row.VariantId,
                BranchId = row.BranchId,
                FixedPrice = fixedByProduct.GetValueOrDefault(row.ProductId),
                Now = now
            })
            .ToList();

        // Dapper runs the INSERT once per element of an enumerable parameter, so each chunk of up
        // to 500 rows is one ExecuteAsync call with that many executions.
        foreach (var chunk in rows.Chunk(500))
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO price_campaign_items (id, tenant_id, campaign_id, product_id, variant_id, branch_id, fixed_price, created_at, updated_at)
                VALUES (@Id, @TenantId, @CampaignId, @ProductId, @VariantId, @BranchId, @FixedPrice, @Now, @Now)
                """,
                chunk, tx, cancellationToken: ct));
        }
    }

    /// <summary>
    /// New-value side of the create and update audit records: the header fields plus item, branch
    /// and saved variant-row counts. itemCount is the number of requested products, not the number
    /// of stored rows.
    /// </summary>
    private static object AuditPayload(Header header, Plan plan) => new
    {
        header.Name,
        header.BranchId,
        header.Kind,
        header.Value,
        header.StartsAt,
        header.EndsAt,
        header.Status,
        itemCount = header.Items.Count,
        branchCount = plan.BranchIds.Count,
        variantItemCount = plan.VariantItemCount
    };

    /// <summary>
    /// Decides whether a loaded campaign may still be edited. A DRAFT is always editable, and a
    /// SCHEDULED campaign only while its start is later than now, so at 10:00 a campaign starting
    /// at 10:00 is already locked. Everything else gets 409 CAMPAIGN_NOT_EDITABLE, with one message
    /// for ENDED or CANCELLED campaigns and another for started ones.
    /// </summary>
    private static IResult? EditBlock(PriceCampaignSummary current, DateTimeOffset now)
    {
        if (current.Status == "DRAFT")
        {
            return null;
        }

        if (current.Status == "SCHEDULED" && current.StartsAt > now)
        {
            return null;
        }

        return Results.Conflict(new
        {
            error = current.Status is "ENDED" or "CANCELLED"
                ? "Sona ermiş ya da iptal edilmiş kampanya düzenlenemez."
                : "Başlamış kampanya düzenlenemez; gerekirse iptal edip yeni kampanya oluşturun.",
            code = "CAMPAIGN_NOT_EDITABLE"
        });
    }

    // ---------- Okuma ----------

    private static async Task<List<PriceCampaignSummary>> LoadSummariesAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        SqlDialect dialect,
        string tenantId,
        string? id,
        string? status,
        CancellationToken ct,
        string? productId = null)
    {
        // Timestamp columns are rendered as text through the dialect and parsed back by
        // PriceCampaignStore.ParseTime in SummaryRow.ToResponse.
        Func<string, string> text = dialect.TimestampAsText;
        // Item, applied and conflict counts come from correlated subqueries. A null id, status or
        // product id is sent as an empty string, and each WHERE condition is skipped when its
        // parameter is empty. The same query therefore serves the list, the load by id and the
        // product filter. Results are newest start first, ties broken by id, capped at 500.
        var rows = await conn.QueryAsync<SummaryRow>(new CommandDefinition(
            $"""
             SELECT c.id AS "Id", c.name AS "Name", c.branch_id AS "BranchId", b.name AS "BranchName", c.kind AS "Kind", c.value AS "Value",
                    {text("c.starts_at")} AS "StartsAt", {text("c.ends_at")} AS "EndsAt", c.status AS "Status",
                    (SELECT COUNT(*) FROM price_campaign_items i WHERE i.campaign_id=c.id) AS "ItemCount",
                    (SELECT COUNT(*) FROM price_campaign_items i WHERE i.campaign_id=c.id AND i.applied_at IS NOT NULL) AS "AppliedCount",
                    (SELECT COUNT(*) FROM price_campaign_items i WHERE i.campaign_id=c.id AND i.conflict_at IS NOT NULL) AS "ConflictCount",
                    {text("c.created_at")} AS "CreatedAt", c.created_by AS "CreatedBy", u.full_name AS "CreatedByName",
                    {text("c.cancelled_at")} AS "CancelledAt", c.row_version AS "RowVersion"
               FROM price_campaigns c
               LEFT JOIN branches b ON b.id=c.branch_id
               LEFT JOIN users u ON u.id=c.created_by
              WHERE c.tenant_id=@TenantId
                AND (@Id = '' OR c.id=@Id)
                AND (@Status = '' OR c.status=@Status)
                AND (@ProductId = '' OR EXISTS (SELECT 1 FROM price_campaign_items pi WHERE pi.campaign_id=c.id AND pi.product_id=@ProductId))
              ORDER BY c.starts_at DESC, c.id DESC
              LIMIT 500
             """,
            new { TenantId = tenantId, Id = id ?? string.Empty, Status = status ?? string.Empty, ProductId = productId ?? string.Empty },
            tx, cancellationToken: ct));
        return rows.Select(r => r.ToResponse()).ToList();
    }

    /// <summary>
    /// Loads the summary first and returns null when it is absent, then loads every item of the
    /// campaign with current prices and names.
    /// </summary>
    private static async Task<PriceCampaignDetailResponse?> LoadDetailAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        SqlDialect dialect,
        string tenantId,
        string id,
        CancellationToken ct)
    {
        var summaries = await LoadSummariesAsync(conn, tx, dialect, tenantId, id, status: null, ct);
        if (summaries.Count == 0)
        {
            return null;
        }

        Func<string, string> text = dialect.TimestampAsText;
        // CurrentPrice is null when the product is missing or marked deleted. A product row uses
        // the branch price and falls back to the product sale price, while a variant row uses the
        // variant's own sale price. Rows sort by product name and id, product rows before variant
        // rows, then branch, colour, size and item id.
        var rows = await conn.QueryAsync<ItemRow>(new CommandDefinition(
            $"""
             SELECT i.id AS "Id", i.product_id AS "ProductId", p.name AS "ProductName", i.branch_id AS "BranchId", b.name AS "BranchName",
                    i.fixed_price AS "FixedPrice",
                    CASE WHEN p.id IS NULL THEN NULL
                         WHEN i.variant_id IS NULL THEN COALESCE(bp.sale_price, p.sale_price)
                         ELSE v.sale_price END AS "CurrentPrice",
                    i.pre_campaign_price AS "PreCampaignPrice", i.applied_price AS "AppliedPrice",
                    {text("i.applied_at")} AS "AppliedAt", {text("i.reverted_at")} AS "RevertedAt", {text("i.conflict_at")} AS "ConflictAt",
                    i.conflict_note AS "ConflictNote",
                    i.variant_id AS "VariantId", v.color AS "VariantColor", v.size AS "VariantSize"
               FROM price_campaign_items i
               LEFT JOIN products p ON p.id=i.product_id AND p.tenant_id=i.tenant_id AND p.deleted_at IS NULL
               LEFT JOIN branches b ON b.id=i.branch_id
               LEFT JOIN branch_prices bp
                 ON bp.product_id=i.product_id AND bp.tenant_id=i.tenant_id AND bp.branch_id=i.branch_id AND bp.deleted_at IS NULL
               LEFT JOIN product_variants v ON v.id=i.variant_id AND v.tenant_id=i.tenant_id AND v.deleted_at IS NULL
              WHERE i.campaign_id=@Id AND i.tenant_id=@TenantId
              ORDER BY p.name, i.product_id, CASE WHEN i.variant_id IS NULL THEN 0 ELSE 1 END, b.name, v.color, v.size, i.id
             """,
            new { Id = id, TenantId = tenantId }, tx, cancellationToken: ct));
        return new PriceCampaignDetailResponse(summaries[0], rows.Select(r => r.ToResponse()).ToList());
    }

    /// <summary>
    /// Dapper target for LoadSummariesAsync; timestamps arrive as text and counts as long.
    /// </summary>
    private sealed class SummaryRow
    {
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string? BranchId { get; set; }

        public string? BranchName { get; set; }

        public string Kind { get; set; } = string.Empty;

        public long Value { get; set; }

        public string StartsAt { get; set; } = string.Empty;

        public string EndsAt { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public long ItemCount { get; set; }

        public long AppliedCount { get; set; }

        public long ConflictCount { get; set; }

        public string CreatedAt { get; set; } = string.Empty;

        public string CreatedBy { get; set; } = string.Empty;

        public string? CreatedByName { get; set; }

        public string? CancelledAt { get; set; }

        public long RowVersion { get; set; }

        /// <summary>
        /// When ParseTime yields null for the start, end or creation time, the summary gets
        /// default(DateTimeOffset), while CancelledAt stays nullable. The counts are cast to int.
        /// </summary>
        public PriceCampaignSummary ToResponse() => new(Id, Name, BranchId, BranchName, Kind, Value,
            PriceCampaignStore.ParseTime(StartsAt).GetValueOrDefault(), PriceCampaignStore.ParseTime(EndsAt).GetValueOrDefault(), Status,
            (int)ItemCount, (int)AppliedCount, (int)ConflictCount, PriceCampaignStore.ParseTime(CreatedAt).GetValueOrDefault(),
            CreatedBy, CreatedByName, PriceCampaignStore.ParseTime(CancelledAt), RowVersion);
    }

    /// <summary>
    /// Dapper target for the item query in LoadDetailAsync; its nullable fields follow the LEFT
    /// JOINs and the item's timestamps.
    /// </summary>
    private sealed class ItemRow
    {
        public string Id { get; set; } = string.Empty;

        public string ProductId { get; set; } = string.Empty;

        public string? ProductName { get; set; }

        public string BranchId { get; set; } = string.Empty;

        public string? BranchName { get; set; }

        public long? FixedPrice { get; set; }

        public long? CurrentPrice { get; set; }

        public long? PreCampaignPrice { get; set; }

        public long? AppliedPrice { get; set; }

        public string? AppliedAt { get; set; }

        public string? RevertedAt { get; set; }

        public string? ConflictAt { get; set; }

        public string? ConflictNote { get; set; }

        public string? VariantId { get; set; }

        public string? VariantColor { get; set; }

        public string? VariantSize { get; set; }

        /// <summary>
        /// A variant name is built from colour and size only for variant rows; product rows get
        /// null.
        /// </summary>
        public PriceCampaignItemResponse ToResponse() => new(Id, ProductId, ProductName, BranchId, BranchName, FixedPrice,
            CurrentPrice, PreCampaignPrice, AppliedPrice, PriceCampaignStore.ParseTime(AppliedAt),
            PriceCampaignStore.ParseTime(RevertedAt), PriceCampaignStore.ParseTime(ConflictAt), ConflictNote,
            VariantId, VariantId is null ? null : Sales.VariantLineNaming.FormatVariantName(VariantColor, VariantSize));
    }

    /// <summary>
    /// Every validation failure uses this 400 shape: a readable message plus a machine-readable
    /// code.
    /// </summary>
    private static IResult Invalid(string message, string code) => Results.BadRequest(new { error = message, code });

    private static IResult NotFound() => Results.NotFound(new { error = "Kampanya bulunamadı.", code = "CAMPAIGN_NOT_FOUND" });

    /// <summary>
    /// Returned as 409 by every campaign endpoint except the settings pair while the tenant's flag
    /// is off.
    /// </summary>
    private static IResult Disabled() => Results.Conflict(new
    {
        error = "Kampanya fiyatı kapalı. Terminal Ayarları > Satış Ayarları > Kampanya Fiyatları'ndan açın.",
        code = "CAMPAIGN_PRICING_DISABLED"
    });

    /// <summary>
    /// Rolls the transaction back and passes the result through, so early exits inside the
    /// transactional delegates stay single return statements.
    /// </summary>
    private static IResult Rollback(System.Data.IDbTransaction tx, IResult result)
    {
        TransactionRetry.SafeRollback(tx);
        return result;
    }
}
