/*
 * Drains a local courier outbox table by posting CREATE and CANCEL commands for external courier
 * jobs to the gateway over HTTP, then writes each outcome back into courier_outbox and
 * courier_external_jobs. ExecuteAsync waits for startup readiness, resets rows left in Sending,
 * then loops: SweepAsync picks up to 50 Pending or Failed rows whose next_attempt_at has passed
 * and hands each id to ProcessOneAsync. ProcessOneAsync claims the row with a conditional UPDATE
 * before sending, so two overlapping sweeps cannot both send it. A result is success, permanent
 * failure (DeadLetter) or transient failure (Failed with capped exponential backoff until
 * max_attempts), and each database step opens its own connection.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Online;

namespace Drabeno.LocalCore.Courier;

/// <summary>
/// Kurye firması komutlarını (CREATE/CANCEL) yerel outbox'tan Hub'a gönderen arka plan worker'ı.
/// Outbox yerel veritabanında tutulur; Hub/ağ kesilince komutlar Pending/Failed kalır ve geri gelince
/// akar. Worker kendi bağlantısını açar, yerel POS'u bloke etmez.
/// </summary>
public sealed class CourierExternalWorker(
    IDbConnectionFactory factory, SqlDialect dialect, OnlineGatewayOptions hub, CourierExternalOptions options,
    IHttpClientFactory http, TimeProvider clock, DegradedModeState degraded, ILogger<CourierExternalWorker> log,
    StartupState? startup = null) : BackgroundService
{
    /// <summary>
    /// Every post creates its client from IHttpClientFactory under this one name.
    /// </summary>
    private const string HttpClientName = "OnlineGateway";
    private readonly IDbConnectionFactory _factory = factory;
    private readonly SqlDialect _dialect = dialect;
    private readonly OnlineGatewayOptions _hub = hub;
    private readonly CourierExternalOptions _options = options;
    private readonly IHttpClientFactory _http = http;
    private readonly TimeProvider _clock = clock;
    private readonly DegradedModeState _degraded = degraded;
    private readonly ILogger<CourierExternalWorker> _log = log;
    private readonly StartupState? _startup = startup;

    /// <summary>
    /// All three must hold: a disabled gateway, or a blank base URL or store key, makes
    /// ExecuteAsync return at once before touching the database.
    /// </summary>
    private bool Configured => _hub.Enabled && !string.IsNullOrWhiteSpace(_hub.BaseUrl) && !string.IsNullOrWhiteSpace(_hub.StoreKey);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!Configured) return; // Hub yapılandırılmamışsa sessizce biter
        // When the readiness wait returns false, the worker ends without recovery or any sweep.
        if (!await StartupReadiness.WaitAsync(_startup, _degraded, _log, "courier external", stoppingToken)) return;

        // Recovery runs once, before the loop. If it fails, the loop still starts, but rows left
        // in Sending are not picked up, because sweeps select only Pending and Failed.
        try { await RecoverInterruptedAsync(stoppingToken); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "Kurye firması outbox açılış kurtarması başarısız.");
        }

        // A PollSeconds of zero or below is clamped to one second.
        var interval = TimeSpan.FromSeconds(Math.Max(1, _options.PollSeconds));
        while (!stoppingToken.IsCancellationRequested)
        {
            // The filter swallows everything except a cancellation caused by stoppingToken, so an
            // OperationCanceledException from another source is logged and the loop continues.
            try
            {
                // In degraded mode the sweep is skipped but polling continues, so sending resumes
                // on the first tick after the flag clears.
                if (!_degraded.IsDegraded) await SweepAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                // Hub/ağ kesikliği yerel POS'u etkilemez; tarama sürer, outbox komutları saklar.
                _log.LogWarning("Kurye firması outbox taraması başarısız (yerel POS etkilenmez): {Message}", ex.Message);
            }
            // Cancelling the delay is the normal shutdown path; break ends the loop instead of
            // letting the exception escape.
            try { await Task.Delay(interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Açılışta, uygulama çökmüşse gönderim ortasında kalmış ("Sending") komutları tekrar "Pending"e çevirir.
    /// </summary>
    public async Task RecoverInterruptedAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Only the status is reset: attempt_count keeps the increment from the interrupted claim,
        // so that attempt still counts toward max_attempts. It resets every Sending row, so it
        // belongs before this process sweeps.
        await conn.ExecuteAsync(new CommandDefinition("UPDATE courier_outbox SET status='Pending' WHERE status='Sending'", cancellationToken: ct));
    }

    /// <summary>Bekleyen/başarısız komutları tarar; planlanmış zamanı gelmiş olanları gönderir.</summary>
    public async Task<int> SweepAsync(CancellationToken ct)
    {
        List<DueRow> rows;
        using (var conn = _factory.Create())
        {
            conn.Open();
            // Oldest rows first, with id breaking ties. The due-time check happens in C#
            // afterwards, so rows that are not yet due still use up slots among the 50.
            var due = await conn.QueryAsync<DueRow>(new CommandDefinition(
                "SELECT id AS Id, " + _dialect.TimestampAsText("next_attempt_at") + " AS NextAttemptAt FROM courier_outbox " +
                "WHERE status IN ('Pending','Failed') ORDER BY created_at, id LIMIT 50", cancellationToken: ct));
            // The list is materialized and the connection disposed before any send; each
            // ProcessOneAsync opens its own.
            rows = due.ToList();
        }

        // One timestamp serves the whole sweep, so rows becoming due during the sweep wait for the
        // next tick.
        var now = _clock.GetUtcNow();
        var processed = 0;
        foreach (var row in rows)
        {
            // A null or unparsable next_attempt_at counts as due, and text without an offset is
            // read as UTC. Example: due 12:00:20, now 12:00:10, so the row is skipped. The
            // returned count also includes rows that another claimer took first.
            if (row.NextAttemptAt is not null
                && DateTimeOffset.TryParse(row.NextAttemptAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at)
                && at > now) continue; // henüz zamanı değil
            await ProcessOneAsync(row.Id, ct);
            processed++;
        }
        return processed;
    }

    public async Task ProcessOneAsync(string id, CancellationToken ct)
    {
        // Set only after this call moved the row to Sending, so the catch releases only a claim it
        // actually holds.
        var owned = false;
        try
        {
            using var conn = _factory.Create();
            conn.Open();

            // Atomik sahiplenme: oku-sonra-güncelle iki tarama çakışınca aynı komutu iki kez gönderir.
            // UPDATE şart koşullu + affected-rows=1 olan TEK taraf gönderir.
            var claimed = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE courier_outbox SET status='Sending', attempt_count=attempt_count+1 WHERE id=@Id AND status IN ('Pending','Failed')",
                new { Id = id }, cancellationToken: ct));
            // Zero also covers a row that is already Sending, Sent, DeadLetter or Superseded.
            if (claimed != 1) return; // başkası aldı (satır silinmişse de) — bize düşen yok
            owned = true;

            // The values are read after the claim's increment, so a first attempt sees
            // AttemptCount 1.
            var row = await conn.QuerySingleAsync<OutboxRow>(new CommandDefinition(
                "SELECT id AS Id, dispatch_id AS DispatchId, external_job_id AS ExternalJobId, command AS Command, attempt_count AS AttemptCount, max_attempts AS MaxAttempts FROM courier_outbox WHERE id=@Id", new { Id = id }, cancellationToken: ct));

            // A missing job row dead-letters the command without touching courier_external_jobs.
            var job = await CourierExternal.FindByIdAsync(conn, null, row.ExternalJobId, ct);
            if (job is null)
            {
                await MarkOutboxAsync(conn, row.Id, "DeadLetter", "Firma işi kaydı yok.", null, ct);
                return;
            }

            // Any command other than CREATE is handled as a cancel.
            if (row.Command == "CREATE")
                await SendCreateAsync(conn, row, job, ct);
            else
                await SendCancelAsync(conn, row, job, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "Kurye firması komutu işlenirken hata. id={Id}", id);
            // Cancellation is not caught here, so a row claimed during shutdown stays in Sending
            // until RecoverInterruptedAsync runs at the next start.
            if (owned) await ReleaseClaimAsync(id, ex.Message);
        }
    }

    private async Task ReleaseClaimAsync(string id, string error)
    {
        try
        {
            using var conn = _factory.Create();
            conn.Open();
            // The status='Sending' guard keeps a row that already reached Sent or DeadLetter from
            // being overwritten. Example: attempt 5 of 5 becomes DeadLetter and 3 of 5 becomes
            // Failed. next_attempt_at is left unchanged, so the row is due again as soon as that
            // time has passed.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE courier_outbox SET status=CASE WHEN attempt_count >= max_attempts THEN 'DeadLetter' ELSE 'Failed' END, last_error=@Error WHERE id=@Id AND status='Sending'",
                new { Id = id, Error = Truncate(error) }));
        }
        catch (Exception ex)
        {
            // A failed release is only logged; the row stays in Sending until the next startup
            // recovery.
            _log.LogWarning("Kurye firması komutu serbest bırakılamadı. id={Id}: {Message}", id, ex.Message);
        }
    }

    private async Task SendCreateAsync(IDbConnection conn, OutboxRow row, ExternalJobRow job, CancellationToken ct)
    {
        // A CREATE is posted only while the job is still Pending; any other job status makes the
        // command Superseded without an HTTP call.
        if (job.ExternalStatus != "Pending")
        {
            await MarkOutboxAsync(conn, row.Id, "Superseded", null, null, ct);
            return;
        }

        // Bekleyen iptal aynı işe aitse "Gönderilmeden iptal edildi" — Hub'da kayıt doğmasın.
        var coupled = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM courier_outbox WHERE external_job_id=@JobId AND command='CANCEL' AND status IN ('Pending','Failed','Sending')", new { JobId = job.Id }, cancellationToken: ct));
        // A cancel that is being sent right now (Sending) also blocks the create.
        if (coupled > 0)
        {
            await MarkOutboxAsync(conn, row.Id, "Superseded", "Gönderilmeden iptal edildi.", null, ct);
            return;
        }

        // A request that cannot be built goes straight to DeadLetter, and the job becomes
        // SendFailed.
        var build = await CourierExternalRequestBuilder.BuildAsync(conn, _dialect, job, job.Id, ct);
        if (build.Body is null)
        {
            await FailPermanentlyAsync(conn, row, job, build.Error ?? "İstek oluşturulamadı.", ct);
            return;
        }

        // Network errors and timeouts come back as status 0, which HandleFailureAsync treats as
        // transient.
        var (status, responseBody, error) = await PostAsync("/api/store/courier-jobs", build.Body, ct);
        if (status is 200 or 201)
        {
            string? hubJobId = null;
            // Defaults used when the response omits them: revision 1, and no collection tracking.
            long revision = 1;
            var collectionTracked = false;
            try
            {
                // A null body is parsed as an empty object. Tracking is on only when
                // job.payment.collectedReportRequired is the JSON literal true.
                using var doc = JsonDocument.Parse(responseBody ?? "{}");
                hubJobId = doc.RootElement.TryGetProperty("jobId", out var id) ? id.GetString() : null;
                if (doc.RootElement.TryGetProperty("revision", out var rev) && rev.TryGetInt64(out var r)) revision = r;
                collectionTracked = doc.RootElement.TryGetProperty("job", out var j)
                    && j.TryGetProperty("payment", out var p)
                    && p.TryGetProperty("collectedReportRequired", out var flag)
                    && flag.ValueKind == JsonValueKind.True;
            }
            catch (JsonException) { /* yanıt gövdesi beklenmedik: jobId yoksa aşağıda başarısız sayılır */ }

            // A 2xx response without jobId is handled like a transient failure and uses up an
            // attempt.
            if (string.IsNullOrWhiteSpace(hubJobId))
            {
                await FailTransientAsync(conn, row, job, "Hub yanıtında jobId yok.", ct);
                return;
            }

            var now = _clock.GetUtcNow();
            // The job update, optional collection tracking and the Sent mark commit together. An
            // exception before Commit leaves nothing applied, and ProcessOneAsync's catch releases
            // the claim.
            using (var tx = conn.BeginTransaction())
            {
                // external_status moves only from Pending to Requested, and last_revision never
                // goes down. Example: stored 3 and response 2 leaves 3.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE courier_external_jobs\r\n   SET hub_job_id=@HubJobId, external_status=CASE WHEN external_status='Pending' THEN 'Requested' ELSE external_status END,\r\n       last_revision=CASE WHEN last_revision < @Revision THEN @Revision ELSE last_revision END, last_error=NULL, updated_at=@Now\r\n WHERE id=@Id",
                    new { Id = job.Id, HubJobId = hubJobId, Revision = revision, Now = now }, tx, cancellationToken: ct));
                if (collectionTracked)
                    await CourierExternal.EnableCollectionTrackingAsync(conn, tx, _dialect, job, _options.TerminalId, now, ct);
                await MarkOutboxAsync(conn, row.Id, "Sent", null, now, ct, tx);
                tx.Commit();
            }
            _log.LogInformation("Kurye firması işi Hub'a iletildi: dispatch={Dispatch} firma={Company} hubJob={HubJob} defterli={Tracked}",
                job.DispatchId, job.CompanyCode, hubJobId, collectionTracked);
            return;
        }

        await HandleFailureAsync(conn, row, job, status, error, ct);
    }

    /// <summary>
    /// What happens depends on the status of the job's CREATE row. A CREATE that is in flight
    /// defers the cancel. A CREATE that never reached the gateway closes the cancel locally.
    /// Otherwise the gateway is asked to cancel by HubJobId.
    /// </summary>
    private async Task SendCancelAsync(IDbConnection conn, OutboxRow row, ExternalJobRow job, CancellationToken ct)
    {
        // Bu iş hiç Hub'a ulaşmamış olabilir: ya bekleyen CREATE geri çekilir, ya da Hub kaydı doğmadıysa
        // iptal gönderilmeden kapanır (Hub bilmediği işi iptal edemez).
        var createStatus = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT status FROM courier_outbox WHERE external_job_id=@JobId AND command='CREATE'", new { JobId = job.Id }, cancellationToken: ct));

        // The scalar is the first CREATE row's status, or null when the job has no CREATE row.
        switch (createStatus)
        {
            // Decrementing attempt_count undoes the claim's increment, and next_attempt_at three
            // seconds ahead makes SweepAsync skip the row until then.
            case "Sending":
                // CREATE gönderimin ortasında: iptal kısa süre sonra yeniden denenir, bu tur deneme sayılmaz.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE courier_outbox SET status='Pending', attempt_count=attempt_count-1, next_attempt_at=@Next WHERE id=@Id",
                    new { Id = row.Id, Next = _clock.GetUtcNow().AddSeconds(3) }, cancellationToken: ct));
                return;
            // CREATE Hub'a ulaşmamışsa iptal gönderilmeden kapanır; bekleyen CREATE da geri çekilir.
            case "Pending" or "Failed" or "DeadLetter" or "Superseded" or null:
                // The withdrawal leaves a Sending or Sent CREATE untouched. The job becomes
                // Cancelled only from Pending or SendFailed. A Sent CREATE does not match any case
                // here and falls through to the gateway call.
                var now = _clock.GetUtcNow();
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE courier_outbox SET status='Superseded' WHERE external_job_id=@JobId AND command='CREATE' AND status IN ('Pending','Failed','Superseded')",
                    new { JobId = job.Id }, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE courier_external_jobs SET external_status=CASE WHEN external_status IN ('Pending','SendFailed') THEN 'Cancelled' ELSE external_status END, updated_at=@Now WHERE id=@Id",
                    new { Id = job.Id, Now = now }, cancellationToken: ct));
                await MarkOutboxAsync(conn, row.Id, "Superseded", "Firma işi hiç gönderilmedi.", now, ct);
                return;
        }

        // The CREATE was sent but no gateway id was stored, so the cancel cannot be addressed and
        // is dead-lettered.
        if (string.IsNullOrWhiteSpace(job.HubJobId))
        {
            await MarkOutboxAsync(conn, row.Id, "DeadLetter", "Hub iş kimliği yok.", null, ct);
            return;
        }

        var cancel = new { reasonCode = "POS_CANCELLED" };
        // The id is URL-escaped because it forms a path segment.
        var (status, _, error) = await PostAsync("/api/store/courier-jobs/" + Uri.EscapeDataString(job.HubJobId) + "/cancel", cancel, ct);
        // 404: Hub bu işi bilmiyor (hiç gitmemiş) — POS tarafı için iptal sayılır.
        // 409: Hub terminal — POS için başarı.
        if (status is 200 or 404 or 409)
        {
            var now = _clock.GetUtcNow();
            await conn.ExecuteAsync(new CommandDefinition(
                // Terminal statüdeki (Delivered/Failed/Rejected) iş olduğu gibi kalır; 'Cancelled' yazmak yanlış bilgi olurdu.
                "UPDATE courier_external_jobs SET external_status=CASE WHEN external_status IN ('Delivered','Failed','Rejected') THEN external_status ELSE 'Cancelled' END, updated_at=@Now WHERE id=@Id",
                new { Id = job.Id, Now = now }, cancellationToken: ct));
            // A 404 or 409 still marks the row Sent, with "Hub 404" or "Hub 409" kept in
            // last_error.
            await MarkOutboxAsync(conn, row.Id, "Sent", status == 200 ? null : "Hub " + status, now, ct);
            return;
        }

        await HandleFailureAsync(conn, row, job, status, error, ct);
    }

    /// <summary>
    /// Returns the status, the body and an error text. Network errors and HttpClient timeouts
    /// become status 0. The timeout case is told apart from caller cancellation by checking ct, and
    /// caller cancellation propagates.
    /// </summary>
    private async Task<(int Status, string? Body, string? Error)> PostAsync(string path, object payload, CancellationToken ct)
    {
        try
        {
            var client = _http.CreateClient(HttpClientName);
            using var request = new HttpRequestMessage(HttpMethod.Post, _hub.BaseUrl.TrimEnd('/') + path);
            request.Content = new StringContent(JsonSerializer.Serialize(payload, Json), System.Text.Encoding.UTF8, "application/json");
            request.Headers.Add("X-Store-Key", _hub.StoreKey);

            using var response = await client.SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (response.IsSuccessStatusCode)
                return (((int)response.StatusCode), body, null);

            // Only the first 300 characters are passed to ExtractCode; the full body is still
            // returned.
            var compact = body.Length <= 300 ? body : body[..300];
            return ((int)response.StatusCode, body, $"Hub {(int)response.StatusCode}: {ExtractCode(compact)}");
        }
        catch (HttpRequestException ex)
        {
            return (0, null, $"Hub'a ulaşılamadı: {ex.Message}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return (0, null, "Hub zaman aşımı.");
        }
    }

    /// <summary>Hub'ın hata kabuğundan kodu çeker; kod yoksa gövdenin en çok ilk 120 karakterini döndürür.</summary>
    private static string ExtractCode(string body)
    {
        try
        {
            // Reads error.code when it is a JSON string. A body that is not JSON, or has no such
            // code, falls back to the truncated text.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err) && err.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.String) return code.GetString()!;
        }
        catch (JsonException) { }
        return body.Length <= 120 ? body : body[..120];
    }

    private async Task HandleFailureAsync(IDbConnection conn, OutboxRow row, ExternalJobRow job, int status, string? error, CancellationToken ct)
    {
        // 4xx sözleşme hatası: tekrarlamanın anlamı yok (validasyon, kapsam, geçersiz kanal).
        var permanent = status is >= 400 and < 500 && status is not 408 and not 429;
        // 408 and 429 are retried like 5xx. Example: 422 becomes DeadLetter, while 429, 503 and 0
        // are rescheduled.
        if (permanent)
            await FailPermanentlyAsync(conn, row, job, error ?? "Hub " + status, ct);
        else
            await FailTransientAsync(conn, row, job, error ?? "Hub geçici hata.", ct);
    }

    private async Task FailPermanentlyAsync(IDbConnection conn, OutboxRow row, ExternalJobRow job, string error, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // The job becomes SendFailed only for CREATE, and only if it is still Pending; a failed
        // cancel leaves the job status unchanged.
        await MarkOutboxAsync(conn, row.Id, "DeadLetter", error, null, ct);
        if (row.Command == "CREATE")
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE courier_external_jobs SET external_status='SendFailed', last_error=@Error, updated_at=@Now WHERE id=@Id AND external_status='Pending'",
                new { Id = job.Id, Error = Truncate(error), Now = now }, cancellationToken: ct));
        }
        _log.LogWarning("Kurye firması komutu DeadLetter: {Command} dispatch={Dispatch} {Error}", row.Command, job.DispatchId, error);
    }

    private async Task FailTransientAsync(IDbConnection conn, OutboxRow row, ExternalJobRow job, string error, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // AttemptCount already includes the current attempt, so with max 5 the fifth transient
        // failure dead-letters the row with a suffix on the error.
        if (row.AttemptCount >= row.MaxAttempts)
        {
            await FailPermanentlyAsync(conn, row, job, error + " (deneme sınırı)", ct);
            return;
        }

        // Üstel geri çekilme, tavanlı (5 s, 10 s, 20 s … en çok 10 dk) — hub kapalıyken tarama sürekli
        // dener ama her turun Hub'ı dövmesini önler; geri gelince kaldığı yerden akar.
        var delay = TimeSpan.FromSeconds(Math.Min(5.0 * Math.Pow(2.0, Math.Max(0, row.AttemptCount - 1)), 600));
        // Worked cap: attempt 8 gives 5·2^7 = 640 s, which is capped to 600 s.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE courier_outbox SET status='Failed', last_error=@Error, next_attempt_at=@Next WHERE id=@Id",
            new { Id = row.Id, Error = Truncate(error), Next = now + delay }, cancellationToken: ct));
        // The job row gets the latest error for display, but its external_status does not change.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE courier_external_jobs SET last_error=@Error, updated_at=@Now WHERE id=@Id",
            new { Id = job.Id, Error = Truncate(error), Now = now }, cancellationToken: ct));
    }

    private static async Task MarkOutboxAsync(IDbConnection conn, string id, string status, string? error, DateTimeOffset? sentAt, CancellationToken ct, IDbTransaction? tx = null)
    {
        // COALESCE keeps an existing sent_at when null is passed. last_error is always
        // overwritten, so passing null clears it.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE courier_outbox SET status=@Status, last_error=@Error, sent_at=COALESCE(@SentAt, sent_at) WHERE id=@Id",
            new { Id = id, Status = status, Error = error is null ? null : Truncate(error), SentAt = sentAt }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Every stored error text is capped at 500 characters.
    /// </summary>
    private static string Truncate(string s) => s.Length <= 500 ? s : s[..500];

    /// <summary>
    /// The Web defaults serialize property names in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// NextAttemptAt arrives as text from TimestampAsText and is parsed in SweepAsync.
    /// </summary>
    private sealed record DueRow(string Id, string? NextAttemptAt);

    /// <summary>
    /// The SELECT aliases match these positional parameters so that Dapper can map the columns.
    /// </summary>
    private sealed record OutboxRow(string Id, string DispatchId, string ExternalJobId, string Command, long AttemptCount, long MaxAttempts);
}
