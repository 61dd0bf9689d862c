/*
 * Registers the HTTP endpoints that manage price-label scale devices and drive their sync. Every
 * route requires the product.manage policy, and every handler scopes its repository calls by the
 * tenant taken from AuthenticatedScope.From(user). Create and update handlers validate the raw
 * request, normalize it, write it, and then read the row back. Test, health and setup handlers
 * load the stored row, turn it into a provider target with ToTarget, and call the provider that
 * PriceLabelScaleProviderFactory builds for the row's vendor. Sync handlers create or reset jobs
 * in storage first and only then write job ids to ScaleSyncQueueSignal's writer, so each signalled
 * id refers to a job that already exists.
 */
using System.Net;
using System.Security.Claims;
using Drabeno.DeviceSdk.PriceLabelScale;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Scale.PriceLabel;

/// <summary>
/// Yerel etiketli terazi (Rongta tabanlı) uçları.
/// </summary>
public static class PriceLabelScaleEndpointRouteBuilderExtensions
{
    /// <summary>
    /// File name searched for inside a folder given as the installation path; it also appears in
    /// the setup-issue messages.
    /// </summary>
    private const string BilkurExeName = "BilkurTerazi.exe";
    /// <summary>
    /// Name of the sibling folder that ResolveBilkurPaths picks as the data folder when the request
    /// leaves the data folder blank.
    /// </summary>
    private const string BilkurDataDirName = "txt";

    /// <summary>
    /// Maps every route onto the given builder and returns that same builder so calls can be
    /// chained; all routes share the product.manage authorization policy.
    /// </summary>
    public static IEndpointRouteBuilder MapPriceLabelScaleEndpoints(this IEndpointRouteBuilder app)
    {
        // The literal segment "feature" outranks the {id} parameter in ASP.NET Core routing, so
        // this path reaches FeatureAsync instead of GetAsync with id "feature".
        app.MapGet("/scale-devices/feature", FeatureAsync).RequireAuthorization("product.manage");
        app.MapGet("/scale-devices", ListAsync).RequireAuthorization("product.manage");
        app.MapGet("/scale-devices/{id}", GetAsync).RequireAuthorization("product.manage");
        app.MapPost("/scale-devices", CreateAsync).RequireAuthorization("product.manage");
        app.MapPut("/scale-devices/{id}", UpdateAsync).RequireAuthorization("product.manage");
        app.MapDelete("/scale-devices/{id}", DeleteAsync).RequireAuthorization("product.manage");
        app.MapPost("/scale-devices/{id}/test", TestAsync).RequireAuthorization("product.manage");
        app.MapGet("/scale-devices/{id}/health", HealthAsync).RequireAuthorization("product.manage");
        app.MapGet("/scale-devices/{id}/history", HistoryAsync).RequireAuthorization("product.manage");
        // The /sync route is served by FlushAsync, which enqueues a refresh and signals due jobs;
        // /full-sync instead creates a single full-sync job.
        app.MapPost("/scale-devices/{id}/sync", FlushAsync).RequireAuthorization("product.manage");
        app.MapPost("/scale-devices/{id}/full-sync", FullSyncAsync).RequireAuthorization("product.manage");
        app.MapPost("/scale-devices/{id}/retry-failed", RetryFailedAsync).RequireAuthorization("product.manage");
        app.MapPost("/scale-devices/{id}/bilkur-setup", BilkurSetupAsync).RequireAuthorization("product.manage");
        app.MapPost("/scale-devices/{id}/bulk-assign", BulkAssignAsync).RequireAuthorization("product.manage");

        // These assignment routes are keyed by product rather than by scale: they list or replace
        // which scales carry one product.
        app.MapGet("/scale-devices/products/{productId}/assignments", GetAssignmentsAsync)
           .RequireAuthorization("product.manage");
        app.MapPut("/scale-devices/products/{productId}/assignments", SetAssignmentsAsync)
           .RequireAuthorization("product.manage");
        return app;
    }

    // ------------------------------------------------------------------ Özellik

