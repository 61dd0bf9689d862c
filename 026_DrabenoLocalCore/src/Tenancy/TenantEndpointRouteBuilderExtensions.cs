/*
 * Maps the tenant back-office HTTP routes and implements their handlers for the business sector,
 * capability profile and add-ons, license type, per-branch restaurant settings, company profile
 * and logo. Every handler builds an AuthenticatedScope from the caller's claims and opens its own
 * connection from IDbConnectionFactory. Most writes change the row, insert an audit_logs record
 * through InsertAuditAsync and, for most tenants-row changes, emit a TenantProfileUpserted event
 * through EmitTenantProfileUpsertedAsync, all in one transaction that is rolled back with the
 * exception rethrown on failure. Capability changes invalidate TenantCapabilityCache only after
 * commit. The license type is changed through ILicenseActivationService first and reverted if its
 * audit write fails. Logo bytes are stored in SharedImageStore inside the transaction, while the
 * local file cache is touched only after commit.
 */
using System.Data;
using System.IO;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Industry;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Reference;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Tenancy;

/// <summary>Kiracı yönetim uçları: sektör, yetenek profili ve ekleri, lisans türü, restoran
/// ayarları, firma profili ve logo.
///
/// Tenant kimliği yalnız oturumun claim'lerinden gelir (request gövdesinden değil). Okuma için
/// <c>product.view</c>, değişiklikler için <c>tenant.manage</c> gerekir.</summary>
public static class TenantEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Upper limit in bytes, 2 × 1024 × 1024 = 2,097,152, applied in UploadTenantLogoAsync to the
    /// decoded image rather than to the base64 text, which is about a third longer.
    /// </summary>
    private const int MaxLogoSourceBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Row shape for the tenants columns read by LoadIndustryAsync and UpdateIndustryAsync. Dapper
    /// fills it by matching the quoted column aliases in those queries to the constructor parameter
    /// names, so renaming a parameter without also changing its alias breaks the mapping. The flags
    /// and table count arrive as nullable integers and are turned into API types by the properties
    /// below.
    /// </summary>
    private sealed record TenantIndustryRow(
        string IndustryType,
        string? IndustryConfiguredAt,
        long? HasBarcodeScale,
        long? HasGreengrocerDepartment,
        long? RestaurantTableCount,
        string CapabilityProfile,
        string? CapabilityAddons)
    {
        /// <summary>
        /// Turns the stored integer flag into a nullable bool: null stays null, 0 becomes false and
        /// any other value becomes true, so 1 → true.
        /// </summary>
        public bool? HasBarcodeScaleValue => HasBarcodeScale is null ? null : HasBarcodeScale != 0;
        /// <summary>
        /// Same conversion as HasBarcodeScaleValue: null → null, 0 → false, any other number →
        /// true.
        /// </summary>
        public bool? HasGreengrocerDepartmentValue =>
            HasGreengrocerDepartment is null ? null : HasGreengrocerDepartment != 0;
        /// <summary>
        /// Narrows the nullable long column to the nullable int used in TenantIndustryResponse;
        /// null stays null.
        /// </summary>
        public int? RestaurantTableCountValue =>
            RestaurantTableCount is null ? null : (int)RestaurantTableCount;
    }

    /// <summary>
    /// Settable-property class that Dapper fills from the add-ons query in
    /// UpdateCapabilityAddonsAsync; both values are only written to the audit record.
    /// </summary>
    private sealed class CapabilityAddonsRow
    {
        /// <summary>
        /// Raw stored add-ons text; CapabilityAddons.Parse turns it into the audit's old value, and
        /// null is passed to Parse unchanged.
        /// </summary>
        public string? CapabilityAddons { get; set; }
        /// <summary>
        /// Profile held before the change, kept so the audit shows what the forced reset to
        /// industry_default replaced.
        /// </summary>
        public string? CapabilityProfile { get; set; }
    }

    /// <summary>
    /// Registers every route of this class on the given builder and returns the same builder so
    /// calls can be chained. Each route carries its own authorization policy: the industry read
    /// uses product.view, the restaurant-settings read uses restaurant.check.manage, and every
    /// other route, including the profile and logo reads, uses tenant.manage. The add-on and
    /// license-type handlers further require a daily super-admin session inside the handler.
    /// </summary>
    public static IEndpointRouteBuilder MapTenantEndpoints(this IEndpointRouteBuilder app)
    {
        // Read-only route; the response body is built by LoadIndustryAsync, which other code can
        // call directly because it is internal.
        app.MapGet("/backoffice/tenant/industry", GetIndustryAsync)
            .RequireAuthorization("product.view");

        app.MapPut("/backoffice/tenant/industry", UpdateIndustryAsync)
            .RequireAuthorization("tenant.manage");

        app.MapPut("/backoffice/tenant/capability-profile", UpdateCapabilityProfileAsync)
            .RequireAuthorization("tenant.manage");

        app.MapPut("/backoffice/tenant/capability-addons", UpdateCapabilityAddonsAsync)
            .RequireAuthorization("tenant.manage");

        app.MapPut("/backoffice/tenant/license-type", UpdateLicenseTypeAsync)
            .RequireAuthorization("tenant.manage");

        app.MapPost("/backoffice/tenant/restaurant-tables", BulkCreateRestaurantTablesAsync)
            .RequireAuthorization("tenant.manage");

        // The settings read and the settings write are guarded by different policies, so a caller
        // may be able to read restaurant settings without being able to change them.
        app.MapGet("/backoffice/tenant/restaurant-settings", GetRestaurantSettingsAsync)
            .RequireAuthorization("restaurant.check.manage");

        app.MapPut("/backoffice/tenant/restaurant-settings", UpdateRestaurantSettingsAsync)
            .RequireAuthorization("tenant.manage");

        app.MapGet("/backoffice/tenant/profile", GetProfileAsync)
            .RequireAuthorization("tenant.manage");

        app.MapPut("/backoffice/tenant/profile", UpdateProfileAsync)
            .RequireAuthorization("tenant.manage");

        app.MapPost("/backoffice/tenant/logo", UploadTenantLogoAsync)
            .RequireAuthorization("tenant.manage");

        app.MapDelete("/backoffice/tenant/logo", ClearTenantLogoAsync)
            .RequireAuthorization("tenant.manage");

        // The {fileName} segment is checked against the stored-name format inside
        // GetTenantLogoFileAsync before any lookup happens.
        app.MapGet("/backoffice/tenant/logo/{fileName}", GetTenantLogoFileAsync)
            .RequireAuthorization("tenant.manage");

        return app;
    }

    /// <summary>
    /// Resolves the tenant from the claims, opens a connection that the using declaration disposes
    /// when the method returns, and returns 200 with the industry description.
    /// </summary>
    private static async Task<IResult> GetIndustryAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        var response = await LoadIndustryAsync(conn, dialect, scope.TenantId, ct);
        return Results.Ok(response);
    }

    /// <summary>
    /// Reads the tenant's industry-related columns and shapes them into TenantIndustryResponse.
    /// Dapper's QuerySingleAsync throws when no row or more than one row matches, so an unknown
    /// tenant id surfaces as an exception rather than an empty response. The caller supplies an
    /// already opened connection; no transaction is used.
    /// </summary>
    internal static async Task<TenantIndustryResponse> LoadIndustryAsync(
        IDbConnection conn, SqlDialect dialect, string tenantId, CancellationToken ct)
    {
        // TimestampAsText lets the dialect render industry_configured_at as text so the response
        // carries a string whatever the database's timestamp type is.
        var row = await conn.QuerySingleAsync<TenantIndustryRow>(new CommandDefinition(
            $"SELECT industry_type AS \"IndustryType\", {dialect.TimestampAsText("industry_configured_at")} AS \"IndustryConfiguredAt\",\r\n" +
            "       has_barcode_scale AS \"HasBarcodeScale\", has_greengrocer_department AS \"HasGreengrocerDepartment\",\r\n" +
            "       restaurant_table_count AS \"RestaurantTableCount\", capability_profile AS \"CapabilityProfile\",\r\n" +
            "       capability_addons AS \"CapabilityAddons\"\r\n" +
            "  FROM tenants WHERE id = @TenantId",
            new { TenantId = tenantId },
            cancellationToken: ct));

        // Kayıtlı metin bilinmeyen bir sektörse etkin sektör olarak güvenli varsayılan döner;
        // ham metin de ayrıca yanıtta kalır.
        var industry = IndustryCapabilitiesProvider.GetOrMixed(row.IndustryType);
        // The stored industry text is returned both raw and as the effective type from GetOrMixed,
        // so a client can tell when an unrecognised stored value is being treated as another type.
        return new TenantIndustryResponse(
            row.IndustryType,
            row.IndustryConfiguredAt,
            industry.IndustryType,
            row.HasBarcodeScaleValue,
            row.HasGreengrocerDepartmentValue,
            row.RestaurantTableCountValue,
            row.CapabilityProfile,
            CapabilityAddons.Parse(row.CapabilityAddons));
    }

    /// <summary>
    /// Validates the requested sector, then in one serializable transaction reads the previous
    /// values, derives the two scale flags, updates the tenant, writes the audit record and emits
    /// the profile event. The table count, capability profile and add-ons are not changed here, so
    /// the response copies them from the row read before the update.
    /// </summary>
    private static async Task<IResult> UpdateIndustryAsync(
        UpdateTenantIndustryRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        Industry.TenantCapabilityCache capabilities,
        CancellationToken ct)
    {
        // Trimming happens before validation, so " butcher " is accepted and stored as "butcher";
        // a missing value stays null and is left to IndustryTypes.IsValid to reject.
        string? industryType = request.IndustryType?.Trim();
        if (!Industry.IndustryTypes.IsValid(industryType))
        {
            // A rejected type returns 400 together with the full list of accepted types, so the
            // client can rebuild its choices from the response.
            return Results.BadRequest(new
            {
                Code = "INVALID_INDUSTRY_TYPE",
                Message = "Geçerli bir sektör seçilmelidir.",
                AllowedIndustryTypes = Industry.IndustryTypes.All,
            });
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // The read of the previous values and the UPDATE share one serializable transaction, so
        // the old values written to the audit log are the ones this same transaction overwrites.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var previous = await conn.QuerySingleAsync<TenantIndustryRow>(new CommandDefinition(
                "SELECT industry_type AS \"IndustryType\", " +
                    dialect.TimestampAsText("industry_configured_at") + " AS \"IndustryConfiguredAt\",\r\n" +
                "       has_barcode_scale AS \"HasBarcodeScale\", has_greengrocer_department AS \"HasGreengrocerDepartment\",\r\n" +
                "       restaurant_table_count AS \"RestaurantTableCount\", capability_profile AS \"CapabilityProfile\",\r\n" +
                "       capability_addons AS \"CapabilityAddons\"\r\n" +
                "  FROM tenants WHERE id = @TenantId",
                new { TenantId = scope.TenantId },
                transaction: tx,
                cancellationToken: ct));

            // Barkodlu terazi tercihi yalnız tartılı satış yapan sektörlerde (ya da manav bölümü
            // olan karma işletmede) saklanır; diğerlerinde null yazılır.
            bool? hasBarcodeScale = industryType is "greengrocer" or "butcher" or "kuruyemis"
                    ? request.HasBarcodeScale
                    : industryType == "mixed" && request.HasGreengrocerDepartment == true
                        ? request.HasBarcodeScale
                        : null;
            // Worked cases for the two derived flags: "butcher" keeps the requested scale flag and
            // stores null for the department flag; "mixed" with HasGreengrocerDepartment true
            // keeps both request values; "mixed" with the department false or null stores null for
            // the scale and the request's department value; any other valid type stores null for
            // both.
            bool? hasGreengrocerDepartment = industryType == "mixed"
                    ? request.HasGreengrocerDepartment
                    : null;

            // industry_configured_at and updated_at both receive the same instant, and row_version
            // is increased by one so other writers that compare versions see that the row changed.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE tenants\r\n" +
                "   SET industry_type = @IndustryType,\r\n" +
                "       industry_configured_at = @Now,\r\n" +
                "       has_barcode_scale = @HasBarcodeScale,\r\n" +
                "       has_greengrocer_department = @HasGreengrocerDepartment,\r\n" +
                "       updated_at = @Now,\r\n" +
                "       row_version = row_version + 1\r\n" +
                " WHERE id = @TenantId",
                new
                {
                    IndustryType = industryType,
                    Now = now,
                    HasBarcodeScale = hasBarcodeScale,
                    HasGreengrocerDepartment = hasGreengrocerDepartment,
                    TenantId = scope.TenantId,
                },
                transaction: tx,
                cancellationToken: ct));

            // The old values go through the *Value properties, so the audit JSON shows true, false
            // or null rather than the raw 0 or 1 stored in the columns.
            await InsertAuditAsync(conn, tx, dialect, scope,
                action: "BUSINESS_INDUSTRY_CHANGED",
                entityType: "Tenant",
                entityId: scope.TenantId,
                oldValue: new
                {
                    previous.IndustryType,
                    HasBarcodeScale = previous.HasBarcodeScaleValue,
                    HasGreengrocerDepartment = previous.HasGreengrocerDepartmentValue,
                },
                newValue: new
                {
                    IndustryType = industryType,
                    HasBarcodeScale = hasBarcodeScale,
                    HasGreengrocerDepartment = hasGreengrocerDepartment,
                },
                now: now, ct: ct);
            // Called after the UPDATE and before commit, on the same connection and transaction as
            // the other writes.
            await EmitTenantProfileUpsertedAsync(conn, tx, dialect, scope, now, ct);

            // Nothing is visible to other connections until this commit; the cache is cleared only
            // after it succeeds, so a failed commit leaves the cached capabilities matching the
            // stored row.
            tx.Commit();
            // Sıradaki okuma yeni sektöre göre yorumlansın diye önbellek commit'ten hemen sonra düşürülür.
            capabilities.Invalidate(scope.TenantId);
            // The response is built from values already in memory instead of a second read; the
            // configured time uses the "O" round-trip format, for example
            // 2024-01-02T03:04:05.0000000+00:00, which may differ in form from what
            // TimestampAsText returns on a later read.
            return Results.Ok(new TenantIndustryResponse(
                industryType!,
                now.ToString("O"),
                industryType!,
                hasBarcodeScale,
                hasGreengrocerDepartment,
                previous.RestaurantTableCountValue,
                previous.CapabilityProfile,
                CapabilityAddons.Parse(previous.CapabilityAddons)));
        }
        catch
        {
            // Rollback undoes the update, the audit row and the event; the bare throw rethrows the
            // original exception with its stack trace intact.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>Yetenek profili değişikliği; süper profile geçiş ve çıkış ayrı audit
    /// eylemleriyle kaydedilir.</summary>
    private static async Task<IResult> UpdateCapabilityProfileAsync(
        UpdateCapabilityProfileRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        Industry.TenantCapabilityCache capabilities,
        CancellationToken ct)
    {
        // A null profile stays null after the trim and is rejected by CapabilityProfiles.IsValid
        // with 400.
        string? capabilityProfile = request.CapabilityProfile?.Trim();
        if (!Industry.CapabilityProfiles.IsValid(capabilityProfile))
        {
            return Invalid("INVALID_CAPABILITY_PROFILE", "Geçerli bir yetenek profili seçilmelidir.");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Unlike UpdateIndustryAsync, this transaction uses the provider's default isolation
        // level.
        using var tx = conn.BeginTransaction();
        try
        {
            // ExecuteScalarAsync yields null when the tenant row is missing, in which case the
            // UPDATE matches no row and the audit records null as the old profile.
            var previous = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT capability_profile FROM tenants WHERE id = @TenantId",
                new { TenantId = scope.TenantId }, transaction: tx, cancellationToken: ct));

            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE tenants SET capability_profile = @CapabilityProfile, updated_at = @Now, row_version = row_version + 1\r\n" +
                " WHERE id = @TenantId",
                new { CapabilityProfile = capabilityProfile, Now = now, TenantId = scope.TenantId },
                transaction: tx, cancellationToken: ct));

            // Only the value "super" is audited as SUPER_SECTOR_ENABLED; every other valid profile
            // is audited as SUPER_SECTOR_DISABLED, even when the previous profile was not "super"
            // either.
            string action = capabilityProfile == "super"
                ? "SUPER_SECTOR_ENABLED" : "SUPER_SECTOR_DISABLED";
            await InsertAuditAsync(conn, tx, dialect, scope,
                action: action,
                entityType: "Tenant",
                entityId: scope.TenantId,
                oldValue: new { CapabilityProfile = previous },
                newValue: new { CapabilityProfile = capabilityProfile },
                now: now, ct: ct);
            await EmitTenantProfileUpsertedAsync(conn, tx, dialect, scope, now, ct);
            tx.Commit();
            capabilities.Invalidate(scope.TenantId);
            // The response echoes only the trimmed profile that was stored.
            return Results.Ok(new { CapabilityProfile = capabilityProfile });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>Ek yetenekler. Yalnız günlük yönetici oturumu değiştirebilir; bilinmeyen ekler
    /// ve bağımlılığı karşılanmayan ekler reddedilir.</summary>
    private static async Task<IResult> UpdateCapabilityAddonsAsync(
        UpdateCapabilityAddonsRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        Industry.TenantCapabilityCache capabilities,
        CancellationToken ct)
    {
        // The session check comes before any validation, so a caller without the daily super-admin
        // session always gets 403, even for a malformed body.
        if (!IsDailySuperAdmin(user))
        {
            return Results.Json(
                new { Code = "DAILY_SUPER_ADMIN_REQUIRED",
                    Message = "Ek yetenekler yalnızca günlük yönetici şifresiyle açılmış oturumda değiştirilebilir." },
                statusCode: StatusCodes.Status403Forbidden);
        }

        // A missing Addons array counts as an empty list, which clears all add-ons; null entries
        // become empty strings and go through the same validation as the others.
        var requested = (request.Addons ?? Array.Empty<string>())
            .Select(a => a?.Trim() ?? "")
            .ToArray();
        // Duplicates are removed before reporting with ordinal comparison, so the input ["x", "x",
        // "y"], if neither value is valid, produces the message text "x, y".
        var unknown = requested.Where(a => !Industry.CapabilityAddons.IsValid(a)).Distinct(StringComparer.Ordinal).ToArray();
        if (unknown.Length > 0)
        {
            return Invalid("INVALID_CAPABILITY_ADDON",
                $"Bilinmeyen ek yetenek: {string.Join(", ", unknown)}.");
        }
        // The dependency rules below are checked against the normalized list, the same list that
        // is serialized and returned.
        var addons = Industry.CapabilityAddons.Normalize(requested);

        // Each Requires pair names an add-on and the add-on it depends on; the first unmet pair
        // found returns 400 and stops the loop. An empty list meets every pair.
        foreach (var (dependent, required) in Industry.CapabilityAddons.Requires)
        {
            if (addons.Contains(dependent) && !addons.Contains(required))
            {
                return Invalid("CAPABILITY_ADDON_REQUIRES",
                    $"'{dependent}' yalnız '{required}' ile birlikte açılabilir.");
            }
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // QuerySingleAsync throws when the tenant row is missing, which the catch turns into a
            // rollback and rethrow.
            var previous = await conn.QuerySingleAsync<CapabilityAddonsRow>(new CommandDefinition(
                "SELECT capability_addons AS \"CapabilityAddons\", capability_profile AS \"CapabilityProfile\"\r\n" +
                "  FROM tenants WHERE id = @TenantId",
                new { TenantId = scope.TenantId }, transaction: tx, cancellationToken: ct));

            // Ek yetenek değişikliği profili sektör varsayılanına döndürür.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE tenants\r\n" +
                "   SET capability_addons = @Addons, capability_profile = @Profile, updated_at = @Now, row_version = row_version + 1\r\n" +
                " WHERE id = @TenantId",
                new
                {
                    Addons = Industry.CapabilityAddons.Serialize(addons),
                    Profile = "industry_default",
                    Now = now,
                    TenantId = scope.TenantId,
                },
                transaction: tx, cancellationToken: ct));

            // The audit stores the parsed add-on list on both sides, so old and new compare as
            // lists rather than as serialized text.
            await InsertAuditAsync(conn, tx, dialect, scope,
                action: "CAPABILITY_ADDONS_CHANGED",
                entityType: "Tenant",
                entityId: scope.TenantId,
                oldValue: new { Addons = CapabilityAddons.Parse(previous.CapabilityAddons), previous.CapabilityProfile },
                newValue: new { Addons = addons, CapabilityProfile = "industry_default" },
                now: now, ct: ct);
            await EmitTenantProfileUpsertedAsync(conn, tx, dialect, scope, now, ct);
            tx.Commit();
            capabilities.Invalidate(scope.TenantId);
            // The response reports the forced industry_default profile, so the client learns that
            // any previous profile choice was replaced.
            return Results.Ok(new CapabilityAddonsResponse(addons, "industry_default"));
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Changes the license type through ILicenseActivationService, whose store is outside this
    /// database, and then records the change in audit_logs. Because both cannot share a
    /// transaction, the audit write runs after the license change and a failed audit sets the
    /// license back to its previous value. When the type does not actually change, no audit row or
    /// log entry is written.
    /// </summary>
    private static async Task<IResult> UpdateLicenseTypeAsync(
        UpdateLicenseTypeRequest request,
        ClaimsPrincipal user,
        ILicenseActivationService licensing,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        // A named logger is created per request from the injected factory; it is used only after a
        // successful change.
        var logger = loggerFactory.CreateLogger("Drabeno.LocalCore.Tenancy.LicenseType");

        // The same daily super-admin check as the add-on handler, returning 403 before the license
        // type is even read from the body.
        if (!IsDailySuperAdmin(user))
        {
            return Results.Json(
                new { Code = "DAILY_SUPER_ADMIN_REQUIRED",
                    Message = "Lisans türü yalnızca günlük yönetici şifresiyle açılmış oturumda (Mühendis Girişi) değiştirilebilir." },
                statusCode: StatusCodes.Status403Forbidden);
        }

        // Normalize maps the request to an accepted spelling or returns null; null gives 400.
        string? normalized = LicenseTypes.Normalize(request.LicenseType);
        if (normalized is null)
        {
            return Invalid("INVALID_LICENSE_TYPE", "Lisans türü 'Standart' ya da 'Premium' olmalıdır.");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        // The connection is opened before the license call and is used only when the type actually
        // changed.
        conn.Open();

        LicenseTypeChange change;
        try
        {
            // Only LicenseTypeRecordMissingException is turned into a response here; any other
            // exception from the service leaves the handler as it is.
            change = await licensing.SetLicenseTypeAsync(normalized, ct);
        }
        catch (LicenseTypeRecordMissingException ex)
        {
            // 409 — bu kurulum için etkinleştirme kaydı yok; değiştirilecek bir şey de yok.
            return Results.Json(
                new { Code = "ACTIVATION_RECORD_MISSING", Message = ex.Message },
                statusCode: StatusCodes.Status409Conflict);
        }

        // Changed is false when the requested type equals the current one, and then the handler
        // goes straight to the response.
        if (change.Changed)
        {
            // This transaction holds only the audit insert; the license change itself has already
            // been made through the service.
            using var tx = conn.BeginTransaction();
            try
            {
                await InsertAuditAsync(conn, tx, dialect, scope,
                    action: "LICENSE_TYPE_CHANGED",
                    entityType: "Tenant",
                    entityId: scope.TenantId,
                    oldValue: new { LicenseType = change.Previous },
                    newValue: new { LicenseType = change.Current },
                    now: now,
                    ct: ct);
                tx.Commit();
            }
            catch
            {
                // The audit insert is rolled back first, then the license type is set back to
                // change.Previous. CancellationToken.None is used so that a cancelled request
                // still attempts the revert.
                tx.Rollback();
                try
                {
                    // Telafi: audit satırı yazılamadıysa lisans türü önceki değerine döndürülür.
                    await licensing.SetLicenseTypeAsync(change.Previous, CancellationToken.None);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    // Telafi hatası asıl istisnayı gölgelemesin.
                }

                // Rethrows the audit failure so the request still fails after the revert has been
                // attempted.
                throw;
            }

            // Structured-logging template: the five placeholders are filled in order from the
            // arguments that follow.
            logger.LogInformation(
                "Lisans türü değiştirildi: {Previous} -> {Current} (tenant {TenantId}, kullanıcı {UserId}, terminal {TerminalId})",
                change.Previous, change.Current, scope.TenantId, scope.UserId, scope.TerminalId);
        }

        // The IsPremium flag is an ordinal, case-sensitive comparison, so only the exact text
        // "Premium" gives true; Previous is returned even when nothing changed.
        return Results.Ok(new LicenseTypeResponse(
            change.Current,
            string.Equals(change.Current, "Premium", StringComparison.Ordinal),
            change.Previous));
    }

    /// <summary>Oturum günlük yönetici şifresiyle açılmış ve SUPER_ADMIN rolü taşıyor mu.</summary>
    private static bool IsDailySuperAdmin(ClaimsPrincipal user)
    {
        // Both conditions must hold: the first "amr" claim must equal "daily_admin", and at least
        // one "role" claim must equal "SUPER_ADMIN". A session with the role but another amr value
        // returns false.
        return user.FindFirstValue("amr") == "daily_admin"
            && user.FindAll("role").Any(r => r.Value == "SUPER_ADMIN");
    }

    /// <summary>
    /// Makes sure the branch has at least the target number of restaurant tables, stores the target
    /// on the tenant row, audits the request and emits the profile event, all in one transaction.
    /// The response reports how many tables were created and how many were skipped, as returned by
    /// the provisioner.
    /// </summary>
    private static async Task<IResult> BulkCreateRestaurantTablesAsync(
        BulkCreateRestaurantTablesRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // The accepted range is 1 to 500 inclusive: 1 and 500 pass, 0 and 501 return 400 before
        // any connection is opened.
        if (request.TargetCount is < 1 or > 500)
        {
            return Invalid("INVALID_TABLE_COUNT", "Masa sayısı 1 ile 500 arasında olmalıdır.");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();

        using var tx = conn.BeginTransaction();
        try
        {
            // The provisioner receives the open transaction, so the tables it creates are rolled
            // back along with the tenant update if a later step fails.
            var result = await Restaurant.RestaurantTableProvisioner.EnsureTablesAsync(
                conn, tx, scope.TenantId, scope.BranchId, request.TargetCount, now, ct);

            // The tenant's stored table count is set to the requested target, not to the number of
            // tables actually created.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE tenants SET restaurant_table_count = @TargetCount, updated_at = @Now, row_version = row_version + 1 WHERE id = @TenantId",
                new { TargetCount = request.TargetCount, Now = now, TenantId = scope.TenantId },
                transaction: tx, cancellationToken: ct));

            // There is no old value, so the audit's old_value column gets null; the new value
            // holds both the requested count and the number of tables created.
            await InsertAuditAsync(conn, tx, dialect, scope,
                action: "RESTAURANT_TABLES_BULK_CREATED",
                entityType: "Tenant",
                entityId: scope.TenantId,
                oldValue: null,
                newValue: new { RequestedCount = request.TargetCount, TablesCreated = result.TablesCreated },
                now: now, ct: ct);
            // Masa sayısı tenants satırına yazıldığı için profil olayı da üretilir.
            await EmitTenantProfileUpsertedAsync(conn, tx, dialect, scope, now, ct);

            tx.Commit();
            return Results.Ok(new BulkCreateRestaurantTablesResponse(
                result.TablesCreated, result.TablesSkipped));
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Tenant and branch both come from the claims; the branch selects which settings row is read.
    /// </summary>
    private static async Task<IResult> GetRestaurantSettingsAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        var response = await LoadRestaurantSettingsAsync(conn, dialect, scope.TenantId, scope.BranchId, ct);
        return Results.Ok(response);
    }

    /// <summary>
    /// Builds the full settings response in two steps: the branch row is read by
    /// LoadRestaurantSettingsCoreAsync, then the delivery and charge fields are filled in by
    /// WithDeliverySettlementAsync.
    /// </summary>
    internal static async Task<RestaurantSettingsResponse> LoadRestaurantSettingsAsync(
        IDbConnection conn, SqlDialect dialect, string tenantId, string branchId, CancellationToken ct)
    {
        var settings = await LoadRestaurantSettingsCoreAsync(conn, dialect, branchId, ct);
        // A null transaction is passed because this is a plain read with no transaction open.
        return await WithDeliverySettlementAsync(settings, conn, null, dialect, tenantId, branchId, ct);
    }

    // Teslimat kapanış ayarları ve servis/kuver/bölge ücreti bayrakları ayrı kaynaklardan
    // okunup ayar yanıtına eklenir.
    private static async Task<RestaurantSettingsResponse> WithDeliverySettlementAsync(
        RestaurantSettingsResponse settings,
        IDbConnection conn,
        IDbTransaction? tx,
        SqlDialect dialect,
        string tenantId, string branchId, CancellationToken ct)
    {
        // The tenant, branch and the literal "restaurant" are passed to the delivery policy
        // loader, together with the caller's transaction when there is one, so an update can read
        // within its own uncommitted changes.
        var delivery = await Restaurant.DeliverySettlementPolicy.LoadAsync(
            conn, tx, dialect, tenantId, branchId, ct, "restaurant");
        var formFlags = await Restaurant.RestaurantChargeSettings.LoadFlagsAsync(conn, tx, dialect, branchId, ct);
        // The with expression returns a copy in which only the listed fields are replaced; every
        // other setting keeps the value read from the branch row.
        return settings with
        {
            DeliverySettleAtOrder = delivery.SettleAtOrder,
            DeliverySettleCardMode = delivery.EffectiveCardMode,
            DeliveryAllowUndecidedPayment = delivery.AllowUndecidedPayment,
            ServiceCoverEnabled = formFlags.ServiceCoverEnabled,
            ServiceChargeConfigured = formFlags.ServiceChargeConfigured,
            CoverChargeConfigured = formFlags.CoverChargeConfigured,
            // Bölge ücreti yalnız tutarı da yapılandırılmışsa açık sayılır.
            DeliveryZoneFeeEnabled = formFlags.DeliveryZoneFeeEnabled && formFlags.DeliveryFeeConfigured,
        };
    }

    /// <summary>
    /// Reads one branch's restaurant settings row with each boolean column turned into an integer
    /// by BoolAsInt, and maps it to RestaurantSettingsResponse. QuerySingleOrDefaultAsync returns
    /// null when the branch has no row, and the comparisons below then fall back to default values.
    /// The delivery and charge fields are left at fixed placeholder values for
    /// WithDeliverySettlementAsync to replace.
    /// </summary>
    internal static async Task<RestaurantSettingsResponse> LoadRestaurantSettingsCoreAsync(
        IDbConnection conn, SqlDialect dialect, string branchId, CancellationToken ct)
    {
        // Unlike the tenants queries, these aliases are unquoted; Dapper's column-to-property
        // matching ignores case, so they still map onto RestaurantSettingsRow.
        var row = await conn.QuerySingleOrDefaultAsync<RestaurantSettingsRow>(new CommandDefinition(
            $"SELECT {dialect.BoolAsInt("require_guest_count")} AS RequireGuestCount,\r\n" +
            $"       {dialect.BoolAsInt("declare_delivery_payment_at_order")} AS DeclareDeliveryPaymentAtOrder,\r\n" +
            $"       {dialect.BoolAsInt("waiter_can_open_check")} AS WaiterCanOpenCheck,\r\n" +
            $"       {dialect.BoolAsInt("waiter_can_add_items")} AS WaiterCanAddItems,\r\n" +
            $"       {dialect.BoolAsInt("waiter_can_take_payment")} AS WaiterCanTakePayment,\r\n" +
            $"       {dialect.BoolAsInt("waiter_can_apply_discount")} AS WaiterCanApplyDiscount,\r\n" +
            $"       {dialect.BoolAsInt("waiter_can_void_sent_line")} AS WaiterCanVoidSentLine,\r\n" +
            $"       {dialect.BoolAsInt("waiter_can_transfer")} AS WaiterCanTransfer,\r\n" +
            $"       {dialect.BoolAsInt("waiter_can_print_check")} AS WaiterCanPrintCheck,\r\n" +
            $"       {dialect.BoolAsInt("waiter_can_merge")} AS WaiterCanMerge,\r\n" +
            $"       {dialect.BoolAsInt("waiter_can_transfer_items")} AS WaiterCanTransferItems,\r\n" +
            $"       {dialect.BoolAsInt("waiter_printer_selectable")} AS WaiterPrinterSelectable,\r\n" +
            $"       {dialect.BoolAsInt("auto_close_check_on_full_payment")} AS AutoCloseCheckOnFullPayment,\r\n" +
            $"       {dialect.BoolAsInt("show_round_badges")} AS ShowRoundBadges,\r\n" +
            $"       {dialect.BoolAsInt("kitchen_display_enabled")} AS KitchenDisplayEnabled,\r\n" +
            $"       {dialect.BoolAsInt("table_transfer_enabled")} AS TableTransferEnabled,\r\n" +
            $"       {dialect.BoolAsInt("table_merge_enabled")} AS TableMergeEnabled,\r\n" +
            $"       {dialect.BoolAsInt("item_transfer_enabled")} AS ItemTransferEnabled,\r\n" +
            $"       {dialect.BoolAsInt("kitchen_change_slip_enabled")} AS KitchenChangeSlipEnabled,\r\n" +
            $"       {dialect.BoolAsInt("delivery_enabled")} AS DeliveryEnabled,\r\n" +
            $"       {dialect.BoolAsInt("preparation_ticket_enabled")} AS PreparationTicketEnabled,\r\n" +
            $"       {dialect.BoolAsInt("group_tables_in_all_view")} AS GroupTablesInAllView,\r\n" +
            $"       {dialect.BoolAsInt("merge_sale_lines")} AS MergeSaleLines,\r\n" +
            $"       recipe_cancel_prepared_mode AS CancelPreparedMode,\r\n" +
            $"       recipe_cancel_waste_after_minutes AS CancelWasteAfterMinutes,\r\n" +
            $"       {dialect.BoolAsInt("kds_self_service_enabled")} AS KdsSelfServiceEnabled,\r\n" +
            $"       {dialect.BoolAsInt("cancel_reason_prompt")} AS CancelReasonPrompt,\r\n" +
            $"       {dialect.BoolAsInt("table_service_enabled")} AS TableServiceEnabled,\r\n" +
            $"       {dialect.BoolAsInt("online_orders_enabled")} AS OnlineOrdersEnabled,\r\n" +
            $"       {dialect.BoolAsInt("delivery_preparation_ticket_enabled")} AS DeliveryPreparationTicketEnabled,\r\n" +
            $"       {dialect.BoolAsInt("ikram_reason_prompt")} AS IkramReasonPrompt,\r\n" +
            $"       {dialect.BoolAsInt("floor_plan_view_enabled")} AS FloorPlanViewEnabled,\r\n" +
            $"       {dialect.BoolAsInt("check_request_enabled")} AS CheckRequestEnabled,\r\n" +
            $"       {dialect.BoolAsInt("reservation_badge_enabled")} AS ReservationBadgeEnabled,\r\n" +
            $"       {dialect.BoolAsInt("kitchen_detail_enabled")} AS KitchenDetailEnabled,\r\n" +
            $"       {dialect.BoolAsInt("table_opened_at_visible")} AS TableOpenedAtVisible,\r\n" +
            $"       {dialect.BoolAsInt("preparation_info_points_enabled")} AS PreparationInfoPointsEnabled,\r\n" +
            $"       {dialect.BoolAsInt("waiter_hide_open_amounts")} AS WaiterHideOpenAmounts,\r\n" +
            $"       {dialect.BoolAsInt("delivery_tracking_enabled")} AS DeliveryTrackingEnabled\r\n" +
            "  FROM branch_restaurant_settings WHERE branch_id=@BranchId",
            new { BranchId = branchId },
            cancellationToken: ct));

        // Satır yoksa bir kısım bayrak açık, geri kalanı kapalı varsayılır.
        return new RestaurantSettingsResponse(
            RequireGuestCount: row?.RequireGuestCount == 1,
            DeclareDeliveryPaymentAtOrder: row?.DeclareDeliveryPaymentAtOrder == 1,
            Waiter: new WaiterCapabilities(
                row?.WaiterCanOpenCheck == 1,
                row?.WaiterCanAddItems == 1,
                row?.WaiterCanTakePayment == 1,
                row?.WaiterCanApplyDiscount == 1,
                row?.WaiterCanVoidSentLine == 1,
                row?.WaiterCanTransfer == 1,
                row?.WaiterCanPrintCheck == 1,
                row?.WaiterCanMerge == 1,
                row?.WaiterCanTransferItems == 1),
            AutoCloseCheckOnFullPayment: row?.AutoCloseCheckOnFullPayment != 0,
            ShowRoundBadges: row?.ShowRoundBadges != 0,
            KitchenDisplayEnabled: row?.KitchenDisplayEnabled != 0,
            WaiterPrinterSelectable: row?.WaiterPrinterSelectable == 1,
            TableTransferEnabled: row?.TableTransferEnabled != 0,
            TableMergeEnabled: row?.TableMergeEnabled != 0,
            ItemTransferEnabled: row?.ItemTransferEnabled != 0,
            KitchenChangeSlipEnabled: row?.KitchenChangeSlipEnabled == 1,
            DeliveryEnabled: row?.DeliveryEnabled != 0,
            PreparationTicketEnabled: row?.PreparationTicketEnabled != 0,
            GroupTablesInAllView: row?.GroupTablesInAllView != 0,
            MergeSaleLines: row?.MergeSaleLines == 1,
            CancelPreparedMode: string.IsNullOrWhiteSpace(row?.CancelPreparedMode)
                ? "restock" : row!.CancelPreparedMode!,
            CancelWasteAfterMinutes: (int)(row?.CancelWasteAfterMinutes ?? 5),
            KdsSelfServiceEnabled: row?.KdsSelfServiceEnabled == 1,
            CancelReasonPrompt: row?.CancelReasonPrompt != 0,
            TableServiceEnabled: row?.TableServiceEnabled != 0,
            OnlineOrdersEnabled: row?.OnlineOrdersEnabled != 0,
            DeliveryPreparationTicketEnabled: row?.DeliveryPreparationTicketEnabled != 0,
            IkramReasonPrompt: row?.IkramReasonPrompt == 1,
            FloorPlanViewEnabled: row?.FloorPlanViewEnabled == 1,
            CheckRequestEnabled: row?.CheckRequestEnabled == 1,
            ReservationBadgeEnabled: row?.ReservationBadgeEnabled == 1,
            KitchenDetailEnabled: row?.KitchenDetailEnabled == 1,
            TableOpenedAtVisible: row?.TableOpenedAtVisible == 1,
            // Teslimat ve ücret alanları WithDeliverySettlementAsync ile doldurulur.
            DeliverySettleAtOrder: false,
            DeliverySettleCardMode: "EXTERNAL",
            DeliveryAllowUndecidedPayment: false,
            ServiceCoverEnabled: false,
            ServiceChargeConfigured: false,
            CoverChargeConfigured: false,
            DeliveryZoneFeeEnabled: false,
            PreparationInfoPointsEnabled: row?.PreparationInfoPointsEnabled == 1,
            WaiterHideOpenAmounts: row?.WaiterHideOpenAmounts == 1,
            DeliveryTrackingEnabled: row?.DeliveryTrackingEnabled == 1);
    }

    /// <summary>
    /// Merges a partial settings update with the branch's stored row and upserts the result. Most
    /// fields are nullable in the request and fall back to the stored value, or to the same default
    /// as LoadRestaurantSettingsCoreAsync when no row exists. The prepared-cancel mode and waste
    /// delay are validated after merging, and the response is completed inside the same transaction
    /// before commit. This handler writes no audit record and emits no event.
    /// </summary>
    private static async Task<IResult> UpdateRestaurantSettingsAsync(
        UpdateRestaurantSettingsRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The same column list as LoadRestaurantSettingsCoreAsync, read here inside the
            // transaction so the merge uses the row as this transaction sees it.
            var row = await conn.QuerySingleOrDefaultAsync<RestaurantSettingsRow>(new CommandDefinition(
                $"SELECT {dialect.BoolAsInt("require_guest_count")} AS RequireGuestCount,\r\n" +
                $"       {dialect.BoolAsInt("declare_delivery_payment_at_order")} AS DeclareDeliveryPaymentAtOrder,\r\n" +
                $"       {dialect.BoolAsInt("waiter_can_open_check")} AS WaiterCanOpenCheck,\r\n" +
                $"       {dialect.BoolAsInt("waiter_can_add_items")} AS WaiterCanAddItems,\r\n" +
                $"       {dialect.BoolAsInt("waiter_can_take_payment")} AS WaiterCanTakePayment,\r\n" +
                $"       {dialect.BoolAsInt("waiter_can_apply_discount")} AS WaiterCanApplyDiscount,\r\n" +
                $"       {dialect.BoolAsInt("waiter_can_void_sent_line")} AS WaiterCanVoidSentLine,\r\n" +
                $"       {dialect.BoolAsInt("waiter_can_transfer")} AS WaiterCanTransfer,\r\n" +
                $"       {dialect.BoolAsInt("waiter_can_print_check")} AS WaiterCanPrintCheck,\r\n" +
                $"       {dialect.BoolAsInt("waiter_can_merge")} AS WaiterCanMerge,\r\n" +
                $"       {dialect.BoolAsInt("waiter_can_transfer_items")} AS WaiterCanTransferItems,\r\n" +
                $"       {dialect.BoolAsInt("waiter_printer_selectable")} AS WaiterPrinterSelectable,\r\n" +
                $"       {dialect.BoolAsInt("auto_close_check_on_full_payment")} AS AutoCloseCheckOnFullPayment,\r\n" +
                $"       {dialect.BoolAsInt("show_round_badges")} AS ShowRoundBadges,\r\n" +
                $"       {dialect.BoolAsInt("kitchen_display_enabled")} AS KitchenDisplayEnabled,\r\n" +
                $"       {dialect.BoolAsInt("table_transfer_enabled")} AS TableTransferEnabled,\r\n" +
                $"       {dialect.BoolAsInt("table_merge_enabled")} AS TableMergeEnabled,\r\n" +
                $"       {dialect.BoolAsInt("item_transfer_enabled")} AS ItemTransferEnabled,\r\n" +
                $"       {dialect.BoolAsInt("kitchen_change_slip_enabled")} AS KitchenChangeSlipEnabled,\r\n" +
                $"       {dialect.BoolAsInt("delivery_enabled")} AS DeliveryEnabled,\r\n" +
                $"       {dialect.BoolAsInt("preparation_ticket_enabled")} AS PreparationTicketEnabled,\r\n" +
                $"       {dialect.BoolAsInt("group_tables_in_all_view")} AS GroupTablesInAllView,\r\n" +
                $"       {dialect.BoolAsInt("merge_sale_lines")} AS MergeSaleLines,\r\n" +
                "       recipe_cancel_prepared_mode AS CancelPreparedMode,\r\n" +
                "       recipe_cancel_waste_after_minutes AS CancelWasteAfterMinutes,\r\n" +
                $"       {dialect.BoolAsInt("kds_self_service_enabled")} AS KdsSelfServiceEnabled,\r\n" +
                $"       {dialect.BoolAsInt("cancel_reason_prompt")} AS CancelReasonPrompt,\r\n" +
                $"       {dialect.BoolAsInt("table_service_enabled")} AS TableServiceEnabled,\r\n" +
                $"       {dialect.BoolAsInt("online_orders_enabled")} AS OnlineOrdersEnabled,\r\n" +
                $"       {dialect.BoolAsInt("delivery_preparation_ticket_enabled")} AS DeliveryPreparationTicketEnabled,\r\n" +
                $"       {dialect.BoolAsInt("ikram_reason_prompt")} AS IkramReasonPrompt,\r\n" +
                $"       {dialect.BoolAsInt("floor_plan_view_enabled")} AS FloorPlanViewEnabled,\r\n" +
                $"       {dialect.BoolAsInt("check_request_enabled")} AS CheckRequestEnabled,\r\n" +
                $"       {dialect.BoolAsInt("reservation_badge_enabled")} AS ReservationBadgeEnabled,\r\n" +
                $"       {dialect.BoolAsInt("kitchen_detail_enabled")} AS KitchenDetailEnabled,\r\n" +
                $"       {dialect.BoolAsInt("table_opened_at_visible")} AS TableOpenedAtVisible,\r\n" +
                $"       {dialect.BoolAsInt("preparation_info_points_enabled")} AS PreparationInfoPointsEnabled,\r\n" +
                $"       {dialect.BoolAsInt("waiter_hide_open_amounts")} AS WaiterHideOpenAmounts,\r\n" +
                $"       {dialect.BoolAsInt("delivery_tracking_enabled")} AS DeliveryTrackingEnabled\r\n" +
                "  FROM branch_restaurant_settings WHERE branch_id=@BranchId",
                new { BranchId = scope.BranchId },
                transaction: tx, cancellationToken: ct));

            // Gövdede gelmeyen alanlar kayıtlı değeri, satır yoksa varsayılanı korur.
            var waiter = request.Waiter ?? new WaiterCapabilities(
                row is not null && row.WaiterCanOpenCheck != 0,
                row is not null && row.WaiterCanAddItems != 0,
                row is not null && row.WaiterCanTakePayment != 0,
                row is not null && row.WaiterCanApplyDiscount != 0,
                row is not null && row.WaiterCanVoidSentLine != 0,
                row is not null && row.WaiterCanTransfer != 0,
                row is not null && row.WaiterCanPrintCheck != 0,
                row is not null && row.WaiterCanMerge != 0,
                row is not null && row.WaiterCanTransferItems != 0);
            // Merge rule for fields that default to true: the request value wins when present;
            // otherwise a missing row gives true and a stored row gives its value != 0. For
            // example, request null with stored 0 gives false, and request null with no row gives
            // true.
            bool autoCloseCheckOnFullPayment = request.AutoCloseCheckOnFullPayment
                ?? (row is null || row.AutoCloseCheckOnFullPayment != 0);
            bool showRoundBadges = request.ShowRoundBadges ?? (row is null || row.ShowRoundBadges != 0);
            bool kitchenDisplayEnabled = request.KitchenDisplayEnabled ?? (row is null || row.KitchenDisplayEnabled != 0);
            // Fields that default to false use row is not null && ...; request null with no row
            // gives false, matching the == 1 reads in LoadRestaurantSettingsCoreAsync.
            bool waiterPrinterSelectable = request.WaiterPrinterSelectable
                ?? (row is not null && row.WaiterPrinterSelectable != 0);
            bool tableTransferEnabled = request.TableTransferEnabled ?? (row is null || row.TableTransferEnabled != 0);
            bool tableMergeEnabled = request.TableMergeEnabled ?? (row is null || row.TableMergeEnabled != 0);
            bool itemTransferEnabled = request.ItemTransferEnabled ?? (row is null || row.ItemTransferEnabled != 0);
            bool kitchenChangeSlipEnabled = request.KitchenChangeSlipEnabled
                ?? (row is not null && row.KitchenChangeSlipEnabled != 0);
            bool deliveryEnabled = request.DeliveryEnabled ?? (row is null || row.DeliveryEnabled != 0);
            bool preparationTicketEnabled = request.PreparationTicketEnabled
                ?? (row is null || row.PreparationTicketEnabled != 0);
            bool groupTablesInAllView = request.GroupTablesInAllView ?? (row is null || row.GroupTablesInAllView != 0);
            bool mergeSaleLines = request.MergeSaleLines ?? (row is not null && row.MergeSaleLines != 0);

            // A blank stored mode falls back to "restock"; the request value is used as given,
            // without trimming.
            string cancelPreparedMode = request.CancelPreparedMode
                ?? (string.IsNullOrWhiteSpace(row?.CancelPreparedMode) ? "restock" : row!.CancelPreparedMode!);
            // Checked after merging, so a request that omits the mode is still rejected when the
            // stored value is not one of the three accepted values; " ask" with a space is also
            // rejected.
            if (cancelPreparedMode is not ("restock" or "auto_time" or "ask"))
            {
                return Invalid("RESTAURANT_SETTINGS_INVALID", "Geçersiz iptal stok modu.");
            }

            // The waste delay falls back to the stored value and then to 5 minutes; the long
            // column is narrowed to int.
            int cancelWasteAfterMinutes = request.CancelWasteAfterMinutes ?? (int)(row?.CancelWasteAfterMinutes ?? 5);
            // 1440 is 24 × 60, one day in minutes: 0 and 1440 pass, -1 and 1441 return 400.
            if (cancelWasteAfterMinutes is < 0 or > 1440)
            {
                return Invalid("RESTAURANT_SETTINGS_INVALID", "Otomatik zayi süresi 0-1440 dakika olmalıdır.");
            }

            bool kdsSelfServiceEnabled = request.KdsSelfServiceEnabled
                ?? (row is not null && row.KdsSelfServiceEnabled != 0);
            bool cancelReasonPrompt = request.CancelReasonPrompt ?? (row is null || row.CancelReasonPrompt != 0);
            bool tableServiceEnabled = request.TableServiceEnabled ?? (row is null || row.TableServiceEnabled != 0);
            bool onlineOrdersEnabled = request.OnlineOrdersEnabled ?? (row is null || row.OnlineOrdersEnabled != 0);
            bool deliveryPreparationTicketEnabled = request.DeliveryPreparationTicketEnabled
                ?? (row is null || row.DeliveryPreparationTicketEnabled != 0);
            bool ikramReasonPrompt = request.IkramReasonPrompt ?? (row is not null && row.IkramReasonPrompt != 0);
            bool floorPlanViewEnabled = request.FloorPlanViewEnabled ?? (row is not null && row.FloorPlanViewEnabled != 0);
            bool checkRequestEnabled = request.CheckRequestEnabled ?? (row is not null && row.CheckRequestEnabled != 0);
            bool reservationBadgeEnabled = request.ReservationBadgeEnabled
                ?? (row is not null && row.ReservationBadgeEnabled != 0);
            bool kitchenDetailEnabled = request.KitchenDetailEnabled ?? (row is not null && row.KitchenDetailEnabled != 0);
            bool tableOpenedAtVisible = request.TableOpenedAtVisible ?? (row is not null && row.TableOpenedAtVisible != 0);
            bool preparationInfoPointsEnabled = request.PreparationInfoPointsEnabled
                ?? (row is not null && row.PreparationInfoPointsEnabled != 0);
            bool waiterHideOpenAmounts = request.WaiterHideOpenAmounts
                ?? (row is not null && row.WaiterHideOpenAmounts != 0);
            bool deliveryTrackingEnabled = request.DeliveryTrackingEnabled
                ?? (row is not null && row.DeliveryTrackingEnabled != 0);

            // Upsert keyed on branch_id: the first save for a branch inserts a row, later saves
            // overwrite every column. ON CONFLICT (branch_id) needs a unique constraint or index
            // on branch_id. Every boolean is sent as 1 or 0, the same form BoolAsInt produces on
            // read.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO branch_restaurant_settings\r\n" +
                " (branch_id, require_guest_count, declare_delivery_payment_at_order,\r\n" +
                "  waiter_can_open_check, waiter_can_add_items, waiter_can_take_payment,\r\n" +
                "  waiter_can_apply_discount, waiter_can_void_sent_line, waiter_can_transfer,\r\n" +
                "  waiter_can_print_check, waiter_can_merge, waiter_can_transfer_items, waiter_printer_selectable,\r\n" +
                "  auto_close_check_on_full_payment, show_round_badges, kitchen_display_enabled,\r\n" +
                "  table_transfer_enabled, table_merge_enabled, item_transfer_enabled, kitchen_change_slip_enabled,\r\n" +
                "  delivery_enabled, preparation_ticket_enabled, group_tables_in_all_view, merge_sale_lines,\r\n" +
                "  recipe_cancel_prepared_mode, recipe_cancel_waste_after_minutes, kds_self_service_enabled,\r\n" +
                "  cancel_reason_prompt, table_service_enabled, online_orders_enabled,\r\n" +
                "  delivery_preparation_ticket_enabled, ikram_reason_prompt, floor_plan_view_enabled, check_request_enabled,\r\n" +
                "  reservation_badge_enabled, kitchen_detail_enabled, table_opened_at_visible, preparation_info_points_enabled,\r\n" +
                "  waiter_hide_open_amounts, delivery_tracking_enabled, updated_at)\r\n" +
                "VALUES (@BranchId, @RequireGuestCount, @DeclareDeliveryPaymentAtOrder,\r\n" +
                "  @WaiterCanOpenCheck, @WaiterCanAddItems, @WaiterCanTakePayment,\r\n" +
                "  @WaiterCanApplyDiscount, @WaiterCanVoidSentLine, @WaiterCanTransfer,\r\n" +
                "  @WaiterCanPrintCheck, @WaiterCanMerge, @WaiterCanTransferItems, @WaiterPrinterSelectable,\r\n" +
                "  @AutoCloseCheckOnFullPayment, @ShowRoundBadges, @KitchenDisplayEnabled,\r\n" +
                "  @TableTransferEnabled, @TableMergeEnabled, @ItemTransferEnabled, @KitchenChangeSlipEnabled,\r\n" +
                "  @DeliveryEnabled, @PreparationTicketEnabled, @GroupTablesInAllView, @MergeSaleLines,\r\n" +
                "  @CancelPreparedMode, @CancelWasteAfterMinutes, @KdsSelfServiceEnabled,\r\n" +
                "  @CancelReasonPrompt, @TableServiceEnabled, @OnlineOrdersEnabled,\r\n" +
                "  @DeliveryPreparationTicketEnabled, @IkramReasonPrompt, @FloorPlanViewEnabled, @CheckRequestEnabled,\r\n" +
                "  @ReservationBadgeEnabled, @KitchenDetailEnabled, @TableOpenedAtVisible, @PreparationInfoPointsEnabled,\r\n" +
                "  @WaiterHideOpenAmounts, @DeliveryTrackingEnabled, @Now)\r\n" +
                "ON CONFLICT (branch_id) DO UPDATE SET\r\n" +
                "    require_guest_count = @RequireGuestCount,\r\n" +
                "    declare_delivery_payment_at_order = @DeclareDeliveryPaymentAtOrder,\r\n" +
                "    waiter_can_open_check = @WaiterCanOpenCheck,\r\n" +
                "    waiter_can_add_items = @WaiterCanAddItems,\r\n" +
                "    waiter_can_take_payment = @WaiterCanTakePayment,\r\n" +
                "    waiter_can_apply_discount = @WaiterCanApplyDiscount,\r\n" +
                "    waiter_can_void_sent_line = @WaiterCanVoidSentLine,\r\n" +
                "    waiter_can_transfer = @WaiterCanTransfer,\r\n" +
                "    waiter_can_print_check = @WaiterCanPrintCheck,\r\n" +
                "    waiter_can_merge = @WaiterCanMerge,\r\n" +
                "    waiter_can_transfer_items = @WaiterCanTransferItems,\r\n" +
                "    waiter_printer_selectable = @WaiterPrinterSelectable,\r\n" +
                "    auto_close_check_on_full_payment = @AutoCloseCheckOnFullPayment,\r\n" +
                "    show_round_badges = @ShowRoundBadges,\r\n" +
                "    kitchen_display_enabled = @KitchenDisplayEnabled,\r\n" +
                "    table_transfer_enabled = @TableTransferEnabled,\r\n" +
                "    table_merge_enabled = @TableMergeEnabled,\r\n" +
                "    item_transfer_enabled = @ItemTransferEnabled,\r\n" +
                "    kitchen_change_slip_enabled = @KitchenChangeSlipEnabled,\r\n" +
                "    delivery_enabled = @DeliveryEnabled,\r\n" +
                "    preparation_ticket_enabled = @PreparationTicketEnabled,\r\n" +
                "    group_tables_in_all_view = @GroupTablesInAllView,\r\n" +
                "    merge_sale_lines = @MergeSaleLines,\r\n" +
                "    recipe_cancel_prepared_mode = @CancelPreparedMode,\r\n" +
                "    recipe_cancel_waste_after_minutes = @CancelWasteAfterMinutes,\r\n" +
                "    kds_self_service_enabled = @KdsSelfServiceEnabled,\r\n" +
                "    cancel_reason_prompt = @CancelReasonPrompt,\r\n" +
                "    table_service_enabled = @TableServiceEnabled,\r\n" +
                "    online_orders_enabled = @OnlineOrdersEnabled,\r\n" +
                "    delivery_preparation_ticket_enabled = @DeliveryPreparationTicketEnabled,\r\n" +
                "    ikram_reason_prompt = @IkramReasonPrompt,\r\n" +
                "    floor_plan_view_enabled = @FloorPlanViewEnabled,\r\n" +
                "    check_request_enabled = @CheckRequestEnabled,\r\n" +
                "    reservation_badge_enabled = @ReservationBadgeEnabled,\r\n" +
                "    kitchen_detail_enabled = @KitchenDetailEnabled,\r\n" +
                "    table_opened_at_visible = @TableOpenedAtVisible,\r\n" +
                "    preparation_info_points_enabled = @PreparationInfoPointsEnabled,\r\n" +
                "    waiter_hide_open_amounts = @WaiterHideOpenAmounts,\r\n" +
                "    delivery_tracking_enabled = @DeliveryTrackingEnabled,\r\n" +
                "    updated_at = @Now",
                new
                {
                    BranchId = scope.BranchId,
                    RequireGuestCount = request.RequireGuestCount ? 1 : 0,
                    DeclareDeliveryPaymentAtOrder = request.DeclareDeliveryPaymentAtOrder ? 1 : 0,
                    WaiterCanOpenCheck = waiter.CanOpenCheck ? 1 : 0,
                    WaiterCanAddItems = waiter.CanAddItems ? 1 : 0,
                    WaiterCanTakePayment = waiter.CanTakePayment ? 1 : 0,
                    WaiterCanApplyDiscount = waiter.CanApplyDiscount ? 1 : 0,
                    WaiterCanVoidSentLine = waiter.CanVoidSentLine ? 1 : 0,
                    WaiterCanTransfer = waiter.CanTransfer ? 1 : 0,
                    WaiterCanPrintCheck = waiter.CanPrintCheck ? 1 : 0,
                    WaiterCanMerge = waiter.CanMerge ? 1 : 0,
                    WaiterCanTransferItems = waiter.CanTransferItems ? 1 : 0,
                    WaiterPrinterSelectable = waiterPrinterSelectable ? 1 : 0,
                    AutoCloseCheckOnFullPayment = autoCloseCheckOnFullPayment ? 1 : 0,
                    ShowRoundBadges = showRoundBadges ? 1 : 0,
                    KitchenDisplayEnabled = kitchenDisplayEnabled ? 1 : 0,
                    TableTransferEnabled = tableTransferEnabled ? 1 : 0,
                    TableMergeEnabled = tableMergeEnabled ? 1 : 0,
                    ItemTransferEnabled = itemTransferEnabled ? 1 : 0,
                    KitchenChangeSlipEnabled = kitchenChangeSlipEnabled ? 1 : 0,
                    DeliveryEnabled = deliveryEnabled ? 1 : 0,
                    PreparationTicketEnabled = preparationTicketEnabled ? 1 : 0,
                    GroupTablesInAllView = groupTablesInAllView ? 1 : 0,
                    MergeSaleLines = mergeSaleLines ? 1 : 0,
                    CancelPreparedMode = cancelPreparedMode,
                    CancelWasteAfterMinutes = cancelWasteAfterMinutes,
                    KdsSelfServiceEnabled = kdsSelfServiceEnabled ? 1 : 0,
                    CancelReasonPrompt = cancelReasonPrompt ? 1 : 0,
                    TableServiceEnabled = tableServiceEnabled ? 1 : 0,
                    OnlineOrdersEnabled = onlineOrdersEnabled ? 1 : 0,
                    DeliveryPreparationTicketEnabled = deliveryPreparationTicketEnabled ? 1 : 0,
                    IkramReasonPrompt = ikramReasonPrompt ? 1 : 0,
                    FloorPlanViewEnabled = floorPlanViewEnabled ? 1 : 0,
                    CheckRequestEnabled = checkRequestEnabled ? 1 : 0,
                    ReservationBadgeEnabled = reservationBadgeEnabled ? 1 : 0,
                    KitchenDetailEnabled = kitchenDetailEnabled ? 1 : 0,
                    TableOpenedAtVisible = tableOpenedAtVisible ? 1 : 0,
                    PreparationInfoPointsEnabled = preparationInfoPointsEnabled ? 1 : 0,
                    WaiterHideOpenAmounts = waiterHideOpenAmounts ? 1 : 0,
                    DeliveryTrackingEnabled = deliveryTrackingEnabled ? 1 : 0,
                    Now = now,
                },
                transaction: tx, cancellationToken: ct));

            // The response is assembled from the merged values with placeholder delivery fields,
            // which WithDeliverySettlementAsync then fills in using the open transaction before
            // commit. RequireGuestCount and DeclareDeliveryPaymentAtOrder are taken straight from
            // the request, without merging.
            var response = await WithDeliverySettlementAsync(
                new RestaurantSettingsResponse(
                    RequireGuestCount: request.RequireGuestCount,
                    DeclareDeliveryPaymentAtOrder: request.DeclareDeliveryPaymentAtOrder,
                    Waiter: waiter,
                    AutoCloseCheckOnFullPayment: autoCloseCheckOnFullPayment,
                    ShowRoundBadges: showRoundBadges,
                    KitchenDisplayEnabled: kitchenDisplayEnabled,
                    WaiterPrinterSelectable: waiterPrinterSelectable,
                    TableTransferEnabled: tableTransferEnabled,
                    TableMergeEnabled: tableMergeEnabled,
                    ItemTransferEnabled: itemTransferEnabled,
                    KitchenChangeSlipEnabled: kitchenChangeSlipEnabled,
                    DeliveryEnabled: deliveryEnabled,
                    PreparationTicketEnabled: preparationTicketEnabled,
                    GroupTablesInAllView: groupTablesInAllView,
                    MergeSaleLines: mergeSaleLines,
                    CancelPreparedMode: cancelPreparedMode,
                    CancelWasteAfterMinutes: cancelWasteAfterMinutes,
                    KdsSelfServiceEnabled: kdsSelfServiceEnabled,
                    CancelReasonPrompt: cancelReasonPrompt,
                    TableServiceEnabled: tableServiceEnabled,
                    OnlineOrdersEnabled: onlineOrdersEnabled,
                    DeliveryPreparationTicketEnabled: deliveryPreparationTicketEnabled,
                    IkramReasonPrompt: ikramReasonPrompt,
                    FloorPlanViewEnabled: floorPlanViewEnabled,
                    CheckRequestEnabled: checkRequestEnabled,
                    ReservationBadgeEnabled: reservationBadgeEnabled,
                    KitchenDetailEnabled: kitchenDetailEnabled,
                    TableOpenedAtVisible: tableOpenedAtVisible,
                    DeliverySettleAtOrder: false,
                    DeliverySettleCardMode: "EXTERNAL",
                    DeliveryAllowUndecidedPayment: false,
                    ServiceCoverEnabled: false,
                    ServiceChargeConfigured: false,
                    CoverChargeConfigured: false,
                    DeliveryZoneFeeEnabled: false,
                    PreparationInfoPointsEnabled: preparationInfoPointsEnabled,
                    WaiterHideOpenAmounts: waiterHideOpenAmounts,
                    DeliveryTrackingEnabled: deliveryTrackingEnabled),
                conn, tx, dialect, scope.TenantId, scope.BranchId, ct);

            // The commit comes after the delivery lookup, so the response is built entirely within
            // the transaction that wrote the settings.
            tx.Commit();
            return Results.Ok(response);
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Accepted logo extensions, including the leading dot, mapped to the content type used when
    /// storing and serving the image. The case-insensitive comparer makes ".PNG" and ".png" the
    /// same key.
    /// </summary>
    private static readonly Dictionary<string, string> AllowedLogoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".webp"] = "image/webp",
    };

    /// <summary>
    /// Row shape shared by GetProfileAsync and UpdateProfileAsync; RowVersion is the
    /// optimistic-concurrency token sent back to clients.
    /// </summary>
    private sealed record TenantProfileRow(
        string Name,
        string? TaxNumber,
        string VergiKimlikTuru,
        string? VergiDairesi,
        string? Adres,
        string? Il,
        string? Ilce,
        string? Telefon,
        string? Eposta,
        string? LogoPath,
        long RowVersion);

    /// <summary>
    /// Returns the tenant's company profile including its current RowVersion, which the client must
    /// echo back when updating. QuerySingleAsync throws when the tenant row is missing, whereas the
    /// update handler returns 404 in that case.
    /// </summary>
    private static async Task<IResult> GetProfileAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        var row = await conn.QuerySingleAsync<TenantProfileRow>(new CommandDefinition(
            "SELECT name AS \"Name\", tax_number AS \"TaxNumber\", vergi_kimlik_turu AS \"VergiKimlikTuru\",\r\n" +
            "       vergi_dairesi AS \"VergiDairesi\", adres AS \"Adres\", il AS \"Il\", ilce AS \"Ilce\",\r\n" +
            "       telefon AS \"Telefon\", eposta AS \"Eposta\", logo_path AS \"LogoPath\",\r\n" +
            "       row_version AS \"RowVersion\"\r\n" +
            "  FROM tenants WHERE id = @TenantId",
            new { TenantId = scope.TenantId },
            cancellationToken: ct));

        return Results.Ok(ToResponse(row));
    }

    /// <summary>
    /// Validates and normalizes the company profile fields, then updates the tenant only if its
    /// row_version still equals the one sent by the client. The checks run in order and the first
    /// failure returns 400 with its own code, so a request with several problems reports only the
    /// first one. On success the handler audits with masked tax numbers, emits the profile event
    /// and returns the new row version.
    /// </summary>
    private static async Task<IResult> UpdateProfileAsync(
        UpdateTenantProfileRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        string name = request.Name.Trim();
        if (name.Length == 0) return Invalid("TENANT_PROFILE_INCOMPLETE", "Ticari unvan zorunludur.");

        // Upper-casing with the invariant culture makes "vkn" and " tckn " acceptable; only the
        // exact results "VKN" and "TCKN" pass.
        string vergiKimlikTuru = request.VergiKimlikTuru.Trim().ToUpperInvariant();
        if (vergiKimlikTuru is not ("VKN" or "TCKN"))
            return Invalid("TENANT_PROFILE_INCOMPLETE", "Vergi kimlik türü VKN veya TCKN olmalıdır.");

        // The number is normalized before validation, and the normalized form is what is checked,
        // stored and returned.
        string normalizedVergiNo = TaxIdentifierValidation.Normalize(request.VergiNo);
        bool vergiNoValid = vergiKimlikTuru == "TCKN"
            ? TaxIdentifierValidation.IsValidTckn(normalizedVergiNo)
            : TaxIdentifierValidation.IsValidVkn(normalizedVergiNo);
        if (!vergiNoValid)
            return Invalid("INVALID_TAX_NUMBER", vergiKimlikTuru == "TCKN" ? "Geçersiz TCKN." : "Geçersiz VKN.");

        string telefon = request.Telefon.Trim();
        if (telefon.Length == 0) return Invalid("TENANT_PROFILE_INCOMPLETE", "Telefon zorunludur.");

        // Blank province and district are stored as null. A district without a province returns
        // 400, and a district is validated against its province only when both are given.
        string? il = string.IsNullOrWhiteSpace(request.Il) ? null : request.Il.Trim();
        string? ilce = string.IsNullOrWhiteSpace(request.Ilce) ? null : request.Ilce.Trim();
        if (il is not null && !TurkeyProvinces.IsValidProvince(il))
            return Invalid("INVALID_IL", "Geçersiz il.");
        if (ilce is not null && il is null)
            return Invalid("INVALID_ILCE", "İlçe seçmek için önce il seçilmelidir.");
        if (il is not null && ilce is not null && !TurkeyProvinces.IsValidProvinceDistrict(il, ilce))
            return Invalid("INVALID_ILCE", "Seçilen ilçe, seçilen ile ait değil.");

        // Optional text fields follow the same rule: blank or whitespace becomes null, anything
        // else is trimmed.
        string? vergiDairesi = string.IsNullOrWhiteSpace(request.VergiDairesi) ? null : request.VergiDairesi.Trim();
        string? adres = string.IsNullOrWhiteSpace(request.Adres) ? null : request.Adres.Trim();
        string? eposta = string.IsNullOrWhiteSpace(request.Eposta) ? null : request.Eposta.Trim();

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();

        using var tx = conn.BeginTransaction();
        try
        {
            var previous = await conn.QuerySingleOrDefaultAsync<TenantProfileRow>(new CommandDefinition(
                "SELECT name AS \"Name\", tax_number AS \"TaxNumber\", vergi_kimlik_turu AS \"VergiKimlikTuru\",\r\n" +
                "       vergi_dairesi AS \"VergiDairesi\", adres AS \"Adres\", il AS \"Il\", ilce AS \"Ilce\",\r\n" +
                "       telefon AS \"Telefon\", eposta AS \"Eposta\", logo_path AS \"LogoPath\",\r\n" +
                "       row_version AS \"RowVersion\"\r\n" +
                "  FROM tenants WHERE id = @TenantId",
                new { TenantId = scope.TenantId },
                transaction: tx, cancellationToken: ct));
            // A missing tenant row is reported as 404 after an explicit rollback, which ends the
            // transaction before the response is returned.
            if (previous is null)
            {
                tx.Rollback();
                return Results.NotFound(new { Code = "TENANT_NOT_FOUND" });
            }

            // Optimistic concurrency: the UPDATE matches only when row_version equals the client's
            // RowVersion. For example, a client that read version 7 sends 7 and the row moves to
            // 8; if another writer had already moved it to 8, zero rows match and the handler
            // returns 409.
            int updated = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE tenants\r\n" +
                "   SET name = @Name,\r\n" +
                "       tax_number = @VergiNo,\r\n" +
                "       vergi_kimlik_turu = @VergiKimlikTuru,\r\n" +
                "       vergi_dairesi = @VergiDairesi,\r\n" +
                "       adres = @Adres,\r\n" +
                "       il = @Il,\r\n" +
                "       ilce = @Ilce,\r\n" +
                "       telefon = @Telefon,\r\n" +
                "       eposta = @Eposta,\r\n" +
                "       updated_at = @Now,\r\n" +
                "       row_version = row_version + 1\r\n" +
                " WHERE id = @TenantId AND row_version = @ExpectedRowVersion",
                new
                {
                    Name = name,
                    VergiNo = normalizedVergiNo,
                    VergiKimlikTuru = vergiKimlikTuru,
                    VergiDairesi = vergiDairesi,
                    Adres = adres,
                    Il = il,
                    Ilce = ilce,
                    Telefon = telefon,
                    Eposta = eposta,
                    Now = now,
                    TenantId = scope.TenantId,
                    ExpectedRowVersion = request.RowVersion,
                },
                transaction: tx, cancellationToken: ct));
            if (updated == 0)
            {
                tx.Rollback();
                return Results.Conflict(new
                {
                    Code = "TENANT_PROFILE_CONFLICT",
                    Message = "Firma bilgisi başka bir yerden güncellendi. Sayfayı yenileyip tekrar deneyin.",
                });
            }

            // Both old and new tax numbers go through MaskTaxNumber, so the audit log never holds
            // more than the last four digits; the other fields are stored as given.
            await InsertAuditAsync(conn, tx, dialect, scope,
                action: "tenant.profile.update",
                entityType: "Tenant",
                entityId: scope.TenantId,
                oldValue: new
                {
                    previous.Name,
                    VergiNo = MaskTaxNumber(previous.TaxNumber),
                    previous.VergiKimlikTuru, previous.VergiDairesi, previous.Adres,
                    previous.Il, previous.Ilce, previous.Telefon, previous.Eposta,
                },
                newValue: new
                {
                    Name = name,
                    VergiNo = MaskTaxNumber(normalizedVergiNo),
                    VergiKimlikTuru = vergiKimlikTuru,
                    VergiDairesi = vergiDairesi,
                    Adres = adres,
                    Il = il,
                    Ilce = ilce,
                    Telefon = telefon,
                    Eposta = eposta,
                },
                now: now, ct: ct);

            await EmitTenantProfileUpsertedAsync(conn, tx, dialect, scope, now, ct);
            tx.Commit();
            // previous.RowVersion + 1 is the stored version, because the UPDATE succeeded only if
            // the row was at the read version and added one; the logo path is copied from the
            // previous row since this handler never changes it.
            return Results.Ok(new TenantProfileResponse(
                name, normalizedVergiNo, vergiKimlikTuru, vergiDairesi, adres,
                il, ilce, telefon, eposta, previous.LogoPath, previous.RowVersion + 1));
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Validates the extension and the decoded size, then in one transaction gives the logo a new
    /// file name, points the tenant at it, stores the bytes in SharedImageStore, audits and removes
    /// the previous image from the store. After commit it writes the local cache file and deletes
    /// the old cached file, and failures there do not change the result.
    /// </summary>
    private static async Task<IResult> UploadTenantLogoAsync(
        UploadTenantLogoRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IAppDataPaths appDataPaths,
        TimeProvider clock,
        CancellationToken ct)
    {
        // The extension must include the leading dot: ".PNG" becomes ".png" and passes, while
        // "png" without a dot is rejected.
        string? extension = request.Extension?.Trim().ToLowerInvariant();
        if (extension is null || !AllowedLogoExtensions.ContainsKey(extension))
        {
            return Invalid("INVALID_LOGO_EXTENSION", "Desteklenmeyen görsel türü. İzin verilenler: jpg, jpeg, png, webp.");
        }

        byte[] bytes;
        // Convert.FromBase64String throws FormatException on malformed input, which is turned into
        // a 400 here.
        try { bytes = Convert.FromBase64String(request.Base64); }
        catch (FormatException) { return Invalid("INVALID_LOGO_DATA", "Görsel verisi geçerli bir base64 içeriği değil."); }

        // An empty image is rejected under the same LOGO_TOO_LARGE code as one over 2,097,152
        // bytes.
        if (bytes.Length == 0 || bytes.Length > MaxLogoSourceBytes)
        {
            return Invalid("LOGO_TOO_LARGE", "Görsel dosyası çok büyük (üst sınır 2 MB).");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            string? previousLogoPath = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT logo_path FROM tenants WHERE id = @TenantId",
                new { TenantId = scope.TenantId }, transaction: tx, cancellationToken: ct));

            // A fresh id is used for every upload, so a new logo never overwrites the previous
            // file name; GetTenantLogoFileAsync later accepts only names whose part before the
            // extension is 26 ASCII letters or digits.
            string fileName = Ulid.NewUlid(now) + extension;
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE tenants SET logo_path=@LogoPath, updated_at=@Now, row_version=row_version + 1\r\n" +
                " WHERE id=@TenantId",
                new { LogoPath = fileName, Now = now, TenantId = scope.TenantId },
                transaction: tx, cancellationToken: ct));

            // The content type is looked up from the validated extension, so it always matches one
            // of the four allowed types.
            await SharedImageStore.SaveAsync(conn, tx, "tenant_logo", scope.TenantId, fileName,
                AllowedLogoExtensions[extension], bytes, now, ct);

            await InsertAuditAsync(conn, tx, dialect, scope,
                action: "tenant.logo.upload",
                entityType: "Tenant",
                entityId: scope.TenantId,
                oldValue: new { LogoPath = previousLogoPath },
                newValue: new { LogoPath = fileName },
                now: now, ct: ct);
            // The previous image is removed from the shared store only after the new one is saved,
            // and in the same transaction, so a rollback keeps the previous logo intact.
            if (!string.IsNullOrEmpty(previousLogoPath))
                await SharedImageStore.DeleteAsync(conn, tx, "tenant_logo", scope.TenantId, previousLogoPath, ct);

            tx.Commit();
            // Dosya sistemi yalnız yerel önbellek — paylaşılan görsel deposundan yeniden
            // üretilebilir; yazılamazsa bir sonraki okuma DB'den geri toparlar.
            SharedImageStore.TryWriteCache(appDataPaths.TenantLogoDirectory, fileName, bytes);
            // Deleting the old cached file comes after commit and ignores failures, so it cannot
            // undo a committed upload.
            if (!string.IsNullOrEmpty(previousLogoPath)) TryDeleteLogoFile(appDataPaths, previousLogoPath);
            return Results.Ok(new { LogoPath = fileName });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Clears the tenant's logo path, audits the change and removes the image from SharedImageStore
    /// in one transaction, then deletes the cached file after commit. A tenant without a logo gets
    /// 204 with no update, no audit row and no row_version change.
    /// </summary>
    private static async Task<IResult> ClearTenantLogoAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IAppDataPaths appDataPaths,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            string? previousLogoPath = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT logo_path FROM tenants WHERE id = @TenantId",
                new { TenantId = scope.TenantId }, transaction: tx, cancellationToken: ct));

            // The empty transaction is committed before the early return, so calling this
            // repeatedly is harmless.
            if (string.IsNullOrEmpty(previousLogoPath))
            {
                tx.Commit();
                return Results.NoContent();
            }

            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE tenants SET logo_path=NULL, updated_at=@Now, row_version=row_version + 1\r\n" +
                " WHERE id=@TenantId",
                new { Now = now, TenantId = scope.TenantId }, transaction: tx, cancellationToken: ct));

            await InsertAuditAsync(conn, tx, dialect, scope,
                action: "tenant.logo.clear",
                entityType: "Tenant",
                entityId: scope.TenantId,
                oldValue: new { LogoPath = previousLogoPath },
                newValue: new { LogoPath = (string?)null },
                now: now, ct: ct);
            // The store delete runs inside the transaction, so a failure there also rolls back the
            // cleared path and the audit row.
            await SharedImageStore.DeleteAsync(conn, tx, "tenant_logo", scope.TenantId, previousLogoPath, ct);

            tx.Commit();
            TryDeleteLogoFile(appDataPaths, previousLogoPath);
            return Results.NoContent();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Serves a logo file for the caller's tenant. The name is checked against the format produced
    /// by UploadTenantLogoAsync before anything is looked up, and any mismatch gives 404. The image
    /// store looks the name up under the tenant from the claims, so a name on its own does not
    /// reach another tenant's logo.
    /// </summary>
    private static async Task<IResult> GetTenantLogoFileAsync(
        string fileName,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IAppDataPaths appDataPaths,
        CancellationToken ct)
    {
        string name = fileName.Trim();
        string extension = Path.GetExtension(name).ToLowerInvariant();
        // The id part is the name without its extension: "logo.png" gives "logo", which fails the
        // 26-character check, and ".png" has an empty id part, which fails too.
        string idPart = name.Length > extension.Length ? name[..^extension.Length] : string.Empty;
        // Because the id part may hold only ASCII letters and digits, a name that passes cannot
        // contain path separators or ".." when it is later combined with the logo directory.
        if (idPart.Length != 26
            || !idPart.All(char.IsAsciiLetterOrDigit)
            || !AllowedLogoExtensions.TryGetValue(extension, out string? contentType))
        {
            return Results.NotFound();
        }

        var scope = AuthenticatedScope.From(user);
        // The copy helper receives the connection factory rather than an open connection; its
        // result says whether the image exists and may carry its bytes in memory.
        var availability = await SharedImageStore.EnsureLocalCopyAsync(
            factory, "tenant_logo", scope.TenantId, appDataPaths.TenantLogoDirectory, name, ct);
        if (!availability.Found) return Results.NotFound();

        // Bytes held in memory are served directly; otherwise the local cache file is served from
        // the logo directory with the content type derived from the extension.
        if (availability.MemoryContent is { } content)
            return Results.Bytes(content, contentType);
        return Results.File(Path.Combine(appDataPaths.TenantLogoDirectory, name), contentType);
    }

    /// <summary>
    /// Deletes a cached logo file if it exists; every exception is ignored, so callers can run it
    /// after commit without affecting the response.
    /// </summary>
    private static void TryDeleteLogoFile(IAppDataPaths appDataPaths, string fileName)
    {
        try
        {
            string path = Path.Combine(appDataPaths.TenantLogoDirectory, fileName);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* Eski logo dosyası silinememesi asıl işi (yeni logo kaydı) bozmasın. */ }
    }

    /// <summary>
    /// Examples: "1234567890" becomes "******7890", "123" becomes "***", and null or "" is returned
    /// unchanged.
    /// </summary>
    private static string? MaskTaxNumber(string? value)
    {
        // Son 4 hane dışındaki tüm karakterler maskelenir.
        if (string.IsNullOrEmpty(value)) return value;
        return value.Length <= 4
            ? new string('*', value.Length)
            : new string('*', value.Length - 4) + value[^4..];
    }

    /// <summary>
    /// Straight copy of the row into the response, including RowVersion for the next update.
    /// </summary>
    private static TenantProfileResponse ToResponse(TenantProfileRow row) => new(
        row.Name, row.TaxNumber, row.VergiKimlikTuru, row.VergiDairesi,
        row.Adres, row.Il, row.Ilce, row.Telefon, row.Eposta, row.LogoPath,
        row.RowVersion);

    /// <summary>
    /// Shared 400 response shape: a machine-readable code plus a Turkish message for display.
    /// </summary>
    private static IResult Invalid(string code, string message)
        => Results.BadRequest(new { Code = code, Message = message });

    /// <summary>
    /// Builds the tenant profile payload on the caller's transaction and writes a
    /// TenantProfileUpserted event for it. When the payload builder returns null, no event is
    /// written and the caller's transaction carries on. The row version passed on is the one
    /// returned with the payload, and the tenant, branch and terminal come from the caller's scope.
    /// </summary>
    private static async Task EmitTenantProfileUpsertedAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, DateTimeOffset now, CancellationToken ct)
    {
        var result = await MasterDataPayloads.TenantProfileAsync(conn, tx, dialect, scope.TenantId, ct);
        if (result is null) return;
        var (payload, rowVersion) = result.Value;
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
            "Tenant", scope.TenantId, "TenantProfileUpserted",
            rowVersion, payload, now, ct, 1);
    }

    /// <summary>
    /// Inserts one audit_logs row on the caller's transaction and returns the Dapper task without
    /// awaiting it. The id is a new Ulid generated for the same instant as created_at. Old and new
    /// values are serialized with System.Text.Json default options, so property names keep their C#
    /// casing, for example {"CapabilityProfile":"super"}; a null value gives a null column.
    /// </summary>
    private static Task InsertAuditAsync(IDbConnection conn, IDbTransaction tx,
        SqlDialect dialect, AuthenticatedScope scope, string action,
        string entityType, string entityId, object? oldValue, object? newValue,
        DateTimeOffset now, CancellationToken ct)
    {
        // Eski/yeni değerler JSON olarak parametreyle gider; Postgres'te jsonb'ye çevrilir.
        string? oldJson = oldValue is null ? null : System.Text.Json.JsonSerializer.Serialize(oldValue);
        string? newJson = newValue is null ? null : System.Text.Json.JsonSerializer.Serialize(newValue);
        // For every dialect other than Postgres the JSON text is bound as-is, with no cast.
        string oldCast = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        string newCast = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";

        return conn.ExecuteAsync(new CommandDefinition(
            $"INSERT INTO audit_logs\r\n" +
            " (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,\r\n" +
            "  old_value, new_value, created_at)\r\n" +
            $"VALUES\r\n" +
            $" (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId,\r\n" +
            $"  {oldCast}, {newCast}, @Now)",
            new
            {
                Id = Drabeno.LocalCore.Domain.Ulid.NewUlid(now),
                TenantId = scope.TenantId,
                BranchId = scope.BranchId,
                TerminalId = scope.TerminalId,
                UserId = scope.UserId,
                Action = action,
                EntityType = entityType,
                EntityId = entityId,
                OldValue = oldJson,
                NewValue = newJson,
                Now = now,
            }, transaction: tx, cancellationToken: ct));
    }
}
