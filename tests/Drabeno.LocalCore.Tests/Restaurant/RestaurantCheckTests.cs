/*
 * Runs the restaurant check flow over HTTP on a host set up for a restaurant, then reads the
 * database to confirm what each call left behind. ReadyAsync performs the restaurant first setup,
 * inserts one product directly and picks a table; OpenWithLineAsync opens a table check and adds
 * two units, so every check starts at 2500. TableCheckIsClosedAsync holds the full path and runs
 * on the default database or on PostgreSQL, depending on the settings passed in. The other tests
 * cover refused payments and closes, a repeated close, and a second check on an occupied table.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.Restaurant;

/// <summary>The table check job through /restaurant/checks: open, add a line, send to the kitchen, pay, close.</summary>
public sealed class RestaurantCheckTests
{
    /// <summary>
    /// The industryType and restaurantTableCount here are what leave restaurant_tables rows for
    /// ReadyAsync to pick from; the admin credentials are FirstSetup's own, so the sign-in that
    /// follows matches.
    /// </summary>
    private static readonly object RestaurantActivation = new
    {
        companyName = "Deniz Lokanta", branchName = "Merkez", terminalName = "Kasa 1",
        adminUsername = FirstSetup.AdminUsername, adminFullName = "Deniz Yılmaz", adminPassword = FirstSetup.AdminPassword,
        licenseType = "Standart", industryType = "restaurant", restaurantTableCount = 2,
        phone = "0532 123 45 67", taxNumber = "1234567890",
    };

    /// <summary>A restaurant first setup (two tables) and one product at 12,50 TL with 20 % VAT included.</summary>
    private static async Task<(HttpClient Client, string TableId, string ProductId)> ReadyAsync(LocalCoreHost host)
    {
        var client = await FirstSetup.SignedInAsync(host, RestaurantActivation);
        using var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create();
        conn.Open();
        // The product row needs the tenant id, read from the tenants row first setup made.
        var tenantId = await conn.ExecuteScalarAsync<string>("SELECT id FROM tenants");
        var productId = Ulid.NewUlid();
        // The product bypasses the product routes and is written straight to the table with
        // sale_price 1250 and vat_rate_bp 2000.
        await conn.ExecuteAsync("""
            INSERT INTO products (id, tenant_id, name, unit, sale_price, vat_rate_bp, tax_mode, track_stock, created_at, updated_at)
            VALUES (@Id, @TenantId, 'Ayran', 'ADET', 1250, 2000, 'inclusive', 0, @Now, @Now)
            """, new { Id = productId, TenantId = tenantId, Now = DateTimeOffset.UtcNow });
        // Ordering by name makes the chosen table the same on every run.
        var tableId = await conn.ExecuteScalarAsync<string>("SELECT id FROM restaurant_tables ORDER BY name LIMIT 1");
        return (client, tableId!, productId);
    }

    /// <summary>
    /// This helper never asserts success: it returns the status and body so refusals can be
    /// checked, and it parses the body as JSON even for error answers.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> PostAsync(HttpClient client, string path, object body)
    {
        var response = await client.PostAsJsonAsync(path, body);
        return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    private static async Task<string> OpenWithLineAsync(HttpClient client, string tableId, string productId)
    {
        // Every call carries a new clientRequestId, so none is taken as a repeat of another.
        var (_, opened) = await PostAsync(client, "/restaurant/checks",
            new { clientRequestId = Ulid.NewUlid(), checkType = "Table", tableId, guestCount = 2 });
        var id = opened.GetProperty("check").GetProperty("id").GetString()!;
        // quantity 2000 in thousandths is two units, 2 × 1250 = 2500, the total the later payment
        // and close figures rely on.
        var (status, _) = await PostAsync(client, $"/restaurant/checks/{id}/lines",
            new { clientRequestId = Ulid.NewUlid(), productId, quantity = 2000 });
        Assert.Equal(HttpStatusCode.OK, status);
        return id;
    }

    [Fact]
    public Task A_table_check_is_opened_sent_to_the_kitchen_paid_in_cash_and_closed_into_one_sale() => TableCheckIsClosedAsync(null);

    /// <summary>The same job on PostgreSQL, where the check's voided flag is a BOOLEAN column.</summary>
    [PostgresFact]
    public async Task A_table_check_is_closed_into_one_sale_on_postgres()
    {
        // The PostgreSQL database lives for the test, and its settings replace the host's default.
        using var database = new Tenancy.TestSupport.PostgresDatabase();
        await TableCheckIsClosedAsync(database.Settings());
    }

    private static async Task TableCheckIsClosedAsync(Dictionary<string, string>? settings)
    {
        // Null settings keep the host's default database.
        using var host = new LocalCoreHost(settings: settings);
        var (client, tableId, productId) = await ReadyAsync(host);
        var id = await OpenWithLineAsync(client, tableId, productId);

        var (sent, _) = await PostAsync(client, $"/restaurant/checks/{id}/send-to-kitchen", new { clientRequestId = Ulid.NewUlid() });
        // Tendered 3000 is applied as 2500 against the total with 500 change, which leaves the
        // check fully paid.
        var (paid, payBody) = await PostAsync(client, $"/restaurant/checks/{id}/payments",
            new { clientRequestId = Ulid.NewUlid(), method = "CASH", tenderedAmount = 3000, appliedAmount = 2500, changeAmount = 500 });
        var (closed, close) = await PostAsync(client, $"/restaurant/checks/{id}/close", new { clientRequestId = Ulid.NewUlid() });

        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.OK, HttpStatusCode.OK), (sent, paid, closed));
        Assert.Equal("Paid", payBody.GetProperty("check").GetProperty("settlementStatus").GetString());
        Assert.Equal(2500, close.GetProperty("grandTotal").GetInt64());
        using var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create();
        conn.Open();
        // The check row must be Closed and point at the sale the close call reported.
        var check = await conn.QuerySingleAsync<(string Status, string SaleId)>(
            "SELECT lifecycle_status, sale_id FROM restaurant_checks WHERE id=@Id", new { Id = id });
        Assert.Equal(("Closed", close.GetProperty("saleId").GetString()), check);
        // The payment row stores the tendered 3000 as amount and the 500 as change_given, while
        // the sale's grand_total is the applied 2500.
        var sale = await conn.QuerySingleAsync<(string Status, long Total, long Paid, long Change)>("""
            SELECT s.status, s.grand_total, p.amount, p.change_given FROM sales s JOIN sale_payments p ON p.sale_id = s.id WHERE s.id=@Id
            """, new { Id = check.SaleId });
        Assert.Equal(("Completed", 2500L, 3000L, 500L), sale);
        // One send gives one kitchen batch, the line marked Sent, and a table session closed
        // together with the check.
        Assert.Equal(("Sent", 1L, "Closed"), (
            await conn.ExecuteScalarAsync<string>("SELECT kitchen_status FROM restaurant_check_lines WHERE check_id=@Id", new { Id = id }),
            await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM kitchen_dispatch_batches WHERE check_id=@Id", new { Id = id }),
            await conn.ExecuteScalarAsync<string>("SELECT status FROM restaurant_table_sessions WHERE check_id=@Id", new { Id = id })));
    }

    [Fact]
    public async Task A_check_with_a_balance_or_unsent_lines_is_not_closed_and_a_repeated_close_returns_the_first_sale()
    {
        using var host = new LocalCoreHost();
        var (client, tableId, productId) = await ReadyAsync(host);
        var id = await OpenWithLineAsync(client, tableId, productId);

        // Paying before the line is sent is refused with UNSENT_LINES, so nothing is applied and
        // the balance stays 2500.
        var (_, unsentPay) = await PostAsync(client, $"/restaurant/checks/{id}/payments",
            new { clientRequestId = Ulid.NewUlid(), method = "CASH", tenderedAmount = 2500, appliedAmount = 2500, changeAmount = 0 });
        await PostAsync(client, $"/restaurant/checks/{id}/send-to-kitchen", new { clientRequestId = Ulid.NewUlid() });
        // That earlier refusal is why this close meets REMAINING_BALANCE even though the line has
        // now been sent.
        var (_, unpaidClose) = await PostAsync(client, $"/restaurant/checks/{id}/close", new { clientRequestId = Ulid.NewUlid() });
        await PostAsync(client, $"/restaurant/checks/{id}/payments",
            new { clientRequestId = Ulid.NewUlid(), method = "CASH", tenderedAmount = 2500, appliedAmount = 2500, changeAmount = 0 });
        var (_, first) = await PostAsync(client, $"/restaurant/checks/{id}/close", new { clientRequestId = Ulid.NewUlid() });
        // The repeat close uses a new clientRequestId, so it is not a replay of the first request;
        // it still answers OK with alreadyClosed and the first sale's id, and only one sales row
        // exists.
        var (again, second) = await PostAsync(client, $"/restaurant/checks/{id}/close", new { clientRequestId = Ulid.NewUlid() });

        Assert.Equal(("UNSENT_LINES", "REMAINING_BALANCE"),
            (unsentPay.GetProperty("code").GetString(), unpaidClose.GetProperty("code").GetString()));
        Assert.Equal((HttpStatusCode.OK, first.GetProperty("saleId").GetString(), true),
            (again, second.GetProperty("saleId").GetString(), second.GetProperty("alreadyClosed").GetBoolean()));
        using var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create();
        conn.Open();
        Assert.Equal(1L, await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM sales"));
    }

    [Fact]
    public async Task A_second_check_cannot_open_on_a_table_that_already_has_an_open_one()
    {
        using var host = new LocalCoreHost();
        var (client, tableId, productId) = await ReadyAsync(host);
        await OpenWithLineAsync(client, tableId, productId);

        // The second open on the same table is answered 409 TABLE_ALREADY_OPEN, and the database
        // still holds a single check for that table.
        var (status, body) = await PostAsync(client, "/restaurant/checks",
            new { clientRequestId = Ulid.NewUlid(), checkType = "Table", tableId, guestCount = 1 });

        Assert.Equal((HttpStatusCode.Conflict, "TABLE_ALREADY_OPEN"), (status, body.GetProperty("code").GetString()));
        using var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create();
        conn.Open();
        Assert.Equal(1L, await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM restaurant_checks WHERE table_id=@TableId", new { TableId = tableId }));
    }
}
