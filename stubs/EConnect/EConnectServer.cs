// Stand-in for the e-Connect e-invoice provider's REST API, written from HttpHizliEConnectApi's calls:
// POST /api/login ({apiKey, username, password}) answers a session token and the firm, 401 for a wrong password;
// every other call needs "Bearer <token>". GET /api/gib-users answers the aliases of taxpayers registered with
// RegisterTaxpayer, 400 "… e-Fatura Mükellefi Değil" for others. POST /api/invoices keeps each document under the
// number it carries, refusing a number at or below its series' last, a repeated UUID, an e-Fatura to an unregistered
// taxpayer and a firm without credits (each document uses one). POST /api/documents/by-uuid lists the kept
// documents' status, GET /api/documents/{uuid}/file renders one as HTML or PDF, GET /api/series/last answers the
// last number and date of a series, POST /api/documents/cancel cancels an e-Archive document, GET /api/credits/{vkn}
// counts the credits left.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Drabeno.Stubs.EConnect;

public sealed record Firm(string ApiKey, string Username, string Password, string Vkn, string Title, string TaxOffice, string Alias, int Credits)
{
    public int Used { get; set; }
}

/// <summary>One document as the provider keeps it. Status 7: delivered/reported; 11: cancelled.</summary>
public sealed class Document
{
    public required string FirmVkn { get; init; }
    public required int AppType { get; init; }
    public required string InvoiceId { get; init; }
    public required string Uuid { get; init; }
    public string? IssueDate { get; init; }
    public string? Customer { get; init; }
    public string? CustomerId { get; init; }
    public string? DestinationUrn { get; init; }
    public decimal PayableAmount { get; init; }
    public int Status { get; set; } = 7;
    public string StatusExp { get; set; } = "Belge alındı";
    public string? CancelReason { get; set; }
}

