/*
 * Sends redacted, gzip-compressed slices of local log files to a central server, authenticating
 * with the stored device token, one pass per call. RunPassAsync checks the base URL and credential
 * and logs an identity line at most once per local day. It then scans candidate files and uploads
 * each through UploadFileAsync against one shared raw-byte budget, and spends whatever budget is
 * left on pending full-log requests before pruning the persisted state. Per-file progress lives in
 * LogUploadStateStore and is reached through UploadTarget load and save delegates, so one upload
 * step can write either an automatic file entry or a request's own file entry.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Diagnostics.LogUpload;

/// <summary>
/// Device-token olan kasada (<see cref="DeviceCredential"/>) saha loglarını
/// sorgusuz gönderir; otomatik tur ve admin komutuyla açılan tam log talepleri
/// aynı geçişte üstlenilir. Kendi arka plan süreci yoktur.
/// </summary>
public sealed partial class DeviceLogUploader
{
    /// <summary>
    /// Name under which the HttpClient is created from the factory, so handlers and timeouts come
    /// from that registration.
    /// </summary>
    public const string HttpClientName = "DrabenoDeviceLogUpload";
    public const string SegmentsPath = "/api/v1/device/logs/segments";
    public const string RequestsPath = "/api/v1/device/logs/requests";

    /// <summary>Geçiş başına ham bayt tavanı; aşılırsa kalanlar sonraki tura gider.</summary>
    internal const long MaxRawBytesPerPass = 16L * 1024 * 1024;
    /// <summary>
    /// Largest window TailStartAsync reads when looking for the first full line of a file's tail.
    /// </summary>
    private const int MinRawBytes = 64 * 1024;
    private const int MaxOffsetCorrectionsPerFile = 3;
    internal const int RequestProbeBytes = 64 * 1024;
    /// <summary>
    /// A request entry that the directive no longer lists is pruned once it is reported or once
    /// this long has passed since it was received.
    /// </summary>
    private static readonly TimeSpan RequestStateRetention = TimeSpan.FromDays(7);

    private readonly IHttpClientFactory _http;
    private readonly IDeviceCredentialStore _credentials;
    private readonly IAppDataPaths _paths;
    private readonly LogUploadStateStore _state;
    private readonly LogUploadDirectiveHolder _directive;
    private readonly Microsoft.Extensions.Hosting.IHostEnvironment _environment;
    private readonly TimeProvider _time;
    private readonly Microsoft.Extensions.Logging.ILogger<DeviceLogUploader> _logger;
    /// <summary>
    /// Read once in the constructor from the license provider options, so a later configuration
    /// change is not seen by this instance.
    /// </summary>
    private readonly string _baseUrl;

    public DeviceLogUploader(
        IHttpClientFactory http,
        IDeviceCredentialStore credentials,
        IAppDataPaths paths,
        LogUploadStateStore state,
        LogUploadDirectiveHolder directive,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        Microsoft.Extensions.Hosting.IHostEnvironment environment,
        TimeProvider time,
        Microsoft.Extensions.Logging.ILogger<DeviceLogUploader> logger)
    {
        _http = http;
        _credentials = credentials;
        _paths = paths;
        _state = state;
        _directive = directive;
        _environment = environment;
        _time = time;
        _logger = logger;
        _baseUrl = HttpLicenseProviderOptions.FromConfiguration(configuration).BaseUrl;
    }

    /// <summary>
    /// Bir otomatik turu koşar. Kasa kayıtlı değilse ya da merkez adresi geçersizse
    /// <c>NotReady</c> sonucuyla dönülür ve gönderim zorlanmaz.
    /// </summary>
    public async Task<LogUploadPassResult> RunPassAsync(LogUploadDirective directive, CancellationToken ct)
    {
        // TryGetBaseUri also fails for a non-https address outside Development; both early exits
        // return zero segments and zero bytes.
        if (!TryGetBaseUri(out var baseUri))
        {
            return new LogUploadPassResult(LogUploadPassOutcome.NotReady, 0, 0, null);
        }

        var credential = await _credentials.LoadAsync(ct).ConfigureAwait(false);
        if (credential is null)
        {
            return new LogUploadPassResult(LogUploadPassOutcome.NotReady, 0, 0, null);
        }

        var now = _time.GetUtcNow();
        var localNow = _time.GetLocalNow();
        // The local date drives the once-a-day identity line and the backfill window given to the
        // scanner, while the UTC time stamps the persisted state.
        var todayLocal = DateOnly.FromDateTime(localNow.DateTime);

        WriteIdentityLineOncePerDay(credential, todayLocal);

        var candidates = LogFileScanner.Scan(
            _paths,
            directive.Sources.ToHashSet(StringComparer.Ordinal),
            directive.BackfillDays,
            todayLocal);

        var client = _http.CreateClient(HttpClientName);
        // The budget is shared across files: each file is offered what is left. For example, if
        // the first file uses 10 MiB of the 16 MiB (16,777,216 bytes), the next file is offered 6
        // MiB.
        var budget = MaxRawBytesPerPass;
        var sent = 0;
        long sentBytes = 0;
        var outcome = LogUploadPassOutcome.Completed;
        TimeSpan? retryAfter = null;

        foreach (var file in candidates)
        {
            // Files are still waiting when the budget runs out, so the pass reports MoreRemaining
            // rather than Completed.
            if (budget <= 0)
            {
                outcome = LogUploadPassOutcome.MoreRemaining;
                break;
            }
            var result = await UploadFileAsync(
                client, baseUri, credential, file, AutoTarget(file),
                directive, budget, ct).ConfigureAwait(false);
            sent += result.Segments;
            sentBytes += result.RawBytes;
            budget -= result.RawBytes;

            // A non-null Stop ends the pass at once with that outcome and its RetryAfter; the
            // remaining files wait for a later pass.
            if (result.Stop is { } stop)
            {
                outcome = stop;
                retryAfter = result.RetryAfter;
                break;
            }
            if (result.BudgetExhausted)
            {
                outcome = LogUploadPassOutcome.MoreRemaining;
                break;
            }
        }

        // Talepler en sonda: günlük otomatik örnekleme her zaman önce gelir.
        var requests = directive.Requests ?? [];
        // Requests run only when every automatic file finished inside the budget; a stopped or
        // budget-limited pass skips them entirely.
        if (outcome == LogUploadPassOutcome.Completed && requests.Count > 0)
        {
            // The request phase gets the remaining budget, not a fresh one.
            var requestResult = await RunRequestsAsync(
                client, baseUri, credential, directive, requests, budget, ct).ConfigureAwait(false);
            sent += requestResult.Segments;
            sentBytes += requestResult.RawBytes;
            if (requestResult.Stop is { } stop)
            {
                outcome = stop;
                retryAfter = requestResult.RetryAfter;
            }
            else if (requestResult.BudgetExhausted)
            {
                outcome = LogUploadPassOutcome.MoreRemaining;
            }
        }

        // Durum dosyası büyümesin: artık taranmayan dosyaların ve saklama süresini
        // aşan talep kayıtlarının izi silinir.
        var existing = candidates.Select(c => c.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var liveRequests = requests.Select(r => r.RequestId).ToHashSet();
        _state.Update(s =>
        {
            // Keys are copied with ToList before removal because a dictionary cannot be changed
            // while it is being enumerated.
            foreach (var key in s.Files.Keys.Where(k => !existing.Contains(k)).ToList())
            {
                s.Files.Remove(key);
            }
            // An unreported request entry that is still within retention is kept even when the
            // directive stops listing it.
            foreach (var id in s.Requests
                         .Where(kv => !liveRequests.Contains(kv.Key)
                                      && (kv.Value.Reported || now - kv.Value.ReceivedAtUtc > RequestStateRetention))
                         .Select(kv => kv.Key)
                         .ToList())
            {
                s.Requests.Remove(id);
            }
            // LastPassAtUtc uses the time taken at the start of the pass, while LastSuccessAtUtc
            // reads the clock again at the end.
            s.LastPassAtUtc = now;
            s.LastOutcome = outcome.ToString();
            if (sent > 0)
            {
                s.LastSuccessAtUtc = _time.GetUtcNow();
            }
        });

        return new LogUploadPassResult(outcome, sent, sentBytes, retryAfter);
    }

    /// <summary>Otomatik günlük örnek dosyasının gönderim izi: durum defterindeki kendi kaydı.</summary>
    private UploadTarget AutoTarget(LogFileCandidate file) => new(
        RequestId: null,
        Load: () => _state.Snapshot().Files.GetValueOrDefault(file.FullPath),
        Save: st => _state.Update(s => s.Files[file.FullPath] = st));

    /// <summary>Tam log talebi dosyasının gönderim izi: talebin kendi satırındaki kaydı.</summary>
    private UploadTarget RequestTarget(Guid requestId, LogFileCandidate file) => new(
        RequestId: requestId,
        Load: () => _state.Snapshot().Requests.GetValueOrDefault(requestId)?.Files.GetValueOrDefault(file.FullPath),
        Save: st => _state.Update(s =>
        {
            // When the request entry is absent, the save is dropped; RunRequestsAsync creates the
            // entry before it uploads any file for it.
            if (s.Requests.TryGetValue(requestId, out var request))
            {
                request.Files[file.FullPath] = st;
            }
        }));

    /// <summary>
    /// Bekleyen tam log taleplerini yapar: tarih aralığındaki yerel dosyalar gönderilir,
    /// bütçe otomatik turla paylaşılır. Sunucu talebi kapattıysa talep bırakılır;
    /// bütün dosyalar tamamsa talep bildirilir.
    /// </summary>
    private async Task<FileResult> RunRequestsAsync(
        HttpClient client,
        Uri baseUri,
        DeviceCredential credential,
        LogUploadDirective directive,
        IReadOnlyList<LogUploadRequest> requests,
        long budget,
        CancellationToken ct)
    {
        var segments = 0;
        long raw = 0;

        foreach (var req in requests)
        {
            // The entry is created the first time a request is seen, and its ReceivedAtUtc is
            // fixed then, which starts the retention clock.
            _state.Update(s =>
            {
                if (!s.Requests.ContainsKey(req.RequestId))
                {
                    s.Requests[req.RequestId] = new LogUploadRequestState
                    {
                        ReceivedAtUtc = _time.GetUtcNow(),
                    };
                }
            });
            // The entry exists here because the update above adds it when absent.
            var state = _state.Snapshot().Requests[req.RequestId];
            if (state.Reported)
            {
                continue;
            }

            // A request that is Completed but not yet Reported skips uploading and goes straight
            // to the completion report, so a failed report is retried without resending files.
            if (!state.Completed)
            {
                // Only these two source names are honoured; any other requested source is dropped.
                var sources = req.Sources
                    .Where(x => x is "localcore" or "watchdog")
                    .ToHashSet(StringComparer.Ordinal);
                var files = LogFileScanner.ScanRange(_paths, sources, req.FromDate, req.ToDate);
                // FilesFound is overwritten on every scan and later decides both the report count
                // and the no-logs note.
                _state.Update(s => s.Requests[req.RequestId].FilesFound = files.Count);

                var closed = false;
                foreach (var file in files)
                {
                    // The comparison is against what the automatic phase left. With 4 MiB left and
                    // a first file using all of it, the next file returns BudgetExhausted and the
                    // request resumes on a later pass.
                    if (raw >= budget)
                    {
                        return new FileResult(segments, raw, BudgetExhausted: true);
                    }
                    var result = await UploadFileAsync(
                        client, baseUri, credential, file, RequestTarget(req.RequestId, file),
                        directive, budget - raw, ct).ConfigureAwait(false);
                    segments += result.Segments;
                    raw += result.RawBytes;
                    // RequestClosed is checked before Stop: it ends only this request's file loop,
                    // and the outer loop moves on to the next request.
                    if (result.RequestClosed)
                    {
                        closed = true;
                        break;
                    }
                    if (result.Stop is { } stop)
                    {
                        // The with-expression keeps Stop and RetryAfter but replaces the counts
                        // with the running totals over all requests handled so far.
                        return result with { Segments = segments, RawBytes = raw };
                    }
                    if (result.BudgetExhausted)
                    {
                        return new FileResult(segments, raw, BudgetExhausted: true);
                    }
                }

                // A closed request is marked both Completed and Reported, so it is never reported
                // to the server and is skipped from then on.
                if (closed)
                {
                    _logger.LogInformation(
                        "Tam log talebi {RequestId} sunucuda kapalı; gönderim bırakıldı.", req.RequestId);
                    _state.Update(s =>
                    {
                        var rs = s.Requests[req.RequestId];
                        rs.Completed = true;
                        rs.Reported = true;
                    });
                    continue;
                }

                var snap = _state.Snapshot().Requests[req.RequestId];
                // Every scanned file must have a Done entry in this request's state; otherwise the
                // saved offsets stay and the request continues next pass. With no files found, All
                // is true, so the request completes at once.
                var allDone = files.All(f => snap.Files.TryGetValue(f.FullPath, out var fs) && fs.Done);
                if (!allDone)
                {
                    continue;
                }

                _state.Update(s => s.Requests[req.RequestId].Completed = true);
            }

            var done = _state.Snapshot().Requests[req.RequestId];
            // Counts the request's file entries whose saved offset is above zero; that number is
            // sent as filesSent.
            var shortened = done.Files.Values.Count(f => f.Offset > 0);
            // With zero files found the fixed no-logs note is sent; otherwise the note stored on
            // the request state is used.
            var note = done.FilesFound == 0
                ? "Kasada bu günlerin logu yok (kasa logları 30 gün tutar)."
                : done.Note;
            var reported = await ReportCompleteAsync(
                client, baseUri, credential, req.RequestId, done.FilesFound, shortened, note, ct)
                .ConfigureAwait(false);
            // A failed report leaves Completed true and Reported false, so the next pass only
            // retries the report.
            if (reported)
            {
                _state.Update(s => s.Requests[req.RequestId].Reported = true);
            }
        }

        return new FileResult(segments, raw, BudgetExhausted: false);
    }

    /// <summary>Talebin tamamlandığını merkeze bildirir. Başarısız olursa talep sonraki turda tekrar denenir.</summary>
    private async Task<bool> ReportCompleteAsync(
        HttpClient client,
        Uri baseUri,
        DeviceCredential credential,
        Guid requestId,
        int filesFound,
        int filesSent,
        string? note,
        CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Post, new Uri(baseUri, $"{RequestsPath}/{requestId}/complete"))
            {
                Content = JsonContent.Create(new { filesFound, filesSent, note }),
            };
            // The device token is sent under the custom Device authorization scheme.
            request.Headers.Authorization = new AuthenticationHeaderValue("Device", credential.DeviceToken);
            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            // A 404 also counts as reported, so a request the server no longer knows is not
            // retried on every pass.
            if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogInformation(
                    "Tam log talebi {RequestId} tamamlandı: {Found} dosya bulundu, {Sent} gönderildi.",
                    requestId, filesFound, filesSent);
                return true;
            }
            _logger.LogWarning(
                "Tam log talebi bildirilemedi (http_status={Status}); sonraki turda yeniden denenecek.",
                (int)response.StatusCode);
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Cancellation requested by the caller propagates; a TaskCanceledException without it,
            // such as a client timeout, counts as a failed attempt.
            if (ct.IsCancellationRequested)
            {
                throw;
            }
            _logger.LogWarning(
                "Tam log talebi bildirilemedi ({Error}); sonraki turda yeniden denenecek.", ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Reads up to max bytes from offset and returns only the prefix ending at the last newline, so
    /// a half-written line stays for a later read. Example: max 100, 100 bytes read, last newline
    /// at index 79, so 80 bytes are returned. Returns null when nothing is read, when no newline is
    /// found (unless unterminated reads are allowed and the buffer filled), or on an IO or access
    /// error.
    /// </summary>
    internal static async Task<byte[]?> ReadSliceAsync(
        string path, long offset, int max, bool allowUnterminated, CancellationToken ct)
    {
        if (max <= 0)
        {
            // Bütçe tükenmiş: sıfır ya da negatif adetle okumaya girişilmez.
            return null;
        }

        try
        {
            // Sharing ReadWrite and Delete lets the writer keep appending to, or removing, the
            // file while it is being read.
            await using var fs = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 80 * 1024,
                useAsync: true);
            fs.Seek(offset, SeekOrigin.Begin);
            // The buffer is allocated at the full max size even when the file holds fewer bytes.
            var buf = new byte[max];
            var read = 0;
            // A single ReadAsync may return fewer bytes than asked, so reading repeats until the
            // buffer is full or the end of the file is reached.
            while (read < max)
            {
                var n = await fs.ReadAsync(buf.AsMemory(read, max - read), ct).ConfigureAwait(false);
                if (n == 0)
                {
                    break;
                }
                read += n;
            }
            if (read == 0)
            {
                return null;
            }

            // The backward search starts at the last byte actually read, so unused buffer bytes
            // are never examined.
            var lastNewline = Array.LastIndexOf(buf, (byte)'\n', read - 1);
            if (lastNewline < 0)
            {
                // Satır sonu yoksa ham parça yalnız izin verildiğinde ve tampon
                // tamamen dolduğunda döner.
                return allowUnterminated && read == max ? buf[..read] : null;
            }
            return buf[..(lastNewline + 1)];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Dosyanın son ham bayt sınırında kalan kuyruğunun ilk tam satırını bulur.
    /// Kuyrukta hiç yeni satır yoksa dosya sonu döner (sonraki tura bırakılır).
    /// </summary>
    private static async Task<long> TailStartAsync(
        string path, long length, int maxRaw, CancellationToken ct)
    {
        if (length <= maxRaw)
        {
            return 0;
        }
        var from = length - maxRaw;
        // Unterminated reads are allowed so that a full window without a newline still returns
        // bytes; the search then finds nothing and the file end is returned.
        var window = await ReadSliceAsync(
            path, from, (int)Math.Min(MinRawBytes, length - from), allowUnterminated: true, ct)
            .ConfigureAwait(false);
        var idx = window is null ? -1 : Array.IndexOf(window, (byte)'\n');
        return idx < 0 ? length : from + idx + 1;
    }

    /// <summary>
    /// Decodes the bytes as UTF-8, so invalid sequences become replacement characters. Each line's
    /// content goes through LogRedactor while its line ending stays untouched: "a\r\nb" becomes
    /// redact("a") + "\r\n" + redact("b"). A final line without a newline is still redacted.
    /// </summary>
    internal static string Redact(byte[] raw)
    {
        var text = Encoding.UTF8.GetString(raw);
        var sb = new StringBuilder(text.Length);
        var lineStart = 0;
        while (lineStart < text.Length)
        {
            var lineEnd = text.IndexOf('\n', lineStart);
            var end = lineEnd < 0 ? text.Length : lineEnd;
            // Satır sonundaki CR maskelenmeden aynen korunur.
            var contentEnd = end > lineStart && text[end - 1] == '\r' ? end - 1 : end;
            sb.Append(LogRedactor.Redact(text.Substring(lineStart, contentEnd - lineStart)));
            sb.Append(text, contentEnd, end - contentEnd);
            if (lineEnd >= 0)
            {
                sb.Append('\n');
            }
            // When no newline remains, end equals the text length, so this step ends the loop.
            lineStart = end + 1;
        }
        return sb.ToString();
    }

    /// <summary>
    /// The inner using disposes the gzip stream before ToArray so its trailer is written, and
    /// leaveOpen keeps the memory stream readable after that.
    /// </summary>
    internal static byte[] Compress(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        using var stream = new MemoryStream();
        using (var gzip = new System.IO.Compression.GZipStream(
                   stream, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
        {
            gzip.Write(bytes);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// The persisted IdentityLineDate limits the line to one per local day; a missing server
    /// installation id or assembly version is logged as "-".
    /// </summary>
    private void WriteIdentityLineOncePerDay(DeviceCredential credential, DateOnly todayLocal)
    {
        if (_state.Snapshot().IdentityLineDate == todayLocal)
        {
            return;
        }
        _logger.LogInformation(
            "Saha logu kimliği: kurulum={InstallationId} sunucu_kurulum={ServerInstallationId} makine={Machine} sürüm={Version}",
            credential.InstallationId,
            credential.ServerInstallationId ?? "-",
            Environment.MachineName,
            typeof(DeviceLogUploader).Assembly.GetName().Version?.ToString() ?? "-");
        _state.Update(s => s.IdentityLineDate = todayLocal);
    }

    /// <summary>
    /// On the non-https branch the parsed Uri is still assigned to baseUri even though the method
    /// returns false.
    /// </summary>
    private bool TryGetBaseUri(out Uri? baseUri)
    {
        baseUri = null;
        if (string.IsNullOrWhiteSpace(_baseUrl) || !Uri.TryCreate(_baseUrl, UriKind.Absolute, out baseUri))
        {
            return false;
        }
        return string.Equals(baseUri.Scheme, "https", StringComparison.OrdinalIgnoreCase)
               || _environment.IsDevelopment();
    }

    /// <summary>
    /// Malformed JSON or an unsupported content type yields null instead of an exception; other
    /// failures propagate to the caller.
    /// </summary>
    private static async Task<ErrorBody?> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<ErrorBody>(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Same handling as ReadErrorAsync, applied to a success reply.
    /// </summary>
    private static async Task<OkBody?> ReadOkAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<OkBody>(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Stop carries the outcome that ends the pass, and RequestClosed marks a request that the
    /// server reported as closed.
    /// </summary>
    private sealed record FileResult(
        int Segments,
        long RawBytes,
        bool BudgetExhausted,
        LogUploadPassOutcome? Stop = null,
        TimeSpan? RetryAfter = null,
        bool RequestClosed = false);

    /// <summary>
    /// Gönderimin hedefi. Otomatik günlük örnek dosyası için iz kendi durum defterindedir
    /// (<see cref="RequestId"/> null); tam log talebinde iz talebin kendi satırındadır.
    /// </summary>
    private sealed record UploadTarget(
        Guid? RequestId,
        Func<LogUploadFileState?> Load,
        Action<LogUploadFileState> Save);

    /// <summary>
    /// Fields read from a success reply: endOffset and duplicate.
    /// </summary>
    private sealed record OkBody(
        [property: JsonPropertyName("endOffset")] long? EndOffset,
        [property: JsonPropertyName("duplicate")] bool Duplicate);

    /// <summary>
    /// Fields read from an error reply: code, expectedOffset and retryAfterSeconds.
    /// </summary>
    private sealed record ErrorBody(
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("expectedOffset")] long? ExpectedOffset,
        [property: JsonPropertyName("retryAfterSeconds")] int? RetryAfterSeconds);
}
