// Stand-in for the Ödeal D2D cloud API (the integration REST API that sends baskets to an Ödeal payment
// device), written from the calls HttpOdealApi makes: basket, basket/list, basket/delete,
// report/transactions, profile/details, payment/cancel. It keeps the baskets it is sent and answers from
// them; what the customer does at the device is set by OdealCloudOptions.Terminal or by Pay/CancelOnDevice.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Drabeno.Stubs.OdealCloud;

/// <summary>What the customer does with a basket once it shows on the device.</summary>
public enum TerminalAction { Pay, CancelOnDevice, None }

public sealed class OdealCloudOptions
{
    public string MerchantKey { get; set; } = "merchant-key";
    public string SecretKey { get; set; } = "secret-key";
    public string DeviceKey { get; set; } = "DEVICE-1";
    public string ProfileType { get; set; } = "EXTERNAL_DEVICE_TO_DEVICE";
    public long TerminalId { get; set; } = 4242;
    public TerminalAction Terminal { get; set; } = TerminalAction.Pay;
}

public enum BasketStatus { Open, Paid, CancelledOnDevice, Deleted, PaymentCancelled }

/// <summary>One basket as the cloud keeps it; amounts in kuruş.</summary>
public sealed class StoredBasket
{
    public long Id { get; init; }
    public string ReferenceCode { get; init; } = "";
    public string DeviceKey { get; init; } = "";
    public long GrossMinor { get; init; }
    public List<(string Type, long Minor)> Payments { get; init; } = [];
    public DateTimeOffset CreatedUtc { get; init; }
    public BasketStatus Status { get; set; }
    public string? InvoiceNumber { get; set; }
}

public sealed class OdealCloudServer : IAsyncDisposable
{
    private static readonly TimeSpan Turkey = TimeSpan.FromHours(3);
    private readonly OdealCloudOptions _options;
    private readonly object _gate = new();
    private readonly Dictionary<string, StoredBasket> _baskets = new(StringComparer.Ordinal);
    private WebApplication _app = null!;
    private long _nextId = 1000;

    private OdealCloudServer(OdealCloudOptions options) => _options = options;

    public string BaseUrl { get; private set; } = "";

    /// <summary>The kept baskets.</summary>
    public IReadOnlyList<StoredBasket> Baskets
    {
        get { lock (_gate) return _baskets.Values.ToList(); }
    }

    public static async Task<OdealCloudServer> StartAsync(OdealCloudOptions options, string url = "http://127.0.0.1:0")
    {
        var server = new OdealCloudServer(options);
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

    /// <summary>The customer pays an open basket on the device.</summary>
    public bool Pay(string referenceCode) => Act(referenceCode, BasketStatus.Paid);

    /// <summary>The customer cancels an open basket on the device.</summary>
    public bool CancelOnDevice(string referenceCode) => Act(referenceCode, BasketStatus.CancelledOnDevice);

    private bool Act(string referenceCode, BasketStatus to)
    {
        lock (_gate)
        {
            if (!_baskets.TryGetValue(referenceCode, out var b) || b.Status != BasketStatus.Open) return false;
            b.Status = to;
            if (to == BasketStatus.Paid) b.InvoiceNumber = "ODL" + b.Id.ToString("D10", CultureInfo.InvariantCulture);
            return true;
        }
    }

    private void Map(WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            // Every path, /profile/details included, is checked against the one fixed merchant and
            // secret key pair from the options.
            if (ctx.Request.Headers["X-ODEAL-MERCHANT-KEY"] != _options.MerchantKey || ctx.Request.Headers["X-ODEAL-SECRET-KEY"] != _options.SecretKey)
            {
                await Error(60010, "Unauthorized", 401).ExecuteAsync(ctx);
                return;
            }
            await next(ctx);
        });

