/*
 * Serves the /technical HTTP endpoints, which read and change per-tenant and per-branch settings
 * and report local diagnostics. Each handler builds an AuthenticatedScope from the user's claims,
 * opens its own connection from the factory, and reads or writes with Dapper. Settings rows are
 * keyed by tenant, or by branch for delivery settlement, and are written with INSERT … ON
 * CONFLICT, so the first save creates the row and later saves update it. The external card and
 * delivery settlement saves run their write, an audit row from CariLedger and a reload in one
 * transaction, and roll back and rethrow on any failure. Three save handlers also require a daily
 * admin session with the SUPER_ADMIN role before they touch the database.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Fiscal.Compliance;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Restaurant;

namespace Drabeno.LocalCore.Technical;

/// <summary>
/// Holds the route mapping extension and its private handlers. The class has no fields besides the
/// provider constant, so handlers share nothing in memory here.
/// </summary>
public static class TechnicalEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Compared for equality with fiscal_device_profiles.provider. Only profiles with exactly this
    /// value are read or updated by the external card endpoints.
    /// </summary>
    const string HuginPcLinkProvider = "hugin-s1-pclink";

    /// <summary>
    /// Every route needs the system.diagnostics.view policy except GET fiscal-integration-settings,
    /// which only needs an authenticated user. The fiscal, delivery and external card saves add
    /// their own daily admin check, while the central catalog saves rely on the policy alone. The
    /// builder is returned so that calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapTechnicalEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/technical/info", GetInfoAsync).RequireAuthorization("system.diagnostics.view");
        app.MapGet("/technical/central-catalog-settings", GetCentralCatalogSettingsAsync).RequireAuthorization("system.diagnostics.view");
        app.MapPut("/technical/central-catalog-settings", SaveCentralCatalogSettingsAsync).RequireAuthorization("system.diagnostics.view");
        app.MapPut("/technical/central-catalog-device-token", SaveCentralCatalogDeviceTokenAsync).RequireAuthorization("system.diagnostics.view");
        app.MapGet("/technical/fiscal-integration-settings", GetFiscalIntegrationSettingsAsync).RequireAuthorization();
        app.MapPut("/technical/fiscal-integration-settings", SaveFiscalIntegrationSettingsAsync).RequireAuthorization("system.diagnostics.view");
        app.MapGet("/technical/delivery-settlement-settings", GetDeliverySettlementSettingsAsync).RequireAuthorization("system.diagnostics.view");
        app.MapPut("/technical/delivery-settlement-settings", SaveDeliverySettlementSettingsAsync).RequireAuthorization("system.diagnostics.view");
        app.MapGet("/technical/hugin-external-card-settings", GetHuginExternalCardSettingsAsync).RequireAuthorization("system.diagnostics.view");
        app.MapPut("/technical/hugin-external-card-settings", SaveHuginExternalCardSettingsAsync).RequireAuthorization("system.diagnostics.view");
        return app;
    }

    /// <summary>
    /// Takes the enabled, non-deleted profiles of this provider in the tenant that either belong to
    /// the scope's terminal or are the sale profile resolved for it. A profile that matches both
    /// conditions appears once, because the rows come from a single SELECT. The optional
    /// transaction is passed to the query so that a reload during a save sees that save's
    /// uncommitted update.
    /// </summary>
    static async Task<List<FiscalDeviceProfileRow>> LoadTerminalHuginProfilesAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        SqlDialect dialect,
        FiscalCoordinator fiscal,
        AuthenticatedScope scope,
        CancellationToken ct)
    {
        // Kasanın kendi Hugin profilleri ile kasa için çözülen satış profilini birlikte yükler.
        string? resolvedId = await fiscal.ResolveSaleProfileIdAsync(scope.TenantId, scope.BranchId, scope.TerminalId, ct);
        // If resolution returns null, id=NULL matches no row in SQL, so only profiles owned by the
        // terminal come back. A resolved profile of another provider, or a disabled one, is also
        // filtered out. Ordering by id keeps the list and the profileIds array stable.
        var rows = await conn.QueryAsync<FiscalDeviceProfileRow>(new CommandDefinition(
            FiscalDeviceProfileSql.SelectSql(dialect) + @" WHERE tenant_id=@TenantId AND provider=@Provider AND enabled=1 AND deleted_at IS NULL
   AND (terminal_id=@TerminalId OR id=@ResolvedId)
 ORDER BY id", new { scope.TenantId, scope.TerminalId, ResolvedId = resolvedId, Provider = HuginPcLinkProvider }, tx, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// registered is true when at least one profile was found. externalCardAsCash is true only when
    /// every profile has the flag, so flags true and false give false. An empty list gives false
    /// rather than the vacuous true of All.
    /// </summary>
    static object HuginExternalCardResponse(IReadOnlyList<FiscalDeviceProfileRow> profiles)
        => new
        {
            registered = profiles.Count > 0,
            externalCardAsCash = profiles.Count > 0 && profiles.All(p => p.ExternalCardAsCash),
            profileIds = profiles.Select(p => p.Id).ToArray(),
        };

    /// <summary>
    /// Read-only and with no transaction. When the terminal has no matching profile this still
    /// returns 200, with registered false and an empty profileIds.
    /// </summary>
    static async Task<IResult> GetHuginExternalCardSettingsAsync(
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        FiscalCoordinator fiscal,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var profiles = await LoadTerminalHuginProfilesAsync(conn, null, dialect, fiscal, scope, ct);
        return Results.Ok(HuginExternalCardResponse(profiles));
    }

    static async Task<IResult> SaveHuginExternalCardSettingsAsync(
        HuginExternalCardSettingsRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        FiscalCoordinator fiscal,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Checked from claims alone, before any connection is opened, so a refused request costs
        // no database work.
        if (!IsDailySuperAdmin(user))
        {
            return DailySuperAdminRequired();
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // This read runs outside the transaction and fixes the set of profile ids that the update
        // and the audit use.
        var profiles = await LoadTerminalHuginProfilesAsync(conn, null, dialect, fiscal, scope, ct);
        // With nothing to update, this returns 409 with code HUGIN_PROFILE_NOT_FOUND and writes no
        // audit row.
        if (profiles.Count == 0)
        {
            return Results.Json(new
            {
                message = "Bu kasada etkin bir Hugin S1 mali cihaz profili yok.",
                code = "HUGIN_PROFILE_NOT_FOUND",
            }, statusCode: StatusCodes.Status409Conflict);
        }

        // The update, the audit insert and the reload share one transaction, so the flag change
        // and its audit row are committed together or not at all.
        using var tx = conn.BeginTransaction();
        try
        {
            var ids = profiles.Select(p => p.Id).ToArray();
            // Dapper expands IN @Ids into one parameter per id. The tenant condition is repeated
            // in the WHERE clause. The boolean is stored as 1 or 0.
            await conn.ExecuteAsync(new CommandDefinition(@"UPDATE fiscal_device_profiles SET external_card_as_cash=@Flag, updated_at=@Now
 WHERE tenant_id=@TenantId AND id IN @Ids", new
            {
                Flag = request.ExternalCardAsCash ? 1 : 0,
                Now = now,
                scope.TenantId,
                Ids = ids,
            }, tx, cancellationToken: ct));
            // The before snapshot uses the flags loaded before the update, and the entity id is
            // the ids joined by commas, so ids A and B give "A,B".
            await CariLedger.InsertAuditAsync(
                conn,
                tx,
                dialect,
                scope,
                "fiscal.hugin_external_card_as_cash.update",
                "FiscalDeviceProfile",
                string.Join(",", ids),
                new
                {
                    profiles = profiles.Select(p => new { p.Id, p.ExternalCardAsCash }).ToArray(),
                },
                new
                {
                    request.ExternalCardAsCash,
                    ProfileIds = ids,
                },
                now,
                ct);
            // The profiles are reloaded inside the transaction, before the commit, so the response
            // shows the flags as stored rather than as requested.
            var saved = await LoadTerminalHuginProfilesAsync(conn, tx, dialect, fiscal, scope, ct);
            tx.Commit();
            return Results.Ok(HuginExternalCardResponse(saved));
        }
        catch
        {
            // The rollback undoes both the update and the audit row, and throw keeps the original
            // exception for the caller.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// DeliverySettlementPolicy decides what the values are when the branch has no stored row. The
    /// handler returns its result unchanged.
    /// </summary>
    static async Task<IResult> GetDeliverySettlementSettingsAsync(
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var settings = await DeliverySettlementPolicy.LoadAsync(
            conn, null, dialect, scope.TenantId, scope.BranchId, ct, "restaurant");
        return Results.Ok(settings);
    }

    static async Task<IResult> SaveDeliverySettlementSettingsAsync(
        DeliverySettlementSettingsRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        if (!IsDailySuperAdmin(user))
        {
            return DailySuperAdminRequired();
        }

        // CardMode is only validated when it is sent, because null means keep the current mode.
        // The 400 is returned before any connection is opened.
        if (request.CardMode is not null && !DeliverySettleCardModes.IsValid(request.CardMode))
        {
            return Results.BadRequest(new
            {
                message = "Geçersiz kart kapanış modu.",
                code = "DELIVERY_SETTLEMENT_INVALID",
            });
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The current values are read inside the transaction. Each request field left null
            // keeps its stored value, so a request that sends only SettleAtOrder=true keeps the
            // card mode and the undecided flag.
            var before = await DeliverySettlementPolicy.LoadAsync(
                conn, tx, dialect, scope.TenantId, scope.BranchId, ct, "restaurant");
            var settleAtOrder = request.SettleAtOrder ?? before.SettleAtOrder;
            var cardMode = request.CardMode ?? before.CardMode;
            var allowUndecided = request.AllowUndecidedPayment ?? before.AllowUndecidedPayment;

            // Upsert keyed on branch_id only. The merged booleans are stored as 1 or 0, and every
            // column is written, because the null fields were already replaced by the old values.
            await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO branch_restaurant_settings
 (branch_id, delivery_settle_at_order, delivery_settle_card_mode, delivery_allow_undecided_payment, updated_at)
VALUES (@BranchId, @SettleAtOrder, @CardMode, @AllowUndecided, @Now)
ON CONFLICT (branch_id) DO UPDATE SET
    delivery_settle_at_order = @SettleAtOrder,
    delivery_settle_card_mode = @CardMode,
    delivery_allow_undecided_payment = @AllowUndecided,
    updated_at = @Now", new
            {
                BranchId = scope.BranchId,
                SettleAtOrder = settleAtOrder ? 1 : 0,
                CardMode = cardMode,
                AllowUndecided = allowUndecided ? 1 : 0,
                Now = now,
            }, tx, cancellationToken: ct));

            // The audit row records the values from before the change and the merged values after
            // it, with the branch id as the entity id.
            await CariLedger.InsertAuditAsync(
                conn, tx, dialect, scope, "restaurant.delivery_settlement.update", "BranchRestaurantSettings",
                scope.BranchId,
                new { before.SettleAtOrder, before.CardMode, before.AllowUndecidedPayment },
                new { SettleAtOrder = settleAtOrder, CardMode = cardMode, AllowUndecidedPayment = allowUndecided },
                now, ct);

            // The settings are reloaded through the same policy inside the transaction, so the
            // response matches what later GET calls return.
            var settings = await DeliverySettlementPolicy.LoadAsync(
                conn, tx, dialect, scope.TenantId, scope.BranchId, ct, "restaurant");
            tx.Commit();
            return Results.Ok(settings);
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Config default, true when the key is missing. A per-tenant enabled_override in the database
    /// takes precedence over it.
    /// </summary>
    static bool DefaultFiscalIntegrationEnabled(IConfiguration config)
        => config.GetValue("Fiscal:IntegrationEnabled", true);

    /// <summary>
    /// When the tenant has no row, each flag falls back to false except singleOwnerAttempt, which
    /// falls back to true. These are the same defaults the save uses through COALESCE when it
    /// inserts a new row.
    /// </summary>
    static async Task<IResult> GetFiscalIntegrationSettingsAsync(System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, IConfiguration config, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var row = await conn.QuerySingleOrDefaultAsync<FiscalIntegrationSettingsRow>(new CommandDefinition(@"SELECT enabled_override AS EnabledOverride,
       credit_fiscal_on_collection AS CreditFiscalOnCollection,
       defer_sale_until_fiscal AS DeferSaleUntilFiscal,
       single_card_pre_add AS SingleCardPreAdd,
       single_owner_attempt AS SingleOwnerAttempt,
       okc_disi_odeme_enabled AS OkcDisiOdemeEnabled
  FROM fiscal_integration_settings WHERE tenant_id=@TenantId", new { scope.TenantId }, cancellationToken: ct));
        bool fiscalDefaultEnabled = DefaultFiscalIntegrationEnabled(config);
        return Results.Ok(new
        {
            enabledOverride = row?.EnabledOverride,
            // Fiscal:IntegrationEnabled artik yalniz varsayilan; etkin hali
            // override oncelikli (ortam degiskeniyle kapanmis olsa bile).
            enabledDefault = fiscalDefaultEnabled,
            enabled = row?.EnabledOverride ?? fiscalDefaultEnabled,
            creditFiscalOnCollection = row?.CreditFiscalOnCollection ?? false,
            deferSaleUntilFiscal = row?.DeferSaleUntilFiscal ?? false,
            singleCardPreAdd = row?.SingleCardPreAdd ?? false,
            singleOwnerAttempt = row?.SingleOwnerAttempt ?? true,
            okcDisiOdemeEnabled = row?.OkcDisiOdemeEnabled ?? false,
        });
    }

    static async Task<IResult> SaveFiscalIntegrationSettingsAsync(FiscalIntegrationSettingsRequest request, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, IConfiguration config, TimeProvider clock, FiscalComplianceEventWriter compliance, CancellationToken ct)
    {
        // Refused before any read, so a non-admin request neither changes the settings nor writes
        // a compliance event.
        if (!IsDailySuperAdmin(user))
        {
            return DailySuperAdminRequired();
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // QuerySingleOrDefault<long?> gives null both when there is no row and when the override
        // is NULL, and both cases mean the earlier effective state was the config default. For
        // example, with default true and no row, wasEnabled is true.
        var wasRow = await conn.QuerySingleOrDefaultAsync<long?>(new CommandDefinition(
            "SELECT CAST(enabled_override AS BIGINT) FROM fiscal_integration_settings WHERE tenant_id=@TenantId", new { scope.TenantId }, cancellationToken: ct));
        bool fiscalDefaultEnabled = DefaultFiscalIntegrationEnabled(config);
        bool wasEnabled = wasRow is null ? fiscalDefaultEnabled : wasRow.Value != 0;
        // Upsert per tenant. enabled_override always takes the request value, so sending null
        // clears the override back to the config default, unlike the other flags. On the first
        // insert, missing flags become 0, except single_owner_attempt, which becomes 1. The new Id
        // is only used when a row is inserted.
        await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO fiscal_integration_settings
    (id, tenant_id, enabled_override, credit_fiscal_on_collection, defer_sale_until_fiscal,
     single_card_pre_add, single_owner_attempt, okc_disi_odeme_enabled, updated_at, updated_by_user_id)
VALUES (@Id, @TenantId, @EnabledOverride, COALESCE(@CreditFiscalOnCollection, 0),
        COALESCE(@DeferSaleUntilFiscal, 0), COALESCE(@SingleCardPreAdd, 0),
        COALESCE(@SingleOwnerAttempt, 1), COALESCE(@OkcDisiOdemeEnabled, 0), @Now, @UserId)
ON CONFLICT (tenant_id)
DO UPDATE SET enabled_override=EXCLUDED.enabled_override,
              -- null gelirse MEVCUT deger korunur: bu anahtari tasimayan istekler
              -- ayari sessizce kapatmasin (burada null ""degistirme"" demektir).
              credit_fiscal_on_collection=
                  COALESCE(@CreditFiscalOnCollection, fiscal_integration_settings.credit_fiscal_on_collection),
              defer_sale_until_fiscal=
                  COALESCE(@DeferSaleUntilFiscal, fiscal_integration_settings.defer_sale_until_fiscal),
              single_card_pre_add=
                  COALESCE(@SingleCardPreAdd, fiscal_integration_settings.single_card_pre_add),
              single_owner_attempt=
                  COALESCE(@SingleOwnerAttempt, fiscal_integration_settings.single_owner_attempt),
              okc_disi_odeme_enabled=
                  COALESCE(@OkcDisiOdemeEnabled, fiscal_integration_settings.okc_disi_odeme_enabled),
              updated_at=EXCLUDED.updated_at,
              updated_by_user_id=EXCLUDED.updated_by_user_id",
            new { Id = Ulid.NewUlid(now), scope.TenantId, EnabledOverride = AsFlag(request.EnabledOverride), CreditFiscalOnCollection = AsFlag(request.CreditFiscalOnCollection), DeferSaleUntilFiscal = AsFlag(request.DeferSaleUntilFiscal), SingleCardPreAdd = AsFlag(request.SingleCardPreAdd), SingleOwnerAttempt = AsFlag(request.SingleOwnerAttempt), OkcDisiOdemeEnabled = AsFlag(request.OkcDisiOdemeEnabled), Now = now, UserId = scope.UserId }, cancellationToken: ct));
        // Mali mod belleği: sonraki satış anında DB'ye gitmemek için.
        FiscalCoordinator.InvalidateFiscalModeCache();
        // Entegrasyon acildi/kapandi denetim izi (mali kayit ihlal degil).
        bool nowEnabled = request.EnabledOverride ?? fiscalDefaultEnabled;
        // A compliance event is written only when the effective state changes. With default true
        // and no override, a request with EnabledOverride=false gives was true and now false, so
        // IntegrationDisabled is written. Sending true in the same case writes nothing.
        if (nowEnabled != wasEnabled)
        {
            await compliance.TryAppendAsync(new ComplianceEventDraft(
                scope.TenantId, scope.BranchId, scope.TerminalId, nowEnabled ? "IntegrationEnabled" : "IntegrationDisabled",
                scope.UserId,
                Payload: new
                {
                    request.EnabledOverride,
                    EnabledDefault = fiscalDefaultEnabled,
                    AdminOverride = user.FindFirst("amr")?.Value,
                }), ct);
        }
        // The flags are reread after the upsert, so the response shows the merged stored values,
        // including those the request left null. enabledOverride and enabled come from the
        // request, because the upsert stores that value as sent.
        var orderIgnoreRow = await conn.QuerySingleOrDefaultAsync<FiscalIntegrationSettingsRow>(new CommandDefinition(@"SELECT credit_fiscal_on_collection AS CreditFiscalOnCollection,
       defer_sale_until_fiscal AS DeferSaleUntilFiscal,
       single_card_pre_add AS SingleCardPreAdd,
       single_owner_attempt AS SingleOwnerAttempt,
       okc_disi_odeme_enabled AS OkcDisiOdemeEnabled
  FROM fiscal_integration_settings WHERE tenant_id=@TenantId", new { scope.TenantId }, cancellationToken: ct));
        return Results.Ok(new
        {
            enabledOverride = request.EnabledOverride,
            enabledDefault = fiscalDefaultEnabled,
            enabled = nowEnabled,
            creditFiscalOnCollection = orderIgnoreRow?.CreditFiscalOnCollection ?? false,
            deferSaleUntilFiscal = orderIgnoreRow?.DeferSaleUntilFiscal ?? false,
            singleCardPreAdd = orderIgnoreRow?.SingleCardPreAdd ?? false,
            singleOwnerAttempt = orderIgnoreRow?.SingleOwnerAttempt ?? true,
            okcDisiOdemeEnabled = orderIgnoreRow?.OkcDisiOdemeEnabled ?? false,
        });
    }

    /// <summary>
    /// null stays null, so COALESCE in the SQL keeps the stored value or applies the insert
    /// default. true gives 1 and false gives 0.
    /// </summary>
    static int? AsFlag(bool? value) => value is null ? null : value.Value ? 1 : 0;

    // Oturum amr=daily_admin ile açılmış olmalı ve kullanıcının rolleri
    // arasında SUPER_ADMIN bulunmalı.
    static bool IsDailySuperAdmin(System.Security.Claims.ClaimsPrincipal user)
        => user.FindFirstValue("amr") == "daily_admin"
           && user.FindAll("role").Any(x => x.Value == "SUPER_ADMIN");

    /// <summary>
    /// Shared 403 response. Its code DAILY_SUPER_ADMIN_REQUIRED lets clients tell this refusal
    /// apart from a policy failure.
    /// </summary>
    static IResult DailySuperAdminRequired()
        => Results.Json(new
        {
            message = "Bu işlem yalnızca günlük yönetici şifresiyle açılmış oturumda kullanılabilir. Lütfen günlük yönetici şifresiyle giriş yapın.",
            code = "DAILY_SUPER_ADMIN_REQUIRED",
        }, statusCode: StatusCodes.Status403Forbidden);

    /// <summary>
    /// The enabled default is false when CentralCatalog:Enabled is missing. The token fields
    /// describe only the database override, not any token set in config.
    /// </summary>
    static async Task<IResult> GetCentralCatalogSettingsAsync(System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, IConfiguration config, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var row = await conn.QuerySingleOrDefaultAsync<CentralCatalogSettingsRow>(new CommandDefinition(@"SELECT enabled_override AS EnabledOverride, device_token_override AS DeviceTokenOverride FROM central_catalog_settings WHERE tenant_id=@TenantId", new { scope.TenantId }, cancellationToken: ct));
        var enabledDefault = config.GetValue("CentralCatalog:Enabled", false);
        var overrideToken = row?.DeviceTokenOverride;
        // Yalniz override token'in varligi ve maskeli hali doner;
        // tam deger sizdirilmaz.
        return Results.Ok(new
        {
            enabledOverride = row?.EnabledOverride,
            enabledDefault,
            enabled = row?.EnabledOverride ?? enabledDefault,
            deviceTokenConfigured = overrideToken is not null,
            deviceTokenMasked = overrideToken is null ? null : MaskToken(overrideToken),
        });
    }

    /// <summary>
    /// Writes only enabled_override, so a null in the request clears the override back to the
    /// config default. On conflict the device token column is left untouched. The response echoes
    /// the request and does not reread the row.
    /// </summary>
    static async Task<IResult> SaveCentralCatalogSettingsAsync(CentralCatalogSettingsRequest request, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO central_catalog_settings (id, tenant_id, enabled_override, updated_at, updated_by_user_id)
VALUES (@Id, @TenantId, @EnabledOverride, @Now, @UserId)
ON CONFLICT (tenant_id)
DO UPDATE SET enabled_override=EXCLUDED.enabled_override,
              updated_at=EXCLUDED.updated_at,
              updated_by_user_id=EXCLUDED.updated_by_user_id",
            new { Id = Ulid.NewUlid(now), scope.TenantId, request.EnabledOverride, Now = now, UserId = scope.UserId }, cancellationToken: ct));
        return Results.Ok(new
        {
            enabledOverride = request.EnabledOverride,
        });
    }

    // Merkezi katalog device token'i: bos gonderilirse override temizlenir.
    static async Task<IResult> SaveCentralCatalogDeviceTokenAsync(CentralCatalogDeviceTokenRequest request, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // A missing or whitespace-only token becomes null, which clears the override. Any other
        // token is trimmed before it is stored and masked.
        var token = string.IsNullOrWhiteSpace(request.DeviceToken) ? null : request.DeviceToken.Trim();
        using var conn = factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO central_catalog_settings (id, tenant_id, device_token_override, updated_at, updated_by_user_id)
VALUES (@Id, @TenantId, @DeviceToken, @Now, @UserId)
ON CONFLICT (tenant_id)
DO UPDATE SET device_token_override=EXCLUDED.device_token_override,
              updated_at=EXCLUDED.updated_at,
              updated_by_user_id=EXCLUDED.updated_by_user_id",
            new { Id = Ulid.NewUlid(now), scope.TenantId, DeviceToken = token, Now = now, UserId = scope.UserId }, cancellationToken: ct));
        // Masked with MaskToken: a 10-character token abcdefghij shows as abc…(10 kar.), and a
        // token of 6 or fewer characters shows as ***. The full token is never returned.
        return Results.Ok(new
        {
            deviceTokenConfigured = token is not null,
            deviceTokenMasked = token is null ? null : MaskToken(token),
        });
    }

    // Tam token dondurulmez: ilk uc karakter + uzunluk. Kisa token
    // tamamen gizlenir.
    static string MaskToken(string token)
        => token.Length > 6 ? $"{token[..3]}…({token.Length} kar.)" : "***";

    /// <summary>
    /// Collects diagnostics for the support screen from the database, the file system, the degraded
    /// mode state, configuration and the user's claims.
    /// </summary>
    static async Task<IResult> GetInfoAsync(System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, IAppDataPaths paths, DegradedModeState degraded, IConfiguration config, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Bu subede buluta gonderilmeyi bekleyen olay sayisi.
        var eventQueueDepth = await conn.ExecuteScalarAsync<long>(new CommandDefinition(@"SELECT COUNT(*) FROM outbox_events
WHERE tenant_id=@TenantId AND branch_id=@BranchId
  AND status IN ('Pending','Failed')", new { scope.TenantId, scope.BranchId }, cancellationToken: ct));
        // Null when the database file does not exist at the configured path. Otherwise this is its
        // size on disk in bytes.
        long? databaseSizeBytes = File.Exists(paths.DatabaseFilePath) ? new FileInfo(paths.DatabaseFilePath).Length : null;
        string? lastBackupFile = null;
        DateTime? lastBackupAt = null;
        if (Directory.Exists(paths.BackupDirectory))
        {
            // Picks the newest file matching the pattern by creation time. If the directory is
            // missing or nothing matches, both backup fields stay null.
            var newestBackup = new DirectoryInfo(paths.BackupDirectory)
                .GetFiles("drabeno-pre-*.db")
                .OrderByDescending(f => f.CreationTimeUtc)
                .FirstOrDefault();
            if (newestBackup is not null)
            {
                lastBackupFile = newestBackup.Name;
                lastBackupAt = newestBackup.CreationTimeUtc;
            }
        }
        // The version comes from the Program assembly, with a fixed fallback text when it has
        // none. healthUrl is the raw Kestrel config value and is null if the key is unset. The
        // tenant, branch and terminal names are read from claims through ClaimValue.Required.
        return Results.Ok(new
        {
            version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "bilinmiyor",
            degradedMode = degraded.IsDegraded,
            degradedReason = degraded.Reason,
            databasePath = paths.DatabaseFilePath,
            databaseSizeBytes,
            lastBackupFile,
            lastBackupAtUtc = lastBackupAt,
            healthUrl = config["Kestrel:Endpoints:Http:Url"],
            tenantName = ClaimValue.Required(user, "tenant_name"),
            branchName = ClaimValue.Required(user, "branch_name"),
            terminalName = ClaimValue.Required(user, "terminal_name"),
            eventQueueDepth,
        });
    }
}
