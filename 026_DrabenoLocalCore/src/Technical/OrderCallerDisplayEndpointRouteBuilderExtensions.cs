/*
 * Maps three endpoints that read and write one caller display settings row for each tenant, branch
 * and terminal. All three take those keys from the authenticated user's scope. Both writes are
 * upserts on that key, so settings and token can be saved in either order. The settings save
 * leaves api_token alone, and the token save writes only api_token and the audit columns. Reads
 * fall back to defaults when no row exists, and they never return the raw token, only a masked
 * form.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Technical;

/// <summary>
/// Sipariş zili (müşteri ekranı) yapılandırması. Terminal bazında ayarlar ve API token'ı burada saklanır.
/// </summary>
public static class OrderCallerDisplayEndpointRouteBuilderExtensions
{
    /// <summary>
    /// SaveAsync accepts only these exact strings, compared after trimming and case-sensitively.
    /// GetAsync reports the first one when no row exists or the stored mode is null.
    /// </summary>
    private static readonly string[] ValidModes = ["preparation_tracking", "direct_ready", "pos_integrated"];

    /// <summary>
    /// All three routes require the same authorization policy, so any user who can read the
    /// settings can also change them and the token.
    /// </summary>
    public static IEndpointRouteBuilder MapOrderCallerDisplayEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/technical/order-caller-display-settings", GetAsync)
            .RequireAuthorization("system.diagnostics.view");
        app.MapPut("/technical/order-caller-display-settings", SaveAsync)
            .RequireAuthorization("system.diagnostics.view");
        app.MapPut("/technical/order-caller-display-token", SaveTokenAsync)
            .RequireAuthorization("system.diagnostics.view");
        return app;
    }

    private static async Task<IResult> GetAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // The row is null when this terminal has never saved anything, and every response field
        // below then takes its default. Boolean columns go through dialect.BoolAsInt so that each
        // flag comes back as a number that is tested against zero below.
        var row = await conn.QuerySingleOrDefaultAsync<OrderCallerDisplaySettingsRow>(new CommandDefinition(
            $@"SELECT {dialect.BoolAsInt("enabled")} AS Enabled, base_url AS BaseUrl, provider_code AS ProviderCode,
       mode AS Mode, api_token AS ApiToken,
       {dialect.BoolAsInt("show_customer_name")} AS ShowCustomerName,
       {dialect.BoolAsInt("show_order_number")} AS ShowOrderNumber,
       {dialect.BoolAsInt("show_table_name")} AS ShowTableName,
       {dialect.BoolAsInt("show_package_badge")} AS ShowPackageBadge,
       {dialect.BoolAsInt("show_order_time")} AS ShowOrderTime,
       {dialect.BoolAsInt("show_package_orders")} AS ShowPackageOrders,
       {dialect.BoolAsInt("announce_package_orders")} AS AnnouncePackageOrders
FROM order_caller_display_settings
WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId",
            new { scope.TenantId, scope.BranchId, scope.TerminalId }, cancellationToken: ct));

        // The stored token is only tested and masked here; its full value is never put in the
        // response.
        var token = row?.ApiToken;
        return Results.Ok(new
        {
            enabled = row?.Enabled ?? false,
            baseUrl = row?.BaseUrl,
            providerCode = row?.ProviderCode,
            mode = row?.Mode ?? "preparation_tracking",
            tokenConfigured = !string.IsNullOrWhiteSpace(token),
            tokenMasked = string.IsNullOrWhiteSpace(token) ? null : MaskToken(token),
            showCustomerName = (row?.ShowCustomerName ?? 1L) != 0,
            showOrderNumber = (row?.ShowOrderNumber ?? 1L) != 0,
            showTableName = (row?.ShowTableName ?? 1L) != 0,
            showPackageBadge = (row?.ShowPackageBadge ?? 1L) != 0,
            showOrderTime = (row?.ShowOrderTime ?? 1L) != 0,
            showPackageOrders = (row?.ShowPackageOrders ?? 1L) != 0,
            announcePackageOrders = (row?.AnnouncePackageOrders ?? 1L) != 0,
        });
    }

    private static async Task<IResult> SaveAsync(
        OrderCallerDisplaySettingsRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        TimeProvider clock, CancellationToken ct)
    {
        var baseUrl = string.IsNullOrWhiteSpace(request.BaseUrl) ? null : request.BaseUrl!.Trim().TrimEnd('/');
        var providerCode = string.IsNullOrWhiteSpace(request.ProviderCode) ? null : request.ProviderCode!.Trim();
        var mode = string.IsNullOrWhiteSpace(request.Mode) ? "preparation_tracking" : request.Mode.Trim();
        // Mode is checked before the enable rule, so an invalid mode is reported even when other
        // fields are missing.
        if (!ValidModes.Contains(mode))
            return Results.BadRequest(new { error = "Geçersiz çalışma modu.", code = "CALLER_DISPLAY_INVALID_MODE" });
        // Both values are needed only when enabling; a disabled configuration can be saved with
        // either one empty.
        if (request.Enabled && (baseUrl is null || providerCode is null))
            return Results.BadRequest(new
            {
                error = "Etkinleştirmek için sunucu adresi ve sağlayıcı kodu gereklidir.",
                code = "CALLER_DISPLAY_INCOMPLETE",
            });
        // Only absolute URLs pass, so a relative path such as "api/display" is rejected.
        if (baseUrl is not null && !Uri.TryCreate(baseUrl, UriKind.Absolute, out _))
            return Results.BadRequest(new { error = "Geçersiz sunucu adresi.", code = "CALLER_DISPLAY_INVALID_URL" });

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();

        // On the first save a row is inserted, and the new Id is used only then. On a conflict the
        // existing id stays and enabled, base_url, provider_code and mode are always overwritten.
        // Each display flag uses COALESCE: a flag left out of the request keeps its stored value
        // on update and becomes 1 on insert.
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO order_caller_display_settings
  (id, tenant_id, branch_id, terminal_id, enabled, base_url, provider_code, mode, updated_at, updated_by_user_id,
   show_customer_name, show_order_number, show_table_name, show_package_badge, show_order_time,
   show_package_orders, announce_package_orders)
VALUES (@Id, @TenantId, @BranchId, @TerminalId, @Enabled, @BaseUrl, @ProviderCode, @Mode, @Now, @UserId,
        COALESCE(@ShowCustomerName, 1), COALESCE(@ShowOrderNumber, 1), COALESCE(@ShowTableName, 1),
        COALESCE(@ShowPackageBadge, 1), COALESCE(@ShowOrderTime, 1), COALESCE(@ShowPackageOrders, 1),
        COALESCE(@AnnouncePackageOrders, 1))
ON CONFLICT (tenant_id, branch_id, terminal_id)
DO UPDATE SET enabled=EXCLUDED.enabled, base_url=EXCLUDED.base_url, provider_code=EXCLUDED.provider_code,
              mode=EXCLUDED.mode, updated_at=EXCLUDED.updated_at, updated_by_user_id=EXCLUDED.updated_by_user_id,
              show_customer_name=COALESCE(@ShowCustomerName, order_caller_display_settings.show_customer_name),
              show_order_number=COALESCE(@ShowOrderNumber, order_caller_display_settings.show_order_number),
              show_table_name=COALESCE(@ShowTableName, order_caller_display_settings.show_table_name),
              show_package_badge=COALESCE(@ShowPackageBadge, order_caller_display_settings.show_package_badge),
              show_order_time=COALESCE(@ShowOrderTime, order_caller_display_settings.show_order_time),
              show_package_orders=COALESCE(@ShowPackageOrders, order_caller_display_settings.show_package_orders),
              announce_package_orders=COALESCE(@AnnouncePackageOrders, order_caller_display_settings.announce_package_orders)",
            new
            {
                Id = Ulid.NewUlid(now).ToString(),
                scope.TenantId, scope.BranchId, scope.TerminalId,
                Enabled = request.Enabled ? 1 : 0,
                BaseUrl = baseUrl, ProviderCode = providerCode, Mode = mode,
                Now = now, UserId = scope.UserId,
                ShowCustomerName = Flag(request.ShowCustomerName),
                ShowOrderNumber = Flag(request.ShowOrderNumber),
                ShowTableName = Flag(request.ShowTableName),
                ShowPackageBadge = Flag(request.ShowPackageBadge),
                ShowOrderTime = Flag(request.ShowOrderTime),
                ShowPackageOrders = Flag(request.ShowPackageOrders),
                AnnouncePackageOrders = Flag(request.AnnouncePackageOrders),
            }, cancellationToken: ct));

        // The response echoes the normalized values that were saved, not the display flags.
        return Results.Ok(new
        {
            enabled = request.Enabled,
            baseUrl,
            providerCode,
            mode,
        });
    }

    /// <summary>
    /// API Token'ı kaydeder. Boş gönderilirse token temizlenir. 16-64 karakter uzunluğu doğrulanır.
    /// </summary>
    private static async Task<IResult> SaveTokenAsync(
        OrderCallerDisplayTokenRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        TimeProvider clock, CancellationToken ct)
    {
        // A null or whitespace-only token becomes null, which clears the stored token. The 16 to
        // 64 length limit is checked after trimming.
        var token = string.IsNullOrWhiteSpace(request.ApiToken) ? null : request.ApiToken!.Trim();
        if (token is not null && (token.Length < 16 || token.Length > 64))
            return Results.BadRequest(new
            {
                error = "Token 16-64 karakter arasında olmalıdır.",
                code = "CALLER_DISPLAY_TOKEN_LENGTH",
            });

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // The upsert writes only api_token and the audit columns, so saving a token never changes
        // the display settings.
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO order_caller_display_settings
  (id, tenant_id, branch_id, terminal_id, api_token, updated_at, updated_by_user_id)
VALUES (@Id, @TenantId, @BranchId, @TerminalId, @ApiToken, @Now, @UserId)
ON CONFLICT (tenant_id, branch_id, terminal_id)
DO UPDATE SET api_token=EXCLUDED.api_token, updated_at=EXCLUDED.updated_at, updated_by_user_id=EXCLUDED.updated_by_user_id",
            new
            {
                Id = Ulid.NewUlid(now).ToString(),
                scope.TenantId, scope.BranchId, scope.TerminalId,
                ApiToken = token, Now = now, UserId = scope.UserId,
            }, cancellationToken: ct));

        // tokenRequired is true exactly when a token was stored by this call.
        return Results.Ok(new { tokenRequired = token is not null, tokenMasked = token is null ? null : MaskToken(token) });
    }

    /// <summary>
    /// Null means the flag was not sent, and the SQL COALESCE then keeps the current value.
    /// Otherwise true maps to 1 and false to 0.
    /// </summary>
    private static long? Flag(bool? value) => value is null ? null : (value.Value ? 1L : 0L);

    /// <summary>
    /// Tokens of six characters or fewer show only "***". Longer ones show the first three
    /// characters and the length, so a 20-character token "abcdef…" becomes "abc…(20 kar.)".
    /// </summary>
    private static string MaskToken(string token) =>
        token.Length <= 6 ? "***" : $"{token[..3]}…({token.Length} kar.)";
}
