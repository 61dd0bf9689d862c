using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Drabeno.LocalCore.Security.Update;

/// <summary>
/// <see cref="IUpdateFeedClient"/> implementasyonu — HttpClient + <see cref="IHttpClientFactory"/>.
///
/// OFFLINE-TOLERANT: Feed URL yapılandırılmamışsa veya feed erişilemezse (DNS yok, timeout,
/// bağlantı reddi) manifest çekimi null döner; ağ hataları debug-log'lanır.
///
/// STREAMING İNDİRME + RESUME: Paket büyük olduğundan indirme ".part" adıyla yazılır
/// (<see cref="UpdatePackageFiles.PartialPath"/>) ve tamamlanınca hedef yola taşınır. Yeniden
/// denemede mevcut yarım dosyadan HTTP Range isteğiyle sürer; 206 = devam, 416 = yarım dosya
/// sunucudaki pakete uymuyor (silinir, baştan indirilir). Geçici hatalarda
/// <see cref="ResumeDelays"/> aralıklarıyla yeniden denenir.
/// </summary>
public sealed class HttpUpdateFeedClient : IUpdateFeedClient
{
    /// <remarks>
    /// Update gövdesi için SINIRSIZ: büyük paketi yapay bir timeout ile kesmemek için.
    /// Manifest/imza çekimi ayrı ve 30 sn-sınırlıdır (ManifestTimeout).
    /// </remarks>
    public static readonly TimeSpan PackageTimeout = Timeout.InfiniteTimeSpan;

    /// <summary>Paket isteğinde yanıt başlıklarının gelmesi için beklenen en uzun süre.</summary>
    internal static TimeSpan HeaderTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// One linked token covers both the manifest and the signature request, so 30 s bounds the
    /// whole fetch, not each call.
    /// </summary>
    private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Gövde okunurken bu süre boyunca hiç veri gelmezse deneme kesilir;
    /// yarım dosya diskte kalır ve sonraki denemede kaldığı yerden sürer.</summary>
    internal static TimeSpan StallTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Index is the failed attempt. Four delays give five attempts, with 5+15+30+60 = 110 s of
    /// waiting before the last failure is thrown to the caller.
    /// </summary>
    internal static TimeSpan[] ResumeDelays = new[]
    {
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
    };

    /// <summary>
    /// Handler and default settings come from whatever registration uses this name with
    /// IHttpClientFactory.
    /// </summary>
    public const string HttpClientName = "update-feed";

    private readonly IHttpClientFactory _httpFactory;
    private readonly UpdateFeedOptions _options;
    private readonly ILogger<HttpUpdateFeedClient> _logger;

    public HttpUpdateFeedClient(
        IHttpClientFactory httpFactory,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ILogger<HttpUpdateFeedClient> logger)
    {
        _httpFactory = httpFactory;
        _options = UpdateFeedOptions.FromConfiguration(configuration);
        _logger = logger;
    }

    public async Task<FeedManifest?> FetchManifestAsync(CancellationToken ct)
    {
        // A whitespace-only URL counts as unconfigured, the same as null.
        if (string.IsNullOrWhiteSpace(_options.FeedUrl))
        {
            // Feed yapılandırılmamış — manifest yok.
            return null;
        }

        var http = _httpFactory.CreateClient(HttpClientName);

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Linked to the caller's token, so the first catch below can tell this timeout apart from
        // caller cancellation. Caller cancellation is not caught and propagates.
        timeoutCts.CancelAfter(ManifestTimeout);

        try
        {
            // Manifest ve ayrık imzası (manifest yolu + ".sig").
            var manifestUrl = Combine(_options.FeedUrl!, "latest/update-manifest.json");
            // Requested only after the manifest succeeds. If either request fails, null is
            // returned, so a manifest is never handed out without its signature.
            var signatureUrl = Combine(_options.FeedUrl!, "latest/update-manifest.json.sig");

            var manifestJson = await http.GetStringAsync(manifestUrl, timeoutCts.Token)
                .ConfigureAwait(false);
            // Trimmed so a trailing newline in the signature file is not part of the Base64 text.
            var signatureBase64 = (await http.GetStringAsync(signatureUrl, timeoutCts.Token)
                .ConfigureAwait(false)).Trim();

            return new FeedManifest(manifestJson, signatureBase64);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Timeout — feed erişilemiyor (offline / feed yok).
            _logger.LogDebug(
                "Update feed manifest zaman aşımı ({Seconds} sn).",
                ManifestTimeout.TotalSeconds);
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Feed yok / DNS fail / connection refused.
            _logger.LogDebug(
                ex,
                "Update feed manifest çekilemedi (feed yok/offline).");
            // GetStringAsync throws HttpRequestException for non-success status codes too, so a
            // missing manifest or signature (for example 404) also ends up here as null.
            return null;
        }
    }

