/*
 * Applies store commands that arrive from the cloud as a command type plus a JSON payload. The
 * handlers change one or many product prices, record a purchase stock document, log a
 * notification, or replace the sync base URL. Each handler parses its own payload with the lenient
 * readers at the bottom of the class. Missing or invalid input becomes a FAILED result rather than
 * an exception. Catalog, selector and inventory work is handed to static Patron and POS helpers
 * along with the caller's scope, and every path ends in a CommandExecResult whose outcome is
 * APPLIED or FAILED.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Patron;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Pos;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>Son komut uygulama sonucu; cloud'a outcome olarak raporlanır.</summary>
public sealed record CommandExecResult(string Outcome, string? Message);

/// <summary>
/// Cloud'dan gelen mağaza komutlarını Patron API ile aynı yoldan uygulayan çalıştırıcı.
/// Scope her zaman çağıranın verdiği terminal kimliğinden gelir; set_sync_base_url
/// allow-list'e tabidir.
/// </summary>
public sealed class StoreCommandExecutor
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Yerelin uyguladığı toplu fiyat yöntemleri.</summary>
    private static readonly HashSet<string> AllowedBulkMethods = new(StringComparer.Ordinal)
    {
        "percent_increase", "percent_decrease",
        "amount_increase", "amount_decrease",
        "set_exact",
    };

    /// <summary>
    /// Yerelin uyguladığı yuvarlama kuralları. Geçersiz ya da boş değer
    /// <c>keep_minor</c> sayılır.
    /// </summary>
    private static readonly HashSet<string> AllowedRoundings = new(StringComparer.Ordinal)
    {
        "keep_minor", "nearest_050", "nearest_1", "ends_90", "ends_99",
    };

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    private readonly CloudSyncSettingsStore _settings;
    private readonly PrintQueueService _printQueue;
    /// <summary>
    /// Host suffix that set_sync_base_url targets must match; the constructor turns a null argument
    /// into an empty string, and an empty suffix lifts the host restriction in IsAllowedBaseUrl.
    /// </summary>
    private readonly string _allowedBaseUrlSuffix;
    private readonly ILogger<StoreCommandExecutor> _log;

    public StoreCommandExecutor(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CloudSyncSettingsStore settings,
        PrintQueueService printQueue,
        string allowedBaseUrlSuffix,
        ILogger<StoreCommandExecutor> log)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _settings = settings;
        _printQueue = printQueue;
        _allowedBaseUrlSuffix = allowedBaseUrlSuffix ?? "";
        _log = log;
    }

    /// <summary>
    /// Dispatch is on the exact, case-sensitive type string, and an unknown type fails without
    /// touching storage. commandId is used only by stock_entry, where it fixes the document id;
    /// notify is the only branch that runs synchronously.
    /// </summary>
    public async Task<CommandExecResult> ExecuteAsync(
        string commandType, string payloadJson, AuthenticatedScope scope, CancellationToken ct, string? commandId = null)
    {
        try
        {
            return commandType switch
            {
                "price_change" => await ApplyPriceChangeAsync(payloadJson, scope, ct),
                "bulk_price_change" => await ApplyBulkPriceChangeAsync(payloadJson, scope, ct),
                "stock_entry" => await ApplyStockEntryAsync(payloadJson, scope, commandId, ct),
                "notify" => ApplyNotify(payloadJson),
                "set_sync_base_url" => await ApplySetBaseUrlAsync(payloadJson, ct),
                _ => new CommandExecResult("FAILED", $"Desteklenmeyen komut tipi: {commandType}"),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation is rethrown only when this call's own token requested it; an
            // OperationCanceledException from any other source falls through to the general
            // handler and is reported as FAILED.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, including malformed JSON from JsonDocument.Parse in a handler,
            // is logged and its message returned, so the caller receives a result instead of an
            // exception.
            _log.LogError(ex, "Komut uygulanamadı ({Type}).", commandType);
            return new CommandExecResult("FAILED", ex.Message);
        }
    }

    /// <summary>
    /// Needs a non-blank productId and a newPriceMinor given as a JSON integer or numeric string,
    /// then writes the sale price through the Patron setter together with an expected row version.
    /// </summary>
    private async Task<CommandExecResult> ApplyPriceChangeAsync(
        string payloadJson, AuthenticatedScope scope, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(payloadJson);
        var root = doc.RootElement;
        var productId = GetString(root, "productId");
        if (string.IsNullOrWhiteSpace(productId))
        {
            return new CommandExecResult("FAILED", "productId zorunlu.");
        }

        if (!TryGetLong(root, "newPriceMinor", out var newPrice))
        {
            return new CommandExecResult("FAILED", "newPriceMinor zorunlu.");
        }

        // expectedVersion payload'da yoksa ürünün yerelde kayıtlı güncel sürümü kullanılır.
        long expectedVersion;
        if (TryGetLong(root, "expectedVersion", out var explicitVersion))
        {
            expectedVersion = explicitVersion;
        }
        else
        {
            // Without expectedVersion the product's current local RowVersion is read first, and a
            // product that cannot be found fails with PRODUCT_NOT_FOUND before any write is
            // attempted.
            var info = await CatalogEndpointRouteBuilderExtensions.PatronGetProductPriceInfoAsync(
                _factory, scope, productId, ct);
            if (info is null)
            {
                return new CommandExecResult("FAILED", "PRODUCT_NOT_FOUND");
            }

            expectedVersion = info.RowVersion;
        }

        var outcome = await CatalogEndpointRouteBuilderExtensions.PatronSetSalePriceAsync(
            _factory, _dialect, _clock, scope, productId, newPrice, expectedVersion, ct);

        // On failure the setter's own outcome code becomes the message, so the cloud sees the same
        // code the Patron API would report.
        return outcome.Success
            ? new CommandExecResult("APPLIED", $"price={newPrice}")
            : new CommandExecResult("FAILED", outcome.Code);
    }

    /// <summary>
    /// <c>bulk_price_change</c> komutunu yerelde uygular.
    /// <list type="bullet">
    ///   <item><description><c>method</c> — <see cref="AllowedBulkMethods"/> dışındaysa reddedilir.</description></item>
    ///   <item><description><c>rounding</c> — <see cref="AllowedRoundings"/> içinde değilse
    ///   <c>keep_minor</c>'a düşer.</description></item>
    ///   <item><description><c>priceKind</c> — yoksa <b>sale</b>; geçersizse reddedilir.</description></item>
    ///   <item><description>Seçici (<c>productIds</c>, <c>searchTerm</c>, <c>categoryId</c>)
    ///   Patron panosundaki seçici çözümlemesinden geçer.</description></item>
    ///   <item><description>Seçici boşsa yalnız <c>applyToAll: true</c> ile geçilebilir;
    ///   aksi halde <c>FAILED</c>.</description></item>
    /// </list>
    /// </summary>
    private async Task<CommandExecResult> ApplyBulkPriceChangeAsync(
        string payloadJson, AuthenticatedScope scope, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(payloadJson);
        var root = doc.RootElement;

        // The method is trimmed but compared ordinally, so " set_exact " is accepted while
        // "Set_Exact" is rejected.
        var method = GetString(root, "method")?.Trim();
        if (string.IsNullOrWhiteSpace(method) || !AllowedBulkMethods.Contains(method))
        {
            return new CommandExecResult("FAILED", "Geçersiz fiyat yöntemi.");
        }

        // value may be a JSON number or a string parsed with the invariant culture; for example
        // "12.5" yields 12.5.
        if (!TryGetDecimal(root, "value", out var value))
        {
            return new CommandExecResult("FAILED", "value zorunlu.");
        }

        var rounding = GetString(root, "rounding")?.Trim();
        if (string.IsNullOrWhiteSpace(rounding) || !AllowedRoundings.Contains(rounding))
        {
            rounding = "keep_minor";
        }

        // Fiyat türü verilmezse satış fiyatı güncellenir (geriye dönük uyum).
        var priceKind = GetString(root, "priceKind")?.Trim().ToLowerInvariant();
        // priceKind has already been lowercased, so "SALE" and "sale" are treated alike; a blank
        // value falls back to sale.
        if (string.IsNullOrWhiteSpace(priceKind))
        {
            priceKind = "sale";
        }

        // Whether a price kind is valid is decided entirely by IsPatronBulkPriceKind, so this
        // check accepts whatever that helper allows.
        if (!CatalogEndpointRouteBuilderExtensions.IsPatronBulkPriceKind(priceKind))
        {
            return new CommandExecResult("FAILED", $"Geçersiz fiyat türü: {priceKind}");
        }

        var searchTerm = GetString(root, "searchTerm");
        var categoryId = GetString(root, "categoryId");
        var productIds = GetStringList(root, "productIds");
        // applyToAll counts only when it is literally JSON true; the string "true" or the number 1
        // leave it false.
        var applyToAll = root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("applyToAll", out var applyToAllEl)
            && applyToAllEl.ValueKind == JsonValueKind.True;

        // productIds is null when it is absent or holds no non-empty strings, and whitespace-only
        // searchTerm or categoryId do not count, so an array of empty strings is not a selector.
        var hasSelector = productIds is { Count: > 0 }
            || !string.IsNullOrWhiteSpace(searchTerm)
            || !string.IsNullOrWhiteSpace(categoryId);

        if (!hasSelector && !applyToAll)
        {
            return new CommandExecResult(
                "FAILED",
                "Seçici boş — tüm ürünlere uygulamak için applyToAll gerekli.");
        }

        var selector = new PatronBulkPriceSelector(productIds, categoryId, searchTerm);
        // With applyToAll and no selector, all three selector fields are null and the resolver
        // alone decides which products match.
        var targetIds = await PatronInternalEndpointRouteBuilderExtensions.ResolveSelectorAsync(
            _factory, _dialect, scope, selector, ct, false);
        // A selector that matches nothing is reported as FAILED instead of APPLIED with zero
        // updates.
        if (targetIds.Count == 0)
        {
            return new CommandExecResult("FAILED", "Seçiciye uyan ürün yok.");
        }

        var updated = await CatalogEndpointRouteBuilderExtensions.PatronApplyBulkPriceAsync(
            _factory, _dialect, _clock, scope, targetIds, method, value, rounding, ct, priceKind);
        return new CommandExecResult("APPLIED", $"updated={updated} priceKind={priceKind}");
    }

    /// <summary>
    /// Stok girişini bir SATIN ALMA belgesi olarak kaydeder. Alış fiyatı (<c>unitCostMinor</c>)
    /// sıfırdan büyük olan satırlarda alış fiyatı
    /// <see cref="CatalogEndpointRouteBuilderExtensions.UpdatePurchasePricesInTransactionAsync"/>
    /// ile belge kaydı sırasında güncellenir.
    /// </summary>
    private async Task<CommandExecResult> ApplyStockEntryAsync(
        string payloadJson, AuthenticatedScope scope, string? commandId, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(payloadJson);
        var root = doc.RootElement;

        // The root must be an object whose lines property is a JSON array; any other shape fails
        // before any line is examined.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("lines", out var lineArray)
            || lineArray.ValueKind != JsonValueKind.Array)
        {
            return new CommandExecResult("FAILED", "lines zorunlu.");
        }

        var parsedLines = new List<(string ProductId, long Qty, long UnitCost)>();
        // Every line is validated before anything is written, so a single bad line rejects the
        // whole command and no partial document is created.
        foreach (var el in lineArray.EnumerateArray())
        {
            var productId = GetString(el, "productId")?.Trim();
            if (string.IsNullOrWhiteSpace(productId))
            {
                return new CommandExecResult("FAILED", "Satırda productId zorunlu.");
            }

            // quantityScaled must be a positive integer; zero, a negative number or a fractional
            // number all fail the command.
            if (!TryGetLong(el, "quantityScaled", out var qty) || qty <= 0)
            {
                return new CommandExecResult("FAILED", "Geçersiz miktar.");
            }

            var hasCost = TryGetLong(el, "unitCostMinor", out var cost);
            if (hasCost && cost < 0)
            {
                return new CommandExecResult("FAILED", "Geçersiz alış fiyatı.");
            }

            // A missing cost is stored as -1 so it stays distinct from an explicit 0. Both values
            // are later dropped by the UnitCost > 0 filter.
            parsedLines.Add((productId, qty, hasCost ? cost : -1));
        }

        // Reached when lines is an empty array.
        if (parsedLines.Count == 0)
        {
            return new CommandExecResult("FAILED", "En az bir satır gerekli.");
        }

        var supplierId = GetString(root, "supplierId");
        var description = GetString(root, "description");

        // Aynı commandId her zaman aynı belge kimliğini üretir; yeniden deneme mükerrer belge açmaz.
        string documentId;
        // Without a commandId each call takes a new clock-based ULID, so repeating the same
        // payload creates a separate document every time.
        if (string.IsNullOrWhiteSpace(commandId))
        {
            documentId = Ulid.NewUlid(_clock.GetUtcNow()).ToString();
        }
        else
        {
            documentId = Ulid.Derive("CMD", commandId);
        }

        // Only positive costs update purchase prices. For lines with costs 1500, absent and 0,
        // only the first product's purchase price changes, while all three lines still add stock.
        var costLines = parsedLines
            .Where(p => p.UnitCost > 0)
            .Select(p => (p.ProductId, p.UnitCost))
            .ToList();

        // Each document line carries only the product id and the scaled quantity; the three
        // remaining fields are left null for the document core to handle.
        var lines = parsedLines
            .Select(p => new CreatePosInventoryDocumentLineRequest(p.ProductId, p.Qty, null, null, null))
            .ToList();

        // The entry is recorded as a PURCHASE document paid in CASH, with a fixed description when
        // none is given. The price callback is passed only when at least one line has a positive
        // cost, and it receives the connection and transaction supplied by the document core.
        var result = await PosInventoryDocumentEndpointRouteBuilderExtensions.ExecuteDocumentCoreAsync(
            scope, "PURCHASE", "CASH", supplierId, null, null, null, documentId,
            description ?? "Premium elle stok girişi", lines,
            _factory, _dialect, _clock, _printQueue, _log, ct,
            null,
            null,
            costLines.Count == 0
                ? null
                : (conn, tx, token) =>
                    CatalogEndpointRouteBuilderExtensions.UpdatePurchasePricesInTransactionAsync(
                        conn, tx, _dialect, scope, costLines, _clock.GetUtcNow(), token));

        // The core returns an HTTP result, and a result without a status code counts as 200. For
        // example, 201 gives APPLIED and 409 gives FAILED.
        var status = result is IStatusCodeHttpResult sc ? sc.StatusCode ?? 200 : 200;
        return status is >= 200 and < 300
            ? new CommandExecResult("APPLIED", $"document={documentId} lines={lines.Count}")
            : new CommandExecResult("FAILED", "Stok girişi kaydedilemedi.");
    }

    /// <summary>
    /// Always reports APPLIED. A payload that is not valid JSON, or that lacks a string message, is
    /// logged as "(boş)".
    /// </summary>
    private CommandExecResult ApplyNotify(string payloadJson)
    {
        string? message = null;
        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            message = GetString(doc.RootElement, "message");
        }
        catch (JsonException)
        {
        }

        _log.LogInformation("Patron bildirimi (cloud komut): {Message}", message ?? "(boş)");
        return new CommandExecResult("APPLIED", "notified");
    }

    /// <summary>
    /// The URL must be non-blank and pass the allow-list. It is stored with trailing slashes
    /// removed, and the existing device secret is kept, or an empty one is used when no settings
    /// exist yet.
    /// </summary>
    private async Task<CommandExecResult> ApplySetBaseUrlAsync(string payloadJson, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(payloadJson);
        var baseUrl = GetString(doc.RootElement, "baseUrl");
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return new CommandExecResult("FAILED", "baseUrl zorunlu.");
        }

        if (!IsAllowedBaseUrl(baseUrl))
        {
            return new CommandExecResult(
                "FAILED",
                "İzin verilmeyen URL (https + izinli domain gerekli).");
        }

        var current = await _settings.GetAsync(ct);
        await _settings.SaveAsync(true, baseUrl.TrimEnd('/'), current?.DeviceSecret ?? "", ct);
        _log.LogInformation(
            "CloudSync BaseUrl komutla güncellendi: {Url} (hot-reload ile devreye girer).", baseUrl);
        return new CommandExecResult("APPLIED", "baseUrl=" + baseUrl);
    }

    /// <summary>Allow-list: yalnız https, kullanıcı bilgisi içermeyen URL.
    /// Suffix boşsa host kısıtı yok (dev), doluysa alt-domain eşleşmesi gerekli.
    /// IP literal'i (suffix dolu ise) reddedilir.</summary>
    private bool IsAllowedBaseUrl(string url) =>
        IsAllowedBaseUrl(url, _allowedBaseUrlSuffix);

    /// <summary>
    /// The URL must be absolute and https and must carry no user info. With suffix "*.shop.test",
    /// normalized to "shop.test", the hosts "shop.test" and "eu.shop.test" pass, "myshop.test"
    /// fails because the dot boundary is required, and an IP literal fails.
    /// </summary>
    internal static bool IsAllowedBaseUrl(string url, string allowedSuffix)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        if (uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6)
        {
            // Suffix belirtilmişse IP literal'i kuralı karşılayamaz; boşsa literal kabul.
            return string.IsNullOrEmpty(allowedSuffix);
        }

        // IdnHost yields the ASCII (punycode) form of an international host, so it can be compared
        // against an ASCII suffix; a trailing root dot is removed and the result lowercased before
        // matching.
        var host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        if (host.Length == 0)
        {
            return false;
        }

        if (string.IsNullOrEmpty(allowedSuffix))
        {
            return true;
        }

        var suffix = allowedSuffix.Trim().TrimStart('*').TrimStart('.').TrimEnd('.').ToLowerInvariant();
        return host.Equals(suffix, StringComparison.Ordinal)
            || host.EndsWith("." + suffix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null when the root is not an object, the property is missing, or its value is not a
    /// JSON string, so a productId sent as the number 42 is treated as missing.
    /// </summary>
    private static string? GetString(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Accepts an integral JSON number or a numeric string, so both 150 and "150" yield 150, while
    /// 1.5 fails because TryGetInt64 rejects fractions.
    /// </summary>
    private static bool TryGetLong(JsonElement el, string name, out long value)
    {
        // value is reset to 0 first, so every false return leaves it at zero.
        value = 0;
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v))
        {
            return false;
        }

        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out value))
        {
            return true;
        }

        return v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out value);
    }

    /// <summary>
    /// Same contract as TryGetLong, but fractions are accepted and strings are parsed with the
    /// invariant culture and NumberStyles.Number.
    /// </summary>
    private static bool TryGetDecimal(JsonElement el, string name, out decimal value)
    {
        value = 0;
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v))
        {
            return false;
        }

        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out value))
        {
            return true;
        }

        return v.ValueKind == JsonValueKind.String && decimal.TryParse(
            v.GetString(),
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// Non-string and empty items are skipped, and an empty result becomes null, which callers
    /// treat the same as an absent list.
    /// </summary>
    private static IReadOnlyList<string>? GetStringList(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object
            || !el.TryGetProperty(name, out var v)
            || v.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var list = new List<string>();
        foreach (var item in v.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                var s = item.GetString();
                if (!string.IsNullOrEmpty(s))
                {
                    list.Add(s);
                }
            }
        }

        return list.Count == 0 ? null : list;
    }
}
