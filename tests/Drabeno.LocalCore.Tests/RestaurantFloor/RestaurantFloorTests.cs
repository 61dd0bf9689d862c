/*
 * Signs in after a restaurant first setup and reads the floor and waiter routes. The tests cover
 * the default hall with its two empty tables, the signed-in user's waiter capabilities, the remote
 * waiter payment gate and the hiding of open amounts by terminal kind. The last two tests change
 * branch_restaurant_settings directly in the database between requests, using an upsert so the
 * write works whether or not the branch already has a settings row. GetOkAsync asserts a 200 and
 * hands back the parsed body to the rest of each test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.TerminalModes;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.RestaurantFloor;

/// <summary>The floor screen and the waiter capability set, read through the running program.</summary>
public sealed class RestaurantFloorTests
{
    private static readonly object RestaurantActivation = new
    {
        companyName = "Deniz Lokanta", branchName = "Merkez", terminalName = "Kasa 1",
        adminUsername = FirstSetup.AdminUsername, adminFullName = "Deniz Yılmaz", adminPassword = FirstSetup.AdminPassword,
        licenseType = "Standart", industryType = "restaurant", restaurantTableCount = 2,
        phone = "0532 123 45 67", taxNumber = "1234567890",
    };

    /// <summary>
    /// Reads the body as text first so that a non-200 failure message can include it, and only then
    /// parses it.
    /// </summary>
    private static async Task<JsonElement> GetOkAsync(HttpClient client, string path)
    {
        var response = await client.GetAsync(path);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{path}: {(int)response.StatusCode} {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    [Fact]
    public async Task The_floor_state_lists_the_first_setup_hall_and_its_empty_tables()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host, RestaurantActivation);

        var floor = await GetOkAsync(client, "/restaurant/floor-state");

        // The activation's restaurantTableCount of 2 yields one hall, and every listed table must
        // belong to it and be in the EMPTY state.
        var hall = Assert.Single(floor.GetProperty("halls").EnumerateArray());
        var tables = floor.GetProperty("tables").EnumerateArray().ToList();
        Assert.Equal(2, tables.Count);
        Assert.All(tables, t => Assert.Equal((hall.GetProperty("id").GetString(), "EMPTY"),
            (t.GetProperty("hallId").GetString(), t.GetProperty("state").GetString())));
    }

    [Fact]
    public async Task The_waiter_capabilities_answer_for_the_signed_in_user()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host, RestaurantActivation);

        var caps = await GetOkAsync(client, "/restaurant/waiter/capabilities");

        Assert.True(caps.GetProperty("canOpenCheck").GetBoolean());
        Assert.True(caps.GetProperty("kitchenDisplayEnabled").GetBoolean());
    }

    [Fact]
    public async Task A_remote_waiter_payment_is_refused_until_the_branch_allows_it()
    {
        // Waiter:RemoteEnabled is on, so the remote header is accepted at all; any refusal tested
        // here must then come from the branch setting.
        using var host = new LocalCoreHost(settings: new Dictionary<string, string> { ["Waiter:RemoteEnabled"] = "true" });
        var client = await FirstSetup.SignedInAsync(host, RestaurantActivation);
        // Posts a cash payment of 100, marked remote by the header, to a check id that no check
        // has. It returns the error code only on a 403 and null for any other status, so null
        // means the capability gate let the request through to the missing check.
        async Task<string?> GateCodeAsync()
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/restaurant/checks/01JUNKNOWNCHECK0000000000/payments")
            { Content = JsonContent.Create(new { method = "CASH", amount = 100 }) };
            request.Headers.Add("X-Drabeno-Waiter-Remote", "1");
            var response = await client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            return response.StatusCode == HttpStatusCode.Forbidden ? JsonDocument.Parse(text).RootElement.GetProperty("code").GetString() : null;
        }

        var refused = await GateCodeAsync();
        using (var conn = host.OpenDb())
        {
            // The first setup creates a single branch, so a plain SELECT finds its id.
            var branchId = await conn.ExecuteScalarAsync<string>("SELECT id FROM branches");
            await conn.ExecuteAsync("""
                INSERT INTO branch_restaurant_settings (branch_id, waiter_can_take_payment, updated_at) VALUES (@BranchId, 1, @Now)
                ON CONFLICT (branch_id) DO UPDATE SET waiter_can_take_payment = 1
                """, new { BranchId = branchId, Now = DateTimeOffset.UtcNow });
        }
        var allowed = await GateCodeAsync();

        // Before the flag is set the payment is refused with WAITER_CAPABILITY_DISABLED; after it
        // is set, no 403 comes back.
        Assert.Equal(("WAITER_CAPABILITY_DISABLED", null), (refused, allowed));
    }

    [Fact]
    public async Task With_open_amounts_hidden_only_the_cashier_terminal_sees_the_floor_amounts()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host, RestaurantActivation);
        using var conn = host.OpenDb();
        var branchId = await conn.ExecuteScalarAsync<string>("SELECT id FROM branches");
        // Hides open amounts for the branch; whether the floor honours this then depends on the
        // terminal's kind.
        await conn.ExecuteAsync("""
            INSERT INTO branch_restaurant_settings (branch_id, waiter_hide_open_amounts, updated_at) VALUES (@BranchId, 1, @Now)
            ON CONFLICT (branch_id) DO UPDATE SET waiter_hide_open_amounts = 1
            """, new { BranchId = branchId, Now = DateTimeOffset.UtcNow });

        var onCashier = await GetOkAsync(client, "/restaurant/floor-state");
        var terminalId = await conn.ExecuteScalarAsync<string>("SELECT id FROM terminals");
        // The single terminal from first setup acts as the cashier until its kind is changed to
        // DELIVERY here.
        await conn.ExecuteAsync("UPDATE terminals SET terminal_kind = 'DELIVERY' WHERE id = @terminalId", new { terminalId });
        // Drops the mode TerminalModeService holds for this terminal, so the next request reads
        // the new kind from the table.
        host.Services.GetRequiredService<TerminalModeService>().Invalidate(terminalId!);
        var onDelivery = await GetOkAsync(client, "/restaurant/floor-state");

        // On the cashier terminal amountsHidden is false; the same client on the now-delivery
        // terminal gets it as true.
        Assert.Equal((false, true), (onCashier.GetProperty("amountsHidden").GetBoolean(), onDelivery.GetProperty("amountsHidden").GetBoolean()));
    }
}
