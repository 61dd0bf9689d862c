/*
 * Runs register, reporting, service-access and background jobs end to end to show each reads and
 * writes its tables without schema errors. One helper registers a local fiscal device server as
 * the terminal's default device, pairs it and adds a product with a chosen VAT rate. SellAsync
 * then posts a two-unit sale of 2500 with a chosen payment method. Other tests post waste and read
 * the end-of-day report, request a backup with an unusable token, wait for the open-check snapshot
 * worker, read the restaurant changes feed, and restart a host to see an image copied. Stored
 * state is read through host.OpenDb.
 */
extern alias pavo;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;
using pavo::PavoN86Device;

namespace Drabeno.LocalCore.Tests.Schema;

/// <summary>The jobs that the columns and tables of migrations 0820–0850 (and the mended service_unlock_audit) let run.</summary>
public sealed class MissingColumnTests
{
    /// <summary>Signs in, makes the Pavo stand-in the terminal's paired default fiscal device, and adds a product with the given VAT rate.</summary>
    private static async Task<(HttpClient Client, string ShiftId, string ProductId)> PavoReadyAsync(LocalCoreHost host, PavoDeviceServer device, int vatRateBp)
    {
        var client = await FirstSetup.SignedInAsync(host);
        var created = await client.PostAsJsonAsync("/fiscal-devices", new { name = "Pavo kasa", provider = "pavo-n86-rest", connectionType = "WirelessLan", host = "127.0.0.1", port = device.Port, serialNumber = device.State.Serial, enabled = true, isDefault = true, timeoutSeconds = 10 });
        // Creation must answer 201 Created, and its id is the profile that is paired next.
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var profileId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        // Pairing takes no body. A failure puts the response text into the assert message.
        var paired = await client.PostAsync($"/fiscal-devices/{profileId}/pair", null);
        Assert.True(paired.IsSuccessStatusCode, await paired.Content.ReadAsStringAsync());
        var product = await client.PostAsJsonAsync("/backoffice/products", new
        {
            name = "Ayran", unit = "adet", isWeighted = false, purchasePrice = 500L, salePrice = 1250L,
            vatRateBp, taxMode = "Inclusive", criticalStock = 0L, openingStock = 10000L,
        });
        Assert.True(product.IsSuccessStatusCode, await product.Content.ReadAsStringAsync());
        var me = await client.GetFromJsonAsync<JsonElement>("/auth/me");
        return (client, me.GetProperty("shiftId").GetString()!, (await product.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString()!);
    }

    private static async Task<JsonElement> SellAsync(HttpClient client, string shiftId, string productId, string method)
    {
        using var post = new HttpRequestMessage(HttpMethod.Post, "/sales")
        {
            Content = JsonContent.Create(new CreateSaleRequest(shiftId, null, 0, null,
                [new CreateSaleLineRequest(productId, 2000, null, 0, null)], [new CreateSalePaymentRequest(method, 2500, 0, "")])),
        };
        post.Headers.Add("Idempotency-Key", Ulid.NewUlid());
        var response = await client.SendAsync(post);
        // The body is read as text before the status check, so a failing sale prints its error.
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        return JsonDocument.Parse(body).RootElement;
    }

    [Fact]
    public async Task A_sale_the_fiscal_device_definitely_rejects_is_voided_and_its_stock_comes_back()
    {
        // Port 0 is passed here, and the helper later reads the listening port back from
        // device.Port.
        await using var device = await PavoDeviceServer.StartAsync(0, "PAV0000000071");
        using var host = new LocalCoreHost();
        // The Pavo device has no tax group for 0 % VAT, so it refuses the line: a definite rejection.
        var (client, shiftId, productId) = await PavoReadyAsync(host, device, 0);

        // The sale call itself still succeeds. The rejection only shows in fiscalStatus and in the
        // stored state.
        var sale = await SellAsync(client, shiftId, productId, "CASH");

        Assert.Equal("FiscalFailed", sale.GetProperty("fiscalStatus").GetString());
        var saleId = sale.GetProperty("saleId").GetString();
        using var conn = host.OpenDb();
        // A definite rejection cancels the sale outright instead of leaving it pending.
        Assert.Equal("Cancelled", await conn.ExecuteScalarAsync<string>("SELECT status FROM sales WHERE id=@Id", new { Id = saleId }));
        // Exactly one SALE_RETURN movement on the sale's document, linked to the movement it
        // reverses, brings the sold stock back.
        Assert.Equal(1L, await conn.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM stock_movements WHERE document_id=@Id AND movement_type='SALE_RETURN' AND reversal_of_movement_id IS NOT NULL", new { Id = saleId }));
    }

    [Fact]
    public async Task A_card_sale_taken_on_the_fiscal_device_keeps_the_bank_references_of_its_payment()
    {
        await using var device = await PavoDeviceServer.StartAsync(0, "PAV0000000072");
        using var host = new LocalCoreHost();
        // 20 % VAT (2000 basis points) is accepted by the device, so this card sale goes through.
        var (client, shiftId, productId) = await PavoReadyAsync(host, device, 2000);

        var sale = await SellAsync(client, shiftId, productId, "CARD");

        Assert.Equal("FiscalCompleted", sale.GetProperty("fiscalStatus").GetString());
        using var conn = host.OpenDb();
        // Both columns can be null, hence the nullable tuple. QuerySingleAsync also requires
        // exactly one payment row.
        var payment = await conn.QuerySingleAsync<(long? Acquirer, string? Reference)>(
            "SELECT acquirer_id, bank_reference_no FROM sale_payments WHERE sale_id=@Id", new { Id = sale.GetProperty("saleId").GetString() });
        Assert.Equal(62L, payment.Acquirer);
        Assert.False(string.IsNullOrEmpty(payment.Reference));
    }

    [Fact]
    public async Task Waste_entered_on_the_register_is_saved_and_counted_in_the_end_of_day_report()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var product = await client.PostAsJsonAsync("/backoffice/products", new
        {
            name = "Süt", unit = "adet", isWeighted = false, purchasePrice = 400L, salePrice = 900L,
            vatRateBp = 1000, taxMode = "Inclusive", criticalStock = 0L, openingStock = 10000L,
        });
        var productId = (await product.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString();

        // Records waste of 2 units (2000 thousandths) with reason EXPIRED and a fresh
        // clientRequestId.
        var waste = await client.PostAsJsonAsync("/stock/waste", new
        {
            clientRequestId = Ulid.NewUlid(), reasonCode = "EXPIRED", note = "Tarihi geçti",
            lines = new[] { new { productId, quantity = 2000L } },
        });
        Assert.True(waste.IsSuccessStatusCode, await waste.Content.ReadAsStringAsync());

        // A window from one hour before to one hour after now holds the waste just posted. Times
        // are sent in UTC as yyyy-MM-ddTHH:mm:ssZ.
        var from = DateTimeOffset.UtcNow.AddHours(-1).ToString("yyyy-MM-ddTHH:mm:ssZ");
        var to = DateTimeOffset.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ");
        var report = await client.GetAsync($"/api/reports/end-of-day?from={from}&to={to}");
        var body = await report.Content.ReadAsStringAsync();
        Assert.True(report.IsSuccessStatusCode, body);
        var eod = JsonDocument.Parse(body).RootElement.GetProperty("endOfDay");
        // The cost follows the purchase price, 2 units × 400 = 800, in one movement. ToString
        // makes the comparison hold whether the report gives these as JSON numbers or strings.
        Assert.Equal(("800", "1"), (eod.GetProperty("waste_total_cost_minor").ToString(), eod.GetProperty("waste_movement_count").ToString()));
    }

    [Fact]
    public async Task A_physical_backup_asked_for_without_a_valid_service_token_is_refused_and_the_refusal_audited()
    {
        using var host = new LocalCoreHost();
        // No sign-in runs in this test, so the host is started explicitly before the
        // unauthenticated client is created.
        await host.StartedAsync();

        // The token JSON and the signature do not form a valid signed service token.
        var response = await host.CreateClient().PostAsJsonAsync("/service-access/physical-backup", new
        {
            tokenJson = "{\"tokenId\":\"x\"}", signature = "AAAA", requestedPermission = "PhysicalBackupExport",
            technicianIdentifier = "teknisyen-1", reason = "Disk arızası",
        });

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        using var conn = host.OpenDb();
        // QuerySingleAsync also fails unless exactly one audit row exists. That row must say
        // REJECTED and leave backup_file_hash null.
        Assert.Equal(("REJECTED", (string?)null), await conn.QuerySingleAsync<(string, string?)>(
            "SELECT result, backup_file_hash FROM service_unlock_audit"));
    }

    [Fact]
    public async Task The_open_check_snapshot_worker_publishes_a_branch_snapshot_without_a_schema_error()
    {
        // This host alone gets CloudSync:OpenCheckSnapshotSeconds set to 10.
        using var host = new LocalCoreHost(settings: new Dictionary<string, string> { ["CloudSync:OpenCheckSnapshotSeconds"] = "10" });
        await FirstSetup.SignedInAsync(host);

        long published = 0;
        // Polls every 200 ms for up to 150 rounds, about 30 seconds, and stops at the first
        // snapshot event it sees.
        for (var i = 0; i < 150 && published == 0; i++)
        {
            await Task.Delay(200);
            using var conn = host.OpenDb();
            published = await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM outbox_events WHERE event_type='RestaurantOpenChecksSnapshot'");
        }

        // Exactly one event must be present at the moment the poll first sees any.
        Assert.Equal(1L, published);
        // The host log in the data directory must show no schema error from the worker's queries.
        var log = Tenancy.TestSupport.ReadLogs(host.DataDir);
        Assert.DoesNotContain("no such column", log);
        Assert.DoesNotContain("no such table", log);
    }

    [Fact]
    public async Task A_check_opened_and_given_a_line_appears_in_the_changes_feed_with_increasing_sequence_ids()
    {
        using var host = new LocalCoreHost();
        // The restaurant setup asks for one table, so restaurant_tables holds the single table
        // used below.
        var client = await FirstSetup.SignedInAsync(host, new
        {
            companyName = "Deniz Lokanta", branchName = "Merkez", terminalName = "Kasa 1",
            adminUsername = FirstSetup.AdminUsername, adminFullName = "Deniz Yılmaz", adminPassword = FirstSetup.AdminPassword,
            licenseType = "Standart", industryType = "restaurant", restaurantTableCount = 1,
            phone = "0532 123 45 67", taxNumber = "1234567890",
        });
        string tableId, productId = Ulid.NewUlid();
        using (var conn = host.OpenDb())
        {
            // The tenant subquery relies on the setup having created exactly one tenant.
            await conn.ExecuteAsync("""
                INSERT INTO products (id, tenant_id, name, unit, sale_price, vat_rate_bp, tax_mode, track_stock, created_at, updated_at)
                VALUES (@Id, (SELECT id FROM tenants), 'Ayran', 'ADET', 1250, 2000, 'inclusive', 0, @Now, @Now)
                """, new { Id = productId, Now = DateTimeOffset.UtcNow });
            tableId = (await conn.ExecuteScalarAsync<string>("SELECT id FROM restaurant_tables LIMIT 1"))!;
        }
        // Opening a table check and then adding a 2-unit line should each leave entries in the
        // changes feed.
        var opened = await client.PostAsJsonAsync("/restaurant/checks", new { clientRequestId = Ulid.NewUlid(), checkType = "Table", tableId, guestCount = 2 });
        var checkId = (await opened.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("check").GetProperty("id").GetString();
        var line = await client.PostAsJsonAsync($"/restaurant/checks/{checkId}/lines", new { clientRequestId = Ulid.NewUlid(), productId, quantity = 2000 });
        Assert.Equal(HttpStatusCode.OK, line.StatusCode);

        var items = (await client.GetFromJsonAsync<JsonElement>("/restaurant/changes")).GetProperty("items").EnumerateArray()
            .Where(i => i.GetProperty("checkId").GetString() == checkId).Select(i => i.GetProperty("sequenceId").GetInt64()).ToList();
        // afterSequence is set to this check's first sequence id, so only later entries should
        // come back.
        var after = (await client.GetFromJsonAsync<JsonElement>($"/restaurant/changes?afterSequence={items[0]}")).GetProperty("items");

        Assert.True(items.Count >= 2, string.Join(",", items));
        // The list must equal its own sorted, de-duplicated form, which means the ids strictly
        // increase in feed order.
        Assert.Equal(items.OrderBy(x => x).Distinct(), items);
        // The later entries number items.Count − 1, so afterSequence leaves out the given id
        // itself.
        Assert.Equal(items.Count - 1, after.EnumerateArray().Count(i => i.GetProperty("checkId").GetString() == checkId));
    }

    [Fact]
    public async Task A_product_image_only_on_this_terminals_disk_is_copied_into_the_shared_tables_at_the_next_start()
    {
        // The shared data directory lets the second host reopen what the first one wrote.
        var dataDir = Path.Combine(Path.GetTempPath(), "drabeno-lc-" + Guid.NewGuid().ToString("N"));
        using (var first = new LocalCoreHost(dataDir))
        {
            await FirstSetup.SignedInAsync(first);
            var images = first.Services.GetRequiredService<Drabeno.LocalCore.Infrastructure.IAppDataPaths>().ProductImagesDirectory;
            Directory.CreateDirectory(images);
            // Seven bytes are written, which is the size the blob row must report.
            await File.WriteAllBytesAsync(Path.Combine(images, "ayran.png"), [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);
            using var conn = first.OpenDb();
            // The product row refers to the image only by the file name written into the images
            // directory.
            await conn.ExecuteAsync("""
                INSERT INTO products (id, tenant_id, name, unit, sale_price, vat_rate_bp, tax_mode, track_stock, image_path, created_at, updated_at)
                VALUES (@Id, (SELECT id FROM tenants), 'Ayran', 'ADET', 1250, 2000, 'inclusive', 0, 'ayran.png', @Now, @Now)
                """, new { Id = Ulid.NewUlid(), Now = DateTimeOffset.UtcNow });
        }

        // The first host has been disposed, and the second host starts over the same directory.
        using var host = new LocalCoreHost(dataDir);
        await host.StartedAsync();
        long size = 0;
        // Polls every 200 ms for about 10 seconds for a product blob named ayran.png. A missing
        // row counts as size 0.
        for (var i = 0; i < 50 && size == 0; i++)
        {
            await Task.Delay(200);
            using var conn = host.OpenDb();
            size = await conn.ExecuteScalarAsync<long?>("SELECT byte_size FROM tenant_image_blobs WHERE kind='product' AND file_name='ayran.png'") ?? 0;
        }

        Assert.Equal(7L, size);
    }
}