    private static async Task<IResult> FeatureAsync(
        ClaimsPrincipal user, IConfiguration config, ScaleDeviceRepository devices, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // A missing configuration key reads as false.
        var enabled = config.GetValue<bool>("Scale:PriceLabel:Enabled", false);
        var all = await devices.ListAsync(scope.TenantId, ct);
        // The feature is reported as enabled when the config flag is on or when the tenant already
        // has at least one device. Example: flag false with 2 devices gives enabled true,
        // configEnabled false, deviceCount 2.
        return Results.Ok(new { enabled = enabled || all.Count > 0, configEnabled = enabled, deviceCount = all.Count });
    }

    private static async Task<IResult> ListAsync(
        ClaimsPrincipal user, ScaleDeviceRepository devices, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var items = await devices.ListAsync(scope.TenantId, ct);
        // Each item passes through ToResponse, so list items and single-device responses share the
        // same shape.
        return Results.Ok(new { items = items.Select(ToResponse) });
    }

    private static async Task<IResult> GetAsync(
        string id, ClaimsPrincipal user, ScaleDeviceRepository devices, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var row = await devices.GetAsync(scope.TenantId, id, ct);
        // This path passes zero for the pending, failed and assigned-product counts instead of
        // reading them.
        return row is null ? NotFound() : Results.Ok(ToResponse(new ScaleDeviceDto(row, 0, 0, 0)));
    }

    private static async Task<IResult> CreateAsync(
        UpsertScaleDeviceRequest request,
        ClaimsPrincipal user,
        ScaleDeviceRepository devices,
        CancellationToken ct)
    {
        // Validation runs on the raw request, before Normalize runs; Validate trims the encoding,
        // IP and agent values itself where its checks need it.
        var invalid = Validate(request);
        if (invalid is not null) return invalid;
        var scope = AuthenticatedScope.From(user);
        try
        {
            // Normalize trims the fields and uses the caller's branch when none is given. The new
            // row is then read back, so the 201 body shows stored values such as the row version.
            var id = await devices.CreateAsync(scope.TenantId, Normalize(request, scope.BranchId), ct);
            var row = await devices.GetAsync(scope.TenantId, id, ct);
            return Results.Created($"/scale-devices/{id}", ToResponse(new ScaleDeviceDto(row!, 0, 0, 0)));
        }
        catch (ScaleConfigException ex)
        {
            // Configuration errors raised by the repository become 409 responses that carry the
            // exception's own code.
            return Conflict(ex.Message, ex.Code);
        }
    }

    private static async Task<IResult> UpdateAsync(
        string id,
        UpsertScaleDeviceRequest request,
        ClaimsPrincipal user,
        ScaleDeviceRepository devices,
        CancellationToken ct)
    {
        var invalid = Validate(request);
        if (invalid is not null) return invalid;
        // Updates use optimistic concurrency. A missing version, or one below 1, is rejected with
        // 400 before any write; it uses the same code that a stale version gets.
        if (request.RowVersion is null or < 1) return Invalid("Sürüm bilgisi geçersiz.", "ROW_VERSION_CONFLICT");
        var scope = AuthenticatedScope.From(user);
        try
        {
            var ok = await devices.UpdateAsync(scope.TenantId, id, Normalize(request, scope.BranchId), request.RowVersion.Value, ct);
            // False means no row matched both the id and the version. The follow-up read tells the
            // two cases apart: a missing row gives 404, an existing row gives 409. Example: the
            // client sends version 3 while the row is at 4, so the row exists and the answer is
            // ROW_VERSION_CONFLICT.
            if (!ok)
            {
                var existing = await devices.GetAsync(scope.TenantId, id, ct);
                return existing is null
                    ? NotFound()
                    : Conflict("Terazi başka bir kullanıcı tarafından değiştirildi. Yenileyip tekrar deneyin.",
                               "ROW_VERSION_CONFLICT");
            }
            // The row is read back after a successful update, so the response carries the new row
            // version that the client must send on its next update.
            var row = await devices.GetAsync(scope.TenantId, id, ct);
            return Results.Ok(ToResponse(new ScaleDeviceDto(row!, 0, 0, 0)));
        }
        catch (ScaleConfigException ex)
        {
            return Conflict(ex.Message, ex.Code);
        }
    }

