/*
 * Exposes HTTP endpoints for the license lifecycle: status, the pre-login lock, branding,
 * installation details, manual refresh, fiscal-setup recheck and lifecycle notifications. Every
 * read goes through ILicensePolicyService, which evaluates the license, so these handlers only
 * shape or overlay its answers. Handlers that change state either clear the policy cache so the
 * next evaluation is rebuilt, or write straight to ILicenseRepository. Notifications are matched
 * against the static NotificationSchedule, and dismissals are stored per installation. In
 * Development, extra routes rewrite the stored license state to simulate scenarios.
 */
using Microsoft.AspNetCore.Authorization;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Devices;
using Drabeno.LocalCore.Industry;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Lisans yaşam çevrimi uç noktaları. UI BİLGİ AMAÇLI sorgular ve süreç-içi yönetim;
/// karar her zaman sunucuda (<see cref="LicenseOperationalGateMiddleware"/>).
///
/// /license/lock ve /branding GİRİŞ GEREKTİRMEZ (giriş ekranı lisansız erişilebilir).
/// /dev/license/* YALNIZ Development ortamında kaydedilir; işleyiciler ayrıca geliştirici simülasyonu ayarını denetler.
/// </summary>
public static partial class LicensingEndpointRouteBuilderExtensions
{
    // Otomatik yaşam çevrimi bildirimleri eşikleri.
    static readonly (string Key, int? Threshold)[] NotificationSchedule =
    {
        ("trial-14", 14), ("trial-7", 7), ("trial-3", 3), ("trial-1", 1), ("trial-0", 0),
        ("grace-started", null), ("restricted-started", null),
        ("offline-warning", null), ("offline-restricted", null),
    };

    /// <summary>
    /// Registers all routes on the builder. Only /license/lock and /branding are marked
    /// AllowAnonymous; the rest keep whatever authorization the app applies by default.
    /// </summary>
    public static void MapLicensingEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/license/status", GetStatusAsync);
        // ---- Giriş ekranı lisansız erişilebilir
        app.MapGet("/license/lock", GetLockAsync).AllowAnonymous();
        // Lisans belgesindeki `edition` ve yerel sektör bilgisi; salt okuma, oturumsuz.
        app.MapGet("/branding", GetBrandingAsync).AllowAnonymous();
        app.MapGet("/license/details", GetDetailsAsync);
        app.MapPost("/license/refresh", RefreshAsync);
        // Ayar yüzeyindeki "Yeniden Kontrol Et" (admin): cache'i siler ve donanımı yeniden okutur.
        app.MapPost("/license/fiscal-setup/recheck", FiscalSetupRecheck);
        app.MapGet("/license/installation", GetInstallationAsync);
        app.MapGet("/license/notifications", GetNotificationsAsync);
        app.MapPost("/license/notifications/{key}/dismiss", DismissNotificationAsync);

