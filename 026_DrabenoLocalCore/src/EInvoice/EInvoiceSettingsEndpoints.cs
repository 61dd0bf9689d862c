/*
 * Serves the tenant's e-invoice channel under "/einvoice": reading and updating preferences and
 * series prefixes, storing and clearing vendor credentials, a connection test, adopting a series
 * number from the vendor, a check of whether a sale may use the channel, and a taxpayer lookup.
 * Every handler takes tenant and user from the claims through AuthenticatedScope, and the
 * settings-changing, credential, test and adopt handlers also demand a daily super-admin session.
 * Handlers that change settings or credentials finish with ResponseAsync, which returns the stored
 * settings plus the status of both series for the current Istanbul year. Credentials are encrypted
 * by the license server, checked with a vendor Login, and only then saved. A prefix change or a
 * series adoption wakes jobs blocked on the series and signals the worker when any job woke.
 */
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.EInvoice.HizliEConnect;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Licensing;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Drabeno.LocalCore.EInvoice;

public static class EInvoiceSettingsEndpoints
{
    /// <summary>
    /// Relative path on the license server. SaveCredentialsAsync posts the plain username and
    /// password here through LicenseServerProxy, using the EncryptProxy profile.
    /// </summary>
    private const string EncryptPath = "/api/v1/device/einvoice/encrypt";

    /// <summary>
    /// Registers the routes and returns the builder for chaining. The route policy is only the
    /// first gate. SaveSettings, SaveCredentials, ClearCredentials, Test and AdoptSeries also
    /// reject any session that is not a daily super-admin session; GetSettings does not.
    /// </summary>
    public static IEndpointRouteBuilder MapEInvoiceSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        // Routes are relative to this group, so the full path depends on where the caller mounts
        // the builder.
        var group = app.MapGroup("/einvoice");

        group.MapGet("/settings", GetSettingsAsync)
            .RequireAuthorization("system.diagnostics.view")
            .Produces<EInvoiceSettingsResponse>();
        group.MapPut("/settings", SaveSettingsAsync)
            .RequireAuthorization("system.diagnostics.view")
            .Produces<EInvoiceSettingsResponse>();
        group.MapPost("/credentials", SaveCredentialsAsync)
            .RequireAuthorization("system.diagnostics.view")
            .Produces<EInvoiceSettingsResponse>();
        group.MapDelete("/credentials", ClearCredentialsAsync)
            .RequireAuthorization("system.diagnostics.view")
            .Produces<EInvoiceSettingsResponse>();
        group.MapPost("/test", TestAsync)
            .RequireAuthorization("system.diagnostics.view")
            .Produces<EInvoiceTestResponse>();
        group.MapPost("/series/adopt", AdoptSeriesAsync)
            .RequireAuthorization("system.diagnostics.view")
            .Produces<EInvoiceSeriesAdoptResponse>();

