/*
 * Tests for the content translation endpoints and the firm address route. The translation tests
 * seed one category and one product straight into the database, then save a batch of translations
 * over HTTP and read them back through the catalog view, or check that a bad batch leaves the
 * table empty. The firm address test starts a LicenseServerStandIn and a stored device credential,
 * then compares an ordinary signed-in admin with a technician who signs in with the code from
 * DailyPassword.
 */
extern alias stub;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using LicenseServerStandIn = stub::Drabeno.Stubs.LicenseServer.LicenseServerStandIn;

namespace Drabeno.LocalCore.Tests.Tenancy;

public sealed class ContentAndFirmAddressTests
{
    [Fact]
    public async Task Content_translations_are_saved_and_read_in_english_and_arabic()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var tenantId = host.Services.GetRequiredService<IConfiguration>()["Terminal:TenantId"]!;
        SeedProduct(host, tenantId);

        // The English name is sent with spaces around it and read back without them. The category
        // row sends a description that is expected to read back as null.
        var saved = await client.PutAsJsonAsync("/content-translations", new
        {
            items = new object[]
            {
                new { entityType = "product", entityId = "P1", locale = "en", name = " Lentil Soup ", description = "Strained" },
                new { entityType = "product", entityId = "P1", locale = "ar", name = "شوربة عدس", description = (string?)null },
                new { entityType = "category", entityId = "C1", locale = "en", name = "Soups", description = "dropped" },
            },
        });
        var catalog = await client.GetFromJsonAsync<JsonElement>("/content-translations/catalog");

        // "saved" counts all three rows, including the category row whose description is not kept.
        Assert.Equal(3, (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("saved").GetInt32());
        var items = catalog.GetProperty("items").EnumerateArray().ToArray();
        var product = items.Single(i => i.GetProperty("entity_type").GetString() == "product").GetProperty("translations");
        Assert.Equal("Lentil Soup", product.GetProperty("en").GetProperty("name").GetString());
        Assert.Equal("Strained", product.GetProperty("en").GetProperty("description").GetString());
        Assert.Equal("شوربة عدس", product.GetProperty("ar").GetProperty("name").GetString());
        var category = items.Single(i => i.GetProperty("entity_type").GetString() == "category").GetProperty("translations");
        Assert.Equal(JsonValueKind.Null, category.GetProperty("en").GetProperty("description").ValueKind);
    }

    [Fact]
    public async Task A_batch_with_the_source_language_or_an_unknown_record_is_refused_whole()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var tenantId = host.Services.GetRequiredService<IConfiguration>()["Terminal:TenantId"]!;
        SeedProduct(host, tenantId);

        var sourceLocale = await client.PutAsJsonAsync("/content-translations", new
        {
            items = new[] { new { entityType = "product", entityId = "P1", locale = "tr", name = "Çorba" } },
        });
        // The first item is valid on its own; only the record with an unknown id makes the batch
        // fail.
        var unknown = await client.PutAsJsonAsync("/content-translations", new
        {
            items = new[]
            {
                new { entityType = "product", entityId = "P1", locale = "en", name = "Lentil Soup" },
                new { entityType = "product", entityId = "P-silinmis", locale = "en", name = "Gone" },
            },
        });

        Assert.Equal("TRANSLATION_LOCALE_INVALID", (await sourceLocale.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Equal("TRANSLATION_ENTITY_NOT_FOUND", (await unknown.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        // A row count of zero shows that neither refused batch was partly written, not even the
        // valid "en" item from the second one.
        using var conn = host.OpenDb();
        Assert.Equal(0L, await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM content_translations"));
    }

    [Fact]
    public async Task The_firm_address_goes_to_the_licence_server_for_the_daily_admin_only()
    {
        const string secret = "gunluk-anahtar";
        await using var server = await LicenseServerStandIn.StartAsync();
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["Licensing:HttpProvider:BaseUrl"] = server.BaseUrl,
            ["DRABENO_DAILY_ADMIN_SECRET"] = secret,
        });
        // Everything after this line uses app, not host, so requests go through the instance that
        // is set up against this server.
        using var app = host.TrustingLicenseServer(server);
        var admin = await FirstSetup.SignedInAsync(app);
        // Saving a device credential gives the firm address route a device token to present to the
        // licence server.
        await app.Services.GetRequiredService<IDeviceCredentialStore>().SaveAsync(
            new DeviceCredential("kurulum-1", "cihaz-anahtari", "kurulum-1", DateTimeOffset.UtcNow), CancellationToken.None);
        // The technician signs in with an empty user name and the code of the day.
        var daily = app.CreateClient();
        var login = await daily.PostAsJsonAsync("/auth/login", new { username = "", password = DailyPassword(secret) });
        daily.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString());

        // The admin from FirstSetup is signed in normally, so the route refuses it before any call
        // to the licence server.
        var refused = await admin.GetAsync("/technical/firm-address");
        var read = await daily.GetAsync("/technical/firm-address");

        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("DAILY_SUPER_ADMIN_REQUIRED", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        // The stand-in refuses every device; the route passes its answer through unchanged.
        Assert.Equal(HttpStatusCode.Unauthorized, read.StatusCode);
        Assert.Contains("DEVICE_TOKEN_INVALID", await read.Content.ReadAsStringAsync());
        // The recorded refusal on the device site path shows that the technician's request reached
        // the licence server.
        Assert.Contains(server.Refusals, r => r.Path == "/api/v1/device/site" && r.Code == "DEVICE_TOKEN_INVALID");
    }


    /// <summary>
    /// Seeds category C1 and product P1 under the terminal's tenant so that translations can refer
    /// to existing records. The product and category names are stored in Turkish.
    /// </summary>
    private static void SeedProduct(LocalCoreHost host, string tenantId)
    {
        using var conn = host.OpenDb();
        conn.Execute("INSERT INTO categories (id, tenant_id, name) VALUES ('C1', @tenantId, 'Çorbalar')", new { tenantId });
        conn.Execute("INSERT INTO products (id, tenant_id, category_id, name, description) VALUES ('P1', @tenantId, 'C1', 'Mercimek Çorbası', 'Süzme')", new { tenantId });
    }

    /// <summary>The technician's code of the day (Europe/Istanbul) for the given secret.</summary>
    internal static string DailyPassword(string secret)
    {
        // The day is taken in Istanbul time, not UTC, so near midnight UTC the code follows the
        // Istanbul calendar day.
        var day = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul"))
            .ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(day));
        // The first 8 bytes of the HMAC are read as an unsigned 64-bit number in machine byte
        // order, reduced modulo 100,000,000 and zero-padded to 8 digits. For example, a remainder
        // of 1234 gives "00001234".
        return (BitConverter.ToUInt64(mac, 0) % 100_000_000UL).ToString("D8", CultureInfo.InvariantCulture);
    }
}