    public async Task DownloadPackageAsync(
        string packageVersion,
        string targetPath,
        System.IProgress<long>? progress,
        CancellationToken ct)
    {
        // Unlike the manifest fetch, downloading without a feed is a caller error, so this throws
        // instead of returning null.
        if (string.IsNullOrWhiteSpace(_options.FeedUrl))
        {
            throw new InvalidOperationException("Update feed URL yapılandırılmamış.");
        }

        var http = _httpFactory.CreateClient(HttpClientName);
        // FindLastKnownGoodInstaller and DeleteStalePartials search for this same
        // "DRABENO-POS-Setup-*-x64.exe" name, so changing it here means changing them too.
        var packageUrl = Combine(
            _options.FeedUrl!,
            $"releases/DRABENO-POS-Setup-{packageVersion}-x64.exe");
        var partPath = UpdatePackageFiles.PartialPath(targetPath);

        var directory = Path.GetDirectoryName(targetPath);
        // GetDirectoryName returns empty for a bare file name, and then nothing is created.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Deneme döngüsü: geçici hata (HTTP hatası / akış kopması) → bekle → yarım dosyadan sürdür.
        long maxAttempts = ResumeDelays.Length + 1;
        // Leaves only by break on success or by an exception the filter rejects: a non-retryable
        // type, or any failure on the final attempt.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await DownloadAttemptAsync(http, packageUrl, partPath, progress, ct).ConfigureAwait(false);
                break; // success
            }
            catch (Exception ex) when (attempt + 1 < maxAttempts
                && (ex is HttpRequestException or TaskCanceledException or IOException))
            {
                // Yarım dosya diskte kalır; bir sonraki deneme kaldığı yerden sürer.
                var delay = ResumeDelays[attempt];
                _logger.LogWarning(ex,
                    "Update paket çekimi takıldı (deneme {Attempt}/{Max}); {Delay} sn sonra kaldığı yerden sürdürülecek.",
                    attempt + 1, maxAttempts, delay.TotalSeconds);

                // Cancellation during the wait throws and ends the loop. The .part file stays for
                // a later call.
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
        }

        // Reached only after an attempt read the body to end of stream, so the target is replaced
        // only by a complete download.
        File.Move(partPath, targetPath, overwrite: true);
    }

    /// <summary>
    /// Tek bir çekim denemesi. Mevcut yarım dosyadan Range ile SÜRER (206 = devam,
    /// 416 = yarım dosya uymuyor, silinir). Her ~1 MB'da dosya flush edilir ve ilerleme raporlanır.
    /// </summary>
    private static async Task DownloadAttemptAsync(
        HttpClient http,
        string packageUrl,
        string partPath,
        IProgress<long>? progress,
        CancellationToken ct)
    {
        // The partial file's length is the resume offset. Zero, whether from a missing file or an
        // empty one, sends no Range header.
        var existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;

        using var request = new HttpRequestMessage(HttpMethod.Get, packageUrl);
        if (existing > 0)
        {
            // Open-ended range "bytes=N-": everything from offset N to the end.
            request.Headers.Range = new RangeHeaderValue(existing, null);
        }

        HttpResponseMessage response;
        using (var headerCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // Bounds only the arrival of headers. This source is disposed before the body is read,
            // so body reads fall under StallTimeout instead.
            headerCts.CancelAfter(HeaderTimeout);
            response = await http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headerCts.Token)
                .ConfigureAwait(false);
        }

        using (response)
        {
            // Checked before EnsureSuccessStatusCode, which would throw without deleting the part
            // file. The next attempt would then send the same unsatisfiable range again.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                // Yarım dosya sunucudaki pakete uymuyor: sil, sonraki deneme baştan indirsin.
                File.Delete(partPath);
                throw new IOException("Yarım paket sunucudaki paketle uyuşmuyor (416); baştan indirilecek.");
            }
            response.EnsureSuccessStatusCode();

            // Sunucu Range'i yok sayarsa (200) dosya baştan yazılır; yalnız 206'da eklenir.
            var append = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
            // Example: 10 MB already on disk and a 206 reply means counting starts at 10 MB.
            // Progress therefore reports bytes of the whole package, not of this attempt.
            var total = append ? existing : 0L;
            progress?.Report(total);

            await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // Create truncates the old partial when the server answered 200 with the full body.
            // FileShare.None keeps other writers out while this attempt runs.
            await using var destination = new FileStream(
                partPath,
                append ? FileMode.Append : FileMode.Create,
                FileAccess.Write,
                FileShare.None);

            var buffer = new byte[256 * 1024];
            var lastReported = total;

            // One source for the whole body. Re-arming CancelAfter on each pass makes StallTimeout
            // an idle limit, not a total one: a slow but steady stream never trips it.
            using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            while (true)
            {
                stallCts.CancelAfter(StallTimeout); // her başarılı read timer'ı sıfırlar
                int read;
                try
                {
                    read = await source.ReadAsync(buffer.AsMemory(), stallCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Timeout — kullanıcı iptali DEĞİL. Yarım dosya diskte kalır, resume ile sürer.
                    throw new IOException(
                        $"İndirme {StallTimeout.TotalSeconds:0} sn veri almadı (bağlantı asılı).");
                }
                // A zero-byte read is end of stream.
                if (read == 0)
                {
                    break;
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                total += read;

                // Flushes and reports at most once per 1 MiB (1,048,576 bytes) instead of after
                // every read of up to 256 KB.
                if (total - lastReported >= 1024 * 1024)
                {
                    await destination.FlushAsync(ct).ConfigureAwait(false);
                    lastReported = total;
                    progress?.Report(total);
                }
            }

            progress?.Report(total); // Son durum her zaman rapor edilir
        }
    }

    private static string Combine(string baseUrl, string path)
    {
        return baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
    }
}
