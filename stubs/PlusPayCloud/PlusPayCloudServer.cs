// Stand-in for the PlusPay cloud payment API (orders paid on a PlusPay POS device, with the e-invoice it
// issues), written from the calls HttpPlusPayApi makes: v1/auth, v1/orders, v1/payment/{code}/start|result|
// result-transactions|cancel, v1/pos, v1/pos/status/{serial}, v1/pos/{serial}/end-of-day. It keeps the
// orders it is sent and answers from them, and refuses any call without a token it issued. What the customer
// does at the device is set by PlusPayCloudOptions.Terminal or by Pay/CancelOnDevice.
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Drabeno.Stubs.PlusPayCloud;

/// <summary>What the customer does with a payment once it shows on the device.</summary>
public enum TerminalAction { Pay, Decline, CancelOnDevice, None }

public sealed class PlusPayCloudOptions
{
    public string ApiKey { get; set; } = "api-key";
    public string SecretKey { get; set; } = "secret-key";
    public string SerialNo { get; set; } = "PP0000001";
    public TerminalAction Terminal { get; set; } = TerminalAction.Pay;
}

public sealed class StoredTransaction
{
    public string Id { get; init; } = "";
    public long AmountMinor { get; init; }
    public string PaymentType { get; init; } = "";
    public DateTimeOffset CreatedUtc { get; init; }
    public string Status { get; set; } = "WAITING";
}

/// <summary>One order as the cloud keeps it; amounts in kuruş.</summary>
public sealed class StoredOrder
{
    public string Id { get; init; } = "";
    public string Code { get; init; } = "";
    public string SerialNo { get; init; } = "";
    public long TotalMinor { get; init; }
    public bool Cancelled { get; set; }
    public List<StoredTransaction> Transactions { get; } = [];
    public string? InvoiceNumber { get; set; }
    public string? InvoiceEttn { get; set; }
    public long PaidMinor => Transactions.Where(t => t.Status == "SUCCESS").Sum(t => t.AmountMinor);
    public string Status => Cancelled ? "CANCEL" : PaidMinor == TotalMinor ? "SUCCESS" : "OPEN";
}

public sealed class PlusPayCloudServer : IAsyncDisposable
{
    private static readonly int[] VatRates = [0, 1, 10, 20];
    private readonly PlusPayCloudOptions _options;
    private readonly object _gate = new();
    private readonly HashSet<string> _tokens = [];
    private readonly Dictionary<string, StoredOrder> _orders = new(StringComparer.Ordinal);
    private readonly List<DateTimeOffset> _endOfDays = [];
    private WebApplication _app = null!;
    private int _invoiceNo;

    private PlusPayCloudServer(PlusPayCloudOptions options) => _options = options;

    public string BaseUrl { get; private set; } = "";

    /// <summary>The kept orders.</summary>
    public IReadOnlyList<StoredOrder> Orders
    {
        get { lock (_gate) return _orders.Values.ToList(); }
    }

    /// <summary>When each end of day was taken.</summary>
    public IReadOnlyList<DateTimeOffset> EndOfDays
    {
        get { lock (_gate) return _endOfDays.ToList(); }
    }

