/*
 * Uploads one log file in redacted, gzip-compressed slices and resumes from an offset kept in a
 * per-target state record, which is saved after every change. Each pass loads the state, clamps
 * the slice size, then sends slices until the file ends or the byte budget runs out. Every
 * non-success status becomes a FileResult that tells the caller whether to stop, pause for quota,
 * disable uploading or retry later. The server's acknowledged end offset drives progress. The
 * reset, bad-request and size-override fields in the state carry over to later passes.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using Drabeno.LocalCore.Licensing;

namespace Drabeno.LocalCore.Diagnostics.LogUpload;

public sealed partial class DeviceLogUploader
{
    /// <summary>
    /// Tek dosyayı kaldığı yerden dilim dilim gönderir. Her dilim yalnız tam satırlardan oluşur,
    /// maskelenir ve gzip'lenir; sunucunun onayladığı bitiş ofseti durum defterine yazılır.
    /// Ofset uyuşmazlığında sunucunun beklediği ofsete geçilir (dosya başına en fazla
    /// <see cref="MaxOffsetCorrectionsPerFile"/> kez); 400'de dilim boyu yarıya indirilir.
    /// </summary>
    private async Task<FileResult> UploadFileAsync(
        HttpClient client,
        Uri baseUri,
        DeviceCredential credential,
        LogFileCandidate file,
        UploadTarget target,
        LogUploadDirective directive,
        long budget,
        CancellationToken ct)
    {
        // A null state means this target has never been seen before. isNew later decides whether
        // sending starts from the tail.
        var state = target.Load();
        var isNew = state is null;
        state ??= new LogUploadFileState();
        // Finished files are skipped without touching the disk.
        if (state.Done)
        {
            return new FileResult(0, 0, BudgetExhausted: false);
        }

        long length;
        try
        {
            // A missing or unreadable file counts as nothing sent rather than as an error, and its
            // state is not saved.
            var info = new FileInfo(file.FullPath);
            if (!info.Exists)
            {
                return new FileResult(0, 0, BudgetExhausted: false);
            }
            length = info.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new FileResult(0, 0, BudgetExhausted: false);
        }

        // An earlier 400 may have stored a smaller override, but the directive ceiling still caps
        // it. Example: an override of 16384 with a directive of 65536 gives 16384, and an override
        // of 0 gives 65536.
        var maxRaw = state.MaxRawOverride > 0
            ? Math.Min(state.MaxRawOverride, directive.MaxSegmentRawBytes)
            : directive.MaxSegmentRawBytes;

        // Dosya kısaldıysa (döndürüldü/kırpıldı) baştan gönderilir ve sunucuya sıfırlama bildirilir.
        if (length < state.Offset)
        {
            state.Offset = 0;
            state.ResetPending = true;
        }
        // İlk kez görülen otomatik dosyada yalnız son dilim kadar kuyruk gönderilir.
        if (isNew && target.RequestId is null)
        {
            // Only automatic uploads (no request id) skip the file's history. Request-driven files
            // start from offset 0.
            state.Offset = await TailStartAsync(file.FullPath, length, maxRaw, ct).ConfigureAwait(false);
        }

        var segments = 0;
        long raw = 0;
        var corrections = 0;
        while (state.Offset < length)
        {
            // The budget counts raw bytes sent for this file in this call. Example: a budget of
            // 100000 with raw at 90000 leaves 10000, so a 65536 slice limit drops to 10000.
            var left = budget - raw;
            if (left <= 0)
            {
                target.Save(state);
                return new FileResult(segments, raw, BudgetExhausted: true);
            }

            var max = (int)Math.Min(maxRaw, left);
            // Talep dosyasının ilk dilimi küçük bir yoklamadır: kapalı talep için büyük gönderim yapılmaz.
            if (target.RequestId is not null && state.LastSentAtUtc is null)
            {
                max = Math.Min(max, RequestProbeBytes);
            }
            var slice = await ReadSliceAsync(file.FullPath, state.Offset, max, allowUnterminated: true, ct)
                .ConfigureAwait(false);
            // A null slice ends the loop, and the completion check below still runs with the
            // current offset.
            if (slice is null)
            {
                break;
            }

            HttpResponseMessage response;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, SegmentsPath))
                {
                    Content = new ByteArrayContent(Compress(Redact(slice))),
                };
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
                request.Headers.Authorization = new AuthenticationHeaderValue("Device", credential.DeviceToken);
                request.Headers.Add("X-Log-Source", file.Source);
                request.Headers.Add("X-Log-File", file.FileName);
                request.Headers.Add("X-Log-Date", file.LogDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                request.Headers.Add("X-Log-Offset", state.Offset.ToString(CultureInfo.InvariantCulture));
                request.Headers.Add("X-Log-Raw-Length", slice.Length.ToString(CultureInfo.InvariantCulture));
                if (state.ResetPending)
                {
                    request.Headers.Add("X-Log-Reset", "1");
                }
                if (target.RequestId is { } requestId)
                {
                    request.Headers.Add("X-Log-Request-Id", requestId.ToString());
                }
                response = await client.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                // Caller cancellation is rethrown. Other network failures and timeouts keep the
                // progress made and report a transient stop.
                if (ct.IsCancellationRequested)
                {
                    throw;
                }
                target.Save(state);
                return new FileResult(segments, raw, BudgetExhausted: false, Stop: LogUploadPassOutcome.Transient);
            }

            using (response)
            {
                if (response.IsSuccessStatusCode)
                {
                    var ok = await ReadOkAsync(response, ct).ConfigureAwait(false);
                    // The server's end offset is used only if it does not move backwards;
                    // otherwise the local slice length is added. Example: offset 1000, a 500-byte
                    // slice and no end in the reply give 1500.
                    state.Offset = ok?.EndOffset is { } end && end >= state.Offset ? end : state.Offset + slice.Length;
                    state.ResetPending = false;
                    state.ConsecutiveBadRequests = 0;
                    // Setting LastSentAtUtc also lifts the small probe limit for request files.
                    state.LastSentAtUtc = _time.GetUtcNow();
                    target.Save(state);
                    segments++;
                    raw += slice.Length;
                    continue;
                }

                var error = await ReadErrorAsync(response, ct).ConfigureAwait(false);
                switch (response.StatusCode)
                {
                    case HttpStatusCode.Conflict when error?.ExpectedOffset is { } expected:
                        // corrections is local to this call, so the limit starts again on every
                        // pass.
                        if (++corrections > MaxOffsetCorrectionsPerFile)
                        {
                            _logger.LogWarning("Log dosyası {File} için ofset düzeltme sınırı aşıldı; sonraki tura bırakıldı.", file.FileName);
                            target.Save(state);
                            return new FileResult(segments, raw, BudgetExhausted: false);
                        }
                        // Sunucunun beklediği ofset dosyada yoksa dosya baştan gönderilir.
                        if (expected < 0 || expected > length)
                        {
                            state.Offset = 0;
                            state.ResetPending = true;
                        }
                        else
                        {
                            state.Offset = expected;
                        }
                        target.Save(state);
                        continue;
                    case HttpStatusCode.TooManyRequests:
                        target.Save(state);
                        // A retry delay in the error body takes precedence over the Retry-After
                        // header. Both may be absent, which leaves wait null.
                        var wait = error?.RetryAfterSeconds is { } seconds
                            ? TimeSpan.FromSeconds(seconds)
                            : response.Headers.RetryAfter?.Delta;
                        return new FileResult(segments, raw, BudgetExhausted: false, Stop: LogUploadPassOutcome.QuotaPaused, RetryAfter: wait);
                    case HttpStatusCode.Gone:
                        target.Save(state);
                        return new FileResult(segments, raw, BudgetExhausted: false, RequestClosed: true);
                    case HttpStatusCode.BadRequest:
                        state.ConsecutiveBadRequests++;
                        // Halves the smaller of the current limit and the rejected slice, never
                        // going below MinRawBytes. Example: a limit of 65536 and a 40000-byte
                        // slice give 20000. The override is saved and caps later passes.
                        state.MaxRawOverride = Math.Max(MinRawBytes, Math.Min(maxRaw, slice.Length) / 2);
                        target.Save(state);
                        _logger.LogWarning("Log dilimi reddedildi (400, {Code}); dilim boyu {Max} bayta indirildi.",
                            error?.Code ?? "-", state.MaxRawOverride);
                        return new FileResult(segments, raw, BudgetExhausted: false);
                    case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                        target.Save(state);
                        // An authorization failure turns uploading off for every file until the
                        // next heartbeat, not only for this one.
                        _directive.DisableUntilNextHeartbeat(_time.GetUtcNow());
                        return new FileResult(segments, raw, BudgetExhausted: false, Stop: LogUploadPassOutcome.Disabled);
                    default:
                        target.Save(state);
                        return new FileResult(segments, raw, BudgetExhausted: false, Stop: LogUploadPassOutcome.Transient);
                }
            }
        }

        // Sona ulaşıldı: talep dosyası ve geçmiş günün tarihli dosyası tamamlanmış sayılır; bugünün
        // ve tarihsiz dosyalar büyümeye devam eder.
        var today = DateOnly.FromDateTime(_time.GetLocalNow().DateTime);
        // A file is marked done only when it has been read to the end and is either request-driven
        // or dated before today's local date.
        if (state.Offset >= length && (target.RequestId is not null || (file.Dated && file.LogDate < today)))
        {
            state.Done = true;
        }
        target.Save(state);
        return new FileResult(segments, raw, BudgetExhausted: false);
    }
}
