/*
 * Tests e-Archive and e-Invoice sending against an in-process provider test server.
 * InitializeAsync starts that server with one firm and one registered taxpayer, builds the program
 * in Development, signs in a cashier with an open shift, creates a product with a large opening
 * stock and signs in the daily administrator through DailyCode. Each test calls ConfigureAsync to
 * write the provider settings row and switch the channel on, sells through SellAsync, then polls
 * DocumentAsync until the background worker has moved the document to an expected status. Invoice
 * numbers are checked as series prefix, the UTC+3 year and a nine-digit counter.
 */
extern alias econnect;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Tests.Start;
using econnect::Drabeno.Stubs.EConnect;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Drabeno.LocalCore.Tests.EInvoice;

/// <summary>
/// e-Archive and e-Invoice sending through the e-Connect stand-in. The provider credentials reach the program
/// through the licence server, which refuses here; each test writes the row the licence server's answer would
/// have left (address, API key, encrypted user name and password), as the README says.
/// </summary>
public sealed class EInvoiceTests : IAsyncLifetime
{
    /// <summary>
    /// Must equal DRABENO_DAILY_ADMIN_SECRET below, because DailyCode derives the administrator's
    /// password from it.
    /// </summary>
    private const string Secret = "daily-secret";
    private const string Vkn = "1234567890";
    private const string Buyer = "4840847211";
    private static readonly int Year = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3)).Year;

    /// <summary>
    /// Set in InitializeAsync before any test runs, hence the null! and empty starting values.
    /// </summary>
    private LocalCoreHost _host = null!;
    private WebApplicationFactory<Program> _app = null!;
    private EConnectServer _provider = null!;
    private HttpClient _cashier = null!;
    private HttpClient _admin = null!;
    private string _shiftId = "", _productId = "";

    public async Task InitializeAsync()
    {
        _provider = await EConnectServer.StartAsync();
        // The API key and encrypted user name and password must match what ConfigureAsync writes
        // into the settings row; 100 is the firm's credit, later read back as remaining and total
        // credit.
        _provider.AddFirm("key-1", "enc-user", "enc-pass", Vkn, "Deniz Market", "Konak", "urn:mail:defaultgb@deniz", 100);
        // Only this tax number is registered as an e-Invoice taxpayer, so the lookup of any other
        // number answers e-Archive.
        _provider.RegisterTaxpayer(Buyer, "urn:mail:defaultpk@egegida", "Ege Gıda A.Ş.");
        _host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["DRABENO_DAILY_ADMIN_SECRET"] = Secret,
            ["EInvoice:HizliEConnect:AllowInsecureHttp"] = "true",
            ["EInvoice:Worker:PollSeconds"] = "1",
        });
        // Plain HTTP to the stand-in is allowed only in Development.
        _app = _host.WithWebHostBuilder(b => b.UseEnvironment("Development"));
        // The cashier signs in through _app, the Development host, so every later request reaches
        // the same program.
        _cashier = await FirstSetup.SignedInAsync(_app);
        var me = await _cashier.GetFromJsonAsync<JsonElement>("/auth/me");
        // Every sale needs the cashier's open shift id.
        _shiftId = me.GetProperty("shiftId").GetString()!;
        // An opening stock of 100000 leaves room for all the sales the tests make.
        var product = await _cashier.PostAsJsonAsync("/backoffice/products", new
        {
            name = "Ayran", unit = "adet", isWeighted = false, purchasePrice = 500L, salePrice = 1250L,
            vatRateBp = 2000, taxMode = "Inclusive", criticalStock = 0L, openingStock = 100000L,
        });
        _productId = (await product.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString()!;
        // The daily administrator (empty user name, the day's code) changes e-invoice settings.
        _admin = _app.CreateClient();
        // The daily administrator's access token becomes the bearer header of every later _admin
        // request.
        var login = await _admin.PostAsJsonAsync("/auth/login", new { username = "", password = DailyCode() });
        login.EnsureSuccessStatusCode();
        _admin.DefaultRequestHeaders.Authorization = new("Bearer", (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString());
    }

    public async Task DisposeAsync()
    {
        _host.Dispose();
        await _provider.DisposeAsync();
    }

    private static string DailyCode()
    {
        // The day's code: HMAC-SHA256 keyed by Secret over the UTC+3 date as yyyyMMdd, the first 8
        // bytes read as an unsigned 64-bit number, taken modulo 100,000,000 and padded to 8
        // digits.
        var day = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3)).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(day));
        return (BitConverter.ToUInt64(mac, 0) % 100_000_000UL).ToString("D8", CultureInfo.InvariantCulture);
    }

    /// <summary>What the credentials route stores once the licence server has encrypted them; then the prefixes saved and the channel switched on.</summary>
    private async Task ConfigureAsync(string password = "enc-pass", string? baseUrl = null)
    {
        // The host the test drives: _host.Services would start a second program on the same folder.
        using (var conn = LocalCoreHost.OpenDb(_app))
            await conn.ExecuteAsync("""
                INSERT INTO einvoice_settings (tenant_id, enabled, base_url, api_key, username_enc, password_enc, credential_fingerprint, updated_at)
                SELECT id, 0, @Url, 'key-1', 'enc-user', @Password, 'fp-1', @Now FROM tenants
                """, new { Url = baseUrl ?? _provider.BaseUrl, Password = password, Now = DateTimeOffset.UtcNow });
        // Saving switches the channel on and sets both prefixes; the lower-case "dra" reads back
        // later as "DRA".
        var saved = await _admin.PutAsJsonAsync("/einvoice/settings", new { enabled = true, prefixEArsiv = "dra", prefixEFatura = "DRF" });
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
    }

    private async Task<string> SellAsync(object customer, object eInvoice)
    {
        using var post = new HttpRequestMessage(HttpMethod.Post, "/sales")
        {
            Content = JsonContent.Create(new
            {
                shiftId = _shiftId, totalDiscount = 0, lines = new[] { new { productId = _productId, quantity = 2000, discountAmount = 0 } },
                payments = new[] { new { method = "CASH", amount = 2500, changeGiven = 0 } }, invoiceCustomer = customer, eInvoice,
            }),
        };
        // A fresh ULID as Idempotency-Key on each call, so every call counts as a sale of its own.
        post.Headers.Add("Idempotency-Key", Ulid.NewUlid());
        var response = await _cashier.SendAsync(post);
        // The response body is the failure message, so a refused sale shows the server's reason.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("saleId").GetString()!;
    }

    /// <summary>
    /// An individual buyer's e-Archive sale; its tax number is the CustomerId the provider records
    /// for the document.
    /// </summary>
    private Task<string> SellEArchiveAsync() => SellAsync(
        new { kind = "INDIVIDUAL", taxNumber = "10000000146", firstName = "Ayşe", familyName = "Kaya", companyName = "", taxOfficeName = "", country = "Türkiye", city = "İzmir", district = "Konak" },
        new { kind = "EARSIV", sendType = "KAGIT" });

    /// <summary>Polls the sale's e-invoice until its status is one of <paramref name="statuses"/>.</summary>
    private async Task<JsonElement> DocumentAsync(string saleId, params string[] statuses)
    {
        // Polls up to 100 times, 200 ms apart, about 20 seconds in all, and fails with the last
        // document read if no expected status came.
        JsonElement doc = default;
        for (var i = 0; i < 100; i++)
        {
            doc = await _cashier.GetFromJsonAsync<JsonElement>($"/sales/{saleId}/einvoice");
            if (statuses.Contains(doc.GetProperty("status").GetString())) return doc;
            await Task.Delay(200);
        }
        Assert.Fail("e-invoice stayed " + doc);
        return doc;
    }

    [Fact]
    public async Task Settings_are_saved_and_the_connection_test_refuses_a_wrong_password_then_reads_the_firm_and_its_credits()
    {
        // The credentials route goes through the licence server, which refuses.
        var credentials = await _admin.PostAsJsonAsync("/einvoice/credentials", new { username = "deniz", password = "secret" });
        // The credentials route answers EINVOICE_PROXY_FAILED, which is why ConfigureAsync writes
        // the settings row directly.
        Assert.Equal("EINVOICE_PROXY_FAILED", (await credentials.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        // A wrong encrypted password goes in first, so the connection test must report
        // LOGIN_FAILED.
        await ConfigureAsync(password: "wrong");

        var refused = await (await _admin.PostAsync("/einvoice/test", null)).Content.ReadFromJsonAsync<JsonElement>();
        // The correct password is then written in place, and the same connection test must pass
        // and read the firm.
        using (var conn = LocalCoreHost.OpenDb(_app))
            await conn.ExecuteAsync("UPDATE einvoice_settings SET password_enc='enc-pass'");
        var passed = await (await _admin.PostAsync("/einvoice/test", null)).Content.ReadFromJsonAsync<JsonElement>();
        var settings = await _admin.GetFromJsonAsync<JsonElement>("/einvoice/settings");

        Assert.Equal((false, "LOGIN_FAILED"), (refused.GetProperty("ok").GetBoolean(), refused.GetProperty("code").GetString()));
        Assert.Equal((true, Vkn, 100m, 100m), (passed.GetProperty("ok").GetBoolean(), passed.GetProperty("firm").GetProperty("vkn").GetString(),
            passed.GetProperty("remainingCredit").GetDecimal(), passed.GetProperty("totalCredit").GetDecimal()));
        // The environment reported back is the provider base URL from the settings row.
        Assert.Equal((true, "DRA", "DRF", _provider.BaseUrl, Vkn, "Deniz Market"), (settings.GetProperty("enabled").GetBoolean(),
            settings.GetProperty("prefixEArsiv").GetString(), settings.GetProperty("prefixEFatura").GetString(), settings.GetProperty("environment").GetString(),
            settings.GetProperty("firm").GetProperty("vkn").GetString(), settings.GetProperty("firm").GetProperty("title").GetString()));
    }

    [Fact]
    public async Task A_series_the_provider_has_used_waits_for_adoption_and_continues_from_the_providers_last_number()
    {
        // The provider has already issued number 57 of this year's DRA series under app type 3, so
        // the program cannot start that series from 1.
        _provider.AddIssued(Vkn, 3, $"DRA{Year}000000057");
        await ConfigureAsync();

        var saleId = await SellEArchiveAsync();
        var waiting = await DocumentAsync(saleId, "Pending");
        // The document stays Pending while it waits; polling goes on up to 50 more times until
        // lastMessage contains "devralma".
        for (var i = 0; i < 50 && !(waiting.GetProperty("lastMessage").GetString() ?? "").Contains("devralma"); i++)
            waiting = await DocumentAsync(saleId, "Pending");
        // Adopting app type 3 takes over the provider's last number, 57, so the waiting sale goes
        // out as 58.
        var adopted = await (await _admin.PostAsJsonAsync("/einvoice/series/adopt", new { appType = 3 })).Content.ReadFromJsonAsync<JsonElement>();
        var sent = await DocumentAsync(saleId, "Sent", "Accepted");

        Assert.Contains("devralma", waiting.GetProperty("lastMessage").GetString());
        // The route wakes the waiting invoice before it reads the series back, so the worker may already have used 58.
        Assert.True(adopted.GetProperty("adopted").GetBoolean());
        Assert.InRange(adopted.GetProperty("series").GetProperty("localLast").GetInt64(), 57L, 58L);
        Assert.Equal($"DRA{Year}000000058", sent.GetProperty("invoiceNo").GetString());
    }

    [Fact]
    public async Task A_sale_to_a_registered_taxpayer_goes_as_e_invoice_and_one_to_a_private_buyer_as_e_archive_each_numbered_in_its_series()
    {
        await ConfigureAsync();

        var eInvoice = await SellAsync(
            new { kind = "COMPANY", taxNumber = Buyer, firstName = "", familyName = "", companyName = "Ege Gıda A.Ş.", taxOfficeName = "Karşıyaka", country = "Türkiye", city = "İzmir", district = "Karşıyaka" },
            new { kind = "EFATURA", alias = "urn:mail:defaultpk@egegida" });
        var eArchive = await SellEArchiveAsync();
        var invoiceDoc = await DocumentAsync(eInvoice, "Sent", "Accepted");
        var archiveDoc = await DocumentAsync(eArchive, "Sent", "Accepted");
        // The connection test reads the credits again: the two documents used 2 of the 100,
        // leaving 98.
        var credits = await (await _admin.PostAsync("/einvoice/test", null)).Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(("EFATURA", $"DRF{Year}000000001"), (invoiceDoc.GetProperty("kind").GetString(), invoiceDoc.GetProperty("invoiceNo").GetString()));
        Assert.Equal(("EARSIV", $"DRA{Year}000000001"), (archiveDoc.GetProperty("kind").GetString(), archiveDoc.GetProperty("invoiceNo").GetString()));
        // The provider holds one document per series: app type 1 with the e-Invoice number and the
        // company buyer, app type 3 with the e-Archive number and the individual's tax number.
        Assert.Equal([(1, $"DRF{Year}000000001", Buyer), (3, $"DRA{Year}000000001", "10000000146")],
            _provider.Documents.Select(d => (d.AppType, d.InvoiceId, d.CustomerId)).OrderBy(d => d.AppType));
        Assert.Equal(98m, credits.GetProperty("remainingCredit").GetDecimal());
    }

    [Fact]
    public async Task After_an_e_invoice_the_provider_refuses_the_next_one_of_the_series_is_sent_under_the_following_number()
    {
        await ConfigureAsync();

        // The first buyer is not an e-Fatura taxpayer at the provider, which refuses its document; the program keeps its number.
        var docs = new List<JsonElement>();
        // Each sale waits for its document to reach a final status before the next is made, so the
        // numbers follow the order of the sales.
        foreach (var (taxNumber, alias) in new[] { ("9990001112", "urn:mail:defaultpk@yok"), (Buyer, "urn:mail:defaultpk@egegida") })
        {
            var saleId = await SellAsync(
                new { kind = "COMPANY", taxNumber, firstName = "", familyName = "", companyName = "Alıcı A.Ş.", taxOfficeName = "Karşıyaka", country = "Türkiye", city = "İzmir", district = "Karşıyaka" },
                new { kind = "EFATURA", alias });
            docs.Add(await DocumentAsync(saleId, "Sent", "Accepted", "Error"));
        }

        // The refused document keeps number 1, and the next one in the series gets 2 instead of
        // reusing 1.
        Assert.Equal([(true, $"DRF{Year}000000001"), (false, $"DRF{Year}000000002")],
            docs.Select(d => (d.GetProperty("status").GetString() == "Error", d.GetProperty("invoiceNo").GetString())));
    }

    [Fact]
    public async Task A_sent_document_is_read_back_as_a_file_and_cancelled_at_the_provider()
    {
        await ConfigureAsync();
        var saleId = await SellEArchiveAsync();
        await DocumentAsync(saleId, "Sent", "Accepted");

        // The file is asked for with type=pdf; it is decoded as Latin-1, where each byte maps to
        // one character, so the PDF header and the invoice number can be searched as text.
        var file = await _cashier.GetAsync($"/sales/{saleId}/einvoice/file?type=pdf");
        var cancel = await _cashier.PostAsJsonAsync($"/sales/{saleId}/einvoice/cancel", new { reason = "Müşteri vazgeçti" });
        var cancelled = await DocumentAsync(saleId, "Cancelled");

        Assert.Equal("application/pdf", file.Content.Headers.ContentType!.MediaType);
        var pdf = Encoding.Latin1.GetString(await file.Content.ReadAsByteArrayAsync());
        Assert.StartsWith("%PDF", pdf);
        Assert.Contains($"DRA{Year}000000001", pdf);
        Assert.Equal(HttpStatusCode.OK, cancel.StatusCode);
        Assert.Equal("Müşteri vazgeçti", cancelled.GetProperty("cancelReason").GetString());
        // The single document at the provider must hold the same cancel reason as the program's
        // record.
        Assert.Equal((11, "Müşteri vazgeçti"), (_provider.Documents.Single().Status, _provider.Documents.Single().CancelReason));
    }

    [Fact]
    public async Task With_the_provider_unreachable_the_document_stays_pending_and_its_job_waits_to_retry()
    {
        // The server is started and disposed at once, so the settings point at a base URL that no
        // longer answers.
        await using (var gone = await EConnectServer.StartAsync())
            await ConfigureAsync(baseUrl: gone.BaseUrl);

        var saleId = await SellEArchiveAsync();
        JsonElement doc = default;
        // Waits until the worker has recorded its first send attempt.
        for (var i = 0; i < 100 && (doc.ValueKind == JsonValueKind.Undefined || doc.GetProperty("attempts").GetInt32() == 0); i++)
        {
            await Task.Delay(200);
            doc = await _cashier.GetFromJsonAsync<JsonElement>($"/sales/{saleId}/einvoice");
        }

        // After one failed attempt the document is still Pending with no invoice number, and its
        // next attempt is set more than 15 seconds ahead.
        Assert.Equal(("Pending", 1, null), (doc.GetProperty("status").GetString(), doc.GetProperty("attempts").GetInt32(), doc.GetProperty("invoiceNo").GetString()));
        Assert.True(doc.GetProperty("nextAttemptAtUtc").GetDateTimeOffset() > DateTimeOffset.UtcNow.AddSeconds(15));
    }

    [Fact]
    public async Task The_taxpayer_lookup_answers_the_aliases_of_a_registered_taxpayer_from_its_cache_and_e_archive_for_others()
    {
        await ConfigureAsync();

        // The second lookup of the same number must come from the cache, which is why cachedAtUtc
        // stays unchanged.
        var first = await _cashier.GetFromJsonAsync<JsonElement>($"/einvoice/lookup?taxNumber={Buyer}");
        var again = await _cashier.GetFromJsonAsync<JsonElement>($"/einvoice/lookup?taxNumber={Buyer}");
        var other = await _cashier.GetFromJsonAsync<JsonElement>("/einvoice/lookup?taxNumber=9990001112");

        Assert.Equal(("EFATURA", "urn:mail:defaultpk@egegida"), (first.GetProperty("kind").GetString(), first.GetProperty("aliases")[0].GetProperty("alias").GetString()));
        Assert.Equal(first.GetProperty("cachedAtUtc").GetDateTimeOffset(), again.GetProperty("cachedAtUtc").GetDateTimeOffset());
        Assert.Equal("EARSIV", other.GetProperty("kind").GetString());
        // Two provider queries: one for the first lookup of Buyer and one for the other number;
        // the cached repeat adds none.
        Assert.Equal(2, _provider.GibUserQueries);
    }
}