    private static async Task<IResult> DeleteAsync(
        string id, ClaimsPrincipal user, ScaleDeviceRepository devices, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var ok = await devices.SoftDeleteAsync(scope.TenantId, id, ct);
        // The boolean from SoftDeleteAsync decides between the success body and the shared 404.
        return ok ? Results.Ok(new { deleted = true }) : NotFound();
    }

    // --------------------------------------------------------------- Test & sağlık

    private static async Task<IResult> TestAsync(
        string id,
        ClaimsPrincipal user,
        ScaleDeviceRepository devices,
        PriceLabelScaleProviderFactory providers,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var row = await devices.GetAsync(scope.TenantId, id, ct);
        if (row is null) return NotFound();

        // The provider is chosen by the vendor value stored on the row, not by anything in the
        // request.
        var provider = providers.Create(row.Vendor);
        var result = await provider.TestConnectionAsync(ToTarget(row), ct);
        // A failed connection test still returns 200, with success false plus the provider's error
        // code and user message. Callers must read the outcome from the body, not from the status
        // code.
        if (!result.IsSuccess)
            return Results.Ok(new { success = false, code = result.Error!.Code, error = result.Error.UserMessage });

        // The local setup checks run only after a successful connection test. setupReady is true
        // only when BilkurSetupIssues returns an empty list.
        var setupIssues = BilkurSetupIssues(row.RongtaInstallationPath, row.RongtaDataPath);
        return Results.Ok(new
        {
            success = true,
            version = result.Value!.Version,
            protocolVersion = result.Value.ProtocolVersion,
            rongtaProcessRunning = result.Value.RongtaProcessRunning,
            setupReady = setupIssues.Count == 0,
            setupIssues,
        });
    }

    /// <summary>BilkurTerazi.exe ve veri klasörü kurulumundaki eksikleri listeler.</summary>
    internal static List<string> BilkurSetupIssues(string? installationPath, string? dataPath)
    {
        // Collects every problem instead of stopping at the first one, so a single response can
        // report both the executable and the data-folder problems. Example: both paths null gives
        // two messages; an installation path that is an existing folder gives the "not found in
        // folder" message.
        var issues = new List<string>();
        if (string.IsNullOrWhiteSpace(installationPath))
            issues.Add("BilkurTerazi.exe yolu tanımlı değil — terazi ayarlarından BilkurTerazi.exe dosyasını seçin.");
        else if (!File.Exists(installationPath))
            issues.Add(Directory.Exists(installationPath)
                ? $"Klasörde {BilkurExeName} bulunamadı: {installationPath}"
                : $"{BilkurExeName} bulunamadı: {installationPath}");

        // The data folder is checked independently of the executable, and only for existence.
        if (string.IsNullOrWhiteSpace(dataPath))
            issues.Add("Veri klasörü (Bilkur txt) tanımlı değil — DRABENO.PLU yazılacak klasörü seçin.");
        else if (!Directory.Exists(dataPath))
            issues.Add($"Veri klasörü bulunamadı: {dataPath}");
        return issues;
    }

    /// <summary>
    /// Bilkur txt köprüsünü terazi sağlayıcısı üzerinden kurar; önce veri klasörünün tanımlı olması gerekir.
    /// </summary>
    private static async Task<IResult> BilkurSetupAsync(
        string id,
        ClaimsPrincipal user,
        ScaleDeviceRepository devices,
        PriceLabelScaleProviderFactory providers,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var row = await devices.GetAsync(scope.TenantId, id, ct);
        if (row is null) return NotFound();
        // Setup needs a data folder. Without one, the request gets 400 before any provider is
        // created.
        if (string.IsNullOrWhiteSpace(row.RongtaDataPath))
            return Invalid("Önce terazi ayarlarında Rongta veri klasörünü (Bilkur txt klasörü) tanımlayın.",
                "SCALE_INVALID_CONFIG");

        var provider = providers.Create(row.Vendor);
        var result = await provider.PushSetupAsync(ToTarget(row), ct);
        // A provider failure again comes back as 200 with success false. On success, the
        // provider's value is returned as localPatch.
        if (!result.IsSuccess)
            return Results.Ok(new { success = false, code = result.Error!.Code, error = result.Error.UserMessage });
        return Results.Ok(new { success = true, localPatch = result.Value });
    }

