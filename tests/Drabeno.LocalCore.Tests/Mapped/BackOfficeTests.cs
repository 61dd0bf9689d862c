/*
 * Checks back-office routes over HTTP on a host prepared by PosTests.ReadyAsync, which supplies a
 * signed-in client, a shift id and a product id. Each test saves something through one route and
 * reads it back through another route or straight from the database. The areas covered are product
 * variants and menu details, local product images, bottle profiles, sale-label and
 * weighted-barcode settings, customer-display settings and media, data management under a daily
 * admin sign-in, and reprinting of preparation tickets. The Png bytes serve both as a file written
 * to disk and as uploaded media.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Sales;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.Mapped;

/// <summary>Back-office routes that Program now maps: variants and menu details, product images, bottle profiles,
/// sale-label and weighted-barcode settings, the customer display and data management.</summary>
public sealed class BackOfficeTests
{
    // A 1×1 transparent PNG.
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    [Fact]
    public async Task A_product_variant_and_the_products_menu_details_are_saved_and_read_back()
    {
        using var host = new LocalCoreHost();
        var (client, _, productId) = await PosTests.ReadyAsync(host);

        // The variant gets its own barcode and price, which the by-barcode lookup at the end must
        // return.
        var variant = await client.PostAsJsonAsync($"/backoffice/products/{productId}/variants",
            new { color = "Kırmızı", size = "L", variantBarcode = "8690000000031", salePrice = 1500L });
        // Menu details are saved on the catalog route rather than the back-office one, and are
        // read back from the same catalog path.
        var menu = await client.PutAsJsonAsync($"/catalog/products/{productId}/menu-details",
            new { allergens = new[] { "milk" }, dietTags = new[] { "vegetarian" }, caloriesKcal = 120, prepMinutes = 2, isFeatured = true });
        Assert.True(variant.IsSuccessStatusCode, await variant.Content.ReadAsStringAsync());
        Assert.True(menu.IsSuccessStatusCode, await menu.Content.ReadAsStringAsync());

        var listed = Assert.Single((await client.GetFromJsonAsync<JsonElement>($"/backoffice/products/{productId}/variants")).GetProperty("variants").EnumerateArray());
        Assert.Equal(("Kırmızı", "L"), (listed.GetProperty("color").GetString(), listed.GetProperty("size").GetString()));
        var details = await client.GetFromJsonAsync<JsonElement>($"/catalog/products/{productId}/menu-details");
        Assert.Equal(("milk", 120, true), (details.GetProperty("allergens")[0].GetString(), details.GetProperty("caloriesKcal").GetInt32(), details.GetProperty("isFeatured").GetBoolean()));
        // The variant's own barcode sells it at its own price.
        Assert.Equal(1500L, (await client.GetFromJsonAsync<JsonElement>("/products/by-barcode/8690000000031")).GetProperty("sale_price").GetInt64());
    }

    [Fact]
    public async Task A_picture_dropped_in_the_local_product_images_folder_is_served_and_a_path_outside_it_is_not()
    {
        using var host = new LocalCoreHost();
        var (client, _, _) = await PosTests.ReadyAsync(host);
        // Images live under the folder IAppDataPaths reports. A subfolder is created before the
        // file is written, so the route is tested with a nested path.
        var folder = host.Services.GetRequiredService<IAppDataPaths>().LocalProductImagesDirectory;
        Directory.CreateDirectory(Path.Combine(folder, "icecek"));
        await File.WriteAllBytesAsync(Path.Combine(folder, "icecek", "ayran.png"), Png);

        var image = await client.GetAsync("/catalog/local-images/icecek/ayran.png");
        // The encoded ../ segments would climb out of the image folder to a configuration file,
        // and the route must answer 404 instead of serving it.
        var outside = await client.GetAsync("/catalog/local-images/..%2F..%2FConfig%2Fterminal.override.json");

        Assert.Equal(HttpStatusCode.OK, image.StatusCode);
        // The content type is only checked to be an image type.
        Assert.StartsWith("image/", image.Content.Headers.ContentType!.MediaType);
        Assert.Equal(HttpStatusCode.NotFound, outside.StatusCode);
    }

    [Fact]
    public async Task A_bottle_profile_is_saved_for_a_product_and_listed()
    {
        using var host = new LocalCoreHost();
        var (client, _, productId) = await PosTests.ReadyAsync(host);

        // Volume, full and empty weights and serving size are saved under the product's id, and
        // the list read back must hold exactly this one profile.
        var saved = await client.PutAsJsonAsync($"/backoffice/bottle-profiles/{productId}",
            new { volumeMl = 700, fullWeightG = 1250, emptyWeightG = 550, servingMl = 50 });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());

        var item = Assert.Single((await client.GetFromJsonAsync<JsonElement>("/backoffice/bottle-profiles")).GetProperty("items").EnumerateArray());
        Assert.Equal((productId, 700), (item.GetProperty("productId").GetString(), item.GetProperty("volumeMl").GetInt32()));
    }

    [Fact]
    public async Task Sale_label_company_info_and_the_weighted_barcode_prefix_are_saved_and_used_for_labels()
    {
        using var host = new LocalCoreHost();
        var (client, _, _) = await PosTests.ReadyAsync(host);

        var company = await client.PutAsJsonAsync("/pos/sale-labels/company-info", new { showCompanyName = true, companyName = "Deniz Market" });
        // The prefix saved here must lead the weighted barcode proposed for the next scale PLU.
        var prefix = await client.PutAsJsonAsync("/backoffice/weighted-product-barcode-settings", new { prefix = "29" });
        Assert.True(company.IsSuccessStatusCode, await company.Content.ReadAsStringAsync());
        Assert.True(prefix.IsSuccessStatusCode, await prefix.Content.ReadAsStringAsync());

        var info = await client.GetFromJsonAsync<JsonElement>("/pos/sale-labels/company-info");
        Assert.Equal((true, "Deniz Market"), (info.GetProperty("showCompanyName").GetBoolean(), info.GetProperty("companyName").GetString()));
        // The next scale PLU's label barcode starts with the saved prefix.
        var next = await client.GetFromJsonAsync<JsonElement>("/backoffice/products/next-scale-plu");
        Assert.StartsWith("29", next.GetProperty("weightedBarcode").GetString());
    }

    [Fact]
    public async Task Customer_display_settings_and_an_uploaded_picture_are_saved_and_served()
    {
        using var host = new LocalCoreHost();
        var (client, _, _) = await PosTests.ReadyAsync(host);
        // The current rowVersion is read first because the settings PUT carries it back.
        var current = await client.GetFromJsonAsync<JsonElement>("/customer-display/settings");

        var saved = await client.PutAsJsonAsync("/customer-display/settings", new
        {
            title = "Hoş geldiniz", subtitle = "Deniz Market", defaultActive = true, theme = "navy", textColor = "white",
            rowVersion = current.GetProperty("rowVersion").GetInt64(),
        });
        // The upload response is not read; the stored file name is found in the settings JSON
        // afterwards.
        var media = await client.PostAsJsonAsync("/customer-display/media",
            new { base64 = Convert.ToBase64String(Png), extension = ".png", mediaType = "image", displaySeconds = 8L, fitMode = "cover" });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
        Assert.True(media.IsSuccessStatusCode, await media.Content.ReadAsStringAsync());

        var settings = await client.GetFromJsonAsync<JsonElement>("/customer-display/settings");
        Assert.Equal("Hoş geldiniz", settings.GetProperty("title").GetString());
        // The regex picks the first 26-character uppercase alphanumeric name ending in .png from
        // the settings JSON, which is the shape of a ULID file name.
        var fileName = Regex.Match(settings.ToString(), "[0-9A-Z]{26}\\.png").Value;
        // The served bytes must equal the uploaded ones exactly.
        Assert.Equal(Png, await client.GetByteArrayAsync($"/customer-display/media/{fileName}"));
    }

    [Fact]
    public async Task Data_management_needs_the_daily_admin_and_the_factory_reset_clears_the_sales_but_keeps_the_admin()
    {
        const string secret = "gunluk-anahtar";
        // The daily admin secret is supplied through host settings, and the daily password is
        // derived from it by ContentAndFirmAddressTests.DailyPassword.
        using var host = new LocalCoreHost(settings: new Dictionary<string, string> { ["DRABENO_DAILY_ADMIN_SECRET"] = secret });
        var (client, shiftId, productId) = await PosTests.ReadyAsync(host);
        (await PosTests.SellAsync(client, shiftId, productId, new CreateSalePaymentRequest("CASH", 1250, 0, ""))).EnsureSuccessStatusCode();
        var daily = host.CreateClient();
        // The daily admin logs in with an empty username and the derived password.
        var login = await daily.PostAsJsonAsync("/auth/login", new { username = "", password = Tenancy.ContentAndFirmAddressTests.DailyPassword(secret) });
        daily.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString());

        // The first-setup admin is refused data management with 403, while the daily admin's reset
        // below succeeds.
        var refused = await client.GetAsync("/backoffice/data-management/backup");
        var reset = await daily.PostAsync("/backoffice/data-management/factory-reset", null);

        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.True(reset.IsSuccessStatusCode, await reset.Content.ReadAsStringAsync());
        using var conn = host.OpenDb();
        Assert.Equal(0L, await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM sales"));
        // After the reset, the first-setup admin can still sign in.
        Assert.Equal(HttpStatusCode.OK, (await Start.FirstSetup.LoginAsync(host.CreateClient())).StatusCode);
    }

    [Fact]
    public async Task A_preparation_ticket_of_a_sale_is_reprinted_as_a_new_job_marked_reprint()
    {
        using var host = new LocalCoreHost();
        // ReadyAsync's shift and product are used for the sale whose ticket is reprinted.
        var (client, shiftId, productId) = await PosTests.ReadyAsync(host);
        // A kitchen printer on a closed local port: the jobs are queued whatever the printer does.
        var printer = await client.PostAsJsonAsync("/printers", new
        {
            name = "Mutfak", role = "KITCHEN", connectionType = "NETWORK_TCP", isDefault = false, isActive = true,
            usbInterface = 0, host = "127.0.0.1", port = 9, connectTimeoutMs = 500, printTimeoutMs = 500,
            paperWidthMm = 80, charactersPerLine = 48, encoding = "CP857", codePageNumber = 13,
            cutEnabled = true, cutType = "PARTIAL", feedLinesBeforeCut = 3,
            drawerEnabled = false, drawerOpenOn = "MANUAL_ONLY", drawerPin = 0, drawerPulseOnMs = 100, drawerPulseOffMs = 100,
            autoPrint = true, copies = 1, logoWidthPx = 0, isGlobalDefault = false, additionalRoles = Array.Empty<string>(),
        });
        Assert.True(printer.IsSuccessStatusCode, await printer.Content.ReadAsStringAsync());
        var printerId = (await printer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        (await client.PutAsJsonAsync($"/backoffice/products/{productId}/preparation-printer", new { mode = "printer", printerProfileId = printerId })).EnsureSuccessStatusCode();
        var sale = await PosTests.SellAsync(client, shiftId, productId, new CreateSalePaymentRequest("CASH", 1250, 0, ""));
        var saleId = (await sale.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("saleId").GetString();

        var reprint = await client.PostAsJsonAsync("/printing/preparation/reprint", new { saleId });

        Assert.True(reprint.IsSuccessStatusCode, await reprint.Content.ReadAsStringAsync());
        using var conn = host.OpenDb();
        // Ordered by creation, the sale's preparation jobs must be the original ticket (0)
        // followed by the reprint (1).
        Assert.Equal(new[] { 0L, 1L }, (await conn.QueryAsync<long>(
            "SELECT CASE WHEN is_reprint THEN 1 ELSE 0 END FROM print_jobs WHERE sale_id=@saleId AND print_purpose='PREPARATION' ORDER BY created_at", new { saleId })).ToArray());
    }
}
