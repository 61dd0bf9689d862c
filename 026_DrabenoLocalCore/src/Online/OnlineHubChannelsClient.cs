/*
 * Reads the Hub's channel status, provider menu items and channel reports for every configured
 * brand, and sends commands to the Hub. Each read loops over all brands, sends a request with that
 * brand's store key, and merges the JSON answers into one result. Channel status is cached in
 * `_last`/`_lastAt` under `_gate` for fifteen seconds. When every brand fails, the last cached
 * copy is returned. A successful command clears the cache time so the next status read goes back
 * to the Hub. The preparation-minutes lookup runs on top of the status read and uses a shorter
 * timeout.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Kasa tarafı Hub kanal durumu okuyucusu: GET /api/store/status (her marka için X-Store-Key).
/// Sessiz; kötü/boş gövde atlanır.
/// </summary>
public sealed class OnlineHubChannelsClient
{
    /// <summary>
    /// Freshness window for the cached channel status. The const declared below is already a
    /// compile-time value here, so this gives fifteen seconds.
    /// </summary>
    public static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(HubCacheSeconds);
    /// <summary>Kanal durumu tazeliği (sn).</summary>
    private const int HubCacheSeconds = 15;
    /// <summary>
    /// Web defaults use camelCase property names. These options are used only to serialize command
    /// bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Markalar arasında toplanan rapor sayaçları.</summary>
    private static readonly string[] ReportCounters =
    {
        "orderCount", "acceptedCount", "autoAcceptedCount", "rejectedCount", "cancelledCount",
        "missedCount", "deliveredCount", "grossMinor"
    };

    /// <summary>Hazırlık süresi okumasında Hub'ı bekleme üst sınırı.</summary>
    private static readonly TimeSpan PrepLookupTimeout = TimeSpan.FromSeconds(3);

    private readonly OnlineGatewayOptions _opts;
    private readonly IHttpClientFactory _http;
    private readonly TimeProvider _clock;
    private readonly ILogger<OnlineHubChannelsClient> _log;
    /// <summary>
    /// Guards `_last` and `_lastAt`, which are shared by status reads, the stale fallback, the prep
    /// lookup and command sends.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Merged channel array from the last read where at least one brand succeeded. Failed reads
    /// leave it unchanged.
    /// </summary>
    private JsonElement? _last;
    private DateTimeOffset? _lastAt;

    public OnlineHubChannelsClient(OnlineGatewayOptions opts, IHttpClientFactory http, TimeProvider clock,
        ILogger<OnlineHubChannelsClient> log)
    {
        _opts = opts;
        _http = http;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// All three settings are required; otherwise every public method returns early without making
    /// a request.
    /// </summary>
    public bool Configured => _opts.Enabled && !string.IsNullOrWhiteSpace(_opts.BaseUrl)
                                            && !string.IsNullOrWhiteSpace(_opts.StoreKey);

    /// <summary>
    /// Tüm markalar için Hub kanal durumlarını birleştirir.
    /// Her kanalın JSON'unda <c>brandId</c> / <c>brandName</c> ek öznitelikleri bulunur.
    /// </summary>
    public async Task<OnlineChannelsSnapshot> GetAsync(bool refresh, CancellationToken ct)
    {
        if (!Configured)
            return new OnlineChannelsSnapshot(false, false, null, null, null);

        var now = _clock.GetUtcNow();
        lock (_gate)
        {
            // Cache hit: only without `refresh`, with a stored array, and when less than
            // `CacheFor` has passed. For example, a copy stored 10 s ago is reused, but one stored
            // 16 s ago triggers a new fetch.
            if (!refresh && _last is { } last && _lastAt is { } at && now - at < CacheFor)
                return new OnlineChannelsSnapshot(true, false, at, null, last);
        }

        // Channels from all brands are collected here into one flat array.
        var merged = new System.Text.Json.Nodes.JsonArray();
        string? firstError = null;
        var anyOk = false;

        foreach (var brand in _opts.AllBrands)
        {
            try
            {
                using var req = Request(HttpMethod.Get, "/api/store/status", brand.StoreKey);
                using var res = await _http.CreateClient("OnlineGateway").SendAsync(req, ct);
                if (!res.IsSuccessStatusCode)
                {
                    // Only the first failure's text is kept; later brands are still tried.
                    firstError ??= $"Hub {(int)res.StatusCode}";
                    continue;
                }
                var body = await res.Content.ReadAsStringAsync(ct);
                var node = System.Text.Json.Nodes.JsonNode.Parse(body);
                var channels = node?["channels"] as System.Text.Json.Nodes.JsonArray;
                if (channels is not null)
                {
                    // A JSON node can belong to only one parent, so each object is detached from
                    // the parsed array before it is added to `merged`. `ToList` takes a copy so
                    // removing items does not disturb the loop.
                    foreach (var c in channels.ToList())
                    {
                        if (c is not System.Text.Json.Nodes.JsonObject obj) continue;
                        channels.Remove(obj);
                        obj["brandId"] = brand.Id;
                        obj["brandName"] = brand.Name;
                        merged.Add(obj);
                    }
                }
                // A brand whose body has no `channels` array still counts as successful, adding
                // nothing.
                anyOk = true;
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException
                                       || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                _log.LogDebug(ex, "Hub kanal durumu okunamadı (marka {Brand}).", brand.Name ?? "birincil");
                firstError ??= "Hub'a ulaşılamadı";
            }
        }

        // Every brand failed, so the old cache is served instead of an empty list.
        if (!anyOk)
            return Stale(firstError ?? "Hub'a ulaşılamadı");

        var element = JsonSerializer.SerializeToElement(merged);
        lock (_gate)
        {
            _last = element;
            _lastAt = now;
        }
        // A partial success stores and returns fresh data but still carries the first brand's
        // error.
        return new OnlineChannelsSnapshot(true, false, now, firstError, element);
    }

    /// <summary>
    /// Sağlayıcının menü ürünlerini tüm markalardan okur: GET /api/store/provider-items.
    /// Birden çok marka varsa ürünler <c>itemKey</c> ile tekilleştirilip birleştirilir.
    /// </summary>
    public async Task<(JsonElement? Items, string? Error)> GetProviderItemsAsync(string providerCode,
        CancellationToken ct)
    {
        if (!Configured)
            return (null, "Hub bağlantısı yapılandırılmadı.");

        var results = new List<JsonNode>();
        string? firstError = null;

        foreach (var brand in _opts.AllBrands)
        {
            try
            {
                using var req = Request(HttpMethod.Get,
                    "/api/store/provider-items?providerCode=" + Uri.EscapeDataString(providerCode), brand.StoreKey);
                using var res = await _http.CreateClient("OnlineGateway").SendAsync(req, ct);
                if (!res.IsSuccessStatusCode)
                {
                    firstError ??= $"Hub {(int)res.StatusCode}";
                    continue;
                }
                var body = await res.Content.ReadAsStringAsync(ct);
                var node = JsonNode.Parse(body);
                if (node is not null)
                    results.Add(node);
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException
                                       || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                firstError ??= "Hub'a ulaşılamadı";
            }
        }

        // Errors only count when no brand answered; failed brands are otherwise ignored.
        if (results.Count == 0)
            return (null, firstError ?? "Hub'a ulaşılamadı");
        if (results.Count == 1)
            return (JsonSerializer.SerializeToElement(results[0]), null);

        // The first result is changed in place and becomes the merged answer. It is also visited
        // in the loop below, so its own items and flags take part in the merge.
        var target = results[0].AsObject();
        var items = new JsonArray();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var menuLoaded = false;
        foreach (var result in results)
        {
            // `menuLoaded` is true if any brand reports true.
            menuLoaded |= result["menuLoaded"]?.GetValueKind() == JsonValueKind.True;
            // Only the first `menuError` found is kept, and it is copied because the node belongs
            // to another parent.
            if (result["menuError"] is JsonValue menuError && target["menuError"] is null)
                target["menuError"] = menuError.DeepClone();
            if (result["items"] is JsonArray list)
            {
                foreach (var item in list)
                {
                    var key = item?["itemKey"]?.GetValue<string>();
                    if (item is null) continue;
                    // Items with the same `itemKey` are kept once, in first-seen order. For
                    // example, keys x,y from one brand and x,z from another give x,y,z. Items with
                    // no key are always kept.
                    if (key is null || seen.Add(key))
                        items.Add(item.DeepClone());
                }
            }
        }
        target["items"] = items;
        target["menuLoaded"] = menuLoaded;
        return (JsonSerializer.SerializeToElement(target), null);
    }

    /// <summary>
    /// Kanal raporunu tüm markalardan okur: GET /api/store/reports/channels.
    /// Herhangi bir marka okunamazsa hata döner; birden çok rapor sağlayıcı bazında toplanır.
    /// </summary>
    public async Task<(JsonElement? Report, string? Error)> GetChannelReportAsync(string fromIso, string toIso,
        CancellationToken ct)
    {
        if (!Configured)
            return (null, "Hub bağlantısı yapılandırılmadı.");

        // Empty `from`/`to` values are left out of the query rather than sent blank.
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(fromIso))
            query.Add("from=" + Uri.EscapeDataString(fromIso));
        if (!string.IsNullOrWhiteSpace(toIso))
            query.Add("to=" + Uri.EscapeDataString(toIso));
        var path = "/api/store/reports/channels" + (query.Count > 0 ? "?" + string.Join('&', query) : "");

        var reports = new List<JsonNode>();
        foreach (var brand in _opts.AllBrands)
        {
            try
            {
                using var req = Request(HttpMethod.Get, path, brand.StoreKey);
                using var res = await _http.CreateClient("OnlineGateway").SendAsync(req, ct);
                if (!res.IsSuccessStatusCode)
                    return (null, $"Hub {(int)res.StatusCode}");
                var body = await res.Content.ReadAsStringAsync(ct);
                var node = JsonNode.Parse(body);
                if (node is not null)
                    reports.Add(node);
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException
                                       || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                return (null, "Hub'a ulaşılamadı");
            }
        }

        if (reports.Count == 0)
            return (null, "Hub'a ulaşılamadı");

        // A single report is passed through unchanged; only several reports go through the merge.
        return (JsonSerializer.SerializeToElement(reports.Count == 1 ? reports[0] : MergeChannelReports(reports)),
            null);
    }

    /// <summary>
    /// Marka raporlarını sağlayıcı koduna göre toplar; ortalama kabul süresi kabul sayısıyla ağırlıklandırılır.
    /// </summary>
    internal static JsonNode MergeChannelReports(IReadOnlyList<JsonNode> reports)
    {
        var byProvider = new Dictionary<string, (Dictionary<string, long> Counters, double AcceptSecondsSum,
            long AcceptedWeight)>(StringComparer.Ordinal);

        foreach (var report in reports)
        {
            if (report["channels"] is not JsonArray channels) continue;
            foreach (var channel in channels)
            {
                var code = channel?["providerCode"]?.GetValue<string>();
                if (channel is null || code is null) continue;

                // The tuple is a value type, so `agg` is a copy. It is written back at the end of
                // each channel so the sums are kept.
                if (!byProvider.TryGetValue(code, out var agg))
                    agg = (new Dictionary<string, long>(StringComparer.Ordinal), 0d, 0L);

                foreach (var name in ReportCounters)
                {
                    if (channel[name] is JsonValue value && value.TryGetValue<long>(out var count))
                        agg.Counters[name] = agg.Counters.GetValueOrDefault(name) + count;
                }

                // A missing or non-integer `acceptedCount` gives weight 0, so that channel's
                // average is ignored.
                var accepted = channel["acceptedCount"] is JsonValue acc && acc.TryGetValue<long>(out var a) ? a : 0L;
                if (channel["avgAcceptSeconds"] is JsonValue avg && avg.TryGetValue<double>(out var seconds)
                    && accepted > 0)
                {
                    // Averages are weighted by accept count. For example, 10 accepts at 30 s and
                    // 30 accepts at 50 s give (300+1500)/40 = 45.0 s.
                    agg.AcceptSecondsSum += seconds * accepted;
                    agg.AcceptedWeight += accepted;
                }
                byProvider[code] = agg;
            }
        }

        var result = reports[0].DeepClone() as JsonObject ?? new JsonObject();
        var merged = new JsonArray();
        foreach (var (code, agg) in byProvider.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var obj = new JsonObject { ["providerCode"] = code };
            foreach (var name in ReportCounters)
                obj[name] = agg.Counters.GetValueOrDefault(name);
            // If no channel had both an average and accepts, the merged average is JSON null
            // rather than 0.
            obj["avgAcceptSeconds"] = agg.AcceptedWeight > 0
                ? (JsonNode?)Math.Round(agg.AcceptSecondsSum / agg.AcceptedWeight, 1)
                : null;
            merged.Add(obj);
        }
        result["channels"] = merged;
        return result;
    }

    /// <summary>
    /// Kanaldan gelen hazırlık bilgisini (<c>defaultPreparationMinutes</c> / <c>busyExtraMinutes</c> /
    /// <c>busyUntil</c>) ya da bunlar yoksa hesaplanmış <c>effectivePreparationMinutes</c> değerini
    /// okur. Eşleşen kanal ya da alan yoksa null döner.
    /// </summary>
    public async Task<int?> EffectivePrepMinutesAsync(string providerCode, string brandId, CancellationToken ct)
    {
        // The timeout applies only to this lookup. When it fires, the caller's token is not
        // cancelled, so `GetAsync` does not catch the cancellation. The exception reaches the
        // catch below, which falls back to the last cached channels, however old they are.
        if (!Configured) return null;
        // Hub geç yanıt verirse kısa bir üst sınırdan sonra önbellekteki son duruma düş.
        JsonElement? channels;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(PrepLookupTimeout);
            channels = (await GetAsync(false, timeout.Token)).Channels;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            lock (_gate) channels = _last;
        }
        if (channels is not { } el) return null;
        return EffectivePrepMinutes(el, providerCode, brandId, _clock.GetUtcNow());
    }

    /// <summary>Süre dolmuş <c>busyUntil</c> ek dakikasını düşürür.</summary>
    internal static int? EffectivePrepMinutes(JsonElement channels, string providerCode, string brandId,
        DateTimeOffset now)
    {
        if (channels.ValueKind != JsonValueKind.Array) return null;
        foreach (var el in channels.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object) continue;
            if (!string.Equals(Str(el, "providerCode"), providerCode, StringComparison.OrdinalIgnoreCase)) continue;
            // Sağlayıcı kodu büyük/küçük harf duyarsız, marka kimliği ise tam eşleşmelidir.
            if (!string.Equals(Str(el, "brandId"), brandId, StringComparison.Ordinal)) continue;
            var def = Int(el, "defaultPreparationMinutes");
            // Without a default, the Hub's computed value is used and clamped, so 300 becomes 240.
            // If neither value exists, the result is null.
            if (def is null) return Int(el, "effectivePreparationMinutes") is { } eff
                ? Math.Clamp(eff, 1, 240) : null;
            var busyExtra = Int(el, "busyExtraMinutes") ?? 0;
            // The extra minutes apply while `busyUntil` is in the future, or when it is missing or
            // cannot be parsed. For example, default 20 and extra 15 gives 35 until `busyUntil`
            // passes, and 20 after that.
            var busy = busyExtra > 0
                       && (!DateTimeOffset.TryParse(Str(el, "busyUntil"), System.Globalization.CultureInfo.InvariantCulture,
                           System.Globalization.DateTimeStyles.AssumeUniversal, out var busyUntil) || busyUntil > now);
            return Math.Clamp(def.Value + (busy ? busyExtra : 0), 1, 240);
        }
        return null;
    }

    /// <summary>
    /// Returns the last cached time and channels, which are null if nothing was ever cached,
    /// together with the given error.
    /// </summary>
    private OnlineChannelsSnapshot Stale(string error)
    {
        lock (_gate)
            return new OnlineChannelsSnapshot(true, true, _lastAt, error, _last);
    }

    /// <summary>Hub'a komut gönderir: POST /api/store/commands.</summary>
    public async Task<OnlineHubCommandResult> SendCommandAsync(object body, CancellationToken ct, string? brandId = null)
    {
        if (!Configured)
            return new OnlineHubCommandResult(false, 0, "Hub bağlantısı yapılandırılmadı.", null);

        // When the brand has no key, the result is a 400 and no request is sent.
        var storeKey = _opts.KeyFor(brandId);
        if (storeKey is null)
            return new OnlineHubCommandResult(false, 400, "Seçilen marka bu kasada tanımlı değil.", null);

        try
        {
            using var req = Request(HttpMethod.Post, "/api/store/commands", storeKey);
            req.Content = new StringContent(JsonSerializer.Serialize(body, Json), System.Text.Encoding.UTF8,
                "application/json");
            using var res = await _http.CreateClient("OnlineGateway").SendAsync(req, ct);
            var text = await res.Content.ReadAsStringAsync(ct);
            JsonElement? parsed = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(text))
                    parsed = JsonDocument.Parse(text).RootElement.Clone();
            }
            catch (JsonException) { /* gövde olmadan da tamam/hata sonucu çıkarılır */ }

            if (res.IsSuccessStatusCode)
            {
                // Clearing only the time makes the cache check fail, so the next status read
                // fetches fresh data while `_last` stays available for the stale fallback.
                lock (_gate) _lastAt = null; // bir sonraki durum okuması tazesini dönsün
                return new OnlineHubCommandResult(true, (int)res.StatusCode, null, parsed);
            }

            // Gateway hataları {error:{message}} döner — kullanıcı msg'ı al.
            string? msg = null;
            if (parsed is { ValueKind: JsonValueKind.Object } p
                && p.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object
                && err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                msg = m.GetString();
            return new OnlineHubCommandResult(false, (int)res.StatusCode, msg ?? $"Hub {(int)res.StatusCode}", parsed);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Status 0 marks a failure with no HTTP response, the same as the not-configured case.
            return new OnlineHubCommandResult(false, 0, "Hub'a ulaşılamadı; internet bağlantısını kontrol edin.", null);
        }
    }

    private HttpRequestMessage Request(HttpMethod method, string path, string storeKey)
    {
        // Trimming the trailing slash avoids a double slash when `BaseUrl` ends in '/', because
        // every path starts with one.
        var req = new HttpRequestMessage(method, _opts.BaseUrl.TrimEnd('/') + path);
        req.Headers.Add("X-Store-Key", storeKey);
        return req;
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string.
    /// </summary>
    internal static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Returns null for missing or non-numeric values, fractions such as 2.5, and numbers outside
    /// the int range.
    /// </summary>
    internal static int? Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)
            ? i : null;
}