        // Channel and lookup use the "sale.create" policy and have no super-admin check inside.
        // Any user allowed to create a sale can call them.
        group.MapGet("/channel", GetChannelAsync)
            .RequireAuthorization("sale.create")
            .Produces<EInvoiceChannelResponse>();
        group.MapGet("/lookup", LookupAsync)
            .RequireAuthorization("sale.create")
            .Produces<EInvoiceLookupResponse>();
        return app;
    }

    /// <summary>
    /// Read-only view of the settings. It needs only the diagnostics policy, unlike the handlers
    /// that change settings.
    /// </summary>
    private static async Task<IResult> GetSettingsAsync(
        ClaimsPrincipal user,
        EInvoiceSettingsStore store,
        EInvoiceSeries series,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return Results.Ok(await ResponseAsync(store, series, clock, scope.TenantId, ct));
    }

    // Seri yılı İstanbul saatine göre belirlenir.
    internal static int CurrentSeriesYear(TimeProvider clock)
        => TimeZoneInfo.ConvertTime(clock.GetUtcNow(), BusinessDay.ResolveTimeZone("Europe/Istanbul")).Year;

    /// <summary>
    /// Reads the stored settings and then replaces Series with two statuses, e-Arşiv first and
    /// e-Fatura second. Each status is built from the prefix in the stored response. When it is
    /// called after an update, it reports the saved prefixes rather than the request's prefixes.
    /// </summary>
    private static async Task<EInvoiceSettingsResponse> ResponseAsync(
        EInvoiceSettingsStore store,
        EInvoiceSeries series,
        TimeProvider clock,
        string tenantId,
        CancellationToken ct,
        IReadOnlyList<string>? warnings = null)
    {
        // The result is a record, so the `with` expression below copies it and changes only Series
        // and SeriesWarnings.
        var response = await store.GetResponseAsync(tenantId, ct);
        var year = CurrentSeriesYear(clock);
        return response with
        {
            Series = new[]
            {
                await series.GetStatusAsync(tenantId, EInvoiceConstants.AppTypeEArsiv, response.PrefixEArsiv, year, ct),
                await series.GetStatusAsync(tenantId, EInvoiceConstants.AppTypeEFatura, response.PrefixEFatura, year, ct)
            },
            SeriesWarnings = warnings ?? Array.Empty<string>()
        };
    }

    /// <summary>
    /// Checks run in a fixed order: super-admin, prefix format, send type, duplicate prefixes,
    /// cross-type use of a prefix. Only after all of them pass are the warnings built, the
    /// preferences saved and the jobs woken. Any failed check returns before anything is written.
    /// </summary>
    private static async Task<IResult> SaveSettingsAsync(
        EInvoiceSettingsUpdateRequest? request,
        ClaimsPrincipal user,
        EInvoiceSettingsStore store,
        EInvoiceSeries series,
        EInvoiceJobStore jobs,
        EInvoiceWorkerSignal signal,
        TimeProvider clock,
        CancellationToken ct)
    {
        if (!LicenseOperationalGateMiddleware.IsDailySuperAdmin(user))
        {
            return DailySuperAdminRequired();
        }

        // A missing body becomes a request with every field absent, so it goes through the same
        // checks and the same save path.
        request ??= new EInvoiceSettingsUpdateRequest(null, null, null, null);
        var scope = AuthenticatedScope.From(user);

        // NormalizePrefix returns null both for an absent prefix and for an invalid one. The check
        // below tells the two apart: a prefix that was sent but came back null is invalid. For
        // example, " ab1 " becomes "AB1" and is accepted, while "AB" becomes null and is rejected
        // with 400.
        var prefixEArsiv = NormalizePrefix(request.PrefixEArsiv);
        var prefixEFatura = NormalizePrefix(request.PrefixEFatura);
        if ((request.PrefixEArsiv is not null && prefixEArsiv is null)
            || (request.PrefixEFatura is not null && prefixEFatura is null))
        {
            return Error(StatusCodes.Status400BadRequest, "EINVOICE_PREFIX_INVALID", "Seri öneki 3 karakter olmalı: büyük harf (A–Z) ya da rakam.");
        }

        // Stays null when no send type is sent. A value such as " auto " is trimmed and
        // upper-cased to "AUTO" and then compared ordinally with EInvoiceConstants.SendTypes.
        string? sendType = null;
        if (request.DefaultSendType is not null)
        {
            sendType = request.DefaultSendType.Trim().ToUpperInvariant();
            if (!EInvoiceConstants.SendTypes.Contains(sendType, StringComparer.Ordinal))
            {
                return Error(StatusCodes.Status400BadRequest, "EINVOICE_SEND_TYPE_INVALID", "Gönderim şekli AUTO, KAGIT ya da ELEKTRONIK olmalı.");
            }
        }

        // e-Arşiv ve e-Fatura seri önekleri aynı olamaz.
        var currentRow = await store.GetAsync(scope.TenantId, ct);
        // The effective prefixes merge the request with the stored values, so changing only one
        // prefix is still checked against the other. For example, with stored e-Fatura "FAT" and a
        // request for e-Arşiv "fat", the normalized "FAT" equals "FAT" and the request fails.
        var current = EInvoiceSettingsStore.ToResponse(currentRow);
        var effectiveArsiv = prefixEArsiv ?? current.PrefixEArsiv;
        var effectiveFatura = prefixEFatura ?? current.PrefixEFatura;
        if (effectiveArsiv == effectiveFatura)
        {
            return Error(StatusCodes.Status400BadRequest, "EINVOICE_PREFIX_DUPLICATE", "e-Arşiv ve e-Fatura seri önekleri farklı olmalı.");
        }

        // Önek tenant genelinde tek belge türüne bağlı: diğer türde kullanılmış bir önek seçilemez.
        if ((prefixEArsiv is not null && prefixEArsiv != current.PrefixEArsiv && await store.IsPrefixUsedByOtherAppTypeAsync(scope.TenantId, prefixEArsiv, EInvoiceConstants.AppTypeEArsiv, ct))
            || (prefixEFatura is not null && prefixEFatura != current.PrefixEFatura && await store.IsPrefixUsedByOtherAppTypeAsync(scope.TenantId, prefixEFatura, EInvoiceConstants.AppTypeEFatura, ct)))
        {
            // The store is asked only about a prefix that differs from the stored one. A prefix
            // sent again unchanged is never checked for use by the other document type.
            return Error(StatusCodes.Status400BadRequest, "EINVOICE_PREFIX_USED", "Bu önekle diğer belge türünde (e-Arşiv / e-Fatura) numara kesilmiş; başka bir önek seçin.");
        }

        // Bilgilendirme yalnızca kimliği tanımlı olan ve gerçekten değişen seri için üretilir; kaydı engellemez.
        var changed = new List<(int AppType, string Prefix)>();
        // Uses the same comparison with the stored prefixes as the checks above. Sending back the
        // current prefix counts as no change, so it produces no warning and wakes no jobs.
        if (prefixEArsiv is not null && prefixEArsiv != current.PrefixEArsiv)
        {
            changed.Add((EInvoiceConstants.AppTypeEArsiv, prefixEArsiv));
        }

        if (prefixEFatura is not null && prefixEFatura != current.PrefixEFatura)
        {
            changed.Add((EInvoiceConstants.AppTypeEFatura, prefixEFatura));
        }

        var warnings = new List<string>();
        // Warnings need a vendor query, so they are built only when credentials are stored. `==
        // true` also covers a missing settings row.
        if (changed.Count > 0 && currentRow?.HasCredentials == true)
        {
            // The year is computed once and used for every changed prefix in this request.
            var year = CurrentSeriesYear(clock);
            foreach (var (appType, prefix) in changed)
            {
                // A warning is only advisory. Warnings are collected before the save, and none of
                // them stops the save.
                var warning = await DescribeNewSeriesAsync(series, scope.TenantId, appType, prefix, year, ct);
                if (warning is not null)
                {
                    warnings.Add(warning);
                }
            }
        }

        // Stores the normalized prefixes, the upper-cased send type and Enabled as sent; fields
        // left absent are passed on as null.
        await store.UpdatePreferencesAsync(scope.TenantId, new EInvoiceSettingsUpdateRequest(request.Enabled, prefixEArsiv, prefixEFatura, sendType), scope.UserId, clock.GetUtcNow(), ct);

        // Önek değiştiyse seri yüzünden bekleyen işler uyandırılır.
        if (changed.Count > 0 && await jobs.WakeSeriesBlockedIssuesAsync(scope.TenantId, clock.GetUtcNow(), ct) > 0)
        {
            signal.Notify();
        }

        // The fresh response carries the warnings collected before the save.
        return Results.Ok(await ResponseAsync(store, series, clock, scope.TenantId, ct, warnings));
    }

    // Yeni önek için satıcıdaki durum okunur ve yalnızca bilgilendirme üretilir.
    private static async Task<string?> DescribeNewSeriesAsync(EInvoiceSeries series, string tenantId, int appType, string prefix, int year, CancellationToken ct)
    {
        // The key is built here so that every message below names the series the same way.
        var key = EInvoiceSeries.SeriesKey(prefix, year);
        var vendor = await series.GetVendorLastAsync(tenantId, appType, prefix, year, ct);
        // If the vendor's last number cannot be read, the method returns an "unverified" note
        // instead of failing. The series is then checked at the first send.
        if (!vendor.Read)
        {
            return $"{key} serisinin satıcıdaki durumu doğrulanamadı; ilk gönderimde denetlenecek.";
        }

        var local = await series.GetRowAsync(tenantId, appType, prefix, year, ct);
        // A missing local row counts as local last number 0.
        var localLast = local?.LastSeq ?? 0L;
        // This assumes a successful read always carries a value.
        var vendorLast = vendor.Last!.Value;

        // Satıcı bu kurulumunkinden ileride: numara verilmeden önce karar gerekir.
        if (vendorLast > localLast)
        {
            // Example: vendor last 120 and local 0 gives the "adoption approval needed" note.
            // Vendor 120 and local 80 gives the "another installation may be using this series"
            // note. Vendor 120 and local 120 or higher reaches the return below and gives no
            // warning.
            return localLast == 0
                ? $"{key} serisi satıcıda {EInvoiceSeries.FormatSequence(vendorLast)} numarasına kadar kullanılmış; ilk gönderim öncesi devralma onayı gerekecek."
                : $"{key} serisi satıcıda {EInvoiceSeries.FormatSequence(vendorLast)} numarasına kadar kullanılmış, bu kurulumda son {EInvoiceSeries.FormatSequence(localLast)}; başka bir kurulum bu seriyi kullanıyor olabilir — numara verilmeden önce karar gerekecek.";
        }

        return null;
    }

    /// <summary>
    /// Adopts the vendor's position for the prefix of the requested document type in the current
    /// year. After a real adoption, it clears cached warnings and releases jobs blocked on that
    /// series.
    /// </summary>
    private static async Task<IResult> AdoptSeriesAsync(
        EInvoiceSeriesAdoptRequest? request,
        ClaimsPrincipal user,
        EInvoiceSettingsStore store,
        EInvoiceSeries series,
        EInvoiceJobStore jobs,
        EInvoiceWorkerSignal signal,
        EInvoiceDispatcher dispatcher,
        TimeProvider clock,
        ILoggerFactory loggers,
        CancellationToken ct)
    {
        if (!LicenseOperationalGateMiddleware.IsDailySuperAdmin(user))
        {
            return DailySuperAdminRequired();
        }

        // A missing body gives 0. Any value other than the two document-type constants is rejected
        // with 400.
        int appType = request?.AppType ?? 0;
        if (appType is not (EInvoiceConstants.AppTypeEFatura or EInvoiceConstants.AppTypeEArsiv))
        {
            return Error(StatusCodes.Status400BadRequest, "EINVOICE_APP_TYPE_INVALID", "Belge türü 3 (e-Arşiv) ya da 1 (e-Fatura) olmalı.");
        }

        var scope = AuthenticatedScope.From(user);
        var row = await store.GetAsync(scope.TenantId, ct);
        // Adoption needs a vendor query, so a tenant without stored credentials gets 409 before
        // any call is made.
        if (row is null || !row.HasCredentials)
        {
            return Error(StatusCodes.Status409Conflict, "EINVOICE_NO_CREDENTIALS", "e-Belge kimlik bilgisi tanımlı değil; seri satıcıda doğrulanamaz.");
        }

        // The prefix comes from the stored settings, not from the request. Only the currently
        // configured series can be adopted.
        var prefix = appType == EInvoiceConstants.AppTypeEArsiv ? row.PrefixEArsiv : row.PrefixEFatura;
        var year = CurrentSeriesYear(clock);
        var result = await series.AdoptAsync(scope.TenantId, appType, prefix, year, scope.UserId, ct);
        if (!result.Ok)
        {
            // Satıcı mesajı operatöre maskelenerek iletilir.
            var sanitized = EInvoiceRedaction.Mask(result.Message);
            // An Invalid result maps to 502; every other failure maps to 503. The masked vendor
            // text is added only when it is not blank, and in parentheses for the 503 case.
            return result.Kind == EInvoiceSeriesSyncKind.Invalid
                ? Error(StatusCodes.Status502BadGateway, "EINVOICE_VENDOR_INVALID", "Satıcının seri yanıtı geçersiz; seri devralınmadı." + (string.IsNullOrWhiteSpace(sanitized) ? "" : " " + sanitized))
                : Error(StatusCodes.Status503ServiceUnavailable, "EINVOICE_VENDOR_UNAVAILABLE", "e-Belge sağlayıcısına ulaşılamadı; seri devralınmadı. İnternet bağlantısını kontrol edip tekrar deneyin." + (string.IsNullOrWhiteSpace(sanitized) ? "" : " (" + sanitized + ")"));
        }

        var seriesKey = EInvoiceSeries.SeriesKey(prefix, year);
        // The "nothing to adopt" outcome is found by comparing the message with the constant. It
        // returns 200 with the adopted flag false and clears no warnings, wakes no jobs and writes
        // no log.
        if (result.Message == EInvoiceSeries.NothingToAdoptMessage)
        {
            return Results.Ok(new EInvoiceSeriesAdoptResponse(false, result.Message, await series.GetStatusAsync(scope.TenantId, appType, prefix, year, ct)));
        }

        // After a real adoption, the cached warnings for this series key are dropped so they are
        // no longer reported, and jobs blocked on the series are woken.
        dispatcher.ForgetSeriesWarnings(scope.TenantId, seriesKey);
        var woken = await jobs.WakeSeriesBlockedIssuesAsync(scope.TenantId, clock.GetUtcNow(), ct);
        if (woken > 0)
        {
            signal.Notify();
        }

        // Logged at warning level with the vendor's last number, the local number before and
        // after, the user and the woken-job count.
        loggers.CreateLogger("EInvoice").LogWarning(
            "e-Belge serisi devralındı. seri={Series} satıcı_son={VendorLast} yerel_önce={Before} yerel_sonra={After} kullanıcı={UserId} uyandırılan_iş={Woken}",
            seriesKey, result.VendorLast, result.LocalBefore, result.LocalAfter, scope.UserId, woken);
        return Results.Ok(new EInvoiceSeriesAdoptResponse(true, null, await series.GetStatusAsync(scope.TenantId, appType, prefix, year, ct)));
    }

    // Akış: lisans sunucusu şifreler → sağlayıcıya Login denenir → kimlik yalnız Login kabul edince yazılır.
    // Firma (VKN) ya da adres değişirse seriler sıfırlanır.
    private static async Task<IResult> SaveCredentialsAsync(
        EInvoiceCredentialsRequest? request,
        HttpContext ctx,
        ClaimsPrincipal user,
        EInvoiceSettingsStore store,
        EInvoiceSeries series,
        IHizliEConnectApi api,
        TimeProvider clock,
        ILoggerFactory loggers,
        CancellationToken ct)
    {
        // Credentials are written only after the license server has encrypted them and the vendor
        // has accepted a Login with the result. Any failure before that point leaves the stored
        // credentials unchanged.
        if (!LicenseOperationalGateMiddleware.IsDailySuperAdmin(user))
        {
            return DailySuperAdminRequired();
        }

        // The username must contain a non-whitespace character, but the password only needs to be
        // non-empty. The username is trimmed before it is sent; the password is sent as given.
        if (string.IsNullOrWhiteSpace(request?.Username) || string.IsNullOrEmpty(request.Password))
        {
            return Error(StatusCodes.Status400BadRequest, "EINVOICE_CREDENTIALS_REQUIRED", "Web servis kullanıcı adı ve şifresi zorunlu.");
        }

        var scope = AuthenticatedScope.From(user);
        var log = loggers.CreateLogger("EInvoice");
        var response = await LicenseServerProxy.SendAsync(ctx, EncryptProxy, HttpMethod.Post, EncryptPath,
            new { username = request.Username.Trim(), password = request.Password }, ct);

        // Only a 200 response with a JSON object body counts as success. For anything else,
        // Describe pulls the upstream code and message. Only the code is logged, and the upstream
        // message, if any, is passed back with 502.
        if (response is not JsonProxyResult { StatusCode: 200 } ok || ok.Body.ValueKind != JsonValueKind.Object)
        {
            var (upstreamCode, upstreamMessage) = Describe(response);
            log.LogWarning("e-Belge kimlik şifreleme başarısız (upstream_code={Code}).", upstreamCode);
            return Results.Json(new { code = "EINVOICE_PROXY_FAILED", message = upstreamMessage ?? "Lisans sunucusu e-Belge kimliğini şifreleyemedi.", upstreamCode }, statusCode: StatusCodes.Status502BadGateway);
        }

        // All four fields must be present and non-blank, or the response is treated as incomplete.
        var credentials = ReadCredentials(ok.Body);
        if (credentials is null)
        {
            return Error(StatusCodes.Status502BadGateway, "EINVOICE_PROXY_FAILED", "Lisans sunucusu yanıtında e-Belge kimliği eksik.");
        }

        // This overload logs in with the credentials just received, not with the stored ones, so
        // nothing is saved yet.
        var login = await api.LoginAsync(credentials, ct);
        // The default label is chosen only when no other case matches, wherever it stands. An Ok
        // outcome therefore reaches the break and goes on to the save.
        switch (login.Outcome)
        {
            case EConnectCallOutcome.Unauthorized or EConnectCallOutcome.Rejected:
                log.LogInformation("e-Belge Login reddedildi; kimlik saklanmadı.");
                return Error(StatusCodes.Status400BadRequest, "EINVOICE_LOGIN_FAILED", string.IsNullOrWhiteSpace(login.Message) ? "e-Belge sağlayıcısı girişi reddetti." : "e-Belge sağlayıcısı girişi reddetti: " + login.Message);
            case EConnectCallOutcome.NotConfigured:
                return Error(StatusCodes.Status502BadGateway, "EINVOICE_PROXY_FAILED", "Lisans sunucusundan gelen e-Belge adresi geçersiz (HTTPS olmalı).");
            default:
                log.LogWarning("e-Belge Login yapılamadı ({Outcome}); kimlik saklanmadı.", login.Outcome);
                return Error(StatusCodes.Status503ServiceUnavailable, "EINVOICE_VENDOR_UNAVAILABLE", "e-Belge sağlayıcısına ulaşılamadı; kimlik kaydedilmedi. İnternet bağlantısını kontrol edip tekrar deneyin.");
            case EConnectCallOutcome.Ok:
                break;
        }

        // The previous row is read before the save so that the comparison below sees the old
        // address and VKN.
        var previous = await store.GetAsync(scope.TenantId, ct);
        var firm = FirmOf(login.Value!);
        await store.SaveCredentialsAsync(scope.TenantId, credentials, firm, scope.UserId, clock.GetUtcNow(), ct);
        // After new credentials are saved, the cached token is dropped and the GIB cache is
        // cleared, so later calls do not reuse state from the old credentials.
        api.InvalidateToken(scope.TenantId);
        await store.ClearGibCacheAsync(scope.TenantId, ct);
        // True only when credentials existed before, the base URL matches ignoring case and
        // trailing slashes, and the VKN matches ordinally; two missing VKNs count as equal. When
        // it is false (first credentials, a new address or a new VKN), the stored series are
        // cleared.
        var firmChanged = previous is not null
                          && previous.HasCredentials
                          && string.Equals(NormalizeBaseUrl(previous.BaseUrl), NormalizeBaseUrl(credentials.BaseUrl), StringComparison.OrdinalIgnoreCase)
                          && string.Equals(previous.FirmVkn?.Trim(), firm.Vkn, StringComparison.Ordinal);
        if (!firmChanged)
        {
            await store.ClearSeriesAsync(scope.TenantId, ct);
        }

        return Results.Ok(await ResponseAsync(store, series, clock, scope.TenantId, ct));
    }

    /// <summary>
    /// Performs the same token and GIB-cache reset as a credential save but leaves the series rows
    /// alone.
    /// </summary>
    private static async Task<IResult> ClearCredentialsAsync(
        ClaimsPrincipal user,
        EInvoiceSettingsStore store,
        EInvoiceSeries series,
        IHizliEConnectApi api,
        TimeProvider clock,
        CancellationToken ct)
    {
        if (!LicenseOperationalGateMiddleware.IsDailySuperAdmin(user))
        {
            return DailySuperAdminRequired();
        }

        var scope = AuthenticatedScope.From(user);
        await store.ClearCredentialsAsync(scope.TenantId, scope.UserId, clock.GetUtcNow(), ct);
        api.InvalidateToken(scope.TenantId);
        await store.ClearGibCacheAsync(scope.TenantId, ct);
        return Results.Ok(await ResponseAsync(store, series, clock, scope.TenantId, ct));
    }

    // Test: Login (firma bilgisi) + kontör sorgusu.
    private static async Task<IResult> TestAsync(
        ClaimsPrincipal user,
        EInvoiceSettingsStore store,
        IHizliEConnectApi api,
        TimeProvider clock,
        CancellationToken ct)
    {
        if (!LicenseOperationalGateMiddleware.IsDailySuperAdmin(user))
        {
            return DailySuperAdminRequired();
        }

        var scope = AuthenticatedScope.From(user);
        // This overload logs in with the tenant's stored credentials.
        var login = await api.LoginAsync(scope.TenantId, ct);
        if (login.Outcome == EConnectCallOutcome.NotConfigured)
        {
            // When no credentials are stored, nothing is recorded and the call returns 200 with
            // the NO_CREDENTIALS code. Every result of the test returns 200, and the outcome is
            // carried in the body.
            return Results.Ok(new EInvoiceTestResponse(false, "NO_CREDENTIALS", login.Message, null, null, null));
        }

        if (!login.Ok)
        {
            // Unauthorized and Rejected map to LOGIN_FAILED; every other failed outcome maps to
            // VENDOR_UNAVAILABLE. The message is recorded as the last login error.
            var code = login.Outcome is EConnectCallOutcome.Unauthorized or EConnectCallOutcome.Rejected ? "LOGIN_FAILED" : "VENDOR_UNAVAILABLE";
            var message = code == "LOGIN_FAILED" ? "e-Belge sağlayıcısı girişi reddetti: " + login.Message : "e-Belge sağlayıcısına ulaşılamadı.";
            await store.RecordLoginAsync(scope.TenantId, null, message, clock.GetUtcNow(), ct);
            return Results.Ok(new EInvoiceTestResponse(false, code, message, null, null, null));
        }

        var firm = FirmOf(login.Value!);
        // A successful login records the firm details with no error.
        await store.RecordLoginAsync(scope.TenantId, firm, null, clock.GetUtcNow(), ct);

        // VKN'siz kimlikte kontör sorgulanmaz.
        if (string.IsNullOrWhiteSpace(firm.Vkn))
        {
            // Connection success is reported without a credit count when the vendor returned no
            // VKN.
            return Results.Ok(new EInvoiceTestResponse(true, null, "Bağlantı başarılı (firma VKN'si gelmedi; kontör sorgulanmadı).", firm, null, null));
        }

        // The credit result may be null. The note below then falls back from the message to the
        // outcome name, and both may be empty.
        var credit = await api.GetCustomerCreditCountAsync(scope.TenantId, firm.Vkn, ct);
        if (credit is null || !credit.Ok || credit.Value is not { IsSucceeded: true } count)
        {
            return Results.Ok(new EInvoiceTestResponse(true, null, "Bağlantı başarılı; kontör bilgisi alınamadı (" + (credit?.Message ?? credit?.Outcome.ToString()) + ").", firm, null, null));
        }

        // Full success reports both the remaining and the total credit.
        return Results.Ok(new EInvoiceTestResponse(true, null, "Bağlantı başarılı.", firm, count.RemainCredit, count.TotalCredit));
    }

    private static async Task<IResult> GetChannelAsync(
        string? fiscalDeviceProfileId,
        ClaimsPrincipal user,
        EInvoiceSettingsStore store,
        FiscalCoordinator fiscal,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // A blank device profile id is passed as null.
        var device = await fiscal.DescribeDeviceAsync(
            scope.TenantId, scope.BranchId, scope.TerminalId,
            string.IsNullOrWhiteSpace(fiscalDeviceProfileId) ? null : fiscalDeviceProfileId, ct);
        var row = await store.GetAsync(scope.TenantId, ct);
        // When no settings row exists, the provider name falls back to this default.
        var provider = row?.Provider ?? "HizliTeknoloji";

        // The checks run in order. A fiscal device that issues customer invoices itself wins over
        // every e-invoice setting, then a disabled or missing row, then missing credentials.
        if (device.SupportsCustomerInvoice)
        {
            return Results.Ok(new EInvoiceChannelResponse(false, "DEVICE_HANDLES_INVOICE", provider));
        }

        if (row is null || !row.IsEnabled)
        {
            return Results.Ok(new EInvoiceChannelResponse(false, "DISABLED", provider));
        }

        if (!row.HasCredentials)
        {
            return Results.Ok(new EInvoiceChannelResponse(false, "NO_CREDENTIALS", provider));
        }

        return Results.Ok(new EInvoiceChannelResponse(true, null, provider));
    }

    // Mükellef sorgusu: firmanın e-Arşiv/e-Fatura mükellefiyeti.
    private static async Task<IResult> LookupAsync(
        string taxNumber,
        ClaimsPrincipal user,
        EInvoiceGibLookup lookup,
        EInvoiceSettingsStore store,
        CancellationToken ct)
    {
        // The tax number is trimmed, and a null value is passed on to IsValidTaxNumber as it is.
        var normalized = taxNumber?.Trim();
        if (!EInvoiceGibLookup.IsValidTaxNumber(normalized))
        {
            return Error(StatusCodes.Status400BadRequest, "EINVOICE_TAX_NUMBER_INVALID", "Vergi kimlik numarası 10 haneli (VKN) ya da 11 haneli (TCKN) olmalı.");
        }

        var scope = AuthenticatedScope.From(user);
        var row = await store.GetAsync(scope.TenantId, ct);
        if (row is null || !row.IsEnabled)
        {
            return Error(StatusCodes.Status503ServiceUnavailable, "EINVOICE_LOOKUP_UNAVAILABLE", "e-Belge kanalı kapalı; mükellef sorgusu yapılamaz (Ayarlar ▸ Mali Cihaz ▸ e-Belge).");
        }

        if (!row.HasCredentials)
        {
            return Error(StatusCodes.Status503ServiceUnavailable, "EINVOICE_LOOKUP_UNAVAILABLE", "e-Belge kimlik bilgisi tanımlı değil; mükellef sorgusu yapılamaz.");
        }

        // The lookup is asked not to force a refresh, so it may answer from its cache.
        var result = await lookup.LookupAsync(scope.TenantId, normalized, forceRefresh: false, ct);
        if (result.Status == EInvoiceLookupStatus.Unavailable)
        {
            return Error(StatusCodes.Status503ServiceUnavailable, "EINVOICE_LOOKUP_UNAVAILABLE", result.Message ?? "Mükellef sorgusu yapılamıyor.");
        }

        // This assumes every status other than Unavailable carries a check time.
        return Results.Ok(new EInvoiceLookupResponse(result.TaxNumber, result.Kind, result.Aliases, result.CheckedAtUtc!.Value));
    }

    /// <summary>
    /// Returns null both for absent input and for input that fails the pattern. Callers compare
    /// against the raw value to tell the two apart.
    /// </summary>
    private static string? NormalizePrefix(string? prefix)
    {
        if (prefix is null)
        {
            return null;
        }

        // The value is upper-cased before matching, so lowercase input passes. Letters outside
        // A–Z, such as Turkish letters, still fail the pattern.
        var normalized = prefix.Trim().ToUpperInvariant();
        return PrefixPattern.IsMatch(normalized) ? normalized : null;
    }

    /// <summary>
    /// Blank fields become null. A branch code becomes text only when it is greater than zero;
    /// zero, a negative value or none gives null.
    /// </summary>
    private static EInvoiceFirm FirmOf(LoginOutput output) => new(
        Blank(output.VknTckn), Blank(output.Unvan), Blank(output.VergiDairesi), Blank(output.EFaturaGb),
        output.SubeKodu is > 0 ? output.SubeKodu.Value.ToString(CultureInfo.InvariantCulture) : null);

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Removes surrounding whitespace and every trailing slash, so "…/api//" and "…/api" compare
    /// equal.
    /// </summary>
    private static string? NormalizeBaseUrl(string? baseUrl) => baseUrl?.Trim().TrimEnd('/');

    /// <summary>
    /// Property names are matched case-insensitively. The first string-valued match wins, and
    /// non-string values are skipped. Blank trims values, including the password, and a blank value
    /// counts as missing.
    /// </summary>
    private static EConnectCredentials? ReadCredentials(JsonElement body)
    {
        string? Find(string name)
        {
            foreach (var property in body.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.String)
                {
                    return Blank(property.Value.GetString());
                }
            }

            return null;
        }

        var username = Find("username");
        var password = Find("password");
        var apiKey = Find("apiKey");
        var baseUrl = Find("baseUrl");
        return username is not null && password is not null && apiKey is not null && baseUrl is not null
            ? new EConnectCredentials(baseUrl, apiKey, username, password)
            : null;
    }

    /// <summary>
    /// Accepts a proxy result or any result that carries a value; the value is serialized so its
    /// code and message can be read. Non-object bodies and non-string fields give null.
    /// </summary>
    private static (string? Code, string? Message) Describe(IResult? result)
    {
        var body = result switch
        {
            JsonProxyResult proxy => (JsonElement?)proxy.Body,
            IValueHttpResult { Value: not null } valueResult => JsonSerializer.SerializeToElement(valueResult.Value),
            _ => null
        };
        if (body is not { ValueKind: JsonValueKind.Object } element)
        {
            return (null, null);
        }

        string? Read(string name) => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        return (Read("code"), Read("message"));
    }

    /// <summary>
    /// Every error body has the same two-field shape, code and message.
    /// </summary>
    private static IResult Error(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);

    /// <summary>
    /// Returned as 403 by every handler that needs a daily super-admin session.
    /// </summary>
    private static IResult DailySuperAdminRequired() => Results.Json(new
    {
        message = "Bu işlem yalnızca günlük yönetici şifresiyle açılmış oturumda kullanılabilir. Lütfen günlük yönetici şifresiyle giriş yapın.",
        code = "DAILY_SUPER_ADMIN_REQUIRED"
    }, statusCode: StatusCodes.Status403Forbidden);

    /// <summary>
    /// Exactly three characters, each A–Z or 0–9.
    /// </summary>
    private static readonly Regex PrefixPattern = new("^[A-Z0-9]{3}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// An unreachable server and a bad response share one error code, so the client sees the same
    /// code for both.
    /// </summary>
    private static readonly LicenseProxyProfile EncryptProxy = new(
        "EInvoice",
        "e-Belge kimlik şifreleme",
        UnavailableCode: "EINVOICE_PROXY_FAILED",
        BadResponseCode: "EINVOICE_PROXY_FAILED",
        NotFoundMessage: "Lisans sunucusu e-Belge kimlik şifrelemeyi henüz desteklemiyor.");
}
