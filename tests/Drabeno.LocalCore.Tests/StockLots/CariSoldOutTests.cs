/*
 * Covers the cari spreadsheet import and export and the product sold-out marker. The spreadsheet
 * tests use a session signed in with the daily admin password derived from Secret, which the host
 * also receives as DRABENO_DAILY_ADMIN_SECRET. ImportAsync fills the server's own template with
 * ClosedXML and posts it as base64, and the export is read back with ClosedXML as well. The
 * sold-out test reuses the StockLotReportTests helpers on a client signed in the usual way.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ClosedXML.Excel;
using Dapper;
using Drabeno.LocalCore.Tests.Start;
using Drabeno.LocalCore.Tests.Tenancy;

namespace Drabeno.LocalCore.Tests.StockLots;

public sealed class CariSoldOutTests
{
    private const string Secret = "gunluk-anahtar";

    /// <summary>The spreadsheet routes open only in a session signed in with the code of the day.</summary>
    private static async Task<HttpClient> DailyAdminAsync(LocalCoreHost host)
    {
        // Activation comes first. The login then uses an empty username with the password that
        // DailyPassword derives from Secret, and the returned accessToken becomes the client's
        // bearer token.
        await FirstSetup.ActivateAsync(host);
        var daily = host.CreateClient();
        var login = await daily.PostAsJsonAsync("/auth/login", new { username = "", password = ContentAndFirmAddressTests.DailyPassword(Secret) });
        daily.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString());
        return daily;
    }

    private static async Task<HttpResponseMessage> ImportAsync(HttpClient client, byte[] template, params string?[][] rows)
    {
        // Each call opens its own copy of the template bytes, so rows written for one import never
        // carry over into the next.
        using var workbook = new XLWorkbook(new MemoryStream(template));
        var sheet = workbook.Worksheet("Cariler");
        // Data starts at sheet row 2 and column 1, below the template's header row; null entries
        // are skipped, which leaves the template's cell as it was.
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                if (rows[r][c] is { } value) sheet.Cell(r + 2, c + 1).Value = value;
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        // The saved workbook is posted as a base64 string inside a JSON body.
        return await client.PostAsJsonAsync("/backoffice/cari/import", new { base64 = Convert.ToBase64String(stream.ToArray()) });
    }

    [Fact]
    public async Task A_cari_sheet_is_imported_only_when_every_row_is_valid_and_changed_customers_are_updated()
    {
        using var host = new LocalCoreHost(settings: new Dictionary<string, string> { ["DRABENO_DAILY_ADMIN_SECRET"] = Secret });
        var client = await DailyAdminAsync(host);
        var template = await client.GetByteArrayAsync("/backoffice/cari/import-template");
        //                    kod,    ünvan,         tip,         vergi no,     tckn, telefon,  e-posta, adres, bakiye, limit, aktif
        string?[] ayse = ["M-1", "Ayşe Kaya", "Müşteri", null, null, "05321112233", null, null, "150", "1000", null];
        string?[] firm = ["T-1", "Değirmen AŞ", "Tedarikçi", "9876543217", null, null, null, null, "-40", null, null];
        string?[] bad = ["T-2", "Yanlış Ltd", "Tedarikçi", "1234567891", null, null, null, null, "0", null, null];

        // The third data row lands on sheet row 4, so the refusal must name row 4 together with
        // VKN.
        var refused = await ImportAsync(client, template, ayse, firm, bad);
        var first = await ImportAsync(client, template, ayse, firm);
        // The lower-case kod m-1 still matches the existing M-1, which the (0, 1, 0) counts and
        // the export keyed by M-1 confirm.
        string?[] ayseMoved = ["m-1", "Ayşe Kaya Demir", "Her İkisi", null, null, null, "ayse@example.com", null, "999", null, "Hayır"];
        var second = await ImportAsync(client, template, ayseMoved);
        var export = await client.GetAsync("/backoffice/cari/export");

        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        var refusal = await refused.Content.ReadAsStringAsync();
        Assert.Contains("\"row\":4", refusal);
        Assert.Contains("VKN", refusal);
        Assert.True(first.IsSuccessStatusCode, await first.Content.ReadAsStringAsync());
        // The (2, 0, 2) result also shows that the refused import wrote nothing: had it kept M-1
        // or T-1, this run would have reported them as updated.
        Assert.Equal((2, 0, 2), await CountsAsync(first));
        Assert.Equal((0, 1, 0), await CountsAsync(second));
        Assert.Equal(HttpStatusCode.OK, export.StatusCode);
        using var exported = new XLWorkbook(await export.Content.ReadAsStreamAsync());
        // Rows after the header are keyed by kod and hold the name, tip, balance and aktif
        // columns; T-1's empty aktif cell is expected back as Evet.
        var rows = exported.Worksheet("Cariler").RowsUsed().Skip(1)
            .ToDictionary(r => r.Cell(1).GetString(), r => (r.Cell(2).GetString(), r.Cell(3).GetString(), r.Cell(9).GetValue<decimal>(), r.Cell(11).GetString()));
        // The balance column opens new accounts only; the second sheet's 999 leaves Ayşe's 150 in place.
        Assert.Equal(("Ayşe Kaya Demir", "Her İkisi", 150m, "Hayır"), rows["M-1"]);
        Assert.Equal(("Değirmen AŞ", "Tedarikçi", -40m, "Evet"), rows["T-1"]);
    }

    private static async Task<(int, int, int)> CountsAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        return (body.GetProperty("created").GetInt32(), body.GetProperty("updated").GetInt32(), body.GetProperty("openingBalances").GetInt32());
    }

    [Fact]
    public async Task A_product_marked_sold_out_is_listed_until_it_is_put_back_on_sale()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var product = await StockLotReportTests.ProductAsync(client, "Lahmacun", 0L);

        // The minutes mode with 0 minutes must be rejected with 400.
        var bad = await client.PostAsJsonAsync($"/catalog/products/{product}/sold-out", new { mode = "minutes", minutes = 0 });
        var marked = await StockLotReportTests.SendAsync(client, HttpMethod.Post, $"/catalog/products/{product}/sold-out", new { mode = "today", minutes = (int?)null });
        var listed = await client.GetFromJsonAsync<JsonElement>("/catalog/sold-out");
        var cleared = await StockLotReportTests.SendAsync(client, HttpMethod.Post, $"/catalog/products/{product}/sold-out", new { mode = "clear", minutes = (int?)null });
        var after = await client.GetFromJsonAsync<JsonElement>("/catalog/sold-out");

        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.True(marked.GetProperty("soldOut").GetBoolean());
        Assert.Equal(product, Assert.Single(listed.GetProperty("data").EnumerateArray()).GetProperty("productId").GetString());
        Assert.False(cleared.GetProperty("soldOut").GetBoolean());
        Assert.Empty(after.GetProperty("data").EnumerateArray());
        using var conn = host.OpenDb();
        // Clearing must also empty sold_out_until in the products table, not just drop the product
        // from the list.
        Assert.Null(conn.ExecuteScalar<string?>("SELECT sold_out_until FROM products WHERE id=@product", new { product }));
    }
}
