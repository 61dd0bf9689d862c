using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.Sales;

public sealed class SalesTests
{
    /// <summary>First setup, sign-in (opens the shift; /auth/me gives the scope), and one product at 12,50 TL with 20 % VAT included.</summary>
    private static async Task<(AuthenticatedScope Scope, string ShiftId, string ProductId)> ReadyAsync(LocalCoreHost host)
    {
        var me = await (await FirstSetup.SignedInAsync(host)).GetFromJsonAsync<JsonElement>("/auth/me");
        string Claim(string name) => me.GetProperty(name).GetString()!;
        var scope = new AuthenticatedScope(Claim("tenantId"), Claim("branchId"), Claim("terminalId"), Claim("warehouseId"), Claim("userId"));
        using var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create();
        conn.Open();
        var productId = Ulid.NewUlid();
        await conn.ExecuteAsync("""
            INSERT INTO products (id, tenant_id, name, unit, sale_price, vat_rate_bp, tax_mode, track_stock, created_at, updated_at)
            VALUES (@Id, @TenantId, 'Ayran', 'ADET', 1250, 2000, 'inclusive', 0, @Now, @Now)
            """, new { Id = productId, scope.TenantId, Now = DateTimeOffset.UtcNow });
        return (scope, Claim("shiftId"), productId);
    }

    private static CreateSaleRequest Cash(string shiftId, string productId, long quantity, long paid, long change, long lineDiscount = 0) =>
        new(shiftId, null, 0, null,
            [new CreateSaleLineRequest(productId, quantity, null, lineDiscount, null)],
            [new CreateSalePaymentRequest("CASH", paid, change, "")]);

    [Fact]
    public async Task A_cash_sale_is_stored_with_its_lines_and_payment_and_the_shift_closes_over_it()
    {
        using var host = new LocalCoreHost();
        var (scope, shiftId, productId) = await ReadyAsync(host);
        var sales = host.Services.GetRequiredService<SalesService>();

        var result = await sales.CreateSaleAsync(Cash(shiftId, productId, 2000, 3000, 500).ToCommand(Ulid.NewUlid(), scope, null, null), CancellationToken.None);

        Assert.Equal(2500, result.GrandTotal.Minor);
        using var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create();
        conn.Open();
        var sale = await conn.QuerySingleAsync<(string Status, long GrandTotal, string ShiftId)>(
            "SELECT status, grand_total, shift_id FROM sales WHERE id=@Id", new { Id = result.SaleId });
        Assert.Equal(("Completed", 2500L, shiftId), sale);
        var line = await conn.QuerySingleAsync<(string Name, long Quantity, long LineTotal)>(
            "SELECT product_name, quantity, line_total FROM sale_lines WHERE sale_id=@Id", new { Id = result.SaleId });
        Assert.Equal(("Ayran", 2000L, 2500L), line);
        var pay = await conn.QuerySingleAsync<(string Method, long Amount, long Change)>(
            "SELECT method, amount, change_given FROM sale_payments WHERE sale_id=@Id", new { Id = result.SaleId });
        Assert.Equal(("CASH", 3000L, 500L), pay);

        var closed = await ShiftService.CloseOpenShiftAsync(conn, null, host.Services.GetRequiredService<SqlDialect>(),
            scope.TenantId, scope.TerminalId, DateTimeOffset.UtcNow, CancellationToken.None);
        Assert.NotNull(closed);
    }
}
