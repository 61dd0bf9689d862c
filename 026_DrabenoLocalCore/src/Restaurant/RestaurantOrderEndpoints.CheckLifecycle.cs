/*
 * Handles two parts of a restaurant check's life: reversing a posted partial sale and adding a
 * payment. The reversal runs inside a transaction the caller supplies. It marks the sale reversed,
 * and while the check is still open it also cancels the sale's payments, recomputes the totals and
 * writes a change-log entry. Adding a payment checks, in order, the method's permission, whether
 * the method is active, its payment-method code, the amount arithmetic and any credit approval.
 * Only then does it hand the write to a closure, which runs under the check-mutation gate or the
 * retry helper.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.PaymentMethods;
using Microsoft.AspNetCore.Http;
using System.Data;
using System.Security.Claims;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Reverses one POSTED partial sale and, while its check is still open, cancels the payments
    /// tied to it and recomputes the check totals inside the caller's transaction.
    /// </summary>
    internal static async Task<bool> ReversePartialSaleWithinTransactionAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        string tenantId, string terminalId, string? userId,
        string saleId, string reason, DateTimeOffset now, CancellationToken ct)
    {
        var state = await conn.QuerySingleOrDefaultAsync<PartialSaleStateRow>(new CommandDefinition(
            @"SELECT ps.check_id, ps.branch_id, ps.status, c.lifecycle_status
  FROM restaurant_check_partial_sales ps JOIN restaurant_checks c ON c.id = ps.check_id
 WHERE ps.sale_id=@SaleId AND ps.tenant_id=@TenantId",
            new { SaleId = saleId, TenantId = tenantId }, tx, cancellationToken: ct));
        // A missing sale, or one in any status other than Posted, returns false and nothing is
        // written.
        if (state is null || state.status != "Posted") return false;

        // The repeated status='Posted' filter limits the update to a sale that is still posted
        // when the statement runs.
        await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE restaurant_check_partial_sales SET status='Reversed', reversed_at=@Now, reversal_reason=@Reason WHERE sale_id=@SaleId AND status='Posted'",
            new { SaleId = saleId, Now = now, Reason = reason }, tx, cancellationToken: ct));

        // On a check that is no longer open, only the sale row changes; its payments and totals
        // stay as they are, and the result is still true.
        if (state.lifecycle_status != "Open") return true;

        // Null terminal and user ids become empty strings here, because the scope is built from
        // strings and the branch comes from the sale row.
        var scope = new AuthenticatedScope(tenantId, state.branch_id, terminalId ?? string.Empty, string.Empty, userId ?? string.Empty);
        // Only posted payments linked to this sale are cancelled, and their row_version is bumped.
        await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE restaurant_check_payments
   SET status='Cancelled', cancelled_at=@Now, cancelled_by_user_id=@UserId, cancellation_reason=@Reason,
       row_version=row_version+1
 WHERE check_id=@CheckId AND partial_sale_id=@SaleId AND status='Posted'",
            new { CheckId = state.check_id, SaleId = saleId, Now = now, UserId = userId, Reason = reason }, tx, cancellationToken: ct));
        // The totals are recomputed after the cancellation so they no longer count the cancelled
        // payments.
        await RecomputeTotalsAsync(conn, tx, dialect, scope, state.check_id, now, ct);

        await InsertChangeLogAsync(conn, tx, scope, state.check_id, "RestaurantCheck", state.check_id, "PartialSaleReversed", now, ct);
        return true;
    }

    /// <summary>
    /// Counts enabled, undeleted restaurant-channel profiles for this provider, both tenant-wide
    /// ones (null branch) and those for the scope's branch; any match gives true.
    /// </summary>
    private static async Task<bool> HasRestaurantCloudDeviceAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, CancellationToken ct)
        => (await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT COUNT(*) FROM fiscal_device_profiles
 WHERE tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId)
   AND provider='hugin-s1-cloud' AND channel='restaurant'
   AND enabled=1 AND deleted_at IS NULL",
            new { scope.TenantId, scope.BranchId }, tx, cancellationToken: ct))) > 0;

    // True when the request carries the waiter-app (LAN handheld) marker AND its handheld
    // device token resides on a terminal that owns an active fiscal device (the waiter/device
    // duty split).
    private static async Task<bool> IsHandheldWithOwnFiscalDeviceAsync(
        ClaimsPrincipal user, HttpContext http, IDbConnection conn, IDbTransaction tx,
        AuthenticatedScope scope, CancellationToken ct)
        => http.Items.ContainsKey(WaiterLanOriginItemKey)
           && !string.IsNullOrEmpty(user.FindFirst("handheld_device_id")?.Value)
           && await Handheld.HandheldService.HasOwnFiscalDeviceAsync(
               conn, tx, scope.TenantId, scope.TerminalId, ct);

    /// <summary>
    /// The standard entry point: the card is not collected externally, and the work runs through
    /// the check-mutation gate.
    /// </summary>
    private static Task<IResult> AddPaymentAsync(
        string id, AddRestaurantCheckPaymentRequest request,
        ClaimsPrincipal user, HttpContext http,
        IDbConnectionFactory factory, SqlDialect dialect,
        AuthService auth, TimeProvider clock, CancellationToken ct) =>
        AddPaymentCoreAsync(id, request, user, http, factory, dialect, auth, clock,
            cardCollectedExternally: false, ct, gated: true);

    private static async Task<IResult> AddPaymentCoreAsync(
        string id, AddRestaurantCheckPaymentRequest request,
        ClaimsPrincipal user, HttpContext http,
        IDbConnectionFactory factory, SqlDialect dialect,
        AuthService auth, TimeProvider clock,
        bool cardCollectedExternally, CancellationToken ct, bool gated)
    {
        // A method with no mapped permission is treated as invalid before any permission check
        // happens.
        var permission = Permissions.ForPaymentMethod(request.Method);
        if (permission is null) return Invalid("Geçersiz ödeme yöntemi.");
        if (!Permissions.Has(user, permission)) return Microsoft.AspNetCore.Http.Results.Forbid();
        if (await PaymentMethodAvailability.FindInactiveAsync(
                factory, dialect, AuthenticatedScope.From(user).TenantId, [request.Method], ct) is { } inactiveKod)
            return PaymentMethodAvailability.InactiveResult(inactiveKod);
        // Requests from the waiter LAN lose their payment-method code, so only other callers have
        // the code validated.
        if (http.Items.ContainsKey(WaiterLanOriginItemKey))
            request = request with { PaymentMethodKod = null };
        else if (await PaymentMethodAvailability.ValidateSelectedKodsAsync(
                factory, dialect, AuthenticatedScope.From(user).TenantId,
                [(request.Method, request.PaymentMethodKod)], ct) is { } kodHata)
            return kodHata;
        // Tendered minus change must equal applied. For example, tendered 100 and change 20 is
        // valid only when applied is 80, while applied 90 is rejected.
        if (request.AppliedAmount <= 0 || request.ChangeAmount < 0 ||
            request.ChangeAmount > request.TenderedAmount ||
            request.TenderedAmount - request.ChangeAmount != request.AppliedAmount)
            return Invalid("Ödeme tutarları geçersiz.");
        var scope = AuthenticatedScope.From(user);
        string? creditLimitApproverId = null;
        // For CREDIT, the approver is the caller if they hold approval rights, otherwise a manager
        // whose credentials are verified; with neither, the approver id stays null.
        if (request.Method == "CREDIT")
        {
            if (CanApproveCreditLimit(user)) creditLimitApproverId = scope.UserId;
            else if (request.ManagerApproval is not null)
            {
                // The manager's login is audited with the remote IP and the request trace id.
                var approver = await auth.AuthenticateAsync(
                    new LoginRequest(request.ManagerApproval.Username, request.ManagerApproval.Password),
                    new LoginAuditContext(http.Connection.RemoteIpAddress?.ToString(),
                        http.TraceIdentifier, request.ManagerApproval.Username),
                    ct);
                // Bad credentials give a 401; a valid user without approval rights gives a 403
                // below.
                if (approver is null)
                    return Microsoft.AspNetCore.Http.Results.Json(
                        new { error = "Yönetici kullanıcı adı veya şifresi hatalı.",
                            code = "MANAGER_APPROVAL_INVALID_CREDENTIALS" }, statusCode: 401);
                if (!CanApproveCreditLimit(approver.CreatePrincipal()))
                    return Microsoft.AspNetCore.Http.Results.Json(
                        new { error = "Bu kullanıcının onaylama yetkisi yok.",
                            code = "MANAGER_APPROVAL_INSUFFICIENT_PERMISSION" }, statusCode: 403);
                creditLimitApproverId = approver.UserId;
            }
        }

        // The closure captures the validated request and the approver, so the gate or retry helper
        // can call it again unchanged.
        Task<IResult> InnerAsync() => AddPaymentOnceAsync(
            id, request, user, http, factory, dialect, clock,
            cardCollectedExternally, creditLimitApproverId, ct);

        // Gated calls are serialized per check id; ungated calls only go through the retry helper.
        if (gated)
            return await RunCheckMutationAsync(http, [id], InnerAsync, ct);
        return await RetryInnerAsync(http, InnerAsync, ct);
    }
}
