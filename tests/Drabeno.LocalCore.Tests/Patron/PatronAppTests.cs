/*
 * Integration tests for the Patron service routes, which the Patron gateway calls with requests
 * signed by a shared service secret. Host wraps a LocalCoreHost with its own Patron data folder
 * and a new random key file; EnabledAsync runs first setup, has the technician enable Patron and
 * returns a separate client with the service secret; Signed adds timestamp, nonce and signature
 * headers to a request, and LoginAsync signs the Patron user in with it. The tests cover session
 * validation and logout, idempotent product creation, heartbeat and hostname reports, staging of
 * uploaded UBL invoices, the dashboard average after a partial return and the stock assistant's
 * preview.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Patron;
using Drabeno.LocalCore.Tests.Start;
using Drabeno.Patron.Shared;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Drabeno.LocalCore.Tests.Patron;

public sealed class PatronAppTests
{
    /// <summary>
    /// The Patron login that EnabledAsync sets and LoginAsync uses.
    /// </summary>
    private const string PatronEmail = "patron@denizmarket.com";
    private const string PatronPassword = "Gecici-2024";

    /// <summary>
    /// The program on a temp data folder. Off Windows Patron's secrets are sealed with AES-GCM under the key in
    /// DRABENO_SECRET_KEY_FILE, which each host is given.
    /// </summary>
    private sealed class Host : IDisposable
    {
        /// <summary>
        /// Host owns the LocalCoreHost and disposes it; App exposes it as the factory type the
        /// helpers take.
        /// </summary>
        private readonly LocalCoreHost _host;
        public Host(IDictionary<string, string>? settings = null)
        {
            // A new key file for each host, so no two hosts share a sealing key.
            var keyFile = Path.Combine(Path.GetTempPath(), "drabeno-patron-key-" + Guid.NewGuid().ToString("N"));
            // 32 random bytes written as the key.
            File.WriteAllBytes(keyFile, System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            // The caller's settings are copied first and the two Patron entries set after them, so
            // these two win over anything passed under the same names.
            var all = new Dictionary<string, string>(settings ?? new Dictionary<string, string>())
            {
                ["DRABENO_PATRON_DATA_DIR"] = Path.Combine(Path.GetTempPath(), "drabeno-patron-" + Guid.NewGuid().ToString("N")),
                ["DRABENO_SECRET_KEY_FILE"] = keyFile,
            };
            // Both entries have no colon, so LocalCoreHost sets them as environment variables
            // under exactly these names.
            _host = new LocalCoreHost(settings: all);
            App = _host;
        }
        /// <summary>
        /// Tests that need LocalCoreHost itself cast App back, as the dashboard test does.
        /// </summary>
        public WebApplicationFactory<Program> App { get; }
        public void Dispose() => _host.Dispose();
    }

    /// <summary>First setup, then the technician enables Patron; returns the service secret the gateway signs with.</summary>
    private static async Task<(HttpClient Client, string Secret, HttpClient Technician)> EnabledAsync(Host host, HttpClient? technician = null)
    {
        // A technician client may be passed in when the caller has already run first setup, so
        // setup is not run a second time.
        technician ??= await FirstSetup.SignedInAsync(host.App);
        // Enabling stores the Patron email and temporary password that LoginAsync uses later.
        var enable = await technician.PostAsJsonAsync("/technical/patron/installation/enable",
            new { storeName = "Deniz Market", patronEmail = PatronEmail, temporaryPassword = PatronPassword });
        Assert.True(enable.IsSuccessStatusCode, await enable.Content.ReadAsStringAsync());
        // The enable answer is the only place the test reads the service secret from.
        var secret = (await enable.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("serviceSecret").GetString()!;
        // The returned client is a new one from the factory, separate from the technician's.
        return (host.App.CreateClient(), secret, technician);
    }

    /// <summary>A request signed as the Patron gateway signs it (PatronServiceAuthFilter).</summary>
    private static HttpRequestMessage Signed(HttpMethod method, string path, string secret, object? body = null, string? patronUserId = null)
    {
        // Unix seconds as text; the timestamp and the nonce both go into the signature.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        // A new nonce for each request built; the signature test below reuses one pair on purpose.
        var nonce = Guid.NewGuid().ToString("N");
        var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-Patron-Timestamp", timestamp);
        request.Headers.Add("X-Patron-Nonce", nonce);
        // The signature is computed from the secret, the method, the path, the timestamp and the
        // nonce; the body and the user id header are not passed to Sign.
        request.Headers.Add("X-Patron-Signature", PatronHmac.Sign(secret, method.Method, path, timestamp, nonce));
        if (patronUserId is not null) request.Headers.Add("X-Patron-User-Id", patronUserId);
        // The body is attached after signing and plays no part in the signature.
        if (body is not null) request.Content = JsonContent.Create(body);
        return request;
    }

    /// <summary>
    /// Logs in from a fixed device id and label and returns the login JSON, from which the tests
    /// read sessionId, patronUserId and mustChangePassword.
    /// </summary>
    private static async Task<JsonElement> LoginAsync(HttpClient client, string secret)
    {
        var login = await client.SendAsync(Signed(HttpMethod.Post, "/internal/patron/auth/login", secret,
            new { email = PatronEmail, password = PatronPassword, deviceId = "telefon-1", deviceLabel = "Telefon" }));
        Assert.True(login.IsSuccessStatusCode, await login.Content.ReadAsStringAsync());
        return await login.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task The_patron_signs_in_through_the_signed_service_route_and_the_session_validates_until_logout()
    {
        using var host = new Host();
        var (client, secret, technician) = await EnabledAsync(host);

        // Without the signature headers the login route answers 401 even with the right
        // credentials.
        var unsigned = await client.PostAsJsonAsync("/internal/patron/auth/login", new { email = PatronEmail, password = PatronPassword });
        Assert.Equal(HttpStatusCode.Unauthorized, unsigned.StatusCode);

        var login = await LoginAsync(client, secret);
        // Enable set only a temporary password, so the first login asks for a change.
        Assert.True(login.GetProperty("mustChangePassword").GetBoolean());
        // The session id is checked by the validate route and ended by logout.
        var sessionId = login.GetProperty("sessionId").GetString()!;

        // A wrong signature under the same timestamp and nonce does not use them up for the signed request.
        var validate = Signed(HttpMethod.Get, $"/internal/patron/session/{sessionId}/validate", secret);
        // A copy of the request with the same timestamp and nonce but a signature of 64 zeros.
        var wrongSignature = new HttpRequestMessage(HttpMethod.Get, validate.RequestUri);
        foreach (var header in new[] { "X-Patron-Timestamp", "X-Patron-Nonce" }) wrongSignature.Headers.Add(header, validate.Headers.GetValues(header));
        wrongSignature.Headers.Add("X-Patron-Signature", new string('0', 64));
        // The copy is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(wrongSignature)).StatusCode);
        // The correctly signed original is sent after the refused copy.
        var valid = await client.SendAsync(validate);
        Assert.Equal(HttpStatusCode.OK, valid.StatusCode);
        // It answers 200 with valid true.
        Assert.True((await valid.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("valid").GetBoolean());

        (await client.SendAsync(Signed(HttpMethod.Post, "/internal/patron/auth/logout", secret, new { sessionId }))).EnsureSuccessStatusCode();
        // A fresh signed request after logout still gets a body, which reports valid false.
        var revoked = await client.SendAsync(Signed(HttpMethod.Get, $"/internal/patron/session/{sessionId}/validate", secret));
        Assert.False((await revoked.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("valid").GetBoolean());
    }

    [Fact]
    public async Task A_product_created_from_the_patron_app_is_replayed_for_the_same_idempotency_key()
    {
        using var host = new Host();
        var (client, secret, technician) = await EnabledAsync(host);
        // The product routes take the Patron user id from the login as a header.
        var userId = (await LoginAsync(client, secret)).GetProperty("patronUserId").GetString()!;
        var product = new
        {
            name = "Ayran 300 ml", barcode = "8690000000017", unit = "ADET", salePriceMinor = 1250L, purchasePriceMinor = 500L,
            vatRateBp = 1000, categoryId = (string?)null, centralProductId = (string?)null, idempotencyKey = "k-1",
        };

        // Both requests send the same body and so the same idempotencyKey k-1.
        var first = await client.SendAsync(Signed(HttpMethod.Post, "/internal/patron/products", secret, product, userId));
        Assert.True(first.IsSuccessStatusCode, await first.Content.ReadAsStringAsync());
        var second = await client.SendAsync(Signed(HttpMethod.Post, "/internal/patron/products", secret, product, userId));
        var id = (await first.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString();
        // The second request returns the first one's product id instead of a new product.
        Assert.Equal(id, (await second.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString());

        // The barcode lookup is signed as well and finds the product by the barcode from the
        // create body.
        var found = await client.SendAsync(Signed(HttpMethod.Get, "/internal/patron/products/by-barcode/8690000000017", secret, patronUserId: userId));
        Assert.True(found.IsSuccessStatusCode, await found.Content.ReadAsStringAsync());
        // A plain text search for the id in the lookup answer.
        Assert.Contains(id!, await found.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_agent_heartbeat_and_hostname_reach_the_installation_the_technician_reads()
    {
        using var host = new Host();
        var (client, secret, technician) = await EnabledAsync(host);

        (await client.SendAsync(Signed(HttpMethod.Post, "/internal/patron/installation/hostname", secret,
            new { hostname = "deniz.patron.example", storeSlug = "deniz", baseDomain = "patron.example", tunnelId = "t-1" }))).EnsureSuccessStatusCode();
        (await client.SendAsync(Signed(HttpMethod.Post, "/internal/patron/installation/heartbeat", secret,
            new { gatewayStatus = "RUNNING", agentStatus = "RUNNING", tunnelStatus = "CONNECTED", gatewayVersion = "1.0.0", agentVersion = "1.0.0", cloudflaredVersion = (string?)null, lastError = (string?)null }))).EnsureSuccessStatusCode();

        // The technician's installation route shows what the two signed reports above stored.
        var info = await technician.GetFromJsonAsync<JsonElement>("/technical/patron/installation");
        Assert.Equal("deniz.patron.example", info.GetProperty("hostname").GetString());
        // The gateway status reported in the heartbeat reaches the installation.
        Assert.Equal("RUNNING", info.GetProperty("gatewayStatus").GetString());
    }

    [Fact]
    public async Task An_uploaded_UBL_invoice_is_staged_with_its_lines_matched_to_the_products()
    {
        // Invoice import is switched on only for this host.
        using var host = new Host(new Dictionary<string, string> { ["InvoiceImport:Enabled"] = "true" });
        var (client, secret, technician) = await EnabledAsync(host);
        var userId = (await LoginAsync(client, secret)).GetProperty("patronUserId").GetString()!;
        // A product named like the invoice line, so it can appear among the line's candidates.
        var created = await client.SendAsync(Signed(HttpMethod.Post, "/internal/patron/products", secret, new
        {
            name = "Ayran 300 ml", barcode = "8690000000017", unit = "ADET", salePriceMinor = 1250L, purchasePriceMinor = 500L,
            vatRateBp = 1000, categoryId = (string?)null, centralProductId = (string?)null, idempotencyKey = "k-1",
        }, userId));
        var productId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString();

        // A minimal UBL invoice with one line: 24 units at 5.00 each and 120.00 in total.
        const string ubl = """
            <Invoice xmlns="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"
                     xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
                     xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2">
              <cbc:ID>ABC2026000000001</cbc:ID>
              <cbc:IssueDate>2026-12-01</cbc:IssueDate>
              <cbc:DocumentCurrencyCode>TRY</cbc:DocumentCurrencyCode>
              <cac:AccountingSupplierParty><cac:Party><cac:PartyName><cbc:Name>Süt A.Ş.</cbc:Name></cac:PartyName></cac:Party></cac:AccountingSupplierParty>
              <cac:InvoiceLine>
                <cbc:InvoicedQuantity unitCode="C62">24</cbc:InvoicedQuantity>
                <cbc:LineExtensionAmount currencyID="TRY">120.00</cbc:LineExtensionAmount>
                <cac:Item><cbc:Name>Ayran 300 ml</cbc:Name></cac:Item>
                <cac:Price><cbc:PriceAmount currencyID="TRY">5.00</cbc:PriceAmount></cac:Price>
              </cac:InvoiceLine>
            </Invoice>
            """;
        // The upload is signed without a body; the multipart file is attached after signing, so it
        // does not enter the signature.
        var upload = Signed(HttpMethod.Post, "/internal/patron/invoice-import/upload", secret, patronUserId: userId);
        // The file goes in the form field named file, under the name fatura.xml.
        upload.Content = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(ubl)), "file", "fatura.xml" } };
        var staged = await client.SendAsync(upload);
        Assert.True(staged.IsSuccessStatusCode, await staged.Content.ReadAsStringAsync());

        var review = await staged.Content.ReadFromJsonAsync<JsonElement>();
        // The staged review reports XML as its source kind.
        Assert.Equal("XML", review.GetProperty("sourceKind").GetString());
        Assert.Equal("Süt A.Ş.", review.GetProperty("supplierName").GetString());
        var line = Assert.Single(review.GetProperty("lines").EnumerateArray());
        // 24 is the InvoicedQuantity of the one line.
        Assert.Equal(24m, line.GetProperty("quantity").GetDecimal());
        // 5 matches the PriceAmount and 120.00 divided by 24.
        Assert.Equal(5m, line.GetProperty("unitCost").GetDecimal());
        // The product created earlier is among the line's match candidates.
        Assert.Contains(line.GetProperty("candidates").EnumerateArray(), c => c.GetProperty("productId").GetString() == productId);
    }

    [Fact]
    public async Task A_UBL_invoice_amount_written_with_a_decimal_comma_keeps_its_value()
    {
        using var host = new Host(new Dictionary<string, string> { ["InvoiceImport:Enabled"] = "true" });
        var (client, secret, _) = await EnabledAsync(host);
        var userId = (await LoginAsync(client, secret)).GetProperty("patronUserId").GetString()!;
        // Here the amounts use a comma as the decimal separator: 5,50 each and 132,00 in total,
        // which is 24 × 5.50.
        const string ubl = """
            <Invoice xmlns="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"
                     xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
                     xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2">
              <cbc:ID>ABC2026000000002</cbc:ID>
              <cac:InvoiceLine>
                <cbc:InvoicedQuantity unitCode="C62">24</cbc:InvoicedQuantity>
                <cbc:LineExtensionAmount currencyID="TRY">132,00</cbc:LineExtensionAmount>
                <cac:Item><cbc:Name>Ayran 300 ml</cbc:Name></cac:Item>
                <cac:Price><cbc:PriceAmount currencyID="TRY">5,50</cbc:PriceAmount></cac:Price>
              </cac:InvoiceLine>
            </Invoice>
            """;
        var upload = Signed(HttpMethod.Post, "/internal/patron/invoice-import/upload", secret, patronUserId: userId);
        upload.Content = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(ubl)), "file", "fatura.xml" } };
        var staged = await client.SendAsync(upload);
        Assert.True(staged.IsSuccessStatusCode, await staged.Content.ReadAsStringAsync());

        var line = Assert.Single((await staged.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("lines").EnumerateArray());
        // The unit cost comes out as 5.5, the value the comma form stands for.
        Assert.Equal(5.5m, line.GetProperty("unitCost").GetDecimal());
    }

    [Fact]
    public async Task The_dashboard_average_receipt_keeps_a_partly_refunded_sale_in_its_count()
    {
        using var host = new Host();
        // SoldAsync makes a sale on this host; App is the LocalCoreHost inside Host, so the cast
        // holds.
        var (technician, _, sale) = await Returns.ReturnRoutesTests.SoldAsync((LocalCoreHost)host.App);
        // Patron is enabled with the technician from the sale setup, so first setup does not run
        // again.
        var (client, secret, _) = await EnabledAsync(host, technician);
        var userId = (await LoginAsync(client, secret)).GetProperty("patronUserId").GetString()!;
        var saleId = sale.GetProperty("saleId").GetString();
        // The first returnable line of the sale.
        var line = (await technician.GetFromJsonAsync<JsonElement>($"/sales/{saleId}/returnable")).GetProperty("lines")[0];
        // Quantity 1000 is the one unit returned to stock, leaving one of the two units sold.
        var returned = await technician.PostAsJsonAsync("/returns/from-receipt", new
        {
            saleId, clientRequestId = Ulid.NewUlid(), reason = "Bozuk",
            lines = new[] { new { saleLineId = line.GetProperty("saleLineId").GetString(), quantity = 1000L, disposition = "restock" } },
        });
        Assert.True(returned.IsSuccessStatusCode, await returned.Content.ReadAsStringAsync());

        // The dashboard for today is read through the signed route as the Patron user.
        var dashboard = await client.SendAsync(Signed(HttpMethod.Get, "/internal/patron/dashboard?range=today", secret, patronUserId: userId));
        Assert.True(dashboard.IsSuccessStatusCode, await dashboard.Content.ReadAsStringAsync());
        // 2 × 12,50 sold, one returned: 12,50 net over the one receipt.
        Assert.Equal(1250L, (await dashboard.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("averageBasketMinor").GetInt64());
    }

    [Fact]
    public async Task A_stock_entry_typed_to_the_assistant_is_previewed_with_the_stock_it_would_leave()
    {
        // No Ollama here: the assistant falls back to its own deterministic reading of the message.
        using var host = new Host(new Dictionary<string, string> { ["StockAi:Enabled"] = "true", ["StockAi:BaseUrl"] = "http://127.0.0.1:9" });
        // Patron is enabled and the Patron user signs in as in the other tests.
        var (client, secret, _) = await EnabledAsync(host);
        var userId = (await LoginAsync(client, secret)).GetProperty("patronUserId").GetString()!;
        // The product is created with no stock field in its body.
        var created = await client.SendAsync(Signed(HttpMethod.Post, "/internal/patron/products", secret, new
        {
            name = "Ayran 300 ml", barcode = "8690000000017", unit = "ADET", salePriceMinor = 1250L, purchasePriceMinor = 500L,
            vatRateBp = 1000, categoryId = (string?)null, centralProductId = (string?)null, idempotencyKey = "k-1",
        }, userId));
        var productId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productId").GetString();

        // The message is sent in conversation c-1; the assistant may first answer with a product
        // choice instead of a preview.
        var turn = await (await client.SendAsync(Signed(HttpMethod.Post, "/internal/patron/stock-ai/message", secret,
            new { conversationId = "c-1", text = "24 adet ayran geldi" }, userId))).Content.ReadFromJsonAsync<JsonElement>();
        // When it asks which product is meant, the test picks the one it created, in the same
        // conversation, and the following turn must carry the preview.
        if (turn.GetProperty("optionKind").GetString() == "PRODUCT")
            turn = await (await client.SendAsync(Signed(HttpMethod.Post, "/internal/patron/stock-ai/select-product", secret,
                new { conversationId = "c-1", productId }, userId))).Content.ReadFromJsonAsync<JsonElement>();
        var preview = turn.GetProperty("preview");
        // The whole turn is the failure message, so a turn without a preview object shows what
        // came back.
        Assert.True(preview.ValueKind == JsonValueKind.Object, turn.ToString());
        // Nothing in the product's create body sets any stock, so 24 received leaves 24.
        Assert.Equal(24m, preview.GetProperty("resultingStock").GetDecimal());
        Assert.Equal(productId, preview.GetProperty("productId").GetString());
    }
}