    // ------------------------------------------------------------------ Toplu atama

    /// <summary>
    /// Seçilen ürünleri bu teraziye toplu atar; oluşan iş varsa kuyruğa sinyal gönderir.
    /// </summary>
    private static async Task<IResult> BulkAssignAsync(
        string id,
        ScaleBulkAssignRequest request,
        ClaimsPrincipal user,
        ScaleBulkAssignmentRepository bulk,
        ScaleSyncQueueSignal signal,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        try
        {
            // The repository receives the caller's branch and user along with the scale id, and
            // decides whether a job results from the assignment.
            var result = await bulk.AssignAsync(scope.TenantId, scope.BranchId, id, request, scope.UserId, ct);
            // Only a non-null JobId is written to the queue, so an assignment that produced no job
            // signals nothing.
            if (result.JobId is not null) await signal.Writer.WriteAsync(result.JobId, ct);
            return Results.Ok(result);
        }
        catch (ScaleConfigException ex) when (ex.Code == "SCALE_NOT_FOUND")
        {
            // The exception filter sends SCALE_NOT_FOUND to 404. The general clause below turns
            // every other configuration error into 400, not the 409 that the device handlers use.
            return NotFound();
        }
        catch (ScaleConfigException ex)
        {
            return Invalid(ex.Message, ex.Code);
        }
    }

    private static async Task<IResult> HealthAsync(
        string id,
        ClaimsPrincipal user,
        ScaleDeviceRepository devices,
        ScaleSyncJobRepository jobs,
        PriceLabelScaleProviderFactory providers,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var row = await devices.GetAsync(scope.TenantId, id, ct);
        if (row is null) return NotFound();
        // Job counts come from storage, so they are returned even when the device probe fails.
        var (pending, failed) = await jobs.CountsAsync(scope.TenantId, id, ct);
        var provider = providers.Create(row.Vendor);
        // Health is probed live through the provider. A failed probe is not thrown here; it is
        // mapped to "offline".
        var result = await provider.CheckHealthAsync(ToTarget(row), ct);
        var status = result.IsSuccess ? "online" : "offline";
        // The process state has three values: "running" or "stopped" when the probe succeeded, and
        // "unknown" when it failed and returned no value.
        var rongta = result.IsSuccess ? (result.Value!.RongtaProcessRunning ? "running" : "stopped") : "unknown";
        var agentVersion = result.IsSuccess ? result.Value!.AgentVersion : null;
        return Results.Ok(new ScaleSyncHealthDto(
            id, status, rongta, pending, failed, row.LastSuccessfulSyncAt, row.LastSyncStatus,
            agentVersion, Environment.MachineName, result.IsSuccess ? result.Value!.LastReloadAtUtc : null));
    }

    private static async Task<IResult> HistoryAsync(
        string id, ClaimsPrincipal user, ScaleSyncJobRepository jobs, int? limit, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The limit defaults to 50 and is clamped to the range 1..200. Example: limit 0 becomes 1,
        // and 500 becomes 200.
        var items = await jobs.ListHistoryAsync(scope.TenantId, id, Math.Clamp(limit ?? 50, 1, 200), ct);
        return Results.Ok(new { items });
    }

