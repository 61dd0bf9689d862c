extern alias econnect;
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Tests.Start;
using econnect::Drabeno.Stubs.EConnect;
using Microsoft.AspNetCore.Hosting;

namespace Drabeno.LocalCore.Tests.Faults4;

/// <summary>e-Fatura through the e-Connect stand-in, set up as EInvoiceTests does (Development host, daily administrator, credentials row).</summary>
public sealed class EInvoiceSeriesFaultTests
{
    [Fact]
    public async Task After_an_e_invoice_the_provider_refuses_the_next_one_of_the_series_is_sent_under_the_following_number()
    {
        await using var provider = await EConnectServer.StartAsync();
        provider.AddFirm("key-1", "enc-user", "enc-pass", "1234567890", "Deniz Market", "Konak", "urn:mail:defaultgb@deniz", 100);
        provider.RegisterTaxpayer("4840847211", "urn:mail:defaultpk@egegida", "Ege Gıda A.Ş.");
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["DRABENO_DAILY_ADMIN_SECRET"] = "daily-secret", ["EInvoice:HizliEConnect:AllowInsecureHttp"] = "true", ["EInvoice:Worker:PollSeconds"] = "1",
        });
        var app = host.WithWebHostBuilder(b => b.UseEnvironment("Development"));
        var cashier = await FirstSetup.SignedInAsync(app);
        var shiftId = (await cashier.GetFromJsonAsync<JsonElement>("/auth/me")).GetProperty("shiftId").GetString();
        var product = await cashier.PostAsJsonAsync("/backoffice/products", new
        {
            name = "Ayran", unit = "adet", isWeighted = false, purchasePrice = 500L, salePrice = 1250L, vatRateBp = 2000, taxMode = "Inclusive", criticalStock = 0L, openingStock = 100000L,
        });
        var productId = (await product.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString();
        var day = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3)).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var code = (BitConverter.ToUInt64(HMACSHA256.HashData("daily-secret"u8.ToArray(), Encoding.UTF8.GetBytes(day)), 0) % 100_000_000UL).ToString("D8", CultureInfo.InvariantCulture);
        var admin = app.CreateClient();
        var login = await admin.PostAsJsonAsync("/auth/login", new { username = "", password = code });
        admin.DefaultRequestHeaders.Authorization = new("Bearer", (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString());
        using (var conn = LocalCoreHost.OpenDb(app))
            await conn.ExecuteAsync("""
                INSERT INTO einvoice_settings (tenant_id, enabled, base_url, api_key, username_enc, password_enc, credential_fingerprint, updated_at)
                SELECT id, 0, @Url, 'key-1', 'enc-user', 'enc-pass', 'fp-1', @Now FROM tenants
                """, new { Url = provider.BaseUrl, Now = DateTimeOffset.UtcNow });
        (await admin.PutAsJsonAsync("/einvoice/settings", new { enabled = true, prefixEArsiv = "DRA", prefixEFatura = "DRF" })).EnsureSuccessStatusCode();

        // The first buyer is not an e-Fatura taxpayer at the provider, which refuses its document; the program keeps its number.
        var docs = new List<JsonElement>();
        foreach (var (taxNumber, alias) in new[] { ("9990001112", "urn:mail:defaultpk@yok"), ("4840847211", "urn:mail:defaultpk@egegida") })
        {
            using var post = new HttpRequestMessage(HttpMethod.Post, "/sales")
            {
                Content = JsonContent.Create(new
                {
                    shiftId, totalDiscount = 0, lines = new[] { new { productId, quantity = 2000, discountAmount = 0 } },
                    payments = new[] { new { method = "CASH", amount = 2500, changeGiven = 0 } },
                    invoiceCustomer = new { kind = "COMPANY", taxNumber, firstName = "", familyName = "", companyName = "Alıcı A.Ş.", taxOfficeName = "Karşıyaka", country = "Türkiye", city = "İzmir", district = "Karşıyaka" },
                    eInvoice = new { kind = "EFATURA", alias },
                }),
            };
            post.Headers.Add("Idempotency-Key", Ulid.NewUlid());
            var saleId = (await (await cashier.SendAsync(post)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("saleId").GetString();
            JsonElement doc = default;
            for (var i = 0; i < 100 && (doc.ValueKind == JsonValueKind.Undefined || doc.GetProperty("status").GetString() is not ("Sent" or "Accepted" or "Error")); i++)
            {
                await Task.Delay(200);
                doc = await cashier.GetFromJsonAsync<JsonElement>($"/sales/{saleId}/einvoice");
            }
            docs.Add(doc);
        }

        var year = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3)).Year;
        Assert.Equal([(true, $"DRF{year}000000001"), (false, $"DRF{year}000000002")],
            docs.Select(d => (d.GetProperty("status").GetString() == "Error", d.GetProperty("invoiceNo").GetString())));
    }
}
