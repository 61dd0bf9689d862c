/*
 * Exercises the back-office treasury, waste-reason, expense, purchase-order and training endpoints
 * on a host activated and signed in through FirstSetup. Most writes go through PostAsync with an
 * Idempotency-Key. Several tests repeat a request with the same key to check that it is applied
 * once and that the reply is flagged as a repeat. Results are verified through the API and, where
 * the API doesn't expose them, by querying the database directly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.Stock;

public sealed class StockTreasuryTrainingTests
{
    private static async Task<JsonElement> PostAsync(HttpClient client, string url, object body, string? key = null)
    {
        // The request is built by hand so that the Idempotency-Key header is set on this request
        // alone; when key is null, no header is sent.
        using var post = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
        if (key is not null) post.Headers.Add("Idempotency-Key", key);
        var response = await client.SendAsync(post);
        // A failing status stops the test with the URL, numeric status and body in the message; on
        // success the body is returned as a JsonElement for the caller to read.
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private static async Task<long> BalanceAsync(HttpClient client, string kasaId) =>
        (await client.GetFromJsonAsync<JsonElement>($"/backoffice/kasa-hesap/{kasaId}/bakiye")).GetProperty("bakiyeKurus").GetInt64();

    [Fact]
    public async Task A_cash_transfer_moves_the_amount_between_accounts_once_even_when_repeated()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        // kasa and banka are sent as Idempotency-Keys and then used as account ids in later URLs
        // and bodies, so the test relies on the key becoming the created account's id.
        var (kasa, banka, transfer) = (Ulid.NewUlid(), Ulid.NewUlid(), Ulid.NewUlid());
        await PostAsync(client, "/backoffice/kasa-hesap", new { kod = "K1", ad = "Merkez kasa", tip = "NAKIT_KASA" }, kasa);
        await PostAsync(client, "/backoffice/kasa-hesap", new { kod = "B1", ad = "Ziraat", tip = "BANKA" }, banka);
        await PostAsync(client, $"/backoffice/kasa-hesap/{kasa}/acilis-bakiyesi", new { tutarKurus = 100_000L }, Ulid.NewUlid());

        // The opening balance of 100_000 minus the 30_000 moved leaves 70_000 in kasa and 30_000
        // in banka.
        var body = new { kaynakHesapId = kasa, hedefHesapId = banka, tutarKurus = 30_000L, aciklama = "Bankaya yatırılan" };
        var first = await PostAsync(client, "/backoffice/kasa-transfer", body, transfer);
        // Same body and same key: the reply must report existed, and the balances and the single
        // listed transfer show the amount did not move twice.
        var replay = await PostAsync(client, "/backoffice/kasa-transfer", body, transfer);

        Assert.Equal(70_000L, first.GetProperty("kaynakBakiyeKurus").GetInt64());
        Assert.True(replay.GetProperty("existed").GetBoolean());
        Assert.Equal(70_000L, await BalanceAsync(client, kasa));
        Assert.Equal(30_000L, await BalanceAsync(client, banka));
        var list = await client.GetFromJsonAsync<JsonElement>("/backoffice/kasa-transfer");
        Assert.Single(list.GetProperty("items").EnumerateArray());
    }

    [Fact]
    public async Task A_waste_reason_made_in_the_back_office_is_offered_for_write_offs_until_it_is_removed()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var reason = await PostAsync(client, "/backoffice/waste-reasons", new { label = "Bozulma" });
        var id = reason.GetProperty("id").GetString();

        // The list is read before the delete, so the same reason can be checked present before and
        // absent after.
        var offered = await client.GetFromJsonAsync<JsonElement>("/stock/waste-reasons");
        (await client.DeleteAsync($"/backoffice/waste-reasons/{id}")).EnsureSuccessStatusCode();
        var afterDelete = await client.GetFromJsonAsync<JsonElement>("/stock/waste-reasons");

        Assert.Contains(offered.EnumerateArray(), r => r.GetProperty("id").GetString() == id);
        Assert.DoesNotContain(afterDelete.EnumerateArray(), r => r.GetProperty("id").GetString() == id);
    }

    [Fact]
    public async Task An_expense_is_booked_once_and_the_category_report_splits_its_vat()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var kategori = (await PostAsync(client, "/backoffice/gider-kategori", new { ad = "Kira" })).GetProperty("id").GetString();
        // With kdvOraniBp 1800, the 11_800 total splits into 10_000 and 1_800, since 10_000 × 1800
        // / 10_000 = 1_800 and the two parts add back up to 11_800.
        var body = new { kategoriId = kategori, tarih = "2026-12-01", tutarKurus = 11_800L, kdvOraniBp = 1800, odemeYontemi = "havale" };
        var key = Ulid.NewUlid();

        await PostAsync(client, "/backoffice/gider", body, key);
        // Repeating with the same key must be flagged as replay, while the report still counts one
        // expense.
        var replay = await PostAsync(client, "/backoffice/gider", body, key);
        var report = await client.GetFromJsonAsync<JsonElement>("/backoffice/gider/report");

        Assert.True(replay.GetProperty("replay").GetBoolean());
        var kira = Assert.Single(report.GetProperty("items").EnumerateArray());
        Assert.Equal(1, kira.GetProperty("giderSayisi").GetInt64());
        Assert.Equal(11_800L, kira.GetProperty("toplamTutarKurus").GetInt64());
        Assert.Equal(1_800L, kira.GetProperty("toplamKdvKurus").GetInt64());
        Assert.Equal(10_000L, kira.GetProperty("toplamMatrahKurus").GetInt64());
    }

    [Fact]
    public async Task An_expense_switched_off_by_an_edit_and_reactivated_leaves_its_supplier_owed_once()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var cari = Ulid.NewUlid();
        using var conn = host.OpenDb();
        // INSERT … SELECT FROM tenants writes one account per tenant row; after a single
        // activation that is one supplier account with the id cari.
        await conn.ExecuteAsync("INSERT INTO cari_hesap (id, tenant_id, kod, unvan, tip, created_at, updated_at) SELECT @cari, id, 'T1', 'Ege Gıda', 'tedarikci', @now, @now FROM tenants", new { cari, now = DateTimeOffset.UtcNow });
        var kategori = (await PostAsync(client, "/backoffice/gider-kategori", new { ad = "Kira" })).GetProperty("id").GetString();
        var body = new { kategoriId = kategori, tarih = "2026-12-01", tutarKurus = 5_000L, kdvOraniBp = 0, odemeYontemi = "havale", tedarikciCariId = cari };
        var id = (await PostAsync(client, "/backoffice/gider", body, Ulid.NewUlid())).GetProperty("id").GetString();

        // The edit sends rowVersion 1, the version the test expects a freshly created expense to
        // carry, and switches the expense off; reactivate then switches it back on.
        var edit = await client.PutAsJsonAsync($"/backoffice/gider/{id}", new { kategoriId = kategori, tarih = "2026-12-01", odemeYontemi = "havale", isActive = false, rowVersion = 1L });
        Assert.True(edit.IsSuccessStatusCode, await edit.Content.ReadAsStringAsync());
        await PostAsync(client, $"/backoffice/gider/{id}/reactivate", new { });

        // Rows with yon borc count as positive and all others as negative. A net of 5_000 means
        // the switch-off and reactivation together left the expense owed exactly once, not zero
        // times or twice.
        Assert.Equal(5_000L, await conn.ExecuteScalarAsync<long>(
            "SELECT SUM(CASE WHEN yon='borc' THEN tutar_kurus ELSE -tutar_kurus END) FROM cari_hareket WHERE cari_id=@cari", new { cari }));
    }

    [Fact]
    public async Task A_purchase_order_is_numbered_once_and_can_be_sent_only_from_draft()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var product = await PostAsync(client, "/backoffice/products", new
        {
            name = "Un 5 kg", unit = "adet", isWeighted = false, purchasePrice = 9000L, salePrice = 12000L,
            vatRateBp = 100, taxMode = "Inclusive", criticalStock = 0L, openingStock = 0L,
        });
        var warehouses = await client.GetFromJsonAsync<JsonElement>("/backoffice/warehouses");
        var body = new
        {
            warehouseId = warehouses.GetProperty("items")[0].GetProperty("id").GetString(),
            lines = new[] { new { productId = product.GetProperty("productId").GetString(), variantId = "", quantity = 20_000L, unitCost = 9000L } },
        };
        var key = Ulid.NewUlid();

        var order = await PostAsync(client, "/backoffice/purchase-orders", body, key);
        // The same key and body must return the same order id with duplicate set, not a second
        // order.
        var replay = await PostAsync(client, "/backoffice/purchase-orders", body, key);
        var id = order.GetProperty("id").GetString();
        var sent = await PostAsync(client, $"/backoffice/purchase-orders/{id}/send", new { });
        // This call uses PostAsJsonAsync rather than PostAsync, because PostAsync asserts success
        // and this second send must get 409 Conflict now that the order has left draft.
        var again = await client.PostAsJsonAsync($"/backoffice/purchase-orders/{id}/send", new { });

        // SAT-000001 is expected as the first purchase-order number on a fresh host.
        Assert.Equal("SAT-000001", order.GetProperty("documentNo").GetString());
        Assert.Equal(id, replay.GetProperty("id").GetString());
        Assert.True(replay.GetProperty("duplicate").GetBoolean());
        Assert.Equal("SENT", sent.GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
    }

    [Fact]
    public async Task A_training_start_is_kept_for_the_user_and_a_step_back_to_offered_is_refused()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);

        var started = await client.PutAsJsonAsync("/training/me/onboarding", new { status = "STARTED" });
        // Moving back from STARTED to OFFERED is refused with 409, and /training/me must still
        // report STARTED with persisted set.
        var back = await client.PutAsJsonAsync("/training/me/onboarding", new { status = "OFFERED" });
        var me = await client.GetFromJsonAsync<JsonElement>("/training/me");

        Assert.Equal(HttpStatusCode.OK, started.StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, back.StatusCode);
        Assert.Equal("STARTED", me.GetProperty("onboarding").GetProperty("status").GetString());
        Assert.True(me.GetProperty("persisted").GetBoolean());
    }
}