public sealed class EConnectServer : IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly List<Firm> _firms = [];
    private readonly Dictionary<string, (string Alias, string Title)> _taxpayers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Firm> _sessions = new(StringComparer.Ordinal);
    private readonly List<Document> _documents = [];
    private WebApplication _app = null!;

    public string BaseUrl { get; private set; } = "";

    public static async Task<EConnectServer> StartAsync(string url = "http://127.0.0.1:0")
    {
        var server = new EConnectServer();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        server._app = builder.Build();
        server.Map(server._app);
        await server._app.StartAsync();
        server.BaseUrl = server._app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First().Replace("localhost", "127.0.0.1");
        return server;
    }

    public Firm AddFirm(string apiKey, string username, string password, string vkn, string title, string taxOffice, string alias, int credits)
    {
        var firm = new Firm(apiKey, username, password, vkn, title, taxOffice, alias, credits);
        lock (_gate) _firms.Add(firm);
        return firm;
    }

    public void RegisterTaxpayer(string vkn, string alias, string title)
    {
        lock (_gate) _taxpayers[vkn] = (alias, title);
    }

    /// <summary>A document the firm issued elsewhere (another installation, the provider's portal).</summary>
    public void AddIssued(string vkn, int appType, string invoiceId)
    {
        lock (_gate) _documents.Add(new Document { FirmVkn = vkn, AppType = appType, InvoiceId = invoiceId, Uuid = Guid.NewGuid().ToString(), IssueDate = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
    }

    public IReadOnlyList<Document> Documents
    {
        get { lock (_gate) return _documents.ToList(); }
    }

    /// <summary>How many times GET /api/gib-users was asked.</summary>
    public int GibUserQueries { get; private set; }

    private void Map(WebApplication app)
    {
        app.MapPost("/api/login", (JsonElement body) =>
        {
            string? Read(string name) => body.TryGetProperty(name, out var v) ? v.GetString() : null;
            lock (_gate)
            {
                var firm = _firms.FirstOrDefault(f => f.ApiKey == Read("apiKey") && f.Username == Read("username") && f.Password == Read("password"));
                if (firm is null)
                    return Results.Json(new { message = "Kullanıcı adı, şifre ya da API anahtarı hatalı." }, statusCode: 401);
                var token = Guid.NewGuid().ToString("N");
                _sessions[token] = firm;
                return Results.Ok(new { token, vknTckn = firm.Vkn, unvan = firm.Title, vergiDairesi = firm.TaxOffice, eFaturaGb = firm.Alias, subeKodu = 0 });
            }
        });

        app.MapGet("/api/gib-users", (HttpContext http, string identifier) => Authorized(http, firm =>
        {
            GibUserQueries++;
            return _taxpayers.TryGetValue(identifier, out var user)
                ? Results.Ok(new { isSucceeded = true, gibUserLists = new[] { new { alias = user.Alias, title = user.Title } } })
                : Refuse($"{identifier} e-Fatura Mükellefi Değil");
        }));

        app.MapPost("/api/invoices", (HttpContext http, [FromBody] JsonElement[] invoices) => Authorized(http, firm =>
            Results.Ok(invoices.Select(invoice => Keep(firm, invoice)).Select(error => new { isSucceeded = error is null, message = error }))));

        app.MapPost("/api/documents/by-uuid", (HttpContext http, int appType, [FromBody] string[] uuids) => Authorized(http, firm =>
            Results.Ok(new
            {
                isSucceeded = true,
                documents = _documents.Where(d => d.FirmVkn == firm.Vkn && uuids.Contains(d.Uuid, StringComparer.OrdinalIgnoreCase) && ListAppType(d) == appType)
                    .Select(d => new { uuid = d.Uuid, status = d.Status, statusExp = d.StatusExp }),
            })));

        app.MapGet("/api/documents/{uuid}/file", (HttpContext http, string uuid, int appType, string type) => Authorized(http, firm =>
        {
            var doc = _documents.FirstOrDefault(d => d.FirmVkn == firm.Vkn && d.Uuid == uuid && ListAppType(d) == appType);
            if (doc is null) return Refuse("Belge bulunamadı.");
            var lines = new[] { firm.Title, (doc.AppType == 1 ? "e-Fatura " : "e-Arşiv Fatura ") + doc.InvoiceId, "Tarih: " + doc.IssueDate,
                "Alıcı: " + doc.Customer + " (" + doc.CustomerId + ")", "Ödenecek: " + doc.PayableAmount.ToString("0.00", CultureInfo.InvariantCulture) + " TL",
                doc.Status == 11 ? "İPTAL: " + doc.CancelReason : "ETTN: " + doc.Uuid };
            return type switch
            {
                "HTML" => Results.Ok(new { isSucceeded = true, documentFile = Encoding.UTF8.GetBytes("<html><body>" + string.Join("", lines.Select(l => "<p>" + WebUtility.HtmlEncode(l) + "</p>")) + "</body></html>") }),
                "PDF" => Results.Ok(new { isSucceeded = true, documentFile = Pdf(lines) }),
                _ => Refuse("Dosya türü PDF ya da HTML olmalı."),
            };
        }));

        app.MapGet("/api/series/last", (HttpContext http, int appType, string serial) => Authorized(http, firm =>
        {
            var last = _documents.Where(d => d.FirmVkn == firm.Vkn && d.AppType == appType && d.InvoiceId.StartsWith(serial, StringComparison.Ordinal))
                .MaxBy(d => d.InvoiceId, StringComparer.Ordinal);
            return Results.Ok(new { isSucceeded = true, invoiceId = last?.InvoiceId, invoiceDate = last?.IssueDate });
        }));

        app.MapPost("/api/documents/cancel", (HttpContext http, JsonElement input) => Authorized(http, firm =>
        {
            var uuid = input.GetProperty("documentUuid").GetString();
            var doc = _documents.FirstOrDefault(d => d.FirmVkn == firm.Vkn && d.Uuid == uuid);
            if (doc is null || doc.AppType != 3 || input.GetProperty("appType").GetInt32() != 3)
                return Refuse("Yalnız gönderilmiş e-Arşiv belgesi iptal edilir.");
            if (doc.Status == 11) return Refuse("Belge zaten iptal edilmiş.");
            doc.Status = 11;
            doc.StatusExp = "İptal edildi";
            doc.CancelReason = input.GetProperty("cancelReason").GetString();
            return Results.Ok(new { isSucceeded = true, message = "Belge iptal edildi." });
        }));

        app.MapGet("/api/credits/{vkn}", (HttpContext http, string vkn) => Authorized(http, firm =>
            vkn == firm.Vkn
                ? Results.Ok(new { isSucceeded = true, remainCredit = firm.Credits - firm.Used, totalCredit = firm.Credits })
                : Refuse("Bu VKN için yetkiniz yok.")));

        // Stand-in setup for a hand run.
        app.MapPost("/stub/firms", (JsonElement b) =>
        {
            AddFirm(b.GetProperty("apiKey").GetString()!, b.GetProperty("username").GetString()!, b.GetProperty("password").GetString()!,
                b.GetProperty("vkn").GetString()!, b.GetProperty("title").GetString()!, b.GetProperty("taxOffice").GetString()!,
                b.GetProperty("alias").GetString()!, b.GetProperty("credits").GetInt32());
            return Results.Ok();
        });
        app.MapPost("/stub/taxpayers", (JsonElement b) =>
        {
            RegisterTaxpayer(b.GetProperty("vkn").GetString()!, b.GetProperty("alias").GetString()!, b.GetProperty("title").GetString()!);
            return Results.Ok();
        });
        app.MapPost("/stub/documents", (JsonElement b) =>
        {
            AddIssued(b.GetProperty("vkn").GetString()!, b.GetProperty("appType").GetInt32(), b.GetProperty("invoiceId").GetString()!);
            return Results.Ok();
        });
        app.MapGet("/stub/documents", () => Results.Ok(Documents));
    }

    /// <summary>The outbox of e-Fatura documents lists as app type 2; e-Archive as 3.</summary>
    private static int ListAppType(Document d) => d.AppType == 1 ? 2 : 3;

    private IResult Authorized(HttpContext http, Func<Firm, IResult> handle)
    {
        var header = http.Request.Headers.Authorization.ToString();
        lock (_gate)
        {
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && _sessions.TryGetValue(header[7..], out var firm)
                ? handle(firm)
                : Results.Json(new { message = "Oturum geçersiz." }, statusCode: 401);
        }
    }

    private static IResult Refuse(string message) => Results.Json(new { message }, statusCode: 400);

    /// <summary>Keeps one sent document; the refusal text or null.</summary>
    private string? Keep(Firm firm, JsonElement invoice)
    {
        var appType = invoice.GetProperty("appType").GetInt32();
        var model = invoice.GetProperty("invoiceModel");
        var header = model.GetProperty("invoiceHeader");
        var customer = model.TryGetProperty("customer", out var c) ? c : default;
        string? Text(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var invoiceId = Text(header, "invoiceId") ?? "";
        var uuid = Text(header, "uuid") ?? "";
        if (firm.Used >= firm.Credits) return "Kontör yetersiz.";
        if (invoiceId.Length != 16 || !long.TryParse(invoiceId.AsSpan(7), NumberStyles.None, CultureInfo.InvariantCulture, out var seq))
            return "Fatura numarası 3 harf + yıl + 9 hane olmalı: " + invoiceId;
        if (_documents.Any(d => d.Uuid.Equals(uuid, StringComparison.OrdinalIgnoreCase)))
            return "Bu ETTN ile belge daha önce gönderilmiş.";
        var last = _documents.Where(d => d.FirmVkn == firm.Vkn && d.InvoiceId.StartsWith(invoiceId[..7], StringComparison.Ordinal))
            .Select(d => long.Parse(d.InvoiceId.AsSpan(7), CultureInfo.InvariantCulture)).DefaultIfEmpty(0).Max();
        if (seq <= last) return $"Fatura numarası sıra dışı: serinin son numarası {last}.";
        var customerId = Text(customer, "identificationId");
        if (appType == 1 && (customerId is null || !_taxpayers.TryGetValue(customerId, out var taxpayer) || taxpayer.Alias != Text(invoice, "destinationUrn")))
            return "Alıcı e-Fatura mükellefi değil ya da etiketi yanlış.";
        firm.Used++;
        _documents.Add(new Document
        {
            FirmVkn = firm.Vkn, AppType = appType, InvoiceId = invoiceId, Uuid = uuid, IssueDate = Text(header, "issueDate"),
            Customer = Text(customer, "partyName") ?? (Text(customer, "personFirstName") + " " + Text(customer, "personFamilyName")).Trim(),
            CustomerId = customerId, DestinationUrn = Text(invoice, "destinationUrn"),
            PayableAmount = header.TryGetProperty("payableAmount", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDecimal() : 0,
        });
        return null;
    }

    /// <summary>A one-page PDF showing the lines (Helvetica; letters outside Latin-1 are replaced).</summary>
    private static byte[] Pdf(IEnumerable<string> lines)
    {
        var text = new StringBuilder("BT /F1 12 Tf 50 780 Td 16 TL");
        foreach (var line in lines)
            text.Append(" (").Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") '");
        text.Append(" ET");
        var content = text.ToString();
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {Encoding.Latin1.GetByteCount(content)} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
        }
        var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
