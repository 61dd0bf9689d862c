// Stand-in for the Token cloud API that TokenCloudClient (004, wireless mode "token-x30-tr-wireless") calls:
// a client_credentials token endpoint, the terminal state and the baskets sent to a terminal. It keeps every
// basket it is sent in memory. Routes under /device/ play the terminal's side (the customer pays or cancels).
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Drabeno.Stubs.TokenCloud;

public sealed class TokenCloudStubOptions
{
    public string ClientId { get; set; } = "drabeno-client";
    public string ClientSecret { get; set; } = "drabeno-secret";
    public string TerminalId { get; set; } = "AV00000001";
    public string FiscalId { get; set; } = "TK0000000001";
}

public sealed class Terminal
{
    public required string Id { get; init; }
    public required string FiscalId { get; init; }
    public bool Online { get; set; } = true;
    public bool InstantPayment { get; set; } = true;
    /// <summary>
    /// Every terminal gets these same four sections with fixed tax rates. A real terminal's
    /// sections are whatever it has been set up with.
    /// </summary>
    public List<Section> Sections { get; } =
    [
        new(1, "KISIM 1 %1", 100), new(2, "KISIM 2 %10", 1000), new(3, "KISIM 3 %20", 2000), new(4, "KISIM 4 %0", 0),
    ];
    public List<CloudBasket> Baskets { get; } = [];
    public CloudBasket? Pending => Baskets.FirstOrDefault(b => b.Status == "PENDING");
}

public sealed record Section(int SectionNo, string Name, int TaxPercent);

public sealed class CloudBasket
{
    public required string BasketId { get; init; }
    public required string Reference { get; init; }
    public string? SaleId { get; init; }
    public string Status { get; set; } = "PENDING";
    public long TotalMinor { get; init; }
    public List<int> PaymentTypes { get; init; } = [];
    public long? ReceiptNo { get; set; }
    public long? ZNo { get; set; }
    public string? Uuid { get; set; }
    public string? Message { get; set; }
    public DateTime CreatedUtc { get; init; }
    public DateTime? FinishedUtc { get; set; }
    public required JsonNode Basket { get; init; }
}

