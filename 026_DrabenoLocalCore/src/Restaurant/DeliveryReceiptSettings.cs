/*
 * Serves GET and PUT on one route, both behind the "tenant.manage" policy, for two delivery
 * receipt flags of the caller's branch. The branch comes from the authenticated claims, never from
 * the request. Both flags are read together through LoadAsync. PUT reads the current values,
 * upserts only the flags that were sent into branch_restaurant_settings, writes one audit entry
 * per sent flag, re-reads, and commits, all in one transaction.
 */
namespace Drabeno.LocalCore.Restaurant;

using System.Data;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Printing;

public sealed record DeliveryReceiptSettingsResponse(
    bool DeliverySaleReceiptPrintEnabled,
    bool PackingSlipReturnBarcodeEnabled);

/// <summary>
/// A null field means "leave unchanged"; the barcode field defaults to null, so a body that omits
/// it does not touch that flag.
/// </summary>
public sealed record UpdateDeliveryReceiptSettingsRequest(
    bool? DeliverySaleReceiptPrintEnabled,
    bool? PackingSlipReturnBarcodeEnabled = null);

public static class DeliveryReceiptSettings
{
    public const string Route = "/backoffice/tenant/delivery-receipt-settings";

    public static IEndpointRouteBuilder MapDeliveryReceiptSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet(Route, GetAsync).RequireAuthorization("tenant.manage");
        app.MapPut(Route, UpdateAsync).RequireAuthorization("tenant.manage");
        return app;
    }

    public static async Task<bool> LoadPackingSlipReturnBarcodeEnabledAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        SqlDialect dialect,
        string branchId,
        CancellationToken ct)
    {
        // The dialect turns the boolean column into an integer. With no row for the branch, or a
        // NULL column, the scalar is null.
        var raw = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT " + dialect.BoolAsInt("packing_slip_return_barcode_enabled") + " FROM branch_restaurant_settings WHERE branch_id=@BranchId",
            new { BranchId = branchId }, tx, cancellationToken: ct));
        // Only exactly 1 counts as enabled, so a missing row or NULL reads as false.
        return raw == 1;
    }

    // NULL row = unset; accessors own the defaults (packing-slip return barcode disabled by default).
    private static async Task<DeliveryReceiptSettingsResponse> LoadAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string branchId, CancellationToken ct)
    {
        // The default for the sale receipt flag is decided inside ReceiptAutoPrintPolicy, not
        // here.
        var saleReceipt = await ReceiptAutoPrintPolicy.LoadDeliverySaleReceiptPrintEnabledAsync(conn, tx, dialect, branchId, ct);
        var packingBarcode = await LoadPackingSlipReturnBarcodeEnabledAsync(conn, tx, dialect, branchId, ct);
        return new DeliveryReceiptSettingsResponse(saleReceipt, packingBarcode);
    }

    private static async Task<IResult> GetAsync(ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        return Results.Ok(await LoadAsync(conn, null, dialect, scope.BranchId, ct));
    }

    private static async Task<IResult> UpdateAsync(
        UpdateDeliveryReceiptSettingsRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // An update must carry at least one flag; a body with both null gets 400 with code
        // DELIVERY_RECEIPT_SETTINGS_INVALID.
        if (request.DeliverySaleReceiptPrintEnabled is null && request.PackingSlipReturnBarcodeEnabled is null)
            return Results.BadRequest(new { error = "Paket satış fişi (deliverySaleReceiptPrintEnabled) ya da paket fişi iade barkodu (packingSlipReturnBarcodeEnabled) ayarı zorunludur.", code = "DELIVERY_RECEIPT_SETTINGS_INVALID" });

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        // The upsert, the audit rows and the final re-read share this transaction, so either all
        // of them persist or none do.
        using var tx = conn.BeginTransaction();
        try
        {
            // Read inside the transaction; it supplies the "before" audit values and fills unsent
            // flags when the branch has no row yet.
            var before = await LoadAsync(conn, tx, dialect, scope.BranchId, ct);
            // Example: request (receipt true, barcode null) with stored (false, true) gives
            // receipt true, barcode true.
            var receipt = request.DeliverySaleReceiptPrintEnabled ?? before.DeliverySaleReceiptPrintEnabled;
            var barcode = request.PackingSlipReturnBarcodeEnabled ?? before.PackingSlipReturnBarcodeEnabled;
            // The conflict update sets only the sent flags, so an existing row keeps the other
            // column even though the INSERT values carry merged ones.
            var sets = new List<string>();
            if (request.DeliverySaleReceiptPrintEnabled is not null) sets.Add("delivery_sale_receipt_print_enabled = @Receipt");
            if (request.PackingSlipReturnBarcodeEnabled is not null) sets.Add("packing_slip_return_barcode_enabled = @Barcode");
            // updated_at is always set, which also keeps the SET list from ever being empty.
            sets.Add("updated_at = @Now");
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO branch_restaurant_settings (branch_id, delivery_sale_receipt_print_enabled, packing_slip_return_barcode_enabled, updated_at)\r\n" +
                "VALUES (@BranchId, @Receipt, @Barcode, @Now)\r\n" +
                "ON CONFLICT (branch_id) DO UPDATE SET " + string.Join(", ", sets),
                new { scope.BranchId, Receipt = receipt ? 1 : 0, Barcode = barcode ? 1 : 0, Now = now }, tx, cancellationToken: ct));

            // One audit entry per sent flag, written even when the new value equals the old one.
            if (request.DeliverySaleReceiptPrintEnabled is not null)
                await CariLedger.InsertAuditAsync(
                    conn, tx, dialect, scope,
                    "restaurant.delivery_sale_receipt.update", "BranchRestaurantSettings", scope.BranchId,
                    new { before.DeliverySaleReceiptPrintEnabled }, new { DeliverySaleReceiptPrintEnabled = receipt },
                    now, ct);
            if (request.PackingSlipReturnBarcodeEnabled is not null)
                await CariLedger.InsertAuditAsync(
                    conn, tx, dialect, scope,
                    "restaurant.packing_slip_return_barcode.update", "BranchRestaurantSettings", scope.BranchId,
                    new { before.PackingSlipReturnBarcodeEnabled }, new { PackingSlipReturnBarcodeEnabled = barcode },
                    now, ct);

            // Re-read before commit so the response shows what is stored, including values from
            // the unsent flag.
            var response = await LoadAsync(conn, tx, dialect, scope.BranchId, ct);
            tx.Commit();

            return Results.Ok(response);
        }
        catch
        {
            // Any failure, including a failed audit, undoes the upsert before the exception is
            // rethrown.
            tx.Rollback();
            throw;
        }
    }
}