        app.MapPost("/basket", async (HttpRequest req) =>
        {
            var body = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync())!;
            string reference = (string?)body["referenceCode"] ?? "";
            string device = (string?)body["externalDeviceKey"] ?? "";
            if (reference.Length == 0) return Error(60008, "referenceCode boş olamaz");
            if (device != _options.DeviceKey) return Error(60001, "Terminal bulunamadı");

            long gross = Minor(body["price"]?["grossPrice"]);
            long itemsSum = body["items"]!.AsArray().Sum(i => (long)i!["quantity"]! * Minor(i["product"]?["price"]?["grossPrice"]));
            var payments = body["paymentOptions"]!.AsArray().Select(p => ((string)p!["type"]!, Minor(p["amount"]))).ToList();
            if (itemsSum != gross || payments.Sum(p => p.Item2) != gross)
                return Error(60011, "Ödeme tutarı sepet tutarıyla eşleşmiyor");

            lock (_gate)
            {
                if (_baskets.TryGetValue(reference, out var existing) && existing.Status != BasketStatus.Deleted)
                    return Error(60016, "Kayıt zaten var");
                var basket = new StoredBasket
                {
                    Id = ++_nextId, ReferenceCode = reference, DeviceKey = device, GrossMinor = gross,
                    Payments = payments, CreatedUtc = DateTimeOffset.UtcNow, Status = BasketStatus.Open,
                };
                _baskets[reference] = basket;
                // The outcome set by Terminal is applied at once while the basket is created, so
                // with Pay or CancelOnDevice a basket is never seen as open by /basket/list.
                if (_options.Terminal == TerminalAction.Pay) Act(reference, BasketStatus.Paid);
                if (_options.Terminal == TerminalAction.CancelOnDevice) Act(reference, BasketStatus.CancelledOnDevice);
                return Results.Json(new { result = new { id = basket.Id } });
            }
        });

        app.MapGet("/basket/list", (HttpRequest req) =>
        {
            string device = req.Headers["externalDeviceKey"].ToString();
            string? reference = req.Query["referenceCode"];
            lock (_gate)
            {
                var open = _baskets.Values
                    .Where(b => b.Status == BasketStatus.Open && b.DeviceKey == device && (reference is null || b.ReferenceCode == reference))
                    .Select(b => new { referenceCode = b.ReferenceCode, id = b.Id }).ToList();
                return Results.Json(new { baskets = open });
            }
        });

        app.MapDelete("/basket/delete", (HttpRequest req) =>
        {
            string reference = req.Headers["referenceCode"].ToString();
            lock (_gate)
            {
                if (!_baskets.TryGetValue(reference, out var b) || b.DeviceKey != req.Headers["externalDeviceKey"].ToString()
                    || b.Status is BasketStatus.Deleted or BasketStatus.CancelledOnDevice)
                    return Error(60017, "Kayıt bulunamadı", 404);
                if (b.Status != BasketStatus.Open) return Error(60026, "Ödeme durumunu kontrol edin");
                b.Status = BasketStatus.Deleted;
                return Results.NoContent();
            }
        });

        app.MapGet("/report/transactions", (string beginDate, string endDate, string? basketReferenceCode) =>
        {
            var from = DateOnly.ParseExact(beginDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var to = DateOnly.ParseExact(endDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            lock (_gate)
            {
                var rows = _baskets.Values
                    .Where(b => b.Status is BasketStatus.Paid or BasketStatus.CancelledOnDevice or BasketStatus.PaymentCancelled)
                    .Where(b => basketReferenceCode is null || b.ReferenceCode == basketReferenceCode)
                    .Where(b => DateOnly.FromDateTime(b.CreatedUtc.ToOffset(Turkey).DateTime) is var d && d >= from && d <= to)
                    .SelectMany(b => b.Payments.Select((p, n) => new
                    {
                        basketReferenceCode = b.ReferenceCode,
                        paymentId = $"P{b.Id}-{n + 1}",
                        currentStatus = b.Status == BasketStatus.Paid ? "SUCCESS" : "CANCELLED",
                        amount = p.Minor / 100m,
                        paymentType = p.Type,
                        invoiceNumber = b.InvoiceNumber,
                        basketStatus = b.Status == BasketStatus.Paid ? "COMPLETED" : "CANCELLED",
                    }))
                    .ToList();
                return Results.Json(new { transactions = rows });
            }
        });

        // This answer never changes: profileType and terminalId come from the options and
        // organisationId is always 1.
        app.MapGet("/profile/details", () => Results.Json(new
        {
            result = new { profileType = _options.ProfileType, terminalId = _options.TerminalId, organisationId = 1 },
        }));

        app.MapPut("/payment/cancel", async (HttpRequest req) =>
        {
            var body = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync())!;
            string reference = (string?)body["basketReferenceCode"] ?? "";
            lock (_gate)
            {
                if (!_baskets.TryGetValue(reference, out var b) || b.Status != BasketStatus.Paid)
                    return Error(60017, "İptal edilecek ödeme bulunamadı");
                b.Status = BasketStatus.PaymentCancelled;
                return Results.Json(new { result = new { message = "Ödeme iptal edildi" } });
            }
        });
    }

    private static long Minor(JsonNode? lira) => (long)decimal.Round(lira!.GetValue<decimal>() * 100m);

    private static IResult Error(int code, string message, int status = 400) =>
        Results.Json(new { errorCode = code, message }, statusCode: status);

    /// <summary>Waits for Ctrl+C or SIGTERM.</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