    /// <summary>Bekleyenleri aktif et + kuyruğa sinyal (portal "senkronu zorla").</summary>
    private static async Task<IResult> FlushAsync(
        string id,
        ClaimsPrincipal user,
        ScaleDeviceRepository devices,
        ScaleSyncEnqueuer enqueuer,
        ScaleSyncJobRepository jobs,
        ScaleSyncQueueSignal signal,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var row = await devices.GetAsync(scope.TenantId, id, ct);
        if (row is null) return NotFound();
        // The refresh enqueue runs in its own transaction on a new connection. Any exception rolls
        // the transaction back and is rethrown, so nothing partial is committed and the request
        // fails.
        using (var conn = factory.Create())
        {
            conn.Open();
            using var tx = conn.BeginTransaction();
            try
            {
                await enqueuer.EnqueueScaleRefreshAsync(conn, tx, scope.TenantId, scope.BranchId, id, scope.UserId, ct);
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }
        // Due jobs are read only after the commit, so jobs written by this enqueue are visible.
        // enqueued reports how many due ids were returned and signalled.
        var due = await jobs.GetDueJobIdsForScaleAsync(scope.TenantId, id, ct);
        // Each id is written to the signal's writer one at a time, passing the request's
        // cancellation token.
        foreach (var jobId in due) await signal.Writer.WriteAsync(jobId, ct);
        return Results.Ok(new { enqueued = due.Count });
    }

    /// <summary>Portal "Tüm teraziyi yeniden gönder": tek tam senkron işi oluşturur ve kuyruğa sinyal gönderir.</summary>
    private static async Task<IResult> FullSyncAsync(
        string id,
        ClaimsPrincipal user,
        ScaleDeviceRepository devices,
        ScaleSyncJobRepository jobs,
        ScaleSyncQueueSignal signal,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var row = await devices.GetAsync(scope.TenantId, id, ct);
        if (row is null) return NotFound();
        // Each call creates one full-sync job and signals its id at once, so queued is always 1.
        var jobId = await jobs.CreateFullSyncJobAsync(scope.TenantId, scope.BranchId, id, scope.UserId, ct);
        await signal.Writer.WriteAsync(jobId, ct);
        return Results.Ok(new { jobId, queued = 1 });
    }

    private static async Task<IResult> RetryFailedAsync(
        string id,
        ClaimsPrincipal user,
        ScaleDeviceRepository devices,
        ScaleSyncJobRepository jobs,
        ScaleSyncQueueSignal signal,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var row = await devices.GetAsync(scope.TenantId, id, ct);
        if (row is null) return NotFound();
        // Failed jobs are reset first and the due list is read afterwards, so reset jobs can be
        // among the signalled ids. The response reports the reset value, not the number of ids
        // signalled.
        var reset = await jobs.RetryFailedAsync(scope.TenantId, id, ct);
        var due = await jobs.GetDueJobIdsForScaleAsync(scope.TenantId, id, ct);
        foreach (var jobId in due) await signal.Writer.WriteAsync(jobId, ct);
        return Results.Ok(new { reset });
    }

    // ------------------------------------------------------ Ürünün teraziye ataması

    private static async Task<IResult> GetAssignmentsAsync(
        string productId, ClaimsPrincipal user, ProductScaleAssignmentRepository assignments, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var items = await assignments.ListForProductAsync(scope.TenantId, productId, ct);
        return Results.Ok(new
        {
            items = items.Select(a => new { scaleId = a.ScaleId, scaleName = a.ScaleName, plu = a.Plu, enabled = a.Enabled })
        });
    }

    private static async Task<IResult> SetAssignmentsAsync(
        string productId,
        SetProductScaleAssignmentsRequest request,
        ClaimsPrincipal user,
        ProductScaleAssignmentRepository assignments,
        ScaleSyncQueueSignal signal,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Tare is checked before the repository is called. Null passes, because the range pattern
        // only matches values; anything outside 0..100000 gets 400. Example: -1 or 100001 is
        // rejected, while 0 and 100000 pass.
        if (request.TareGrams is < 0 or > 100000) return Invalid("Dara değeri geçersiz.", "SCALE_INVALID_CONFIG");
        try
        {
            var jobIds = await assignments.SetForProductAsync(scope.TenantId, scope.BranchId, productId, request, scope.UserId, ct);
            // Every job id returned by the repository is signalled, and queued is the number of
            // those ids.
            foreach (var jobId in jobIds) await signal.Writer.WriteAsync(jobId, ct);
            return Results.Ok(new { success = true, queued = jobIds.Count });
        }
        catch (ScaleConfigException ex)
        {
            // Configuration errors from the repository become 409 responses with the exception's
            // code.
            return Conflict(ex.Message, ex.Code);
        }
    }

    // -------------------------------------------------------------------- Yardımcılar

    private static UpsertScaleDeviceRequest Normalize(UpsertScaleDeviceRequest r, string callerBranchId)
    {
        // Blank paths become null before path resolution, so ResolveBilkurPaths can treat null as
        // "not given".
        var (installation, data) = ResolveBilkurPaths(
            NormalizeOptional(r.RongtaInstallationPath),
            NormalizeOptional(r.RongtaDataPath));
        // The request is copied with a with-expression, so any field not listed here passes
        // through unchanged. A blank encoding becomes Auto; a non-blank one is trimmed after
        // having passed Validate against the same set.
        return r with
        {
            Name = r.Name.Trim(),
            // Şube verilmezse terazi çağıranın şubesine kaydedilir (branch_id zorunlu).
            BranchId = NormalizeOptional(r.BranchId) ?? callerBranchId,
            DeviceCode = NormalizeOptional(r.DeviceCode),
            ScaleGroup = NormalizeOptional(r.ScaleGroup),
            IpAddress = NormalizeOptional(r.IpAddress),
            RongtaInstallationPath = installation,
            RongtaDataPath = data,
            AgentBaseUrl = NormalizeOptional(r.AgentBaseUrl),
            TextEncoding = string.IsNullOrWhiteSpace(r.TextEncoding) ? "Auto" : r.TextEncoding.Trim(),
        };
    }

    /// <summary>
    /// Kurulum yolu klasörse içindeki <c>BilkurTerazi.exe</c>'ye, veri klasörü boşsa exe yanındaki <c>txt</c> klasörüne çözülür.
    /// </summary>
    internal static (string? Installation, string? Data) ResolveBilkurPaths(string? installation, string? data)
    {
        // Example: an installation path of C:\X\ pointing at a folder that holds the executable is
        // trimmed to C:\X and becomes C:\X\BilkurTerazi.exe. If no data folder was given and
        // C:\X\txt exists, data becomes that folder.
        if (installation is not null)
        {
            // Trailing separators are trimmed only for the folder check and the combine. If no
            // executable is found inside the folder, the original untrimmed value is kept.
            var trimmed = installation.TrimEnd('\\', '/');
            // Klasör verildiyse içinde BilkurTerazi.exe aranır
            if (!File.Exists(installation) && Directory.Exists(trimmed))
            {
                var exeUnderDir = Path.Combine(trimmed, BilkurExeName);
                if (File.Exists(exeUnderDir)) installation = exeUnderDir;
            }
        }

        // Sadece exe dosyası seçildi fakat txt alanı boş kalırsa exe yanındaki txt klasörü kullanılır.
        if (data is null && installation is not null && File.Exists(installation))
        {
            // The sibling folder is used only when data was left blank, the installation now names
            // an existing file, and a folder named BilkurDataDirName sits beside it. Otherwise
            // data stays null.
            var dir = Path.GetDirectoryName(installation);
            if (dir is not null)
            {
                var txt = Path.Combine(dir, BilkurDataDirName);
                if (Directory.Exists(txt)) data = txt;
            }
        }

        // Either value may still be null or point at a missing path. BilkurSetupIssues reports
        // such cases when a device is tested.
        return (installation, data);
    }

    /// <summary>
    /// Accepted encoding names, matched case-sensitively by the ordinal comparer after trimming.
    /// </summary>
    private static readonly HashSet<string> Encodings = new(StringComparer.Ordinal)
    {
        "Auto", "Windows1254", "Utf8", "AsciiFallback",
    };

    /// <summary>
    /// Returns the first failing check as a 400 result, or null when every check passes, so earlier
    /// checks take priority when several fields are bad. A null port or interval passes, because
    /// the range patterns only match values.
    /// </summary>
    private static IResult? Validate(UpsertScaleDeviceRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.Name))
            return Invalid("Terazi adı zorunludur.", "SCALE_INVALID_CONFIG");
        if (!string.IsNullOrWhiteSpace(r.TextEncoding) && !Encodings.Contains(r.TextEncoding.Trim()))
            return Invalid("Geçersiz kodlama.", "SCALE_INVALID_CONFIG");
        if (r.Port is < 1 or > 65535)
            return Invalid("Port 1–65535 arası olmalı.", "SCALE_INVALID_CONFIG");
        // 0 turns timed full sync off; 10080 minutes is 7 days (7 × 24 × 60).
        if (r.AutoSyncIntervalMinutes is < 0 or > 10080)
            return Invalid("Zamanlı tam senkron aralığı 0 (kapalı) ile 10080 dakika (7 gün) arasında olmalı.",
                "SCALE_INVALID_CONFIG");
        var ip = NormalizeOptional(r.IpAddress);
        // The IP is checked on its trimmed value; IPAddress.TryParse accepts both IPv4 and IPv6
        // text.
        if (ip is not null && !IPAddress.TryParse(ip, out _))
            return Invalid("Geçersiz IP adresi.", "SCALE_INVALID_CONFIG");
        var agent = NormalizeOptional(r.AgentBaseUrl);
        // Agent URLs must point at this machine; this check runs on the trimmed value.
        if (agent is not null && !IsLoopbackUrl(agent))
            return Invalid("Agent adresi yalnızca 127.0.0.1/localhost olabilir.", "SCALE_INVALID_CONFIG");
        return null;
    }

    private static bool IsLoopbackUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        var host = uri.Host;
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
        return IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip);
    }

    /// <summary>
    /// Builds the provider target from a stored row. An encoding string that is not a
    /// RongtaTextEncoding member becomes Auto instead of causing an error.
    /// </summary>
    internal static PriceLabelScaleTarget ToTarget(ScaleDeviceRow row) =>
        new(
            row.Id,
            row.Name,
            row.IpAddress,
            row.Port,
            row.RongtaInstallationPath,
            row.RongtaDataPath,
            Enum.TryParse<RongtaTextEncoding>(row.TextEncoding, out var enc) ? enc : RongtaTextEncoding.Auto,
            row.AgentBaseUrl);

    /// <summary>
    /// Flattens the device fields and the three DTO counts into one camelCase object. The only
    /// error field sent is LastErrorMasked.
    /// </summary>
    private static object ToResponse(ScaleDeviceDto dto)
    {
        var r = dto.Device;
        return new
        {
            id = r.Id,
            name = r.Name,
            branchId = r.BranchId,
            vendor = r.Vendor,
            model = r.Model,
            deviceCode = r.DeviceCode,
            scaleGroup = r.ScaleGroup,
            ipAddress = r.IpAddress,
            port = r.Port,
            enabled = r.Enabled,
            autoSyncEnabled = r.AutoSyncEnabled,
            autoSyncIntervalMinutes = r.AutoSyncIntervalMinutes,
            rongtaInstallationPath = r.RongtaInstallationPath,
            rongtaDataPath = r.RongtaDataPath,
            textEncoding = r.TextEncoding,
            agentBaseUrl = r.AgentBaseUrl,
            lastSuccessfulSyncAt = r.LastSuccessfulSyncAt,
            lastSyncStatus = r.LastSyncStatus,
            lastErrorMasked = r.LastErrorMasked,
            rowVersion = r.RowVersion,
            pendingJobs = dto.PendingJobs,
            failedJobs = dto.FailedJobs,
            assignedProducts = dto.AssignedProducts,
        };
    }

    private static string? NormalizeOptional(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Gives 400 with the shared body of error message plus code.
    /// </summary>
    private static IResult Invalid(string message, string code) =>
        Results.BadRequest(new { error = message, code });

    /// <summary>
    /// Every not-found case uses this one message and the SCALE_NOT_FOUND code, whatever the route
    /// or the missing resource.
    /// </summary>
    private static IResult NotFound() => Results.NotFound(new { error = "Terazi bulunamadı.", code = "SCALE_NOT_FOUND" });

    /// <summary>
    /// Uses the same body shape as Invalid, sent through Results.Json with an explicit 409 status.
    /// </summary>
    private static IResult Conflict(string message, string code) =>
        Results.Json(new { error = message, code }, statusCode: StatusCodes.Status409Conflict);
}