public static class TokenCloudStub
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Builds the stand-in; <c>urls</c> such as <c>http://127.0.0.1:0</c> (port 0: any free port).</summary>
    public static WebApplication Create(TokenCloudStubOptions options, string urls, string[]? args = null)
    {
        var builder = WebApplication.CreateBuilder(args ?? []);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(urls);
        var app = builder.Build();

        var terminals = new ConcurrentDictionary<string, Terminal>(StringComparer.Ordinal);
        terminals[options.TerminalId] = new Terminal { Id = options.TerminalId, FiscalId = options.FiscalId };
        var tokens = new ConcurrentDictionary<string, DateTime>(StringComparer.Ordinal);
        long receiptCounter = 0;

        app.MapPost("/oauth/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "client_credentials" || form["client_id"] != options.ClientId || form["client_secret"] != options.ClientSecret)
                return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = DateTime.UtcNow.AddHours(1);
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
        });

        var api = app.MapGroup("/api/terminals/{terminalId}");
        api.AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
            if (!tokens.TryGetValue(token, out var expires) || expires < DateTime.UtcNow)
                return Results.Json(new { code = "UNAUTHORIZED", message = "invalid token" }, statusCode: 401);
            var id = (string)context.HttpContext.Request.RouteValues["terminalId"]!;
            if (!terminals.TryGetValue(id, out var terminal))
                return Results.Json(new { code = "TERMINAL_NOT_FOUND", message = "unknown terminal " + id }, statusCode: 404);
            context.HttpContext.Items[typeof(Terminal)] = terminal;
            return await next(context);
        });

        api.MapGet("", (HttpContext http) => Locked(http, t => Results.Json(new
        {
            terminalId = t.Id,
            fiscalId = t.FiscalId,
            online = t.Online,
            instantPayment = t.InstantPayment,
            sections = t.Sections,
            pendingBasketId = t.Pending?.BasketId,
        })));

        api.MapPost("/baskets", async (HttpContext http) =>
        {
            var body = await JsonNode.ParseAsync(http.Request.Body);
            return Locked(http, t =>
            {
                var basket = body?["basket"];
                var basketId = (string?)basket?["basketID"];
                if (basket is null || string.IsNullOrEmpty(basketId)) return Error(422, "REQUEST_REJECTED", "basket.basketID missing");
                if (t.Baskets.FirstOrDefault(b => b.BasketId == basketId) is { } known) return Results.Json(View(known));
                if (!t.Online) return Error(409, "DEVICE_DISCONNECTED", "terminal offline");
                if (!t.InstantPayment) return Error(409, "TERMINAL_NOT_INSTANT_MODE", "terminal not in instant payment mode");
                if (t.Pending is { } pending) return Error(409, "BASKET_IN_FLIGHT", "pending basket " + pending.BasketId);

                long lines = 0;
                foreach (var item in basket["items"]?.AsArray() ?? [])
                {
                    var section = (int?)item?["sectionNo"];
                    var tax = (int?)item?["taxPercent"];
                    if (!t.Sections.Any(s => s.SectionNo == section && s.TaxPercent == tax))
                        return Error(422, "REQUEST_REJECTED", $"no section {section} with tax {tax}");
                    lines += (long)Math.Round((long)item!["price"]! * (long)item["quantity"]! / 1000m, MidpointRounding.AwayFromZero);
                }
                var adjust = (long?)basket["adjust"]?["value"] ?? 0;
                var payments = basket["paymentItems"]?.AsArray() ?? [];
                var total = lines - adjust;
                if (lines == 0 || payments.Count == 0 || payments.Sum(p => (long)p!["amount"]!) != total)
                    return Error(422, "REQUEST_REJECTED", $"items {lines} - adjust {adjust} != payments");

                var created = new CloudBasket
                {
                    BasketId = basketId,
                    Reference = (string?)body!["reference"] ?? "",
                    SaleId = (string?)body["saleId"],
                    TotalMinor = total,
                    PaymentTypes = payments.Select(p => (int)p!["type"]!).ToList(),
                    CreatedUtc = DateTime.UtcNow,
                    Basket = basket.DeepClone(),
                };
                t.Baskets.Add(created);
                return Results.Json(View(created), statusCode: 201);
            });
        });

        api.MapGet("/baskets", (HttpContext http, string? reference, string? status) => Locked(http, t => Results.Json(
            t.Baskets.Where(b => (reference == null || b.Reference == reference) && (status == null || b.Status == status)).Select(View))));

        api.MapGet("/baskets/{basketId}", (HttpContext http, string basketId) => Locked(http, t =>
            t.Baskets.FirstOrDefault(b => b.BasketId == basketId) is { } b ? Results.Json(View(b)) : Error(404, "BASKET_NOT_FOUND", "unknown basket")));

        api.MapPost("/baskets/{basketId}/abandon", async (HttpContext http, string basketId) =>
        {
            var body = await JsonNode.ParseAsync(http.Request.Body);
            return Locked(http, t =>
            {
                if (t.Baskets.FirstOrDefault(b => b.BasketId == basketId) is not { } b) return Error(404, "BASKET_NOT_FOUND", "unknown basket");
                if ((bool?)body?["confirmedNotProcessedOnDevice"] != true) return Error(409, "NOT_CONFIRMED", "confirmation required");
                if (b.ReceiptNo is > 0) return Error(409, "TOKEN_BASKET_HAS_RECEIPT", "receipt " + b.ReceiptNo);
                if (b.Status != "PENDING") return Error(409, "CONFLICT", "basket already " + b.Status);
                b.Status = "ABANDONED";
                b.Message = "abandoned by " + (string?)body?["operator"];
                b.FinishedUtc = DateTime.UtcNow;
                return Results.Json(View(b));
            });
        });

        // The terminal's side: the customer pays (completed), the payment fails, or the customer cancels.
        app.MapPost("/device/terminals/{terminalId}/pay", async (HttpContext http, string terminalId) =>
        {
            var outcome = (string?)(await JsonNode.ParseAsync(http.Request.Body))?["outcome"] ?? "completed";
            if (!terminals.TryGetValue(terminalId, out var t)) return Error(404, "TERMINAL_NOT_FOUND", "unknown terminal");
            lock (t)
            {
                if (t.Pending is not { } b) return Error(404, "NO_PENDING_BASKET", "nothing to pay");
                b.Status = outcome.ToUpperInvariant();
                if (b.Status == "COMPLETED")
                {
                    // One receipt counter is shared by all terminals, and the Z number is always
                    // 1. On a real fiscal device both are kept per device, and the Z number grows
                    // with each end of day.
                    b.ReceiptNo = Interlocked.Increment(ref receiptCounter);
                    b.ZNo = 1;
                    b.Uuid = Guid.NewGuid().ToString();
                }
                b.FinishedUtc = DateTime.UtcNow;
                return Results.Json(View(b));
            }
        });

        app.MapPost("/device/terminals/{terminalId}/state", async (HttpContext http, string terminalId) =>
        {
            var body = await JsonNode.ParseAsync(http.Request.Body);
            if (!terminals.TryGetValue(terminalId, out var t)) return Error(404, "TERMINAL_NOT_FOUND", "unknown terminal");
            lock (t)
            {
                t.Online = (bool?)body?["online"] ?? t.Online;
                t.InstantPayment = (bool?)body?["instantPayment"] ?? t.InstantPayment;
                return Results.Json(new { online = t.Online, instantPayment = t.InstantPayment });
            }
        });

        return app;
    }

    /// <summary>The address the started stand-in listens on (the real port when started with port 0).</summary>
    public static string Address(this WebApplication app)
        => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    private static IResult Locked(HttpContext http, Func<Terminal, IResult> action)
    {
        var terminal = (Terminal)http.Items[typeof(Terminal)]!;
        lock (terminal) return action(terminal);
    }

    private static IResult Error(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);

    private static object View(CloudBasket b) => new
    {
        basketId = b.BasketId,
        reference = b.Reference,
        saleId = b.SaleId,
        status = b.Status,
        totalMinor = b.TotalMinor,
        paymentTypes = b.PaymentTypes,
        receiptNo = b.ReceiptNo,
        zNo = b.ZNo,
        uuid = b.Uuid,
        message = b.Message,
        createdUtc = b.CreatedUtc,
        finishedUtc = b.FinishedUtc,
    };
}