    public static async Task<PlusPayCloudServer> StartAsync(PlusPayCloudOptions options, string url = "http://127.0.0.1:0")
    {
        var server = new PlusPayCloudServer(options);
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

    /// <summary>The customer pays the waiting payments of an order on the device.</summary>
    public bool Pay(string code) => Settle(code, "SUCCESS");

    /// <summary>The customer cancels the waiting payments of an order on the device.</summary>
    public bool CancelOnDevice(string code) => Settle(code, "CANCEL");

    private bool Settle(string code, string status)
    {
        lock (_gate)
        {
            if (!_orders.TryGetValue(code, out var order)) return false;
            var waiting = order.Transactions.Where(t => t.Status == "WAITING").ToList();
            foreach (var tx in waiting) Finish(order, tx, status);
            return waiting.Count > 0;
        }
    }

    private void Finish(StoredOrder order, StoredTransaction tx, string status)
    {
        tx.Status = status;
        if (order.Status == "SUCCESS" && order.InvoiceNumber is null)
        {
            // The invoice number and ETTN are only made up here, from a local counter and a random
            // GUID. No e-Arşiv invoice is actually issued or reported, whereas the real cloud's
            // invoice comes from a real issuance.
            order.InvoiceNumber = "PPF" + (++_invoiceNo).ToString("D9", CultureInfo.InvariantCulture);
            order.InvoiceEttn = Guid.NewGuid().ToString();
        }
    }

    private void Map(WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path != "/v1/auth")
            {
                string auth = ctx.Request.Headers.Authorization.ToString();
                bool known;
                lock (_gate) known = auth.StartsWith("Bearer ", StringComparison.Ordinal) && _tokens.Contains(auth[7..]);
                if (!known)
                {
                    await Error("UNAUTHORIZED", "Geçersiz ya da süresi dolmuş token", 401).ExecuteAsync(ctx);
                    return;
                }
            }
            await next(ctx);
        });

        app.MapPost("/v1/auth", async (HttpRequest req) =>
        {
            var body = await Body(req);
            if ((string?)body["api_key"] != _options.ApiKey || (string?)body["secret_key"] != _options.SecretKey)
                return Error("INVALID_CREDENTIALS", "API anahtarı ya da gizli anahtar hatalı", 401);
            string token = Convert.ToHexString(Guid.NewGuid().ToByteArray());
            lock (_gate) _tokens.Add(token);
            string expires = DateTimeOffset.UtcNow.AddHours(1).ToOffset(TimeSpan.FromHours(3)).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return Results.Json(new { access_token = token, expires_in = expires });
        });

        app.MapGet("/v1/pos", () => Results.Json(new
        {
            data = new[] { new { id = "1", title = "Kasa POS", terminal_id = "T0001", serial_no = _options.SerialNo, status = "ACTIVE" } },
        }));

        // Every call for the configured serial gets the same fixed state here: online, app version
        // 2.4.1 and battery 87. A real device's state changes over time.
        app.MapGet("/v1/pos/status/{serial}", (string serial) => serial != _options.SerialNo
            ? Error("POS_NOT_FOUND", "Cihaz bulunamadı", 404)
            : Results.Json(new[] { new { online_status = true, app_version = "2.4.1", batery_status = 87 } }));

        app.MapGet("/v1/pos/{serial}/end-of-day", (string serial) =>
        {
            if (serial != _options.SerialNo) return Error("POS_NOT_FOUND", "Cihaz bulunamadı", 404);
            lock (_gate)
            {
                var day = _orders.Values.Where(o => o.SerialNo == serial).SelectMany(o => o.Transactions)
                    .Where(t => _endOfDays.Count == 0 || t.CreatedUtc > _endOfDays[^1]).ToList();
                if (day.Any(t => t.Status == "WAITING")) return Error("PAYMENT_WAITING", "Bekleyen ödeme varken gün sonu alınamaz");
                _endOfDays.Add(DateTimeOffset.UtcNow);
                return Results.Json(new
                {
                    completed = true,
                    transaction_count = day.Count(t => t.Status == "SUCCESS"),
                    total = day.Where(t => t.Status == "SUCCESS").Sum(t => t.AmountMinor) / 100m,
                });
            }
        });

        app.MapPost("/v1/orders", async (HttpRequest req) =>
        {
            var body = await Body(req);
            string code = (string?)body["code"] ?? "";
            if (code.Length == 0) return Error("VALIDATION", "Sipariş kodu boş olamaz");
            if ((string?)body["serial_no"] != _options.SerialNo) return Error("POS_NOT_FOUND", "Cihaz bulunamadı");
            long total = 0;
            foreach (var product in body["products"]!.AsArray())
            {
                int vat = (int)product!["vat_rate"]!;
                if (!VatRates.Contains(vat)) return Error("VALIDATION", $"Geçersiz KDV oranı: %{vat}");
                if (vat == 0 && string.IsNullOrWhiteSpace((string?)product["vat_exemption_code"]))
                    return Error("VALIDATION", "%0 KDV için Muafiyet kodu gerekli");
                total += Minor(product["total_amount"]);
            }
            lock (_gate)
            {
                if (_orders.TryGetValue(code, out var existing) && !existing.Cancelled)
                    return Error("ORDER_EXISTS", "Bu kodla sipariş zaten var", 409);
                var order = new StoredOrder { Id = Guid.NewGuid().ToString(), Code = code, SerialNo = _options.SerialNo, TotalMinor = total };
                _orders[code] = order;
                return Results.Json(new { id = order.Id, code, total_amount = total / 100m, amount_due = total / 100m }, statusCode: 201);
            }
        });

        app.MapDelete("/v1/orders/{code}", (string code) =>
        {
            lock (_gate)
            {
                if (!_orders.TryGetValue(code, out var order)) return Error("ORDER_NOT_FOUND", "Sipariş bulunamadı", 404);
                if (order.Cancelled) return Error("ORDER_CANCELLED", "Sipariş zaten iptal edilmiş");
                if (order.PaidMinor > 0) return Error("ORDER_PAID", "Ödemesi alınmış sipariş iptal edilemez");
                foreach (var tx in order.Transactions.Where(t => t.Status == "WAITING")) tx.Status = "CANCEL";
                order.Cancelled = true;
                return Results.Json(new { id = order.Id });
            }
        });

        app.MapGet("/v1/payment/{code}/result-transactions", (string code) =>
        {
            lock (_gate)
            {
                if (!_orders.TryGetValue(code, out var order)) return Error("ORDER_NOT_FOUND", "Sipariş bulunamadı", 404);
                return Results.Json(new
                {
                    status = new { code = order.Status },
                    grand_total = order.TotalMinor / 100m,
                    total_paid = order.PaidMinor / 100m,
                    amount_due = (order.TotalMinor - order.PaidMinor) / 100m,
                    is_closed = order.Status != "OPEN",
                    transactions = order.Transactions.Select(t => new
                    {
                        id = t.Id, status = new { code = t.Status }, total_amount = t.AmountMinor / 100m, serial_no = order.SerialNo,
                    }),
                });
            }
        });

        app.MapPost("/v1/payment/{code}/start", async (string code, HttpRequest req) =>
        {
            var body = await Body(req);
            lock (_gate)
            {
                if (!_orders.TryGetValue(code, out var order)) return Error("ORDER_NOT_FOUND", "Sipariş bulunamadı", 404);
                if ((string?)body["serial_no"] != order.SerialNo) return Error("POS_NOT_FOUND", "cihaz bulunamadı", 404);
                if (order.Status != "OPEN") return Error("ORDER_CLOSED", "Sipariş ödemeye kapalı");
                long amount = Minor(body["total_amount"]);
                long waiting = order.Transactions.Where(t => t.Status == "WAITING").Sum(t => t.AmountMinor);
                if (amount <= 0 || amount > order.TotalMinor - order.PaidMinor - waiting)
                    return Error("VALIDATION", "Ödeme tutarı kalan tutardan büyük");
                var tx = new StoredTransaction
                {
                    Id = "TX" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant(), AmountMinor = amount,
                    PaymentType = (string?)body["payment_type"] ?? "", CreatedUtc = DateTimeOffset.UtcNow,
                };
                order.Transactions.Add(tx);
                switch (_options.Terminal)
                {
                    case TerminalAction.Pay: Finish(order, tx, "SUCCESS"); break;
                    case TerminalAction.Decline: Finish(order, tx, "FAIL"); break;
                    case TerminalAction.CancelOnDevice: Finish(order, tx, "CANCEL"); break;
                }
                return PaymentResult(order, tx);
            }
        });

        app.MapGet("/v1/payment/{code}/result", (string code, string? transaction_id) =>
        {
            lock (_gate)
            {
                if (!_orders.TryGetValue(code, out var order)) return Error("ORDER_NOT_FOUND", "Sipariş bulunamadı", 404);
                var tx = transaction_id is null ? order.Transactions.LastOrDefault() : order.Transactions.FirstOrDefault(t => t.Id == transaction_id);
                return tx is null ? Error("TRANSACTION_NOT_FOUND", "İşlem bulunamadı", 404) : PaymentResult(order, tx);
            }
        });

        app.MapPost("/v1/payment/{code}/cancel", async (string code, HttpRequest req) =>
        {
            var body = await Body(req);
            lock (_gate)
            {
                var tx = _orders.TryGetValue(code, out var order) ? order.Transactions.FirstOrDefault(t => t.Id == (string?)body["transaction_id"]) : null;
                if (tx is null) return Error("TRANSACTION_NOT_FOUND", "İşlem bulunamadı", 404);
                if (tx.Status is not ("WAITING" or "SUCCESS")) return Error("VALIDATION", "İşlem iptal edilebilir durumda değil");
                if (tx.Status == "SUCCESS" && _endOfDays.Any(e => e > tx.CreatedUtc))
                    return Error("DAY_CLOSED", "Gün sonu alınmış; işlem iptal edilemez, iade gerekir");
                tx.Status = "CANCEL";
                if (order!.PaidMinor == 0 && order.InvoiceNumber is not null) order.Cancelled = true;
                return PaymentResult(order, tx);
            }
        });
    }

    /// <summary>
    /// Card details are fixed here. Every card payment shows the same masked card number and an RRN
    /// cut from the transaction ID, not data from any real card or bank.
    /// </summary>
    private static IResult PaymentResult(StoredOrder order, StoredTransaction tx) => Results.Json(new
    {
        id = tx.Id,
        status = new { code = tx.Status },
        action_status = tx.Status != "WAITING",
        total_paid = order.PaidMinor / 100m,
        amount_due = (order.TotalMinor - order.PaidMinor) / 100m,
        invoice = order.InvoiceNumber is null ? null : new
        {
            number = order.InvoiceNumber, ettn = order.InvoiceEttn, type = "EARSIV", url = "http://127.0.0.1/invoice/" + order.InvoiceEttn,
        },
        payment = tx.Status == "SUCCESS" && tx.PaymentType != "CASH"
            ? new { rrn = tx.Id[2..], card_number_masked = "5400********0001" }
            : null,
    });

    private static async Task<JsonNode> Body(HttpRequest req) =>
        JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()) ?? new JsonObject();

    private static long Minor(JsonNode? lira) => (long)decimal.Round((lira?.GetValue<decimal>() ?? 0m) * 100m);

    private static IResult Error(string code, string message, int status = 400) =>
        Results.Json(new { error_code = code, message, status }, statusCode: status);

    /// <summary>Waits for Ctrl+C or SIGTERM.</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