        // ---- Geliştirici kancaları — YALNIZ Development ----
        var env = app.ServiceProvider.GetRequiredService<IHostEnvironment>();
        if (env.IsDevelopment())
        {
            app.MapPost("/dev/license/simulate", SimulateAsync);
            app.MapPost("/dev/license/reset-trial", ResetTrialAsync);
            app.MapPost("/dev/license/advance-clock", AdvanceClockAsync);
        }
    }

    /// <summary>
    /// Returns the policy evaluation unchanged when the operational state allows work. Otherwise it
    /// returns a copy made with a with-expression, so the cached evaluation object is never
    /// mutated.
    /// </summary>
    static async Task<IResult> GetStatusAsync(ILicensePolicyService policy, CancellationToken ct)
    {
        var evaluation = await policy.GetEvaluationAsync(ct);
        // Kapı (LicenseOperationalGate) kasayı kilitlediyse durum da onu söyler, /license/lock ve /auth/me gibi.
        var op = await policy.GetOperationalStateAsync(ct);
        // Example: when the gate reports IsOperational false with its own reason code, the
        // returned copy has IsOperational, CanStartSale and CanCreateReturn all false. Its
        // ReasonCode and UserMessage come from the gate, while the other evaluation fields keep
        // their values.
        return Results.Ok(op.IsOperational ? evaluation : evaluation with
        {
            IsOperational = false, CanStartSale = false, CanCreateReturn = false, ReasonCode = op.ReasonCode, UserMessage = op.UserMessage,
        });
    }

    /// <summary>
    /// Giriş/açılış öncesi kilit — oturumsuz, lisanssız da erişilebilir. Sonuç
    /// SUNUCUDA verilir; ekran yalnız gösterir.
    /// </summary>
    static async Task<IResult> GetLockAsync(ILicensePolicyService policy, CancellationToken ct)
    {
        // The lock answer is built from the operational state, with only Edition taken from the
        // document facts. BlockReason is sent as its enum name, not its number.
        var op = await policy.GetOperationalStateAsync(ct);
        var facts = await policy.GetDocumentFactsAsync(ct);
        return Results.Ok(new
        {
            op.IsOperational, BlockReason = op.BlockReason.ToString(), op.ReasonCode, op.UserMessage,
            op.RequiresOnlineValidation, Edition = facts.Edition,
            // Fiskal kilit: fiskal cihaz gerektiğinde yalnız yönetici girişi.
            op.FiscalLockAtUtc,
            FiscalAdminSignInOnly = op.ReasonCode == "LICENSE_FISCAL_DEVICE_REQUIRED",
            // Kademeli çevrimdışı: UYARI (hâlâ operasyonel) ≠ KISIT (salt-okunur) ≠ SERT KİLİT.
            op.OfflineRestricted, op.OfflineWarningDaysLeft, op.OfflineRestrictedAfterUtc,
            op.OfflineHardLockAtUtc, op.OfflineDays,
        });
    }

    /// <summary>
    /// Marka edisyonunun UI OKUMASI — OTURUMSUZ. Edisyon lisans belgesinden gelir; sektör
    /// (`industryType`) terminal ve kiracı yapılandırılmışsa yerel kiracı satırından okunur.
    /// Okuma hatası uyarı olarak loglanır ve `industryType` null döner; istek ASLA engellenmez.
    /// </summary>
    static async Task<IResult> GetBrandingAsync(
        ILicensePolicyService policy,
        IConfiguration configuration, IDbConnectionFactory factory, ILoggerFactory loggers,
        CancellationToken ct)
    {
        var facts = await policy.GetDocumentFactsAsync(ct);
        string? industryType = null;
        var tenantId = configuration["Terminal:TenantId"];
        // The sector is read only when both Terminal:Id and Terminal:TenantId are configured. If
        // either is missing, industryType stays null and no database connection is opened.
        if (!string.IsNullOrEmpty(configuration["Terminal:Id"]) && !string.IsNullOrEmpty(tenantId))
        {
            try
            {
                // The connection is disposed at the end of the try block, on both success and
                // failure.
                using var conn = factory.Create();
                conn.Open();
                var capabilities = await TenantCapabilities.ReadRowAsync(conn, null, tenantId, ct);
                // An industry type that IndustryTypes.IsValid rejects, or a missing tenant row, is
                // returned as null rather than passed through.
                industryType = IndustryTypes.IsValid(capabilities?.IndustryType) ? capabilities!.IndustryType : null;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure except cancellation is logged as a warning and swallowed, so
                // branding still returns the edition. Cancellation is rethrown and ends the
                // request.
                loggers.CreateLogger("Branding")
                    .LogWarning(ex, "LC_BRANDING_SECTOR_READ_FAILED");
            }
        }
        return Results.Ok(new { edition = facts.Edition, industryType });
    }

    /// <summary>Lisans ekranı verileri: değerlendirme + kurulum kimliği + satış iletişim bilgileri.</summary>
    static async Task<IResult> GetDetailsAsync(
        ILicensePolicyService policy, IInstallationIdentityService identity,
        LicensingOptions options, CancellationToken ct)
    {
        var evaluation = await policy.GetEvaluationAsync(ct);
        // EnsureInstallationAsync is used rather than a plain read. The caller always gets an
        // installation id, even on the first request of a new installation.
        var installation = await identity.EnsureInstallationAsync(ct);
        return Results.Ok(new { evaluation, installationId = installation.InstallationId, options.SalesPhone, options.SalesWhatsApp });
    }

    static async Task<IResult> RefreshAsync(
        ILicenseRefreshService refreshService, ILicensePolicyService policy, CancellationToken ct)
    {
        // A null state means the provider has not started yet, so the handler returns 503 without
        // touching the cache.
        var state = await refreshService.RefreshOnceAsync(ct);
        if (state is null)
            return Results.Json(new { error = "LICENSE_PROVIDER_UNAVAILABLE", message = "Lisans durumu henüz başlatılmadı." }, statusCode: 503);
        // The cache must be cleared before re-evaluating; otherwise GetEvaluationAsync could
        // return the evaluation that existed before the refresh.
        policy.InvalidateCache();
        var evaluation = await policy.GetEvaluationAsync(ct);
        return Results.Ok(evaluation);
    }

    /// <summary>
    /// Fiskal kurulumu yeniden kontrol eder; yalnız teknisyen (günlük yönetici) girişiyle.
    /// Cihaz kullanım bilgisini ve lisans değerlendirmesi cache'ini siler, lisans yoklamasını
    /// hemen uyandırır; yanıt 202'dir, karar sunucuda kalır.
    /// </summary>
    static IResult FiscalSetupRecheck(
        HttpContext ctx, DeviceCapabilitiesCollector capabilities, LicenseHeartbeatTrigger trigger,
        ILicensePolicyService policy)
    {
        // Only a daily super-admin session passes this check; any other caller gets 403 and
        // nothing is cleared.
        if (!LicenseOperationalGateMiddleware.IsDailySuperAdmin(ctx.User))
            return Results.Json(new { error = "DAILY_ADMIN_REQUIRED", message = "Bu işlem için teknisyen (günlük yönetici) girişi gerekir." }, statusCode: StatusCodes.Status403Forbidden);
        // Device usage and the cached evaluation are cleared before Wake. When the woken heartbeat
        // runs, it then works from fresh hardware data, not stale results. The 202 response means
        // the recheck was started, not that it finished.
        capabilities.InvalidateUsage();
        policy.InvalidateCache(); // bayat değerlendirme kalmasın
        trigger.Wake();           // kişi beklemesin
        return Results.Accepted();
    }

    static async Task<IResult> GetInstallationAsync(IInstallationIdentityService identity, CancellationToken ct)
    {
        var i = await identity.EnsureInstallationAsync(ct);
        return Results.Ok(new { i.InstallationId, i.MachineName, i.ApplicationVersion, i.DatabaseProvider, i.FirstStartedAtUtc, i.LastStartedAtUtc });
    }

    static async Task<IResult> GetNotificationsAsync(
        ILicensePolicyService policy, ILicenseRepository repo,
        IInstallationIdentityService identity, CancellationToken ct)
    {
        // Schedule entries are checked in array order, so the response lists them in that order:
        // trial keys first, then grace, restricted and offline keys.
        var evaluation = await policy.GetEvaluationAsync(ct);
        var installation = await identity.EnsureInstallationAsync(ct);
        var due = new List<object>();
        foreach (var (key, threshold) in NotificationSchedule)
        {
            if (!NotificationApplies(key, threshold, evaluation)) continue;
            var history = await repo.GetNotificationAsync(installation.InstallationId, key, ct);
            // A stored notification is skipped only while its dismiss-until time lies in the
            // future. With no history row, or a null dismiss-until value, the notification is
            // returned.
            if (history?.DismissedUntilUtc is { } until && DateTimeOffset.UtcNow < until) continue;
            var (days, message) = NotificationContent(key, evaluation);
            due.Add(new { key, daysRemaining = days, status = evaluation.Status, message });
        }
        return Results.Ok(due);
    }

    /// <summary>
    /// Deneme anahtarları kalan güne göre tek bir dilime düşer (ör. 5 gün → trial-7); ek süre,
    /// kısıt ve çevrimdışı anahtarları değerlendirmenin durumundan okunur.
    /// </summary>
    internal static bool NotificationApplies(string key, int? threshold, LicenseEvaluation evaluation)
    {
        // Trial entries cover the band between their own threshold and the next lower threshold,
        // so at most one trial key matches for a given day count.
        if (threshold is { } upper)
        {
            if (evaluation.Status != LicenseStatus.Trial || evaluation.RemainingDays is not { } days) return false;
            // Lifted comparison makes null < upper false, so untimed entries never count as a
            // lower bound. Max over int? ignores nulls and returns null for an empty set. For
            // upper 7, the lower thresholds are 3, 1 and 0, so lower is 3. For upper 0 nothing is
            // lower, so lower is null.
            var lower = NotificationSchedule.Where(s => s.Threshold < upper).Max(s => s.Threshold);
            // Example: 5 days gives 5 <= 7 and 5 > 3, so trial-7 applies. A count of 0 or below
            // matches only trial-0, because its lower bound is null. A count above 14 matches no
            // trial key.
            return days <= upper && (lower is null || days > lower);
        }

        // Untimed keys are read from the evaluation. restricted-started excludes the
        // offline-restricted reason, so an offline restriction raises only offline-restricted. An
        // unknown key never applies.
        return key switch
        {
            "grace-started" => evaluation.Status == LicenseStatus.Grace,
            "restricted-started" => evaluation.Status == LicenseStatus.Restricted && evaluation.ReasonCode != "LICENSE_OFFLINE_RESTRICTED",
            "offline-warning" => evaluation.OfflineWarningDaysLeft is not null,
            "offline-restricted" => evaluation.ReasonCode == "LICENSE_OFFLINE_RESTRICTED",
            _ => false,
        };
    }

    /// <summary>
    /// Offline keys prefer OfflineNotice and fall back to UserMessage. offline-warning reports the
    /// warning days left instead of RemainingDays.
    /// </summary>
    internal static (int? Days, string Message) NotificationContent(string key, LicenseEvaluation evaluation) => key switch
    {
        "offline-warning" => (evaluation.OfflineWarningDaysLeft, evaluation.OfflineNotice ?? evaluation.UserMessage),
        "offline-restricted" => (evaluation.RemainingDays, evaluation.OfflineNotice ?? evaluation.UserMessage),
        _ => (evaluation.RemainingDays, evaluation.UserMessage),
    };

    /// <summary>
    /// The dismissal is stored together with the current status and remaining days. If
    /// RemindAfterHours is given, the dismiss-until time is now plus that many hours. Example: 24
    /// at 10:00 UTC hides the key until 10:00 UTC the next day.
    /// </summary>
    static async Task<IResult> DismissNotificationAsync(
        string key, DismissNotificationRequest request,
        ILicensePolicyService policy, ILicenseRepository repo,
        IInstallationIdentityService identity, TimeProvider clock, CancellationToken ct)
    {
        var evaluation = await policy.GetEvaluationAsync(ct);
        var installation = await identity.EnsureInstallationAsync(ct);
        var now = clock.GetUtcNow();
        await repo.UpsertNotificationAsync(
            installation.InstallationId, key, evaluation.Status.ToString(), evaluation.RemainingDays,
            now, request.RemindAfterHours is { } hours ? now.AddHours(hours) : null, now, ct);
        return Results.Ok();
    }

    // ---- Geliştirici kancaları (Development + etkin kural) ----

    static async Task<IResult> SimulateAsync(
        SimulateLicenseRequest request, LicensingOptions options, IInstallationIdentityService identity,
        ILicenseRepository repo, TimeProvider clock, CancellationToken ct)
    {
        // Returns 403 when simulation is disabled in the options, even though the route only
        // exists in Development.
        if (!options.EnableDeveloperSimulation)
            return Results.Json(new { error = "Geliştirici simülasyonu bu ortamda etkin değil." }, statusCode: 403);
        var installation = await identity.EnsureInstallationAsync(ct);
        // If the installation has no stored state, a default trial is created first, so every
        // scenario has a record to modify.
        var state = await repo.GetStateAsync(installation.InstallationId, ct)
            ?? await repo.CreateTrialAsync(installation.InstallationId, clock.GetUtcNow(), options.DefaultTrialDays, options.DefaultGraceDays, ct);
        var now = clock.GetUtcNow();
        // Each scenario changes only the fields it names and keeps the rest of the stored record.
        // An unknown name throws ArgumentException instead of returning a result. provider-offline
        // keeps the state unchanged, but it is still saved with a new UpdatedAtUtc.
        var next = request.Scenario switch
        {
            "new-trial" => state with { Status = LicenseStatus.Trial, TrialStartedAtUtc = now, TrialEndsAtUtc = now.AddDays(options.DefaultTrialDays), GraceEndsAtUtc = now.AddDays(options.DefaultTrialDays + options.DefaultGraceDays) },
            "trial-14-days" => state with { Status = LicenseStatus.Trial, TrialEndsAtUtc = now.AddDays(14) },
            "trial-7-days" => state with { Status = LicenseStatus.Trial, TrialEndsAtUtc = now.AddDays(7) },
            "trial-3-days" => state with { Status = LicenseStatus.Trial, TrialEndsAtUtc = now.AddDays(3) },
            "trial-1-day" => state with { Status = LicenseStatus.Trial, TrialEndsAtUtc = now.AddDays(1) },
            "trial-expired" => state with { Status = LicenseStatus.Trial, TrialEndsAtUtc = now.AddDays(-1), GraceEndsAtUtc = now.AddDays(-1).AddDays(options.DefaultGraceDays) },
            "grace-started" => state with { Status = LicenseStatus.Grace, TrialEndsAtUtc = now.AddDays(-1), GraceEndsAtUtc = now.AddDays(options.DefaultGraceDays) },
            "grace-last-day" => state with { Status = LicenseStatus.Grace, GraceEndsAtUtc = now.AddHours(6) },
            "restricted" => state with { Status = LicenseStatus.Restricted, TrialEndsAtUtc = now.AddDays(-30), GraceEndsAtUtc = now.AddDays(-1) },
            "active-timed" => state with { Status = LicenseStatus.Active, LicenseStartedAtUtc = now, LicenseEndsAtUtc = now.AddYears(1), IsPerpetual = false },
            "active-perpetual" => state with { Status = LicenseStatus.Active, LicenseStartedAtUtc = now, LicenseEndsAtUtc = null, IsPerpetual = true },
            "suspended" => state with { Status = LicenseStatus.Suspended },
            "revoked" => state with { Status = LicenseStatus.Revoked },
            "provider-offline" => state,
            _ => throw new ArgumentException($"Bilinmeyen senaryo: {request.Scenario}"),
        };
        var saved = await repo.SaveAsync(next with { UpdatedAtUtc = now }, ct);
        // Every simulation writes a DeveloperSimulationUsed event with the status before and
        // after. The event lets simulated changes be told apart in the event history.
        await repo.InsertEventAsync(installation.InstallationId, "DeveloperSimulationUsed", state.Status.ToString(), saved.Status.ToString(), "LICENSE_TRIAL_ACTIVE", $"Geliştirici simülasyonu: {request.Scenario}", null, "developer", now, ct);
        return Results.Ok(saved);
    }

    static async Task<IResult> ResetTrialAsync(
        LicensingOptions options, IInstallationIdentityService identity, ILicenseRepository repo,
        TimeProvider clock, CancellationToken ct)
    {
        if (!options.EnableDeveloperSimulation)
            return Results.Json(new { error = "Geliştirici simülasyonu bu ortamda etkin değil." }, statusCode: 403);
        var installation = await identity.EnsureInstallationAsync(ct);
        var now = clock.GetUtcNow();
        var state = await repo.GetStateAsync(installation.InstallationId, ct)
            ?? await repo.CreateTrialAsync(installation.InstallationId, now, options.DefaultTrialDays, options.DefaultGraceDays, ct);
        // Resets the record to a fresh trial from now and clears the license start, end and
        // perpetual flag. A simulated active license does not survive the reset. Unlike
        // SimulateAsync, this path writes no event and does not set UpdatedAtUtc here.
        var reset = state with
        {
            Status = LicenseStatus.Trial, TrialStartedAtUtc = now, TrialEndsAtUtc = now.AddDays(options.DefaultTrialDays),
            GraceEndsAtUtc = now.AddDays(options.DefaultTrialDays + options.DefaultGraceDays),
            LicenseStartedAtUtc = null, LicenseEndsAtUtc = null, IsPerpetual = false,
        };
        var saved = await repo.SaveAsync(reset, ct);
        return Results.Ok(saved);
    }

    static async Task<IResult> AdvanceClockAsync(
        AdvanceClockRequest request, LicensingOptions options, IInstallationIdentityService identity,
        ILicenseRepository repo, TimeProvider clock, CancellationToken ct)
    {
        if (!options.EnableDeveloperSimulation)
            return Results.Json(new { error = "Geliştirici simülasyonu bu ortamda etkin değil." }, statusCode: 403);
        var installation = await identity.EnsureInstallationAsync(ct);
        // Unlike the other dev hooks, this one does not create a trial when no state exists; it
        // returns 404.
        var state = await repo.GetStateAsync(installation.InstallationId, ct);
        if (state is null) return Results.NotFound();
        var now = clock.GetUtcNow();
        // Only LastKnownLocalTimeUtc moves, to now plus the requested days; the trial and grace
        // dates stay as they are. Example: Days 3 records a last-known local time three days ahead
        // of the real clock.
        var shifted = now.AddDays(request.Days);
        var saved = await repo.SaveAsync(state with { LastKnownLocalTimeUtc = shifted, UpdatedAtUtc = now }, ct);
        return Results.Ok(saved);
    }
}

/// <summary>
/// A null RemindAfterHours stores no dismiss-until time.
/// </summary>
public sealed record DismissNotificationRequest(int? RemindAfterHours);

/// <summary>
/// Scenario must be one of the names in SimulateAsync's switch.
/// </summary>
public sealed record SimulateLicenseRequest(string Scenario);
