/*
 * Drives the till's HTTP routes end to end, with a fresh LocalCoreHost in every test. Each test
 * starts from ReadyAsync, which signs in and creates one product, then posts JSON and reads the
 * answers as JsonElement. SellAsync posts a one-line sale with a single payment, and the limit and
 * outbox tests build on it. Amounts are minor units, so 1250 is 12,50. Quantities are scaled by
 * 1000, so 1000 is one piece and an opening stock of 10000 is ten. RestaurantServiceTests calls
 * ReadyAsync with its own activation.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.Mapped;

/// <summary>The till's own routes that Program now maps: parked sales, ödenmez persons, note presets, the quick-pick
/// layout, terminal/branch settings, terminal identity and modes, barcode lookup and the outbox status.</summary>
public sealed class PosTests
{
    /// <summary>First setup, sign-in and one product (12,50 TL, barcode 8690000000017, 10 in stock).</summary>
    internal static async Task<(HttpClient Client, string ShiftId, string ProductId)> ReadyAsync(LocalCoreHost host, object? activation = null)
    {
        // Setup and sign-in come from FirstSetup, and activation is passed through as given, which
        // lets RestaurantServiceTests set up a restaurant instead.
        var client = await FirstSetup.SignedInAsync(host, activation);
        // The signed-in session's /auth/me answer carries the open shift id that sales need; it is
        // returned as ShiftId.
        var me = await client.GetFromJsonAsync<JsonElement>("/auth/me");
        // Prices are minor units and vatRateBp is in basis points, so 2000 is 20 %. An
        // openingStock of 10000 is ten pieces at the 1000 quantity scale.
        var created = await client.PostAsJsonAsync("/backoffice/products", new
        {
            name = "Ayran", unit = "adet", isWeighted = false, purchasePrice = 500L, salePrice = 1250L,
            vatRateBp = 2000, taxMode = "Inclusive", barcode = "8690000000017", criticalStock = 0L, openingStock = 10000L,
        });
        // The response body is the assertion message, so a refused product shows the server's
        // reason instead of a bare false.
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        // The new product's id is read from the creation answer and used later as the product of
        // sale lines, parked lines and layouts.
        var productId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString()!;
        return (client, me.GetProperty("shiftId").GetString()!, productId);
    }

    /// <summary>
    /// Builds a sale of one line at quantity 1000, which is one piece at 12,50, so 1250 minor. It
    /// is paid by the single given payment, and the callers here pass 1250 so payment and total
    /// agree.
    /// </summary>
    internal static Task<HttpResponseMessage> SellAsync(HttpClient client, string shiftId, string productId, CreateSalePaymentRequest payment)
    {
        var post = new HttpRequestMessage(HttpMethod.Post, "/sales")
        {
            Content = JsonContent.Create(new CreateSaleRequest(shiftId, null, 0, null,
                [new CreateSaleLineRequest(productId, 1000, null, 0, null)], [payment])),
        };
        // Each call gets a new ULID as its idempotency key, so two identical sales in a row count
        // as two sales rather than a repeat of the first, and the limit test relies on that.
        post.Headers.Add("Idempotency-Key", Domain.Ulid.NewUlid());
        return client.SendAsync(post);
    }

    [Fact]
    public async Task A_sale_parked_on_the_till_is_listed_and_resumed_with_its_basket()
    {
        using var host = new LocalCoreHost();
        var (client, _, productId) = await ReadyAsync(host);
        var id = Domain.Ulid.NewUlid();

        // The parked basket is stored as opaque payloadJson with a version, plus display lines.
        // Two pieces (quantityScaled 2000) at 1250 give lineTotalMinor and totalMinor of 2500.
        var parked = await client.PostAsJsonAsync("/pos/parked-sales", new
        {
            id, customerName = "", saleName = "Masa yanı", payloadVersion = 1, payloadJson = "{\"cart\":[1]}", totalMinor = 2500L,
            lines = new[] { new { productName = "Ayran", variantName = "", quantityScaled = 2000L, unit = "adet", unitPriceMinor = 1250L, lineTotalMinor = 2500L, productId } },
        });
        Assert.True(parked.IsSuccessStatusCode, await parked.Content.ReadAsStringAsync());
        // The list is read before the restore, so the id is checked while the sale is still
        // parked.
        var list = await client.GetFromJsonAsync<JsonElement>("/pos/parked-sales");
        var restored = await client.PostAsJsonAsync("/pos/parked-sales/restore", new { id, code = "" });

        Assert.Contains(id, list.ToString());
        Assert.True(restored.IsSuccessStatusCode, await restored.Content.ReadAsStringAsync());
        var body = await restored.Content.ReadFromJsonAsync<JsonElement>();
        // Restoring is expected to hand back payloadJson exactly as stored, mark the sale Restored
        // and keep its 2500 total. The three are compared as one tuple, so a mismatch shows all of
        // them.
        Assert.Equal(("{\"cart\":[1]}", "Restored", 2500L), (body.GetProperty("payloadJson").GetString(),
            body.GetProperty("sale").GetProperty("status").GetString(), body.GetProperty("sale").GetProperty("totalMinor").GetInt64()));
    }

    [Fact]
    public async Task An_odenmez_person_with_a_monthly_limit_is_charged_until_the_limit_blocks_the_next_sale()
    {
        using var host = new LocalCoreHost();
        var (client, shiftId, productId) = await ReadyAsync(host);
        // ENGEL is the limitDavranisi under test. With aylikLimit 2000, a 1250 charge fits, while
        // a second 1250 would bring the month to 2500 and is expected to be refused.
        var created = await client.PostAsJsonAsync("/backoffice/odenmez-kisiler",
            new { ad = "Mehmet Usta", tur = "PERSONEL", aylikLimit = 2000L, sira = 1, limitDavranisi = "ENGEL" });
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        var kisiId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();

        // Both sales are paid in full (1250) by an IKRAM payment tied to the created person
        // through OdenmezKisiId.
        var first = await SellAsync(client, shiftId, productId, new CreateSalePaymentRequest("IKRAM", 1250, 0, "", OdenmezKisiId: kisiId));
        var second = await SellAsync(client, shiftId, productId, new CreateSalePaymentRequest("IKRAM", 1250, 0, "", OdenmezKisiId: kisiId));

        Assert.True(first.IsSuccessStatusCode, await first.Content.ReadAsStringAsync());
        // Only the ODENMEZ_LIMIT_EXCEEDED code in the body is checked, not the status code.
        Assert.Contains("ODENMEZ_LIMIT_EXCEEDED", await second.Content.ReadAsStringAsync());
        // The till-side list at /odenmez-kisiler, without the backoffice prefix, must show the
        // person created in the back office.
        var listed = await client.GetFromJsonAsync<JsonElement>("/odenmez-kisiler");
        Assert.Contains("Mehmet Usta", listed.ToString());
    }

    [Fact]
    public async Task A_note_preset_saved_in_the_back_office_reaches_the_till_and_a_deactivated_one_does_not()
    {
        using var host = new LocalCoreHost();
        var (client, _, _) = await ReadyAsync(host);

        // Two presets with different scopes are created, and only the one later set inactive
        // should disappear from the till.
        var kept = await client.PostAsJsonAsync("/backoffice/note-presets", new { text = "Buzsuz", scope = "LINE" });
        var dropped = await client.PostAsJsonAsync("/backoffice/note-presets", new { text = "Paket", scope = "ORDER" });
        Assert.True(kept.IsSuccessStatusCode, await kept.Content.ReadAsStringAsync());
        // The deactivating PUT resends text and scope together with isActive false, and
        // EnsureSuccessStatusCode throws if the update fails.
        var droppedId = (await dropped.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        (await client.PutAsJsonAsync($"/backoffice/note-presets/{droppedId}", new { text = "Paket", scope = "ORDER", isActive = false })).EnsureSuccessStatusCode();

        // Only the preset texts are compared, read from the items array of the till route.
        var till = (await client.GetFromJsonAsync<JsonElement>("/pos/note-presets")).GetProperty("items").EnumerateArray()
            .Select(p => p.GetProperty("text").GetString()).ToList();
        Assert.Contains("Buzsuz", till);
        Assert.DoesNotContain("Paket", till);
    }

    [Fact]
    public async Task The_quick_pick_layout_of_a_category_is_saved_and_read_back()
    {
        using var host = new LocalCoreHost();
        var (client, _, productId) = await ReadyAsync(host);
        (await client.PostAsJsonAsync("/pos/shortcuts", new { productId })).EnsureSuccessStatusCode();

        // The product was first added as a till shortcut. It is then placed at cell (0,0),
        // spanning one by one grid unit, with sort order 0.
        var saved = await client.PutAsJsonAsync("/pos/quick-pick-layout", new
        {
            categoryId = "",
            items = new[] { new { productId, positionX = 0L, positionY = 0L, widthUnits = 1L, heightUnits = 1L, sortOrder = 0L } },
        });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());

        // The layout is read back with no category given, and the test asserts only that the
        // product id appears somewhere in the answer.
        var layout = await client.GetFromJsonAsync<JsonElement>("/pos/quick-pick-layout");
        Assert.Contains(productId, layout.ToString());
        
    }

    [Fact]
    public async Task Terminal_and_branch_sales_settings_saved_show_in_the_runtime_settings()
    {
        using var host = new LocalCoreHost();
        var (client, _, _) = await ReadyAsync(host);

        // tileSize, gridColumns and customerDisplayActive are terminal settings, while
        // parkedSalesShared and categoryMode are branch sales settings.
        var terminal = await client.PutAsJsonAsync("/pos/terminal-settings", new { tileSize = "large", gridColumns = 6L, customerDisplayActive = true });
        var branch = await client.PutAsJsonAsync("/pos/branch-sales-settings", new { parkedSalesShared = true, categoryMode = "tree" });
        Assert.True(terminal.IsSuccessStatusCode, await terminal.Content.ReadAsStringAsync());
        Assert.True(branch.IsSuccessStatusCode, await branch.Content.ReadAsStringAsync());

        // The runtime view holds both kinds: terminal values sit under terminal and branch values
        // under sales.
        var runtime = await client.GetFromJsonAsync<JsonElement>("/pos/runtime-settings");
        Assert.Equal(6L, runtime.GetProperty("terminal").GetProperty("gridColumns").GetInt64());
        Assert.Equal("tree", runtime.GetProperty("sales").GetProperty("categoryMode").GetString());
        // Each settings route is then read on its own, which shows that the values the runtime
        // check skips were stored as well.
        var saved = await client.GetFromJsonAsync<JsonElement>("/pos/terminal-settings");
        Assert.Equal(("large", true), (saved.GetProperty("tileSize").GetString(), saved.GetProperty("customerDisplayActive").GetBoolean()));
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/pos/branch-sales-settings")).GetProperty("parkedSalesShared").GetBoolean());
    }

    [Fact]
    public async Task The_terminal_code_is_renamed_and_the_daily_admin_sets_its_mode_which_the_till_reads()
    {
        const string secret = "gunluk-anahtar";
        // The host gets DRABENO_DAILY_ADMIN_SECRET so that a second client can sign in as the
        // daily admin with the password DailyPassword derives from it.
        using var host = new LocalCoreHost(settings: new Dictionary<string, string> { ["DRABENO_DAILY_ADMIN_SECRET"] = secret });
        var (client, _, _) = await ReadyAsync(host);
        // A separate client from the same host keeps the daily admin's bearer token apart from the
        // regular admin's.
        var daily = host.CreateClient();
        var login = await daily.PostAsJsonAsync("/auth/login", new { username = "", password = Tenancy.ContentAndFirmAddressTests.DailyPassword(secret) });
        daily.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString());

        var renamed = await client.PutAsJsonAsync("/pos/terminal-identity", new { name = "Ön Kasa", code = "K01" });
        Assert.True(renamed.IsSuccessStatusCode, await renamed.Content.ReadAsStringAsync());
        var identity = await client.GetFromJsonAsync<JsonElement>("/pos/terminal-identity");
        var terminalId = identity.GetProperty("terminalId").GetString();
        // The ordinary signed-in user tries the technical route first and must get 403, while the
        // daily admin's identical request must succeed.
        var refused = await client.PutAsJsonAsync($"/technical/terminal-modes/{terminalId}", new { kind = "PRICE_CHECK" });
        var set = await daily.PutAsJsonAsync($"/technical/terminal-modes/{terminalId}", new { kind = "PRICE_CHECK" });

        Assert.Equal(("Ön Kasa", "K01"), (identity.GetProperty("name").GetString(), identity.GetProperty("code").GetString()));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.True(set.IsSuccessStatusCode, await set.Content.ReadAsStringAsync());
        // A fresh setup has one terminal, so the technical list must hold exactly one entry, and
        // it must show the renamed code K01.
        var listed = Assert.Single((await daily.GetFromJsonAsync<JsonElement>("/technical/terminal-modes")).GetProperty("terminals").EnumerateArray());
        Assert.Equal(("K01", "PRICE_CHECK"), (listed.GetProperty("code").GetString(), listed.GetProperty("kind").GetString()));
        // The till reads the mode set by the daily admin back through its own route.
        Assert.Equal("PRICE_CHECK", (await client.GetFromJsonAsync<JsonElement>("/pos/terminal-mode")).GetProperty("kind").GetString());
    }

    [Fact]
    public async Task The_till_finds_a_local_product_by_its_barcode_and_an_unknown_one_is_not_found()
    {
        using var host = new LocalCoreHost();
        var (client, _, productId) = await ReadyAsync(host);

        // GetFromJsonAsync throws on a non-success status, so the known barcode must resolve.
        var found = await client.GetFromJsonAsync<JsonElement>("/products/by-barcode/8690000000017");
        // GetAsync is used for the unknown barcode because the status code itself is the result.
        var missing = await client.GetAsync("/products/by-barcode/8690000000024");

        // This route answers with sale_price in snake case, unlike the camelCase fields of the
        // other routes.
        Assert.Equal((productId, "Ayran", 1250L), (found.GetProperty("id").GetString(), found.GetProperty("name").GetString(), found.GetProperty("sale_price").GetInt64()));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task The_outbox_status_answers_with_its_counts_after_a_sale()
    {
        using var host = new LocalCoreHost();
        var (client, shiftId, productId) = await ReadyAsync(host);
        (await SellAsync(client, shiftId, productId, new CreateSalePaymentRequest("CASH", 1250, 0, ""))).EnsureSuccessStatusCode();

        // The sale is made to succeed first, so the counts are read after real sale activity
        // rather than on an idle till.
        var status = await client.GetFromJsonAsync<JsonElement>("/sync/status");

        // The cloud link is off on a fresh till: nothing is queued, and a cash sale needs no fiscal receipt.
        Assert.Equal((0L, 0L), (status.GetProperty("pending").GetInt64(), status.GetProperty("pendingFiscal").GetInt64()));
    }
}
