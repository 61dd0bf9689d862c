/*
 * Decides whether a write request on a terminal in online-only mode may go ahead: a null result
 * lets it through, and a Verdict carries the 403 to send back. Reads pass, and the fixed route
 * list is refused outright. Opening a check depends on its checkType from the body. Check actions
 * and bulk fulfillment updates look up each check's type and order source within the tenant and
 * judge them in EvaluateCheck. Body readers buffer the request and rewind it so the endpoint can
 * read the body again.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.TerminalModes;

public static class OnlineTerminalSurface
{
    public const string DeniedCode = "TERMINAL_MODE_ONLINE_ONLY";
    public const string DeniedMessage = "Bu terminal Online PC modunda: yalnız online siparişler (ve açıksa paket sipariş) işlenir. Masa, perakende satış ve diğer işlemler kasadan yapılır. Gerekirse Mühendis Girişi > Teknik Servis > Terminal Modu'ndan değiştirilebilir.";
    public const string DeliveryDeniedMessage = "Bu Online PC'de paket sipariş alma kapalı: yalnız online platform siparişleri işlenir. Mühendis Girişi > Teknik Servis > Terminal Modu'ndan \"Paket sipariş alabilsin\" açılabilir.";
    public const string CloseDisabledCode = "TERMINAL_MODE_ONLINE_CLOSE_DISABLED";
    public const string CloseDisabledMessage = "Bu Online PC online adisyon kapatmıyor (çalışma şekli: kasada kapanır). Adisyonu kasadan kapatın ya da Mühendis Girişi > Teknik Servis > Terminal Modu'ndan kapanış şeklini değiştirin.";
    /// <summary>
    /// Carries the status code, machine-readable code and user message of a refusal; evaluation
    /// returns null instead when it has no objection.
    /// </summary>
    public sealed record Verdict(int StatusCode, string Code, string Message);
    /// <summary>
    /// Bulk lists longer than this are not checked one by one here; they are left to the endpoint's
    /// own validation.
    /// </summary>
    private const int BulkMaxIds = 500;

    /// <summary>
    /// Anchors the pattern at both ends and allows one trailing slash, so "/sales" matches "/sales"
    /// and "/SALES/" but not "/sales/1".
    /// </summary>
    private static Regex Route(string pattern) => new(
        "^" + pattern + "/?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Masa, perakende ve kapsam-dışı belge/hareket yüzeyi — POST/PUT/DELETE'te reddedilir.
    private static readonly Regex[] DeniedRoutes =
    {
        Route("/sales"),
        Route("/pos/parked-sales(/.*)?"),
        Route("/pos/inventory-documents(/.*)?"),
        Route("/retail-package-orders(/.*)?"),
        Route("/restaurant/tables/[^/]+/(open|close|check-request|service-call)"),
        Route("/restaurant/table-sessions/[^/]+/.+"),
        Route("/restaurant/qr-orders/[^/]+/(accept|reject)"),
        Route("/restaurant/reservations(/.*)?"),
        Route("/restaurant/waitlist(/.*)?")
    };

    /// <summary>
    /// Matches only the bare collection path. Only POST (opening a check) is judged here; other
    /// methods on it fall through, fail CheckRoute and are allowed.
    /// </summary>
    private static readonly Regex OpenCheckRoute = Route("/restaurant/checks");

    /// <summary>
    /// Must be tested before CheckRoute, which would otherwise read "fulfillment-status" as a check
    /// id and "bulk" as the action.
    /// </summary>
    private static readonly Regex BulkFulfillmentRoute = Route("/restaurant/checks/fulfillment-status/bulk");

    // /restaurant/checks/{id}/<action>[/...]
    private static readonly Regex CheckRoute = new(
        "^/restaurant/checks/(?<id>[^/]+)/(?<action>[^/]+)(/.*)?/?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static async Task<Verdict?> EvaluateAsync(
        TerminalMode mode,
        HttpRequest request,
        IDbConnectionFactory factory,
        string tenantId,
        CancellationToken ct)
    {
        // Other modes are not restricted by this surface.
        if (!mode.IsOnlineOnly) return null;

        var method = request.Method;
        if (HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method)) return null;

        // PathBase sonrası yol.
        var path = request.Path.Value ?? "/";

        // The denied list wins before any body or database lookup, so these routes are refused
        // whatever the check data says.
        foreach (var r in DeniedRoutes)
            if (r.IsMatch(path)) return Denied();

        if (OpenCheckRoute.IsMatch(path) && HttpMethods.IsPost(method))
        {
            // Eksik/geçersiz gövde geçerli başlangıca dönüşmez.
            var checkType = await ReadCheckTypeAsync(request, ct);
            // The comparison is ordinal and case-sensitive, so "delivery" in the body counts as a
            // non-delivery start and is refused with the general message.
            return string.Equals(checkType, "Delivery", StringComparison.Ordinal)
                ? (mode.OnlineDeliveryEnabled ? null
                    : new Verdict(StatusCodes.Status403Forbidden, DeniedCode, DeliveryDeniedMessage))
                : Denied();
        }

        if (BulkFulfillmentRoute.IsMatch(path))
            return await EvaluateBulkFulfillmentAsync(mode, request, factory, tenantId, ct);

        var match = CheckRoute.Match(path);
        // Paths with no check id and action segment are not restricted.
        if (!match.Success) return null; // açma/okuma gibi yetkili yollar

        // Adisyon yalnız bu kiracı içinde çözülür; başka kiracının adisyon
        // kimliği → satır bulunmaz → null.
        using var conn = factory.Create();
        conn.Open();
        var check = await conn.QuerySingleOrDefaultAsync<CheckRow>(new CommandDefinition(
            "SELECT check_type AS \"CheckType\", order_source AS \"OrderSource\"\r\n" +
            "  FROM restaurant_checks WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = match.Groups["id"].Value, TenantId = tenantId }, cancellationToken: ct));
        // An unknown id, or one from another tenant, is allowed here and left to the endpoint's
        // own not-found handling.
        if (check is null) return null;
        return EvaluateCheck(mode, check, match.Groups["action"].Value);
    }

    // Toplu durum güncellemesinde gövdedeki her adisyon tek tek değerlendirilir.
    // Okunamayan gövde reddedilir; boş ya da sınırı aşan liste uç noktanın
    // kendi doğrulamasına bırakılır.
    private static async Task<Verdict?> EvaluateBulkFulfillmentAsync(
        TerminalMode mode,
        HttpRequest request,
        IDbConnectionFactory factory,
        string tenantId,
        CancellationToken ct)
    {
        // A null list means the body is unreadable or has no valid checkIds array, and it is
        // refused; an empty list after filtering is allowed.
        var ids = await ReadCheckIdsAsync(request, ct);
        if (ids is null) return Denied();
        if (ids.Count == 0 || ids.Count > BulkMaxIds) return null;

        using var conn = factory.Create();
        conn.Open();
        // Ids that match no row in this tenant are simply missing from the result and cause no
        // refusal. The first check that fails decides the verdict.
        var checks = (await conn.QueryAsync<CheckRow>(new CommandDefinition(
            "SELECT check_type AS \"CheckType\", order_source AS \"OrderSource\"\r\n" +
            "  FROM restaurant_checks WHERE id IN @Ids AND tenant_id=@TenantId",
            new { Ids = ids, TenantId = tenantId }, cancellationToken: ct))).ToList();
        foreach (var check in checks)
        {
            // The action is not a close action, so marketplace checks pass here; delivery checks
            // depend only on OnlineDeliveryEnabled.
            var verdict = EvaluateCheck(mode, check, "fulfillment-status");
            if (verdict is not null) return verdict;
        }
        return null;
    }

    private static Verdict? EvaluateCheck(TerminalMode mode, CheckRow check, string action)
    {
        // Only checks whose order source is exactly "ThirdParty", or whose type is exactly
        // "Delivery", are in scope. A null column compares unequal, so a check with both columns
        // null is refused.
        var marketplace = string.Equals(check.OrderSource, "ThirdParty", StringComparison.Ordinal);
        if (!marketplace && !string.Equals(check.CheckType, "Delivery", StringComparison.Ordinal))
            return Denied();

        // Platform siparişinde yalnız kapanış kapalıysa kapatma eylemleri durdurulur.
        if (marketplace)
        {
            var closeAction = action.Equals("close", StringComparison.OrdinalIgnoreCase)
                || action.Equals("settle-declared", StringComparison.OrdinalIgnoreCase);
            // The close mode is compared exactly against "DISABLED". Any other value lets close
            // and settle-declared through.
            return closeAction && mode.OnlineCloseMode == "DISABLED"
                ? new Verdict(StatusCodes.Status403Forbidden, CloseDisabledCode, CloseDisabledMessage)
                : null;
        }
        // A delivery check that is not a marketplace order needs delivery enabled for every
        // action.
        if (!mode.OnlineDeliveryEnabled)
            return new Verdict(StatusCodes.Status403Forbidden, DeniedCode, DeliveryDeniedMessage);
        return null;
    }

    private static Verdict Denied() => new(StatusCodes.Status403Forbidden, DeniedCode, DeniedMessage);

    private static async Task<List<string>?> ReadCheckIdsAsync(HttpRequest request, CancellationToken ct)
    {
        // Buffering makes the body seekable, so the finally block can rewind it for the endpoint
        // after parsing.
        request.EnableBuffering();
        try
        {
            using var doc = await JsonDocument.ParseAsync(request.Body, cancellationToken: ct);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // The first property named checkIds, in any letter case, decides the result; later
                // ones are never reached.
                if (!prop.Name.Equals("checkIds", StringComparison.OrdinalIgnoreCase)) continue;
                if (prop.Value.ValueKind != JsonValueKind.Array) return null;
                var ids = new List<string>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var element in prop.Value.EnumerateArray())
                {
                    // Dize olmayan bir öğe tüm gövdeyi geçersiz kılar.
                    if (element.ValueKind != JsonValueKind.String) return null;
                    var id = element.GetString()?.Trim();
                    // Ids are trimmed, and blank and duplicate ids are dropped: ["a", " a ", ""]
                    // becomes ["a"].
                    if (!string.IsNullOrEmpty(id) && seen.Add(id)) ids.Add(id);
                }
                return ids;
            }
            // An object without checkIds is treated as unreadable, and the caller refuses it.
            return null;
        }
        catch (JsonException)
        {
            return null; // geçersiz gövde geçerli başlangıca dönüşmez.
        }
        finally
        {
            request.Body.Position = 0;
        }
    }

    private static async Task<string?> ReadCheckTypeAsync(HttpRequest request, CancellationToken ct)
    {
        request.EnableBuffering();
        try
        {
            using var doc = await JsonDocument.ParseAsync(request.Body, cancellationToken: ct);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // The first checkType with a string value wins; non-string values are skipped and
                // the search continues.
                if (prop.Name.Equals("checkType", StringComparison.OrdinalIgnoreCase)
                    && prop.Value.ValueKind == JsonValueKind.String)
                    return prop.Value.GetString();
            }
            return null;
        }
        catch (JsonException)
        {
            return null; // geçersiz gövde geçerli başlangıca dönüşmez
        }
        finally
        {
            request.Body.Position = 0;
        }
    }

    /// <summary>
    /// Dapper fills this from the column aliases in the queries.
    /// </summary>
    private sealed class CheckRow { public string? CheckType { get; set; } public string? OrderSource { get; set; } }
}
