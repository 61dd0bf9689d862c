/*
 * Registers the HTTP endpoints that let an operator list, create, edit, soft-delete,
 * connection-test, pair and pick the default fiscal device profile, plus the tenant-wide and
 * per-terminal shared-device switches. Every handler reads tenant, branch, terminal and user from
 * the caller's claims through AuthenticatedScope and scopes its SQL by them. Profile writes first
 * validate the request per provider. They then run the row change and an audit_logs insert in one
 * transaction. Only after commit do they invalidate the FiscalCoordinator fiscal-mode cache and
 * append a compliance event. API keys pass through IFiscalSecretProtector and are answered only as
 * a mask.
 */
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Fiscal.Compliance;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Operator-facing CRUD over <c>fiscal_device_profiles</c>.
///
/// The list/get/mutate routes carry the <c>fiscal_device.manage</c>
/// permission; the test connection route carries <c>fiscal_device.test</c>.
///
/// API keys never round-trip in plaintext: GET returns the
/// <c>••••••••••••</c> sentinel and POST/PUT treat the sentinel as
/// "keep the previous key" rather than overwriting with the mask.
/// </summary>
public static partial class FiscalDeviceProfileEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Provider codes shared by Validate, BuildParameters and ValidateConnectionFields. The cloud
    /// code also makes create and update drop the terminal binding and keep a channel, and the
    /// wireless Token code makes BuildParameters rewrite the software and hardware ids.
    /// </summary>
    public const string CloudProviderCode = "hugin-s1-cloud";
    public const string OdealProviderCode = "odeal-d2d";
    public const string PlusPayProviderCode = "pluspay-cloud";
    public const string TokenProviderCode = "token-x30-tr";
    public const string TokenWirelessProviderCode = "token-x30-tr-wireless";

    private const string InsertSql =
        """
        INSERT INTO fiscal_device_profiles
         (id, tenant_id, branch_id, terminal_id, name, provider, connection_type, enabled, is_default,
          host, port, serial_number, software_id, hardware_id, api_key_encrypted, certificate_fingerprint,
          timeout_seconds, customer_copy_enabled, created_at, updated_at, row_version, channel)
        VALUES
         (@Id, @TenantId, @BranchId, @TerminalId, @Name, @Provider, @ConnectionType, @Enabled, @IsDefault,
          @Host, @Port, @SerialNumber, @SoftwareId, @HardwareId, @ApiKeyEncrypted, @CertificateFingerprint,
          @TimeoutSeconds, @CustomerCopyEnabled, @CreatedAt, @UpdatedAt, @RowVersion, @Channel)
        """;

    /// <summary>
    /// id, tenant_id and created_at are not assigned, so the creation time survives edits and the
    /// CreatedAt that BuildParameters passes is unused here. Both CASE expressions read the
    /// pre-update last_health_status, because SQL evaluates SET expressions against the old row. A
    /// profile in PairingFailed therefore gets both status and error cleared by any edit, whatever
    /// order the assignments appear in.
    /// </summary>
    private const string UpdateSql =
        """
        UPDATE fiscal_device_profiles SET
          branch_id=@BranchId, terminal_id=@TerminalId, name=@Name, provider=@Provider, connection_type=@ConnectionType,
          enabled=@Enabled, is_default=@IsDefault, host=@Host, port=@Port, serial_number=@SerialNumber,
          software_id=@SoftwareId, hardware_id=@HardwareId, api_key_encrypted=@ApiKeyEncrypted,
          certificate_fingerprint=@CertificateFingerprint, timeout_seconds=@TimeoutSeconds,
          customer_copy_enabled=@CustomerCopyEnabled, channel=@Channel, updated_at=@UpdatedAt, row_version=@RowVersion,
          last_health_status=CASE WHEN last_health_status='PairingFailed' THEN NULL ELSE last_health_status END,
          last_error_masked=CASE WHEN last_health_status='PairingFailed' THEN NULL ELSE last_error_masked END
         WHERE id=@Id AND tenant_id=@TenantId
        """;

    /// <summary>
    /// Ordinal comparison makes codes case-sensitive, so "Mock-Fiscal" is rejected by both Validate
    /// and TestConnectionAsync. A code added here without a branch in Validate's
    /// expected-connection switch hits the null arm, which then accepts any listed connection type
    /// for it.
    /// </summary>
    private static readonly HashSet<string> Providers = new(StringComparer.Ordinal)
    {
        "mock-fiscal",
        "hugin-s1-pclink",
        "pavo-n86-rest",
        "inpos-m530",
        CloudProviderCode,
        OdealProviderCode,
        PlusPayProviderCode,
        TokenProviderCode,
        TokenWirelessProviderCode
    };

    /// <summary>
    /// Membership only proves the value is one of the known names. Validate separately requires the
    /// one connection type that matches each provider.
    /// </summary>
    private static readonly HashSet<string> ConnectionTypes = new(StringComparer.Ordinal)
    {
        "WiredLan",
        "WirelessLan",
        "LocalTsm",
        "Mock",
        "Cloud",
        "WirelessCloud",
        "WiredUsb"
    };

    /// <summary>Valid Cloud Link channels.</summary>
    private static readonly HashSet<string> Channels = new(StringComparer.Ordinal)
    {
        "retail",
        "restaurant",
        "package"
    };

    /// <summary>
    /// Adds every profile route to the given builder and returns the same builder so registrations
    /// can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapFiscalDeviceEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/fiscal-devices", ListAsync).RequireAuthorization("fiscal_device.manage");
        app.MapGet("/fiscal-devices/terminals", ListTerminalsAsync).RequireAuthorization("fiscal_device.manage");
        app.MapGet("/fiscal-devices/settings", GetSettingsAsync).RequireAuthorization("fiscal_device.manage");
        app.MapPut("/fiscal-devices/settings", SaveSettingsAsync).RequireAuthorization("fiscal_device.manage");
        // "Tek kasa / ortak cihaz" kapısı; yalnızca ana terminal değiştirebilir.
        app.MapPut("/fiscal-devices/force-shared", SaveForceSharedAsync).RequireAuthorization("fiscal_device.manage");
        app.MapPut("/fiscal-devices/terminals/{id}/shared", SaveTerminalSharedAsync).RequireAuthorization("fiscal_device.manage");
        app.MapGet("/fiscal-devices/hardware-id-candidates", HardwareIdCandidatesAsync).RequireAuthorization("fiscal_device.manage");
        // ASP.NET Core routing ranks literal segments such as terminals, settings and
        // hardware-id-candidates above this {id} parameter, so those GETs are not read as a
        // profile id. GetAsync also rejects any id that is not 26 ASCII letters or digits.
        app.MapGet("/fiscal-devices/{id}", GetAsync).RequireAuthorization("fiscal_device.manage");
        app.MapPost("/fiscal-devices", CreateAsync).RequireAuthorization("fiscal_device.manage");
        app.MapPut("/fiscal-devices/{id}", UpdateAsync).RequireAuthorization("fiscal_device.manage");
        app.MapDelete("/fiscal-devices/{id}", DeleteAsync).RequireAuthorization("fiscal_device.manage");
        // The test route has no {id} segment because it takes the profile fields in the body, so a
        // form can be tried before it is saved. It is the only route here under the
        // fiscal_device.test policy.
        app.MapPost("/fiscal-devices/test", TestConnectionAsync).RequireAuthorization("fiscal_device.test");
        // Pair and refresh act on the saved row only, and the request body is not read.
        app.MapPost("/fiscal-devices/{id}/pair", PairAsync).RequireAuthorization("fiscal_device.manage");
        app.MapPost("/fiscal-devices/{id}/refresh-terminal-data", RefreshTerminalDataAsync).RequireAuthorization("fiscal_device.manage");
        app.MapPost("/fiscal-devices/{id}/make-default", MakeDefaultAsync).RequireAuthorization("fiscal_device.manage");

        // Satış akışına (FiscalCoordinator) dayanan işlem rotaları .2 parçasındadır.
        MapDeviceOperationEndpoints(app);

        return app;
    }

    /// <summary>
    /// Partial void declaration, so it can neither return a value nor take out parameters.
    /// MapFiscalDeviceEndpoints calls it after all the profile routes above are mapped.
    /// </summary>
    static partial void MapDeviceOperationEndpoints(IEndpointRouteBuilder app);

    // ── Response shapes ───────────────────────────────────────────────

    /// <summary>POST /fiscal-devices/preflight — satıştan ÖNCE mali cihaz durumunu ve
    /// satıştaki KDV oranlarını denetler.</summary>
    public sealed record FiscalPreflightRequest(IReadOnlyList<int> VatRatesBp);

    /// <summary>GET /fiscal-devices/current — aktif fiscal cihaz bu terminal için customer-invoice destekliyor mu?</summary>
    public sealed record CurrentFiscalDeviceResponse(
        string? Provider,
        bool IntegrationEnabled,
        bool SupportsCustomerInvoice,
        string? CustomerInvoiceUnavailableReason,
        string? FiscalMode);

    /// <summary>GET /fiscal-devices/terminals — terminal listesi.</summary>
    private sealed class TerminalOptionRow
    {
        /// <summary>
        /// Dapper fills these from the quoted aliases in ListTerminalsAsync. The empty-string
        /// defaults keep the strings non-null if a column comes back unmapped.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsPrimary { get; set; }
        public bool FiscalShared { get; set; }
    }

    /// <summary>GET /fiscal-devices/settings row mapping.</summary>
    private sealed class SharedDeviceSettingRow
    {
        /// <summary>
        /// Both flags default to false. GetSettingsAsync also reports false for each when the
        /// tenant has no settings row at all.
        /// </summary>
        public bool AllowSharedDevice { get; set; }
        public bool ForceSharedDevice { get; set; }
    }

    /// <summary>
    /// Returns every non-deleted profile of the caller's tenant that is branch-wide (branch_id
    /// NULL) or bound to the caller's branch, sorted by name. Each row is shaped by ToResponse so
    /// API keys come back masked. Profiles of other branches in the same tenant are not listed.
    /// </summary>
    private static async Task<IResult> ListAsync(ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var rows = (await conn.QueryAsync<FiscalDeviceProfileRow>(
            new CommandDefinition(
                FiscalDeviceProfileSql.SelectSql(dialect) + " WHERE tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId) AND deleted_at IS NULL ORDER BY name",
                new { TenantId = scope.TenantId, BranchId = scope.BranchId },
                flags: CommandFlags.Buffered,
                cancellationToken: ct))).AsList();
        // Wrapped in an items object rather than returned as a bare array.
        return Results.Ok(new { items = rows.Select(ToResponse) });
    }

    /// <summary>
    /// GET /fiscal-devices/hardware-id-candidates — önerilen HardwareId değerini ve
    /// geçerli aday listesini döndürür.
    /// </summary>
    private static Task<IResult> HardwareIdCandidatesAsync()
    {
        // Both values come from FiscalHardwareIdResolver, with no database or claims access. The
        // handler only wraps the answer in an already completed task to fit the async delegate
        // shape.
        var suggested = FiscalHardwareIdResolver.ResolveDefaultHardwareId();
        var candidates = FiscalHardwareIdResolver.ListCandidateHardwareIds();
        return Task.FromResult<IResult>(Results.Ok(new { suggested, candidates }));
    }

    private static async Task<IResult> ListTerminalsAsync(ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        // Only active, non-deleted terminals of the caller's own branch are listed, ordered by
        // code.
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var rows = (await conn.QueryAsync<TerminalOptionRow>(
            new CommandDefinition(
                """
                SELECT id AS "Id", code AS "Code", name AS "Name", is_primary AS "IsPrimary", fiscal_shared AS "FiscalShared"
                  FROM terminals
                 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND is_active=1 AND deleted_at IS NULL
                 ORDER BY code
                """,
                new { TenantId = scope.TenantId, BranchId = scope.BranchId },
                flags: CommandFlags.Buffered,
                cancellationToken: ct))).AsList();

        // isCurrent is an ordinal string comparison of each row id with the terminal claim, so at
        // most one row is flagged while terminal ids are unique.
        return Results.Ok(new
        {
            currentTerminalId = scope.TerminalId,
            terminals = rows.Select(r => new
            {
                id = r.Id,
                code = r.Code,
                name = r.Name,
                isCurrent = r.Id == scope.TerminalId,
                isPrimary = r.IsPrimary,
                fiscalShared = r.FiscalShared
            })
        });
    }

    /// <summary>GET /fiscal-devices/settings — cihazlar sayfasının ortak-cihaz sekmesi.</summary>
    private static async Task<IResult> GetSettingsAsync(ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // A missing settings row yields null here. The ON CONFLICT (tenant_id) upserts below keep
        // at most one row per tenant, which also keeps this single-row read from seeing
        // duplicates.
        var row = await conn.QuerySingleOrDefaultAsync<SharedDeviceSettingRow>(
            new CommandDefinition(
                """
                SELECT allow_shared_device AS AllowSharedDevice, force_shared_device AS ForceSharedDevice FROM fiscal_integration_settings WHERE tenant_id=@TenantId
                """,
                new { TenantId = scope.TenantId },
                cancellationToken: ct));
        // Lets the page know whether a force-shared change from this terminal would be accepted by
        // SaveForceSharedAsync.
        var isPrimary = await IsCurrentTerminalPrimaryAsync(conn, scope.TerminalId, ct);
        return Results.Ok(new
        {
            allowSharedDevice = row?.AllowSharedDevice ?? false,
            forceSharedDevice = row?.ForceSharedDevice ?? false,
            isCurrentTerminalPrimary = isPrimary,
            currentTerminalId = scope.TerminalId
        });
    }

    /// <summary>
    /// Upserts only allow_shared_device, leaving force_shared_device as it was. The freshly
    /// generated ULID is used only when a row is inserted, because the DO UPDATE list keeps the
    /// existing id.
    /// </summary>
    private static async Task<IResult> SaveSettingsAsync(
        [FromBody] FiscalDeviceSharedSettingRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The same instant feeds both the ULID and updated_at, so the new id sorts by the save
        // time.
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                INSERT INTO fiscal_integration_settings (id, tenant_id, allow_shared_device, updated_at, updated_by_user_id)
                VALUES (@Id, @TenantId, @Allow, @Now, @UserId)
                ON CONFLICT (tenant_id)
                DO UPDATE SET allow_shared_device=EXCLUDED.allow_shared_device,
                              updated_at=EXCLUDED.updated_at,
                              updated_by_user_id=EXCLUDED.updated_by_user_id
                """,
                new
                {
                    Id = Ulid.NewUlid(now),
                    TenantId = scope.TenantId,
                    Allow = request.AllowSharedDevice,
                    Now = now,
                    UserId = scope.UserId
                },
                cancellationToken: ct));
        // Runs after the write completes so later fiscal-mode reads see the new flag. The same
        // call follows every settings, terminal-sharing and profile change in this class.
        FiscalCoordinator.InvalidateFiscalModeCache();
        // Echoes the request value rather than re-reading the row.
        return Results.Ok(new { allowSharedDevice = request.AllowSharedDevice });
    }

    /// <summary>
    /// PUT /fiscal-devices/force-shared — "tek kasa / ortak cihaz" kapısı.
    /// Yalnızca ana terminalden (<c>is_primary=1</c>) açılıp kapatılabilir.
    /// </summary>
    private static async Task<IResult> SaveForceSharedAsync(
        [FromBody] FiscalForceSharedRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // The primary-terminal check runs before any write, so a non-primary terminal gets 403 and
        // the settings row is untouched. Unlike the allow flag, force_shared_device has this extra
        // gate.
        var isPrimary = await IsCurrentTerminalPrimaryAsync(conn, scope.TerminalId, ct);
        if (!isPrimary)
        {
            return Results.Json(new
            {
                error = "Bu ayar yalnızca ana terminalden değiştirilebilir."
            }, statusCode: StatusCodes.Status403Forbidden);
        }

        var now = clock.GetUtcNow();
        // Writes only force_shared_device, so a prior allow_shared_device value is kept on
        // conflict. A first-ever insert leaves the other column to its database default.
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                INSERT INTO fiscal_integration_settings (id, tenant_id, force_shared_device, updated_at, updated_by_user_id)
                VALUES (@Id, @TenantId, @Force, @Now, @UserId)
                ON CONFLICT (tenant_id)
                DO UPDATE SET force_shared_device=EXCLUDED.force_shared_device,
                              updated_at=EXCLUDED.updated_at,
                              updated_by_user_id=EXCLUDED.updated_by_user_id
                """,
                new
                {
                    Id = Ulid.NewUlid(now),
                    TenantId = scope.TenantId,
                    Force = request.ForceSharedDevice,
                    Now = now,
                    UserId = scope.UserId
                },
                cancellationToken: ct));
        FiscalCoordinator.InvalidateFiscalModeCache();
        return Results.Ok(new { forceSharedDevice = request.ForceSharedDevice });
    }

    /// <summary>
    /// PUT /fiscal-devices/terminals/{id}/shared — terminal bazlı "bu kasa ortak cihazı
    /// kullansın mı?" toggle'ı. Kasa kendi ayarını değiştirebilir; başka bir kasanın
    /// ayarı yalnızca ana terminalden değiştirilebilir.
    /// </summary>
    private static async Task<IResult> SaveTerminalSharedAsync(
        string id,
        [FromBody] FiscalTerminalSharedRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        TimeProvider clock,
        CancellationToken ct)
    {
        // The id shape check runs before any connection is opened, so a malformed id costs no
        // database round trip.
        if (!IsPersistedId(id))
        {
            return Invalid("Kasa kimliği geçersiz.");
        }

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Exact string comparison: a terminal changing its own flag skips the primary check
        // entirely.
        var isEditingOtherTerminal = id != scope.TerminalId;
        if (isEditingOtherTerminal && !await IsCurrentTerminalPrimaryAsync(conn, scope.TerminalId, ct))
        {
            return Results.Json(new
            {
                error = "Başka bir kasanın ayarı yalnızca ana terminalden değiştirilebilir."
            }, statusCode: StatusCodes.Status403Forbidden);
        }

        // Scoped to the caller's tenant and branch and to non-deleted rows, so even the primary
        // terminal gets 404 for a terminal of another branch.
        if (!await TerminalExistsAsync(conn, scope.TenantId, scope.BranchId, id, ct))
        {
            return NotFound();
        }

        var now = clock.GetUtcNow();
        // A null Shared counts as shared: null gives 1, true gives 1, and only false gives 0. The
        // response echoes request.Shared as sent, so a null request returns null although 1 was
        // stored.
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE terminals SET fiscal_shared=@Shared, updated_at=@Now WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId
                """,
                new
                {
                    Id = id,
                    Shared = request.Shared != false ? 1 : 0,
                    Now = now,
                    TenantId = scope.TenantId,
                    BranchId = scope.BranchId
                },
                cancellationToken: ct));
        FiscalCoordinator.InvalidateFiscalModeCache();
        return Results.Ok(new { terminalId = id, shared = request.Shared });
    }

    /// <summary>
    /// Compares the stored value with 1L, so any other value gives false. When no terminal row
    /// matches, the scalar comes back as the default 0, which also reads as false.
    /// </summary>
    private static async Task<bool> IsCurrentTerminalPrimaryAsync(System.Data.IDbConnection conn, string terminalId, CancellationToken ct)
    {
        var isPrimary = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition("SELECT is_primary FROM terminals WHERE id=@Id", new { Id = terminalId }, cancellationToken: ct));
        return isPrimary == 1L;
    }

    /// <summary>
    /// Used both to validate a terminal chosen on a profile and to confirm a terminal before its
    /// shared flag is changed. Any positive count means the terminal exists.
    /// </summary>
    private static async Task<bool> TerminalExistsAsync(
        System.Data.IDbConnection conn,
        string tenantId,
        string branchId,
        string terminalId,
        CancellationToken ct)
    {
        var count = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition(
                "SELECT COUNT(*) FROM terminals WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
                new { Id = terminalId, TenantId = tenantId, BranchId = branchId },
                cancellationToken: ct));
        return count > 0;
    }

    /// <summary>
    /// Returns 400 for a malformed id. It returns 404 when the profile is deleted, in another
    /// tenant, or bound to a branch other than the caller's.
    /// </summary>
    private static async Task<IResult> GetAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        if (!IsPersistedId(id)) return Invalid("Cihaz kimliği geçersiz.");
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var row = await FindAsync(conn, null, dialect, scope.TenantId, scope.BranchId, id, ct);
        return row is null ? NotFound() : Results.Ok(ToResponse(row));
    }

    private static async Task<IResult> CreateAsync(
        [FromBody] UpsertFiscalDeviceProfileRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IFiscalSecretProtector protector,
        SqlDialect dialect,
        TimeProvider clock,
        FiscalComplianceEventWriter compliance,
        CancellationToken ct)
    {
        // Validation runs before any connection is opened, so an invalid form never touches the
        // database.
        var validation = Validate(request);
        if (validation is not null) return Invalid(validation);

        var scope = AuthenticatedScope.From(user);
        var branchId = NormalizeOptional(request.BranchId);
        // Cloud profiles lose any terminal here, the same way BuildParameters drops it. This keeps
        // the terminal check and ClearExistingDefaultAsync in the same scope the inserted row will
        // actually have.
        var terminalId = request.Provider == CloudProviderCode
            ? null
            : NormalizeOptional(request.TerminalId);
        var now = clock.GetUtcNow();
        // The ULID is derived from the clock time and serves as both primary key and the Location
        // path segment.
        var id = Ulid.NewUlid(now);
        // With no existing key to fall back on, an empty or masked ApiKey on create stores no key
        // at all.
        var apiKeyEncrypted = ResolveEncryptedApiKey(request.ApiKey, existingEncrypted: null, protector);

        using var conn = factory.Create();
        conn.Open();

        // Checked before the transaction starts, against the caller's branch from the claims
        // rather than request.BranchId.
        if (terminalId is not null &&
            !await TerminalExistsAsync(conn, scope.TenantId, scope.BranchId, terminalId, ct))
        {
            return Invalid("Seçilen kasa bulunamadı.");
        }

        using var tx = conn.BeginTransaction();

        try
        {
            // Clearing comes before the insert inside one transaction. The new row is then the
            // only default for its branch/terminal pair, and a later failure rolls back and
            // restores the previous default.
            if (request.IsDefault)
            {
                await ClearExistingDefaultAsync(conn, tx, scope.TenantId, branchId, terminalId, excludeId: null, ct);
            }

            try
            {
                // New rows start with row_version 1 and identical created_at and updated_at.
                await conn.ExecuteAsync(
                    new CommandDefinition(InsertSql, BuildParameters(id, scope.TenantId, branchId, request, apiKeyEncrypted, createdAt: now, updatedAt: now, rowVersion: 1L), tx, cancellationToken: ct));
            }
            catch (Exception ex) when (TransactionRetry.IsUniqueKeyViolation(ex))
            {
                // Another active profile already uses this host:port. Roll back
                // and return a validation error instead of a 500.
                return Rollback(tx, Invalid("Bu IP adresi ve port ile kayıtlı başka bir mali cihaz profili zaten var."));
            }

            // The audit payload holds only name, provider, connection type, host and port, so the
            // API key and other fields stay out of audit_logs. It shares the transaction, so a
            // failed audit insert also undoes the profile insert.
            await InsertAuditAsync(conn, tx, dialect, scope, "fiscal_device.create", id, new
            {
                name = request.Name,
                provider = request.Provider,
                connectionType = request.ConnectionType,
                host = request.Host,
                port = request.Port
            }, now, ct);

            tx.Commit();
            FiscalCoordinator.InvalidateFiscalModeCache();

            // Re-read after commit without a transaction, using the request's branch. FindAsync
            // accepts branch_id NULL or equal, so the just-inserted row matches, which is what the
            // null-forgiving operator below relies on.
            var row = await FindAsync(conn, null, dialect, scope.TenantId, branchId, id, ct);
            // Written after commit, with the cloud-nulled terminal id recorded as the profile's
            // binding.
            await RecordConfigurationEventAsync(compliance, scope, "create", id, request.Provider, ct, terminalId);
            return Results.Created("/fiscal-devices/" + id, ToResponse(row!));
        }
        catch
        {
            // Any exception other than the handled unique violation, cancellation included, rolls
            // back the clearing of defaults and the insert and then rethrows.
            tx.Rollback();
            throw;
        }
    }

    private static async Task<IResult> UpdateAsync(
        string id,
        [FromBody] UpsertFiscalDeviceProfileRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IFiscalSecretProtector protector,
        SqlDialect dialect,
        TimeProvider clock,
        FiscalComplianceEventWriter compliance,
        CancellationToken ct)
    {
        if (!IsPersistedId(id)) return Invalid("Cihaz kimliği geçersiz.");
        var validation = Validate(request);
        if (validation is not null) return Invalid(validation);
        if (request.RowVersion is null)
        {
            // Without an optimistic-concurrency token every UPDATE
            // would silently overwrite a concurrent edit on another
            // terminal; surface the contract violation as
            // `400 Bad Request` rather than silent corruption.
            return Invalid("rowVersion zorunludur.");
        }

        var scope = AuthenticatedScope.From(user);
        var branchId = NormalizeOptional(request.BranchId);
        // Same cloud rule as CreateAsync: a cloud profile is stored with no terminal even if the
        // form still carries one.
        var terminalId = request.Provider == CloudProviderCode
            ? null
            : NormalizeOptional(request.TerminalId);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();

        if (terminalId is not null &&
            !await TerminalExistsAsync(conn, scope.TenantId, scope.BranchId, terminalId, ct))
        {
            return Invalid("Seçilen kasa bulunamadı.");
        }

        using var tx = conn.BeginTransaction();
        try
        {
            // Read inside the transaction so the version check and the update see the same state.
            // The filter is by id and tenant only.
            var existing = await conn.QuerySingleOrDefaultAsync<FiscalDeviceProfileRow>(
                new CommandDefinition(
                    FiscalDeviceProfileSql.SelectSql(dialect) + " WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                    new { Id = id, TenantId = scope.TenantId },
                    tx,
                    cancellationToken: ct));
            if (existing is null) return Rollback(tx, NotFound());

            // Example: the form loaded rowVersion 4 and another save moved the row to 5. This
            // request then gets 409 with nothing written. When both are 4, the update stores 5.
            if (existing.RowVersion != request.RowVersion)
            {
                return Rollback(tx, Results.Conflict(new
                {
                    error = "Mali cihaz ayarları başka bir yerden güncellendi. Sayfayı yenileyin."
                }));
            }

            if (request.IsDefault)
            {
                // excludeId keeps the edited row itself from being cleared. Its own is_default
                // then comes from the request through UpdateSql.
                await ClearExistingDefaultAsync(conn, tx, scope.TenantId, branchId, terminalId, excludeId: id, ct);
            }

            // An empty or masked key keeps the stored ciphertext, and any other string is
            // encrypted anew. As a result, this route cannot remove a stored key by sending an
            // empty value.
            var apiKeyEncrypted = ResolveEncryptedApiKey(request.ApiKey, existing.ApiKeyEncrypted, protector);
            try
            {
                // The version is bumped by exactly one from the row read above. createdAt is
                // passed as default only to fill the shared parameter object.
                await conn.ExecuteAsync(
                    new CommandDefinition(UpdateSql, BuildParameters(id, scope.TenantId, branchId, request, apiKeyEncrypted, createdAt: default, updatedAt: now, rowVersion: existing.RowVersion + 1), tx, cancellationToken: ct));
            }
            catch (Exception ex) when (TransactionRetry.IsUniqueKeyViolation(ex))
            {
                // The new (host, port) pair collides with ANOTHER active
                // profile. Roll back and surface a validation error
                // instead of a 500.
                return Rollback(tx, Invalid("Bu IP adresi ve port ile kayıtlı başka bir mali cihaz profili zaten var."));
            }

            // Records the submitted values only; old_value is written as NULL by InsertAuditAsync
            // even for updates.
            await InsertAuditAsync(conn, tx, dialect, scope, "fiscal_device.update", id, new
            {
                name = request.Name,
                provider = request.Provider,
                connectionType = request.ConnectionType,
                host = request.Host,
                port = request.Port
            }, now, ct);

            tx.Commit();
            FiscalCoordinator.InvalidateFiscalModeCache();

            // Same post-commit re-read as CreateAsync, using the request's branch.
            var row = await FindAsync(conn, null, dialect, scope.TenantId, branchId, id, ct);
            await RecordConfigurationEventAsync(compliance, scope, "update", id, request.Provider, ct, terminalId);
            return Results.Ok(ToResponse(row!));
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Soft delete: the row stays but gets deleted_at and is also disabled, un-defaulted and
    /// version-bumped, so an open edit form will hit the 409 path. This handler uses no transaction
    /// and writes no audit_logs row, only the compliance event.
    /// </summary>
    private static async Task<IResult> DeleteAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, FiscalComplianceEventWriter compliance, CancellationToken ct)
    {
        if (!IsPersistedId(id)) return Invalid("Cihaz kimliği geçersiz.");
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var now = clock.GetUtcNow();
        var rows = await conn.ExecuteAsync(
            new CommandDefinition(
                "UPDATE fiscal_device_profiles SET deleted_at=@Now, enabled=0, is_default=0, updated_at=@Now, row_version=row_version + 1\n" +
                " WHERE id=@Id AND tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId) AND deleted_at IS NULL",
                new
                {
                    Id = id,
                    TenantId = scope.TenantId,
                    BranchId = scope.BranchId,
                    Now = now
                },
                cancellationToken: ct));
        // Zero rows covers an unknown id, another tenant, another branch or an already deleted
        // profile; all of these give 404, and the cache is left alone.
        if (rows == 0) return NotFound();
        FiscalCoordinator.InvalidateFiscalModeCache();
        // Provider is not loaded on this path, so the compliance event carries null for it.
        await RecordConfigurationEventAsync(compliance, scope, "delete", id, null, ct);
        return Results.Ok(new { ok = true });
    }

    private static async Task<IResult> TestConnectionAsync(
        [FromBody] TestFiscalDeviceProfileRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IFiscalDeviceFactory deviceFactory,
        IFiscalSecretProtector protector,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Checks only that the provider is known. Unlike Validate, the connection type is not
        // matched against the provider here.
        if (!Providers.Contains(request.Provider))
            return Invalid($"'{request.Provider}' geçerli bir sağlayıcı değil.");

        // Applies just the host, port and software-id rules. The provider-specific required fields
        // that Validate enforces, such as the cloud channel, Ödeal merchant key or Inpos serial,
        // are not demanded for a test.
        var validation = ValidateConnectionFields(request.Provider, request.Host, request.Port, request.SoftwareId);
        if (validation is not null) return Invalid(validation);

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        // For "test before save" we need a synthetic profile pointing at
        // the form values rather than reading them out of the DB.
        var apiKey = request.ApiKey;
        // An empty or masked key means "use the saved key of request.Id". Without a well-formed
        // saved id, or when that profile has no key, the device is built with a null key.
        if (string.IsNullOrEmpty(apiKey) || apiKey == "••••••••••••")
        {
            // Caller is asking us to test the persisted profile's saved key.
            apiKey = null;
            // Only a well-formed id triggers the lookup, which is filtered by tenant and deletion.
            if (!string.IsNullOrEmpty(request.Id) && IsPersistedId(request.Id))
            {
                var existing = await conn.QuerySingleOrDefaultAsync<FiscalDeviceProfileRow>(
                    new CommandDefinition(
                        FiscalDeviceProfileSql.SelectSql(dialect) + " WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                        new { Id = request.Id, TenantId = scope.TenantId },
                        cancellationToken: ct));
                if (existing?.ApiKeyEncrypted is not null)
                    apiKey = protector.Unprotect(existing.ApiKeyEncrypted);
            }
        }

        // The draft row is never persisted. Id falls back to "draft", and a TimeoutSeconds of 0 or
        // less becomes 15 (0 gives 15, 30 stays 30), with no upper limit checked here.
        var draft = new FiscalDeviceProfileRow
        {
            Id = request.Id ?? "draft",
            TenantId = scope.TenantId,
            Name = "draft",
            Provider = request.Provider,
            ConnectionType = request.ConnectionType,
            Host = NormalizeOptional(request.Host),
            Port = request.Port,
            SerialNumber = NormalizeOptional(request.SerialNumber),
            SoftwareId = NormalizeOptional(request.SoftwareId),
            HardwareId = NormalizeOptional(request.HardwareId),
            CertificateFingerprint = NormalizeOptional(request.CertificateFingerprint),
            TimeoutSeconds = request.TimeoutSeconds > 0 ? request.TimeoutSeconds : 15,
            CustomerCopyEnabled = request.CustomerCopyEnabled
        };

        IFiscalDevice device;
        try
        {
            // An InvalidOperationException while building the device becomes a 400 carrying its
            // message. Other exceptions propagate.
            device = new ProfileFiscalDevice(deviceFactory.Create(draft, apiKey), draft);
        }
        catch (InvalidOperationException ex)
        {
            return Invalid(ex.Message);
        }

        // Only the health check is timed; database and device setup are excluded from elapsedMs.
        var sw = Stopwatch.StartNew();
        var result = await device.HealthCheckAsync(ct);
        sw.Stop();

        var now = clock.GetUtcNow();
        // A failed check still answers 200 with ok=false, the user message and the error code.
        // Callers must read ok rather than the HTTP status.
        if (!result.IsSuccess)
        {
            return Results.Ok(new
            {
                ok = false,
                provider = request.Provider,
                error = result.Error.UserMessage,
                code = result.Error.Code,
                elapsedMs = sw.ElapsedMilliseconds,
                checkedAt = now
            });
        }

        // status, serial and email are derived from the form, not from the device. A fingerprint
        // gives Pinned, else Unpinned. A serial gives Paired, else NotPaired. email is always
        // "Ready".
        return Results.Ok(new
        {
            ok = true,
            provider = request.Provider,
            elapsedMs = sw.ElapsedMilliseconds,
            status = draft.CertificateFingerprint is null ? "Unpinned" : "Pinned",
            serial = draft.SerialNumber is null ? "NotPaired" : "Paired",
            email = "Ready",
            checkedAt = now
        });
    }

    /// <summary>
    /// Asks the device behind a saved, branch-visible profile for its terminal data and returns
    /// result.Value as serialNumber. Nothing is written back to the profile row.
    /// </summary>
    private static async Task<IResult> RefreshTerminalDataAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IFiscalDeviceFactory deviceFactory,
        IFiscalSecretProtector protector,
        SqlDialect dialect,
        CancellationToken ct)
    {
        if (!IsPersistedId(id)) return Invalid("Cihaz kimliği geçersiz.");
        var scope = AuthenticatedScope.From(user);

        using var conn = factory.Create();
        conn.Open();

        var row = await FindAsync(conn, null, dialect, scope.TenantId, scope.BranchId, id, ct);
        if (row is null) return NotFound();

        var apiKey = row.ApiKeyEncrypted is null ? null : protector.Unprotect(row.ApiKeyEncrypted);
        IFiscalDevice device;
        try
        {
            // The factory's device is used directly here, whereas TestConnectionAsync and
            // PairAsync wrap it in ProfileFiscalDevice.
            device = deviceFactory.Create(row, apiKey);
        }
        catch (InvalidOperationException ex)
        {
            return Invalid(ex.Message);
        }

        var result = await device.RefreshTerminalDataAsync(ct);
        // Success and device failure both answer 200; ok tells them apart.
        return result.IsSuccess
            ? Results.Ok(new { ok = true, serialNumber = result.Value })
            : Results.Ok(new { ok = false, error = result.Error.UserMessage, code = result.Error.Code });
    }

    /// <summary>
    /// Pairs the saved device and writes the outcome onto the profile row.
    /// </summary>
    private static async Task<IResult> PairAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IFiscalDeviceFactory deviceFactory,
        IFiscalSecretProtector protector,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        if (!IsPersistedId(id)) return Invalid("Cihaz kimliği geçersiz.");
        var scope = AuthenticatedScope.From(user);

        using var conn = factory.Create();
        conn.Open();
        var row = await FindAsync(conn, null, dialect, scope.TenantId, scope.BranchId, id, ct);
        if (row is null) return NotFound();

        var apiKey = row.ApiKeyEncrypted is null ? null : protector.Unprotect(row.ApiKeyEncrypted);
        IFiscalDevice device;
        try
        {
            device = new ProfileFiscalDevice(deviceFactory.Create(row, apiKey), row);
        }
        catch (InvalidOperationException ex)
        {
            return Invalid(ex.Message);
        }

        // expectedSerial is sent only when a non-blank serial is stored; otherwise the metadata is
        // empty.
        var metadata = new Dictionary<string, string>();
        if (!string.IsNullOrWhiteSpace(row.SerialNumber))
        {
            metadata["expectedSerial"] = row.SerialNumber!;
        }

        var now = clock.GetUtcNow();
        // Terminal and tenant come from the caller's claims, so the pairing names the terminal
        // that pressed the button, not the profile's terminal_id.
        var result = await device.PairAsync(new PairingRequest(scope.TerminalId, scope.TenantId, metadata), ct);
        if (!result.IsSuccess)
        {
            // The failure is recorded as PairingFailed with the masked technical detail and no
            // row_version bump, so an edit form loaded earlier still saves. UpdateSql then clears
            // this status.
            await conn.ExecuteAsync(
                "UPDATE fiscal_device_profiles SET last_health_status='PairingFailed', last_health_check_at=@Now,\n" +
                "       last_error_masked=@Err, updated_at=@Now WHERE id=@Id",
                new
                {
                    Id = id,
                    Now = now,
                    Err = result.Error.TechnicalDetailMasked
                });
            return Results.Ok(new
            {
                ok = false,
                error = result.Error.UserMessage,
                code = result.Error.Code
            });
        }

        var info = result.Value;
        // A serial observed by the device wins over the stored one. If the device reports none and
        // "ABC123" is stored, "ABC123" is kept.
        var newSerial = info.ObservedSerialNumber ?? row.SerialNumber;
        // COALESCE keeps the stored fingerprint when the device observed none. row_version is
        // bumped, so an edit form opened before pairing will get 409 on save.
        await conn.ExecuteAsync(
            "UPDATE fiscal_device_profiles\n" +
            "SET serial_number=@SerialNumber, certificate_fingerprint=COALESCE(@Fingerprint, certificate_fingerprint),\n" +
            "    last_health_status='Paired', last_health_check_at=@Now, last_error_masked=NULL,\n" +
            "    updated_at=@Now, row_version=row_version+1\n" +
            "WHERE id=@Id",
            new
            {
                Id = id,
                SerialNumber = newSerial,
                Fingerprint = info.ObservedCertificateFingerprint,
                Now = now
            });

        // The serial goes through MaskTail before it is answered.
        return Results.Ok(new
        {
            ok = true,
            serial = MaskTail(newSerial),
            pairedAtUtc = info.PairedAtUtc
        });
    }

    /// <summary>
    /// Makes one enabled profile the default within its own branch/terminal scope, as one
    /// transaction.
    /// </summary>
    private static async Task<IResult> MakeDefaultAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        FiscalComplianceEventWriter compliance,
        CancellationToken ct)
    {
        if (!IsPersistedId(id)) return Invalid("Cihaz kimliği geçersiz.");
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Only enabled, non-deleted profiles qualify, so asking to default a disabled profile
            // gives 404.
            var row = await conn.QuerySingleOrDefaultAsync<FiscalDeviceProfileRow>(
                new CommandDefinition(
                    FiscalDeviceProfileSql.SelectSql(dialect) + " WHERE id=@Id AND tenant_id=@TenantId AND enabled=1 AND deleted_at IS NULL",
                    new { Id = id, TenantId = scope.TenantId },
                    tx,
                    cancellationToken: ct));
            if (row is null) return Rollback(tx, NotFound());
            // The scope cleared is the stored row's branch and terminal, not the caller's, so
            // defaults elsewhere in the tenant are kept.
            await ClearExistingDefaultAsync(conn, tx, scope.TenantId, row.BranchId, row.TerminalId, excludeId: id, ct);
            var now = clock.GetUtcNow();
            // Setting the flag also bumps row_version, so edit forms opened earlier get 409.
            await conn.ExecuteAsync(
                new CommandDefinition(
                    "UPDATE fiscal_device_profiles SET is_default=1, updated_at=@Now, row_version=row_version+1 WHERE id=@Id",
                    new { Id = id, Now = now },
                    tx,
                    cancellationToken: ct));
            tx.Commit();
            FiscalCoordinator.InvalidateFiscalModeCache();
            await RecordConfigurationEventAsync(compliance, scope, "make_default", id, row.Provider, ct, row.TerminalId);
            return Results.Ok(new { ok = true });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    // ── Shared helpers ────────────────────────────────────────────────

    private static async Task<FiscalDeviceProfileRow?> FindAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, string? requesterBranchId, string id, CancellationToken ct)
    {
        // A profile is visible when it is branch-wide or bound to the requester's branch. Every
        // caller in this class passes a null transaction, so it reads committed state.
        return await conn.QuerySingleOrDefaultAsync<FiscalDeviceProfileRow>(
            new CommandDefinition(
                FiscalDeviceProfileSql.SelectSql(dialect) + " WHERE id=@Id AND tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@RequesterBranchId) AND deleted_at IS NULL",
                new { Id = id, TenantId = tenantId, RequesterBranchId = requesterBranchId },
                tx,
                cancellationToken: ct));
    }

    private static async Task ClearExistingDefaultAsync(
        IDbConnection conn,
        IDbTransaction tx,
        string tenantId,
        string? branchId,
        string? terminalId,
        string? excludeId,
        CancellationToken ct)
    {
        // COALESCE to '' makes NULL match NULL. With branch NULL and terminal "T1", only rows with
        // branch_id NULL and terminal_id T1 are cleared, not those of a specific branch. A stored
        // empty string is treated the same as NULL. When ExcludeId is null, every matching row is
        // cleared.
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE fiscal_device_profiles SET is_default=0
                 WHERE tenant_id=@TenantId AND COALESCE(branch_id,'')=COALESCE(@BranchId,'')
                   AND COALESCE(terminal_id,'')=COALESCE(@TerminalId,'')
                   AND deleted_at IS NULL AND (@ExcludeId IS NULL OR id<>@ExcludeId)
                """,
                new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, ExcludeId = excludeId },
                tx,
                cancellationToken: ct));
    }

    /// <summary>
    /// Builds the parameter object for InsertSql and UpdateSql. Optional strings are trimmed to
    /// null through NormalizeOptional, while Name and numeric fields pass through unchanged.
    /// </summary>
    private static object BuildParameters(string id, string tenantId, string? branchId, UpsertFiscalDeviceProfileRequest r, string? apiKeyEncrypted, DateTimeOffset createdAt, DateTimeOffset updatedAt, long rowVersion)
    {
        // Cloud profiles are not bound to a terminal, and only Cloud
        // profiles store a channel.
        var isCloud = r.Provider == CloudProviderCode;
        var terminalId = isCloud ? null : NormalizeOptional(r.TerminalId);
        // For the wireless Token provider, HardwareId input is resolved. A parsed QR stores its
        // terminal number in hardware_id and its terminal code in software_id. A plain terminal id
        // goes to hardware_id with a null code, so software_id falls back to the trimmed request
        // value. When resolution fails, both keep the trimmed request values.
        return new
        {
            Id = id,
            TenantId = tenantId,
            BranchId = branchId,
            TerminalId = terminalId,
            Name = r.Name,
            Provider = r.Provider,
            ConnectionType = r.ConnectionType,
            Enabled = r.Enabled,
            IsDefault = r.IsDefault,
            Host = NormalizeOptional(r.Host),
            Port = r.Port,
            SerialNumber = NormalizeOptional(r.SerialNumber),
            SoftwareId = r.Provider == TokenWirelessProviderCode
                ? ResolveWirelessTerminal(r.HardwareId)?.TerminalCode ?? NormalizeOptional(r.SoftwareId)
                : NormalizeOptional(r.SoftwareId),
            HardwareId = r.Provider == TokenWirelessProviderCode
                ? ResolveWirelessTerminal(r.HardwareId)?.TerminalNo ?? NormalizeOptional(r.HardwareId)
                : NormalizeOptional(r.HardwareId),
            ApiKeyEncrypted = apiKeyEncrypted,
            CertificateFingerprint = NormalizeOptional(r.CertificateFingerprint),
            TimeoutSeconds = r.TimeoutSeconds,
            CustomerCopyEnabled = r.CustomerCopyEnabled,
            Channel = isCloud ? NormalizeOptional(r.Channel) : null,
            CreatedAt = createdAt,
            UpdatedAt = updatedAt,
            RowVersion = rowVersion
        };
    }

    /// <summary>
    /// null, "" or the exact mask keeps existingEncrypted, which is null on create. Anything else
    /// is encrypted, including a whitespace-only string, since only emptiness is tested.
    /// </summary>
    private static string? ResolveEncryptedApiKey(string? incoming, string? existingEncrypted, IFiscalSecretProtector protector)
    {
        if (string.IsNullOrEmpty(incoming) || incoming == "••••••••••••")
        {
            return existingEncrypted;
        }
        return protector.Protect(incoming!);
    }

    /// <summary>
    /// hasApiKey and the fixed mask are the only traces of the key. Every other column, including
    /// the masked last error, is returned as stored.
    /// </summary>
    private static object ToResponse(FiscalDeviceProfileRow row) => new
    {
        id = row.Id,
        branchId = row.BranchId,
        terminalId = row.TerminalId,
        name = row.Name,
        provider = row.Provider,
        connectionType = row.ConnectionType,
        channel = row.Channel,
        enabled = row.Enabled,
        isDefault = row.IsDefault,
        host = row.Host,
        port = row.Port,
        serialNumber = row.SerialNumber,
        softwareId = row.SoftwareId,
        hardwareId = row.HardwareId,
        hasApiKey = row.ApiKeyEncrypted is not null,
        // Raw API key never returns to the caller.
        apiKey = row.ApiKeyEncrypted is not null ? "••••••••••••" : null,
        certificateFingerprint = row.CertificateFingerprint,
        timeoutSeconds = row.TimeoutSeconds,
        customerCopyEnabled = row.CustomerCopyEnabled,
        lastHealthStatus = row.LastHealthStatus,
        lastHealthCheckAt = row.LastHealthCheckAt,
        lastErrorMasked = row.LastErrorMasked,
        createdAt = row.CreatedAt,
        updatedAt = row.UpdatedAt,
        rowVersion = row.RowVersion
    };

    /// <summary>
    /// Token kablosuz terminal girdisini çözer: cihazdaki QR değeri ya da doğrudan
    /// geçerli bir terminal kimliği. Geçersizse null.
    /// </summary>
    internal static (string TerminalNo, string? TerminalCode)? ResolveWirelessTerminal(string? input)
    {
        // Blank or whitespace-only input gives null, which Validate turns into the required-field
        // message.
        var raw = NormalizeOptional(input);
        if (raw is null) return null;
        // A QR is tried first. A match yields (Item3, Item1 + "_" + Item2), so parts "A", "B", "C"
        // give terminal "C" and code "A_B". Otherwise the raw value is kept only if
        // IsValidTerminalId accepts it.
        var parsed = Drabeno.Drivers.Fiscal.TokenXConnect.TokenCloudOptions.ParseQr(raw);
        if (parsed is not null) return (parsed.Value.Item3, parsed.Value.Item1 + "_" + parsed.Value.Item2);
        return Drabeno.Drivers.Fiscal.TokenXConnect.TokenCloudOptions.IsValidTerminalId(raw) ? (raw, null) : null;
    }

    /// <summary>
    /// "  x " becomes "x", while "   " and null both become null, so blank form fields are stored
    /// as NULL rather than as empty strings.
    /// </summary>
    private static string? NormalizeOptional(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Client-supplied identifiers (`{id}` route param, `r.Id` on
    /// /fiscal-devices/test) are treated as untrusted strings; only
    /// 26-character ASCII alphanumeric ids are accepted.
    /// </summary>
    private static bool IsPersistedId(string? value)
    {
        // Exactly 26 characters, each an ASCII letter or digit. "draft" fails on length, and a
        // 26-character value containing '-' or a non-ASCII letter fails on content.
        return value is { Length: 26 } && value.All(char.IsAsciiLetterOrDigit);
    }

    /// <summary>
    /// All validation failures share this 400 shape with a single error string.
    /// </summary>
    private static IResult Invalid(string message) => Results.BadRequest(new { error = message });

    /// <summary>
    /// One 404 body serves every not-found case, so callers cannot tell "deleted" from "other
    /// branch".
    /// </summary>
    private static IResult NotFound() => Results.NotFound(new { error = "Mali cihaz profili bulunamadı." });

    /// <summary>
    /// Lets early exits inside a try roll back and return in one expression. The using declaration
    /// then disposes the finished transaction.
    /// </summary>
    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        tx.Rollback();
        return result;
    }

    /// <summary>Masks a serial, keeping only its first and last two characters.</summary>
    private static string MaskTail(string value)
    {
        // Empty gives "?", and any value of up to 4 characters is fully hidden as "••••".
        if (string.IsNullOrEmpty(value)) return "?";
        if (value.Length <= 4) return "••••";
        // "ABCDEFGH" becomes "AB••••GH". Math.Max forces at least two bullets, so "ABCDE" becomes
        // "AB••DE", one character longer than the input.
        return value[..2] + new string('•', Math.Max(2, value.Length - 4)) + value[^2..];
    }

    /// <summary>
    /// Returns the first failing rule's message, or null when the request is acceptable. The
    /// generic checks run first, then the provider-specific branch.
    /// </summary>
    private static string? Validate(UpsertFiscalDeviceProfileRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.Name)) return "Cihaz adı zorunludur.";
        // Length counts the untrimmed name, so surrounding spaces count toward the 100-character
        // limit.
        if (r.Name.Length > 100) return "Cihaz adı çok uzun.";
        if (!Providers.Contains(r.Provider))
            return $"'{r.Provider}' geçerli bir mali cihaz sağlayıcısı değil.";
        if (!ConnectionTypes.Contains(r.ConnectionType))
            return $"'{r.ConnectionType}' geçerli bir bağlantı türü değil.";
        // Inclusive range: 1 and 120 pass, while 0 and 121 fail.
        if (r.TimeoutSeconds < 1 || r.TimeoutSeconds > 120)
            return "Zaman aşımı 1-120 saniye aralığında olmalıdır.";

        // Each listed provider maps to one connection type. The null arm is only reachable for a
        // provider added to Providers without a case here.
        var expectedConnection = r.Provider switch
        {
            "mock-fiscal" => "Mock",
            "hugin-s1-pclink" => "WiredLan",
            "pavo-n86-rest" => "WirelessLan",
            "inpos-m530" => "LocalTsm",
            CloudProviderCode => "Cloud",
            OdealProviderCode => "WirelessCloud",
            PlusPayProviderCode => "WirelessCloud",
            TokenProviderCode => "WiredUsb",
            TokenWirelessProviderCode => "WirelessCloud",
            _ => null
        };
        // Example: "pavo-n86-rest" with "WiredLan" fails here, because it must be "WirelessLan".
        if (expectedConnection is not null && r.ConnectionType != expectedConnection)
            return $"'{r.Provider}' sağlayıcısı için bağlantı türü '{expectedConnection}' olmalıdır.";

        // Mock has no real fields, so any provider extras are optional.
        if (r.Provider == "mock-fiscal") return null;

        // Hugin S1 Cloud Link — channel, Software ID (firma VKN) and
        // device serial are required; no IP:port check.
        if (r.Provider == CloudProviderCode)
        {
            // The channel is trimmed before the set check, and the check is case-sensitive, so "
            // retail " passes and "Retail" fails.
            var channel = NormalizeOptional(r.Channel);
            if (channel is null)
                return "Cloud Link cihazı için kanal (retail/restaurant/package) zorunludur.";
            if (!Channels.Contains(channel))
                return $"'{channel}' geçerli bir kanal değil (retail, restaurant veya package olmalı).";
            if (string.IsNullOrWhiteSpace(r.SoftwareId))
                return "Cloud Link için Software ID (firma VKN) zorunludur.";
            if (string.IsNullOrWhiteSpace(r.SerialNumber))
                return "Cloud Link için cihaz seri numarası (deviceId) zorunludur.";
            return null;
        }

        // Odeal D2D — Merchant Key (SoftwareId) and device code
        // (HardwareId, at most 100 characters) are both mandatory.
        if (r.Provider == OdealProviderCode)
        {
            if (string.IsNullOrWhiteSpace(r.SoftwareId))
                return "Ödeal için iş yeri anahtarı (Merchant Key) zorunludur.";
            if (string.IsNullOrWhiteSpace(r.HardwareId))
                return "Ödeal için cihaz kodu (Ödeal uygulaması ▸ Cihazlarım) zorunludur.";
            // Length is measured after trimming: 100 characters pass and 101 fail.
            if (r.HardwareId.Trim().Length > 100)
                return "Ödeal cihaz kodu çok uzun.";
            return null;
        }

        // PlusPay Cloud — API Anahtarı (api_key, SoftwareId) + Cihaz Seri No (HardwareId, 6-36ch).
        if (r.Provider == PlusPayProviderCode)
        {
            if (string.IsNullOrWhiteSpace(r.SoftwareId))
                return "PlusPay için API anahtarı (api_key) zorunludur.";
            if (string.IsNullOrWhiteSpace(r.HardwareId))
                return "PlusPay için cihaz seri numarası (BOSS+ ▸ POS cihazları) zorunludur.";
            // Trimmed length must lie in 6..36: 5 fails, 6 and 36 pass, 37 fails.
            var serialLength = r.HardwareId.Trim().Length;
            if (serialLength is < 6 or > 36)
                return "PlusPay cihaz seri numarası 6-36 karakter olmalıdır.";
            return null;
        }

        // Inpos M530 — yazarkasa sicil no (SerialNumber) zorunludur.
        if (r.Provider == "inpos-m530" && string.IsNullOrWhiteSpace(r.SerialNumber))
            return "Inpos M530 için yazarkasa sicil no zorunludur.";

        // Token X30-TR (kablolu): ek alan doğrulaması yok.
        if (r.Provider == TokenProviderCode)
        {
            // The wired Token device has no host, port or id requirement.
            return null;
        }
        // Token X30 Kablosuz: terminal numarası (AV…/AT…) ya da cihazdaki QR değeri zorunlu.
        if (r.Provider == TokenWirelessProviderCode)
        {
            // Any input that ResolveWirelessTerminal can read, whether a QR value or a valid
            // terminal id, passes.
            return ResolveWirelessTerminal(r.HardwareId) is null
                ? "Token kablosuz için terminal numarası (AV… / AT…) ya da cihazdaki QR değeri zorunludur."
                : null;
        }

        // Only hugin-s1-pclink, pavo-n86-rest and inpos-m530 reach the LAN checks; Inpos does so
        // after its serial check.
        return ValidateConnectionFields(r.Provider, r.Host, r.Port, r.SoftwareId);
    }

    /// <summary>
    /// Returns the first failing rule for a LAN endpoint, or null. TestConnectionAsync calls it
    /// directly, so host, port and Hugin's software id are enforced there as well.
    /// </summary>
    private static string? ValidateConnectionFields(string provider, string? host, int? port, string? softwareId)
    {
        // The mock, Ödeal, PlusPay and Token providers have no LAN endpoint to validate.
        if (provider is "mock-fiscal" or OdealProviderCode or PlusPayProviderCode or TokenProviderCode or TokenWirelessProviderCode) return null;
        if (string.IsNullOrWhiteSpace(host)) return "IP adresi zorunludur.";
        // Host names such as "printer.local" are rejected; only text that IPAddress.TryParse
        // reads, IPv4 or IPv6, is accepted.
        if (!IPAddress.TryParse(host.Trim(), out _))
            return "Geçersiz IP adresi. Yalnızca IP adresi kabul edilir (hostname/DNS kabul edilmez).";
        // A missing port and any value outside 1..65535 give the same message.
        if (port is null || port is < 1 or > 65535)
            return "Port 1-65535 aralığında olmalıdır.";

        // Hugin S1 requires both a private LAN address, as judged by HuginPrivateNetworkGuard, and
        // a software id.
        if (provider == "hugin-s1-pclink")
        {
            // Only private LAN addresses are accepted.
            if (!Drabeno.Drivers.Fiscal.HuginS1PcLink.HuginPrivateNetworkGuard.IsPrivateLanHost(host.Trim()))
            {
                return "Bu IP adresi yerel ağ dışında görünüyor. Hugin S1 yalnızca aynı kablolu yerel ağdaki bir IP ile kullanılabilir; genel (public) IP adresi kabul edilmez.";
            }
            if (string.IsNullOrWhiteSpace(softwareId))
                return "Hugin için Software ID (firma VKN) zorunludur.";
        }
        else if (provider == "pavo-n86-rest"
            && !Drabeno.Drivers.Fiscal.HuginS1PcLink.HuginPrivateNetworkGuard.IsPrivateLanHost(host.Trim()))
        {
            return "Bu IP adresi yerel ağ dışında görünüyor. Pavo N86 yalnızca aynı yerel ağdaki (Wi-Fi/LAN) bir IP ile kullanılabilir; genel (public) IP adresi kabul edilmez.";
        }

        // Inpos M530 passes with any valid IP and port, since no private-network check applies to
        // it.
        return null;
    }

    /// <summary>Profil ekle/güncelle/sil/varsayılan yap olayları mali uyum kaydına düşer.</summary>
    private static async Task RecordConfigurationEventAsync(
        FiscalComplianceEventWriter compliance,
        AuthenticatedScope scope,
        string action,
        string? profileId,
        string? provider,
        CancellationToken ct,
        string? profileTerminalId = null)
    {
        // Only cancellation is swallowed, and by then the configuration write has committed. Any
        // other exception from the writer still propagates to the request.
        try
        {
            // Tenant, branch, terminal and user come from the saving caller. The payload's
            // profileTerminalId separately records the profile's own binding.
            await compliance.TryAppendAsync(
                new ComplianceEventDraft(
                    scope.TenantId,
                    scope.BranchId,
                    scope.TerminalId,
                    "IntegrationConfigured",
                    UserId: scope.UserId,
                    Payload: new
                    {
                        action,
                        profileId,
                        provider,
                        // Which terminal THIS profile is bound to (null = branch-wide).
                        // Distinct from AuthenticatedScope.TerminalId, which is the
                        // terminal that performed the save.
                        profileTerminalId
                    }),
                ct);
        }
        catch (OperationCanceledException)
        {
            // Config write already succeeded; a cancelled event write must not fail it.
        }
    }

    /// <summary>
    /// Writes one audit_logs row inside the caller's transaction, so it commits or rolls back
    /// together with the profile change.
    /// </summary>
    private static Task InsertAuditAsync(
        IDbConnection conn,
        IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string action,
        string entityId,
        object newValue,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Serialized with default JsonSerializer options, so the keys keep the anonymous object's
        // names, such as name, provider and host.
        var newJson = JsonSerializer.Serialize(newValue);

        // Postgres stores the audit `new_value` column as JSONB and needs
        // an explicit cast; SQLite stores it as TEXT.
        var newValueExpr = ReferenceEquals(dialect, SqlDialect.Postgres)
            ? "CAST(@NewValue AS jsonb)"
            : "@NewValue";

        // entity_type is fixed to FiscalDeviceProfile and old_value is always NULL. The audit row
        // gets its own ULID from the same instant as the change.
        return conn.ExecuteAsync(
            new CommandDefinition(
                "INSERT INTO audit_logs\n" +
                " (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, old_value, new_value, created_at)\n" +
                "VALUES\n" +
                $" (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, 'FiscalDeviceProfile', @EntityId, NULL, {newValueExpr}, @Now)",
                new
                {
                    Id = Ulid.NewUlid(now),
                    TenantId = scope.TenantId,
                    BranchId = scope.BranchId,
                    TerminalId = scope.TerminalId,
                    UserId = scope.UserId,
                    Action = action,
                    EntityId = entityId,
                    NewValue = newJson,
                    Now = now
                },
                tx,
                cancellationToken: ct));
    }
}
