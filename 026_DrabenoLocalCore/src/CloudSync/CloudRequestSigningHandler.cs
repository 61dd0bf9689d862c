/*
 * Signs outgoing cloud-sync requests whose path is on the signed list. It buffers the body once,
 * hashes it with CanonicalBodyHash and stamps bearer, timestamp, nonce and signature headers
 * through Apply. If the response asks for it, Clone rebuilds the message from the same bytes and
 * the request is retried. Signing time comes from TrustedNow, which also updates the per-handler
 * skew-log state that LogSkew reports from. A request is sent at most three times: the first send,
 * one retry after learning the clock offset, and one retry with the previous secret.
 */
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure.Logging;
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Bulut istemcisindeki HTTP çağrılarını YALNIZ imzalı yollarda
/// (<see cref="CloudRequestSignature.IsSignedPath"/>) imzalayan delege.
/// Başlıklar: `Authorization: Bearer {deviceSecret}`, `X-Drabeno-Timestamp`, `X-Drabeno-Nonce`,
/// `X-Drabeno-Signature`.
///
/// 401 + STALE_REQUEST yanıtında bulutun `Date` başlığından saat farkı öğrenilir ve istek bir kez
/// yeniden imzalanır. Yanıt yine 401 ise ve önceki bir sır varsa istek önceki sırla bir kez daha
/// imzalanıp gönderilir.
/// </summary>
public sealed class CloudRequestSigningHandler(
    ICloudSyncRuntime runtime,
    TimeProvider clock,
    ILogger<CloudRequestSigningHandler> log,
    IMonotonicClock? monotonic = null,
    CloudClockOffset? offset = null,
    CloudClockSkewLog? skewLog = null)
    : DelegatingHandler
{
    /// <summary>
    /// Skew-log state lasts as long as this handler and is shared by every request it signs, so
    /// first-warning, change, summary and recovery decisions are tracked across calls. Without an
    /// injected instance, each handler starts with a fresh one.
    /// </summary>
    private readonly CloudClockSkewLog _skewLog = skewLog ?? new CloudClockSkewLog();

    /// <summary>Cihaz saati güvenilir zamanın gerisinde.</summary>
    internal const string SkewTemplate =
        "LC_CLOCK_SKEW: kayma_sn={Skew:F0} duvar={Wall:O} güvenilir={Trusted:O} kaynak=cloud-sync — cihaz saati güvenilir tabanın gerisinde; istek imzası güvenilir zamanla üretiliyor. Sistem saati düzeltilmeli.";

    /// <summary>Kayma bulut imza penceresini aşıyor.</summary>
    internal const string SkewStaleTemplate =
        "LC_CLOCK_SKEW: kayma_sn={Skew:F0} duvar={Wall:O} güvenilir={Trusted:O} kaynak=cloud-sync — cihaz saati güvenilir tabanın gerisinde; istek imzası güvenilir zamanla üretiliyor. Duvar saatiyle imzalansaydı bulut ±5 dk penceresi dışında STALE_REQUEST döndürecekti. Sistem saati düzeltilmeli.";

    /// <summary>Kayma önceki değerden farklı.</summary>
    internal const string SkewChangedTemplate =
        "LC_CLOCK_SKEW: kayma_sn={Skew:F0} önceki_sn={Previous:F0} duvar={Wall:O} güvenilir={Trusted:O} kaynak=cloud-sync — cihaz saati kayması değişti; istek imzası güvenilir zamanla üretiliyor. Sistem saati düzeltilmeli.";

    /// <summary>
    /// Change warning used when the new skew also reaches the signature window.
    /// </summary>
    internal const string SkewChangedStaleTemplate =
        "LC_CLOCK_SKEW: kayma_sn={Skew:F0} önceki_sn={Previous:F0} duvar={Wall:O} güvenilir={Trusted:O} kaynak=cloud-sync — cihaz saati kayması değişti; istek imzası güvenilir zamanla üretiliyor. Duvar saatiyle imzalansaydı bulut ±5 dk penceresi dışında STALE_REQUEST döndürecekti. Sistem saati düzeltilmeli.";

    /// <summary>
    /// Summary line carrying the decision's count and duration, formatted by
    /// LifecycleMonitorWorker.Duration.
    /// </summary>
    internal const string SkewSummaryTemplate = "LC_CLOCK_SKEW_SUMMARY: kayma_sn={Skew:F0} adet={Count} süre={Duration} kaynak=cloud-sync";

    /// <summary>
    /// Logged at information level when the decision reports recovery, with the previous skew
    /// alongside the current one.
    /// </summary>
    internal const string SkewRecoveredTemplate = "LC_CLOCK_SKEW_RECOVERED: kayma_sn={Skew:F0} önceki_sn={Previous:F0} süre={Duration} kaynak=cloud-sync";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri;
        // Requests with no URI, or outside the signed paths, pass straight through with no body
        // read and no headers added.
        if (uri is null || !CloudRequestSignature.IsSignedPath(uri.AbsolutePath))
            return await base.SendAsync(request, ct);

        // Runtime settings are read once here, so every attempt in this call uses the same secret
        // pair even if the runtime changes meanwhile.
        var eff = runtime.Current();
        if (string.IsNullOrWhiteSpace(eff.DeviceSecret))
        {
            // Cihaz sırrı yok — istek imzasız gönderilir.
            log.LogDebug("CloudSync isteği İMZASIZ gönderiliyor ({Path}): cihaz sırrı yok (aktivasyon bekliyor).", uri.AbsolutePath);
            return await base.SendAsync(request, ct);
        }

        // The body is buffered once, and these bytes are reused both for hashing and for every
        // cloned retry. A missing body becomes an empty array, which maps to the fixed empty-body
        // hash.
        var wire = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(ct);
        var bodyHash = CanonicalBodyHash(wire, request.Content);

        Apply(request, eff.DeviceSecret, uri, bodyHash, TrustedNow());
        var response = await base.SendAsync(request, ct);

        // 401 + STALE_REQUEST: bulut yanıtının `Date` başlığından saat farkı öğrenilir ve aynı istek
        // bir kez yeniden imzalanır.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized &&
            offset is not null &&
            await IsStaleAsync(response, ct) &&
            response.Headers.Date is { } serverNow &&
            offset.TryLearn(serverNow.ToUniversalTime(), clock.GetUtcNow(), log))
        {
            // The retry runs only when all of these hold: a 401 status, an offset store,
            // STALE_REQUEST in the body, a Date header, and TryLearn accepting the sample.
            // TrustedNow is called again so the newly learned offset moves the timestamp.
            using var retryLearned = Clone(request, wire);
            Apply(retryLearned, eff.DeviceSecret, uri, bodyHash, TrustedNow());
            // The first response is released just before the variable is replaced by the retry's
            // response.
            response.Dispose();
            response = await base.SendAsync(retryLearned, ct);
            log.LogInformation("CloudSync {Path}: saat farkı öğrenildikten sonra yeniden imzalanan istek {Status} döndü.",
                uri.AbsolutePath, (int)response.StatusCode);
        }

        // Reached after the first send and also after a STALE retry, so a 401 from the
        // learned-offset retry can still fall back to the previous secret. Any non-401, or the
        // lack of a previous secret, returns the current response unchanged.
        if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized || string.IsNullOrWhiteSpace(eff.PreviousDeviceSecret))
            return response;

        log.LogWarning("CloudSync {Path}: yeni sır (parmak izi {New}) ile 401 alındı; " +
            "24 saatlik rotasyon penceresindeki önceki sır (parmak izi {Old}) ile BİR kez yeniden denenecek.",
            uri.AbsolutePath,
            CloudRequestSignature.Fingerprint(eff.DeviceSecret), CloudRequestSignature.Fingerprint(eff.PreviousDeviceSecret));

        // Only one previous-secret attempt is made, and its response is returned whatever its
        // status.
        using var retry = Clone(request, wire);
        Apply(retry, eff.PreviousDeviceSecret, uri, bodyHash, TrustedNow());
        response.Dispose();
        return await base.SendAsync(retry, ct);
    }

    /// <summary>
    /// The timestamp and the ULID nonce come from the same instant, and the signature covers
    /// uri.AbsolutePath, which excludes the query string. The body hash is passed in, so every
    /// retry signs the same hash.
    /// </summary>
    private static void Apply(HttpRequestMessage request, string secret, Uri uri, string bodyHash, DateTimeOffset now)
    {
        // Yeniden denemede başlıklar tazelenir (zaman damgası/nonce yeni üretilir).
        void Set(HttpRequestMessage req, string name, string value)
        {
            // Removing before adding keeps exactly one value per header, even when a cloned
            // request already carries the previous attempt's headers.
            req.Headers.Remove(name);
            req.Headers.TryAddWithoutValidation(name, value);
        }

        var timestamp = CloudRequestSignature.FormatTimestamp(now);
        var nonce = Ulid.NewUlid(now).ToString();
        var path = uri.AbsolutePath;
        var signature = CloudRequestSignature.Compute(secret, request.Method.Method, path, timestamp, nonce, bodyHash);

        Set(request, "X-Drabeno-Timestamp", timestamp);
        Set(request, "X-Drabeno-Nonce", nonce);
        Set(request, "X-Drabeno-Signature", signature);
        // Setting the typed property replaces any bearer value copied over by Clone.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", secret);
    }

    /// <summary>Gövde hash'i: gzip ile gönderilen gövde önce açılır ve AÇILMIŞ gövde üzerinden
    /// hesaplanır; açılamazsa ham gövde kullanılır. Boş gövde için sabit boş-gövde hash'i döner.</summary>
    internal static string CanonicalBodyHash(byte[] wire, System.Net.Http.HttpContent? content)
    {
        // An empty wire body returns before the encoding is inspected.
        if (wire.Length == 0) return CloudRequestSignature.EmptyBodyHash;

        // Any Content-Encoding entry equal to gzip, in any letter case, counts.
        var gzipped = content is not null &&
            content.Headers.ContentEncoding.Any(e => string.Equals(e, "gzip", StringComparison.OrdinalIgnoreCase));
        if (!gzipped)
            return CloudRequestSignature.Sha256Hex(wire);

        try
        {
            using var ms = new MemoryStream(wire, writable: false);
            using var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress);
            using var plain = new MemoryStream();
            gz.CopyTo(plain);
            var decoded = plain.ToArray();
            // A gzip stream that decompresses to nothing hashes like an empty body, so an empty
            // payload signs the same whether compressed or not.
            return decoded.Length == 0 ? CloudRequestSignature.EmptyBodyHash : CloudRequestSignature.Sha256Hex(decoded);
        }
        catch (InvalidDataException)
        {
            // Gzip-olmayan genel veriye Content-Encoding: gzip atılmışsa gövde sayıldığı gibi imzalanır.
            return CloudRequestSignature.Sha256Hex(wire);
        }
    }

    /// <summary>
    /// Both request headers (including the last attempt's signature headers, which Apply then
    /// overwrites) and content headers such as Content-Encoding are copied. Because the body is the
    /// identical buffered bytes, the body hash computed earlier still matches.
    /// </summary>
    private static HttpRequestMessage Clone(HttpRequestMessage source, byte[] body)
    {
        var newRequest = new HttpRequestMessage(source.Method, source.RequestUri) { Version = source.Version };
        foreach (var (name, values) in source.Headers)
            newRequest.Headers.TryAddWithoutValidation(name, values);
        if (source.Content is not null)
        {
            var content = new ByteArrayContent(body);
            foreach (var (name, values) in source.Content.Headers)
                content.Headers.TryAddWithoutValidation(name, values);
            newRequest.Content = content;
        }
        return newRequest;
    }

    private static async Task<bool> IsStaleAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            if (response.Content is null) return false;
            // Buffering is capped at 4096 bytes. A larger body throws and, like any other read
            // failure, counts as not stale, while a failure after cancellation propagates.
            // Buffering also keeps the content readable if this response is returned to the
            // caller.
            await response.Content.LoadIntoBufferAsync(4096L);
            var body = await response.Content.ReadAsStringAsync(ct);
            return body.Contains("STALE_REQUEST", StringComparison.Ordinal);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// Each call both returns the signing time and feeds the skew log. Skew is positive when
    /// trusted time is ahead of the wall clock: wall 12:00:00 and trusted 12:07:00 give 420 s.
    /// </summary>
    private DateTimeOffset TrustedNow()
    {
        var wall = clock.GetUtcNow();
        var trusted = CloudSyncClock.TrustedNow(clock, monotonic, offset);
        var skewSeconds = (trusted - wall).TotalSeconds;
        // Elapsed time since provider timestamp zero gives Decide a steadily rising reference for
        // timing summaries and recovery.
        var decision = _skewLog.Decide(skewSeconds, clock.GetElapsedTime(0));
        if (decision.Kind != ClockSkewLogKind.None)
            LogSkew(decision, wall, trusted);
        return trusted;
    }

    private void LogSkew(ClockSkewLogDecision d, DateTimeOffset wall, DateTimeOffset trusted)
    {
        var staleCutoff = CloudRequestSignature.Window.TotalSeconds;
        // The comparison is signed, so only a wall clock running behind can select a stale
        // variant. With a 300-second window, a skew of 420 s picks the stale template and a skew
        // of 120 s picks the plain one.
        var willBeStale = d.SkewSeconds >= staleCutoff;
        var durationText = LifecycleMonitorWorker.Duration(d.Duration);
        switch (d.Kind)
        {
            case ClockSkewLogKind.WarnFirst:
                log.LogWarning(willBeStale ? SkewStaleTemplate : SkewTemplate, d.SkewSeconds, wall, trusted);
                break;
            case ClockSkewLogKind.WarnChanged:
                // A missing previous skew is logged as 0.
                log.LogWarning(willBeStale ? SkewChangedStaleTemplate : SkewChangedTemplate, d.SkewSeconds, d.PreviousSkewSeconds.GetValueOrDefault(), wall, trusted);
                break;
            case ClockSkewLogKind.Summary:
                log.LogWarning(SkewSummaryTemplate, d.SkewSeconds, d.Count, durationText);
                break;
            case ClockSkewLogKind.Recovered:
                log.LogInformation(SkewRecoveredTemplate, d.SkewSeconds, d.PreviousSkewSeconds.GetValueOrDefault(), durationText);
                break;
        }
    }
}
