/*
 * Reads and writes kiosk configuration rows, where a tenant and branch can have one branch-wide
 * row (terminal_id NULL) and further rows for single terminals. Row carries raw column values, and
 * ToConfig turns one row into a KioskConfig that records which level it came from. Resolution
 * first tries the terminal row, then the branch row, then KioskConfig.Default. Writes pass through
 * Validate and UpsertAsync, which creates a row from defaults or patches only the fields that were
 * sent. The credential and admin-PIN setters call UpsertAsync first when the target row does not
 * exist, then update that row. Every write increments row_version, and VersionAsync sums these
 * values so clients can poll for changes.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>
/// Müşteri self-servis kiosk'u yapılandırması. <b>Terminal satırı > şube satırı > yerleşik varsayılan</b>
/// sırasıyla çözülür (<see cref="ResolveAsync(string, string, string?, CancellationToken)"/>).
/// </summary>
public sealed class KioskConfigRepository
{
    /// <summary>
    /// Creates a fresh connection for each public method that does not take a connection from its
    /// caller.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Used only by VersionAsync, to wrap the SUM expression.
    /// </summary>
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Supplies the UTC time used for created_at and updated_at, and the time passed to
    /// Ulid.NewUlid when a new row is inserted.
    /// </summary>
    private readonly TimeProvider _clock;

    public KioskConfigRepository(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
    }

    /// <summary>Tablo satırı — JSON sütunları ham metin, listeler virgüllü.</summary>
    public sealed class Row
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string? TerminalId { get; set; }
        /// <summary>
        /// Boolean columns are held as 0/1 integers, and ToConfig treats any non-zero value as
        /// true.
        /// </summary>
        public long Enabled { get; set; }
        /// <summary>
        /// Holds comma-separated values such as "DINE_IN,TAKEAWAY", which UpsertAsync builds with
        /// string.Join.
        /// </summary>
        public string ServiceModes { get; set; } = "";
        public string DefaultLanguage { get; set; } = "";
        public string AllowedLanguages { get; set; } = "";
        public long IdleTimeoutSeconds { get; set; }
        public long IdlePromptSeconds { get; set; }
        public long SuccessTimeoutSeconds { get; set; }
        public long AllowSearch { get; set; }
        public long AllowUpsell { get; set; }
        public long AllowCombo { get; set; }
        public long ShowAllergens { get; set; }
        public string SoldOutDisplay { get; set; } = "";
        public long MaxOrderTotalMinor { get; set; }
        public string? ReceiptMessage { get; set; }
        public string? ThemeJson { get; set; }
        public string BusinessPreset { get; set; } = "";
        public long ForcedOutOfService { get; set; }
        /// <summary>
        /// Credential and PIN hashes and the row version are loaded here, but ToConfig does not
        /// copy them, so they never reach a resolved KioskConfig.
        /// </summary>
        public string? CredentialHash { get; set; }
        public long CredentialVersion { get; set; }
        public string? AdminPinHash { get; set; }
        public long RowVersion { get; set; }

        /// <summary>
        /// The source argument records which level supplied the config: "terminal" or "branch" when
        /// it is called from ResolveAsync. The second counts are narrowed from long to int with an
        /// unchecked cast.
        /// </summary>
        public KioskConfig ToConfig(string source) => new(
            Enabled: Enabled != 0,
            ServiceModes: Split(ServiceModes),
            DefaultLanguage: DefaultLanguage,
            AllowedLanguages: Split(AllowedLanguages),
            IdleTimeoutSeconds: (int)IdleTimeoutSeconds,
            IdlePromptSeconds: (int)IdlePromptSeconds,
            SuccessTimeoutSeconds: (int)SuccessTimeoutSeconds,
            AllowSearch: AllowSearch != 0,
            AllowUpsell: AllowUpsell != 0,
            AllowCombo: AllowCombo != 0,
            ShowAllergens: ShowAllergens != 0,
            SoldOutDisplay: SoldOutDisplay,
            MaxOrderTotalMinor: MaxOrderTotalMinor,
            ReceiptMessage: ReceiptMessage,
            ThemeJson: ThemeJson,
            BusinessPreset: BusinessPreset,
            ForcedOutOfService: ForcedOutOfService != 0,
            Source: source);

        /// <summary>
        /// Empty pieces and surrounding spaces are dropped, so " DINE_IN, ,TAKEAWAY" gives two
        /// entries and an empty column gives an empty list.
        /// </summary>
        private static IReadOnlyList<string> Split(string csv) =>
            csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Each column is aliased to its Row property name in quotes, so Dapper can map snake_case
    /// columns onto the properties without extra mapping setup.
    /// </summary>
    private const string SelectColumns =
        "SELECT id AS \"Id\", tenant_id AS \"TenantId\", branch_id AS \"BranchId\", terminal_id AS \"TerminalId\",\r\n" +
        "       enabled AS \"Enabled\", service_modes AS \"ServiceModes\", default_language AS \"DefaultLanguage\",\r\n" +
        "       allowed_languages AS \"AllowedLanguages\", idle_timeout_seconds AS \"IdleTimeoutSeconds\",\r\n" +
        "       idle_prompt_seconds AS \"IdlePromptSeconds\", success_timeout_seconds AS \"SuccessTimeoutSeconds\",\r\n" +
        "       allow_search AS \"AllowSearch\", allow_upsell AS \"AllowUpsell\", allow_combo AS \"AllowCombo\",\r\n" +
        "       show_allergens AS \"ShowAllergens\", sold_out_display AS \"SoldOutDisplay\",\r\n" +
        "       max_order_total_minor AS \"MaxOrderTotalMinor\", receipt_message AS \"ReceiptMessage\",\r\n" +
        "       theme_json AS \"ThemeJson\", business_preset AS \"BusinessPreset\",\r\n" +
        "       forced_out_of_service AS \"ForcedOutOfService\", credential_hash AS \"CredentialHash\",\r\n" +
        "       credential_version AS \"CredentialVersion\", admin_pin_hash AS \"AdminPinHash\", row_version AS \"RowVersion\"\r\n" +
        "  FROM kiosk_configs";

    /// <summary>
    /// Runs on the caller's connection. QuerySingleOrDefault returns null when no row matches and
    /// throws when more than one row matches the tenant, branch and terminal.
    /// </summary>
    public async Task<Row?> GetTerminalRowAsync(IDbConnection conn, string tenantId, string branchId, string terminalId, CancellationToken ct)
        => await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            SelectColumns + " WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId",
            new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId }, flags: CommandFlags.Buffered, cancellationToken: ct));

    /// <summary>
    /// The terminal_id IS NULL filter selects the branch-wide row, which is the fallback used by
    /// resolution and by writes that have no terminal id.
    /// </summary>
    public async Task<Row?> GetBranchRowAsync(IDbConnection conn, string tenantId, string branchId, CancellationToken ct)
        => await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            SelectColumns + " WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id IS NULL",
            new { TenantId = tenantId, BranchId = branchId }, flags: CommandFlags.Buffered, cancellationToken: ct));

    /// <summary>Bir şube için tüm kiosk'ların özeti (şube + terminal satırları dahil).</summary>
    public async Task<IReadOnlyList<Row>> ListAsync(string tenantId, string? branchId, CancellationToken ct)
    {
        // The connection is opened here and disposed when the method returns.
        using var conn = _factory.Create();
        conn.Open();
        // When branchId is null, no branch filter is added and every row of the tenant is listed.
        // The BranchId parameter is still passed but is not referenced in the SQL.
        var where = branchId is null ? "" : " AND branch_id=@BranchId";
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(
            SelectColumns + " WHERE tenant_id=@TenantId" + where + " ORDER BY branch_id, terminal_id",
            new { TenantId = tenantId, BranchId = branchId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // The query is buffered, and ToList copies the rows into a list that no longer depends on
        // the disposed connection.
        return rows.ToList();
    }

    /// <summary>Çözümlenmiş (birleşik) kiosk politikası — terminal > şube > varsayılan.</summary>
    public async Task<KioskConfig> ResolveAsync(string tenantId, string branchId, string? terminalId, CancellationToken ct)
    {
        // Convenience overload that opens its own connection and hands it to the overload below,
        // so both lookups share one connection.
        using var conn = _factory.Create();
        conn.Open();
        return await ResolveAsync(conn, tenantId, branchId, terminalId, ct);
    }

    public async Task<KioskConfig> ResolveAsync(IDbConnection conn, string tenantId, string branchId, string? terminalId, CancellationToken ct)
    {
        // If terminalId is null, the SQL equality terminal_id=NULL matches no row, so a null
        // terminal id always falls through to the branch row.
        var terminalRow = await GetTerminalRowAsync(conn, tenantId, branchId, terminalId!, ct);
        if (terminalRow is not null) return terminalRow.ToConfig("terminal");
        var branchRow = await GetBranchRowAsync(conn, tenantId, branchId, ct);
        // For example, a terminal with no row of its own in a branch that has a row gets that
        // branch row with Source "branch". If neither row exists, the built-in default is
        // returned.
        return branchRow?.ToConfig("branch") ?? KioskConfig.Default;
    }

    /// <summary>Polling için sürüm değeri — satır sürümlerinin toplamı (bir satır değişince artar).</summary>
    public async Task<long> VersionAsync(IDbConnection conn, string tenantId, string branchId, string? terminalId, CancellationToken ct)
        => await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT " + _dialect.AsLong("SUM(row_version)") + " FROM kiosk_configs\r\n" +
            " WHERE tenant_id=@TenantId AND branch_id=@BranchId AND (terminal_id=@TerminalId OR terminal_id IS NULL)",
            new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId }, flags: CommandFlags.Buffered, cancellationToken: ct)) ?? 0L;

    /// <summary>
    /// Keeps null as null, so the UPDATE's COALESCE leaves the stored column unchanged. true maps
    /// to 1 and false maps to 0.
    /// </summary>
    private static long? ToFlag(bool? value) => value is null ? null : (value.Value ? 1L : 0L);

    /// <summary>
    /// Only fields present in the request are checked. A null nullable value does not match the
    /// range patterns, so omitted fields pass. Each failure throws KioskValidationException with
    /// HTTP status 400.
    /// </summary>
    private static void Validate(KioskConfigUpsertRequest r)
    {
        // Bounds are inclusive: 15 and 600 pass, while 14 and 601 are rejected.
        if (r.IdleTimeoutSeconds is < 15 or > 600) throw new KioskValidationException("KIOSK_CONFIG_INVALID", "idleTimeoutSeconds 15–600 arasında olmalı.", 400);
        if (r.IdlePromptSeconds is < 5 or > 60) throw new KioskValidationException("KIOSK_CONFIG_INVALID", "idlePromptSeconds 5–60 arasında olmalı.", 400);
        if (r.SuccessTimeoutSeconds is < 5 or > 120) throw new KioskValidationException("KIOSK_CONFIG_INVALID", "successTimeoutSeconds 5–120 arasında olmalı.", 400);
        // The value must be at least one minor unit, so zero and negative totals are rejected.
        if (r.MaxOrderTotalMinor is <= 0) throw new KioskValidationException("KIOSK_CONFIG_INVALID", "maxOrderTotalMinor pozitif olmalı.", 400);
        // Comparison is case-sensitive, so "hidden" is rejected.
        if (r.SoldOutDisplay is not null and not ("HIDDEN" or "DISABLED")) throw new KioskValidationException("KIOSK_CONFIG_INVALID", "soldOutDisplay HIDDEN veya DISABLED olmalı.", 400);
        if (r.BusinessPreset is not null && !KioskConfig.Presets.Contains(r.BusinessPreset, StringComparer.Ordinal))
            throw new KioskValidationException("KIOSK_CONFIG_INVALID", "businessPreset geçersiz.", 400);
        // An empty list is rejected, and so is a list with any value other than DINE_IN or
        // TAKEAWAY. A null list is accepted and means the field was not sent.
        if (r.ServiceModes is { Count: 0 } || r.ServiceModes?.Any(m => m is not ("DINE_IN" or "TAKEAWAY")) == true)
            throw new KioskValidationException("KIOSK_CONFIG_INVALID", "serviceModes DINE_IN/TAKEAWAY içermeli.", 400);
        if (r.AllowedLanguages is { Count: 0 })
            throw new KioskValidationException("KIOSK_CONFIG_INVALID", "allowedLanguages boş olamaz.", 400);
        // Every language in the list must appear in KioskConfig.Languages under ordinal,
        // case-sensitive comparison.
        if (r.AllowedLanguages is not null && r.AllowedLanguages.Any(l => !KioskConfig.Languages.Contains(l, StringComparer.Ordinal)))
            throw new KioskValidationException("KIOSK_CONFIG_INVALID", "allowedLanguages yalnız " + string.Join(", ", KioskConfig.Languages) + " içerebilir.", 400);
        if (r.DefaultLanguage is not null && !KioskConfig.Languages.Contains(r.DefaultLanguage, StringComparer.Ordinal))
            throw new KioskValidationException("KIOSK_CONFIG_INVALID", "defaultLanguage " + string.Join(", ", KioskConfig.Languages) + " olmalı.", 400);
        // The default language is checked against the allowed list only when both are in the same
        // request. A request that sends only defaultLanguage is checked against
        // KioskConfig.Languages and not against the stored allowed list.
        if (r.DefaultLanguage is not null && r.AllowedLanguages is not null && !r.AllowedLanguages.Contains(r.DefaultLanguage, StringComparer.Ordinal))
            throw new KioskValidationException("KIOSK_CONFIG_INVALID", "defaultLanguage izin verilen diller arasında olmalı.", 400);
    }

    /// <summary>Kiosk politikasını oluşturur/günceller. Yalnız gönderilen alanlar değişir, gerisi korunur.</summary>
    public async Task<Row> UpsertAsync(string tenantId, string branchId, KioskConfigUpsertRequest request, string updatedByUserId, CancellationToken ct)
    {
        // Validation runs before any connection is opened, so an invalid request touches no data.
        Validate(request);
        // One timestamp is taken for the whole write, so created_at and updated_at are equal on a
        // new row.
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // The existence check and the INSERT or UPDATE that follows it run inside this
        // transaction.
        using var tx = conn.BeginTransaction();
        // A null TerminalId targets the branch-wide row; otherwise it targets that terminal's row.
        var existing = request.TerminalId is null
            ? await GetBranchRowAsync(conn, tenantId, branchId, ct)
            : await GetTerminalRowAsync(conn, tenantId, branchId, request.TerminalId, ct);
        if (existing is null)
        {
            // Yeni satırda gönderilmeyen alanlar yerleşik varsayılandan doldurulur.
            var d = KioskConfig.Default;
            // A new row starts with row_version 1, credential_version 0 and no credential hash.
            // ReceiptMessage and ThemeJson take only what the request sends, with no default.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO kiosk_configs (\r\n" +
                "    id, tenant_id, branch_id, terminal_id, enabled, service_modes, default_language, allowed_languages,\r\n" +
                "    idle_timeout_seconds, idle_prompt_seconds, success_timeout_seconds, allow_search, allow_upsell,\r\n" +
                "    allow_combo, show_allergens, sold_out_display, max_order_total_minor, receipt_message, theme_json,\r\n" +
                "    business_preset, forced_out_of_service, credential_hash, credential_version, updated_by_user_id,\r\n" +
                "    created_at, updated_at, row_version)\r\n" +
                "VALUES (\r\n" +
                "    @Id, @TenantId, @BranchId, @TerminalId, @Enabled, @ServiceModes, @DefaultLanguage, @AllowedLanguages,\r\n" +
                "    @IdleTimeoutSeconds, @IdlePromptSeconds, @SuccessTimeoutSeconds, @AllowSearch, @AllowUpsell,\r\n" +
                "    @AllowCombo, @ShowAllergens, @SoldOutDisplay, @MaxOrderTotalMinor, @ReceiptMessage, @ThemeJson,\r\n" +
                "    @BusinessPreset, @ForcedOutOfService, NULL, 0, @UpdatedBy, @Now, @Now, 1)",
                new
                {
                    Id = Ulid.NewUlid(now),
                    TenantId = tenantId,
                    BranchId = branchId,
                    TerminalId = request.TerminalId,
                    Enabled = request.Enabled ?? d.Enabled ? 1 : 0,
                    ServiceModes = string.Join(',', request.ServiceModes ?? d.ServiceModes),
                    DefaultLanguage = request.DefaultLanguage ?? d.DefaultLanguage,
                    AllowedLanguages = string.Join(',', request.AllowedLanguages ?? d.AllowedLanguages),
                    IdleTimeoutSeconds = (long)(request.IdleTimeoutSeconds ?? d.IdleTimeoutSeconds),
                    IdlePromptSeconds = (long)(request.IdlePromptSeconds ?? d.IdlePromptSeconds),
                    SuccessTimeoutSeconds = (long)(request.SuccessTimeoutSeconds ?? d.SuccessTimeoutSeconds),
                    AllowSearch = request.AllowSearch ?? d.AllowSearch ? 1 : 0,
                    AllowUpsell = request.AllowUpsell ?? d.AllowUpsell ? 1 : 0,
                    AllowCombo = request.AllowCombo ?? d.AllowCombo ? 1 : 0,
                    ShowAllergens = request.ShowAllergens ?? d.ShowAllergens ? 1 : 0,
                    SoldOutDisplay = request.SoldOutDisplay ?? d.SoldOutDisplay,
                    MaxOrderTotalMinor = request.MaxOrderTotalMinor ?? d.MaxOrderTotalMinor,
                    ReceiptMessage = request.ReceiptMessage,
                    ThemeJson = request.ThemeJson,
                    BusinessPreset = request.BusinessPreset ?? d.BusinessPreset,
                    ForcedOutOfService = request.ForcedOutOfService ?? d.ForcedOutOfService ? 1 : 0,
                    UpdatedBy = updatedByUserId,
                    Now = now
                }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        }
        else
        {
            // COALESCE keeps the stored value wherever a parameter is null. This means a sent
            // field changes its column, and a column such as receipt_message cannot be cleared
            // back to NULL through this path.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE kiosk_configs SET\r\n" +
                "    enabled = COALESCE(@Enabled, enabled),\r\n" +
                "    service_modes = COALESCE(@ServiceModes, service_modes),\r\n" +
                "    default_language = COALESCE(@DefaultLanguage, default_language),\r\n" +
                "    allowed_languages = COALESCE(@AllowedLanguages, allowed_languages),\r\n" +
                "    idle_timeout_seconds = COALESCE(@IdleTimeoutSeconds, idle_timeout_seconds),\r\n" +
                "    idle_prompt_seconds = COALESCE(@IdlePromptSeconds, idle_prompt_seconds),\r\n" +
                "    success_timeout_seconds = COALESCE(@SuccessTimeoutSeconds, success_timeout_seconds),\r\n" +
                "    allow_search = COALESCE(@AllowSearch, allow_search),\r\n" +
                "    allow_upsell = COALESCE(@AllowUpsell, allow_upsell),\r\n" +
                "    allow_combo = COALESCE(@AllowCombo, allow_combo),\r\n" +
                "    show_allergens = COALESCE(@ShowAllergens, show_allergens),\r\n" +
                "    sold_out_display = COALESCE(@SoldOutDisplay, sold_out_display),\r\n" +
                "    max_order_total_minor = COALESCE(@MaxOrderTotalMinor, max_order_total_minor),\r\n" +
                "    receipt_message = COALESCE(@ReceiptMessage, receipt_message),\r\n" +
                "    theme_json = COALESCE(@ThemeJson, theme_json),\r\n" +
                "    business_preset = COALESCE(@BusinessPreset, business_preset),\r\n" +
                "    forced_out_of_service = COALESCE(@ForcedOutOfService, forced_out_of_service),\r\n" +
                "    updated_by_user_id = @UpdatedBy, updated_at = @Now, row_version = row_version + 1\r\n" +
                " WHERE id = @Id",
                new
                {
                    existing.Id,
                    Enabled = ToFlag(request.Enabled),
                    ServiceModes = request.ServiceModes is null ? null : string.Join(',', request.ServiceModes),
                    request.DefaultLanguage,
                    AllowedLanguages = request.AllowedLanguages is null ? null : string.Join(',', request.AllowedLanguages),
                    IdleTimeoutSeconds = request.IdleTimeoutSeconds is null ? null : (long?)request.IdleTimeoutSeconds,
                    IdlePromptSeconds = request.IdlePromptSeconds is null ? null : (long?)request.IdlePromptSeconds,
                    SuccessTimeoutSeconds = request.SuccessTimeoutSeconds is null ? null : (long?)request.SuccessTimeoutSeconds,
                    AllowSearch = ToFlag(request.AllowSearch),
                    AllowUpsell = ToFlag(request.AllowUpsell),
                    AllowCombo = ToFlag(request.AllowCombo),
                    ShowAllergens = ToFlag(request.ShowAllergens),
                    request.SoldOutDisplay,
                    request.MaxOrderTotalMinor,
                    request.ReceiptMessage,
                    request.ThemeJson,
                    request.BusinessPreset,
                    ForcedOutOfService = ToFlag(request.ForcedOutOfService),
                    UpdatedBy = updatedByUserId,
                    Now = now
                }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        }
        // The commit happens before the re-read, so the returned row shows the stored state after
        // the insert or update.
        tx.Commit();
        // Reads the row back with the same terminal/branch choice as the existence check, so the
        // result includes the database-side row_version increment.
        var result = request.TerminalId is null
            ? await GetBranchRowAsync(conn, tenantId, branchId, ct)
            : await GetTerminalRowAsync(conn, tenantId, branchId, request.TerminalId, ct);
        // The row was written just above, so the lookup is expected to find it.
        return result!;
    }

    /// <summary>Kimlik hash'ini kaydeder ve kimlik sürümünü artırır; yeni sürümü döndürür.</summary>
    public async Task<long> SetCredentialAsync(string tenantId, string branchId, string? terminalId, string? credentialHash, string updatedByUserId, CancellationToken ct)
    {
        // This connection handles the existence check and the final UPDATE. UpsertAsync opens its
        // own.
        using var conn = _factory.Create();
        conn.Open();
        var existing = terminalId is null
            ? await GetBranchRowAsync(conn, tenantId, branchId, ct)
            : await GetTerminalRowAsync(conn, tenantId, branchId, terminalId, ct);
        // A missing row is first created from a request built only from the terminal id, so the
        // UPDATE below has a row to change.
        if (existing is null)
            await UpsertAsync(tenantId, branchId, new KioskConfigUpsertRequest(terminalId), updatedByUserId, ct);
        var now = _clock.GetUtcNow();
        // RETURNING yields the new credential_version. A row at version 0 returns 1 after the
        // first call, and a null hash clears the credential but still raises the version.
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "UPDATE kiosk_configs\r\n" +
            "   SET credential_hash=@Hash, credential_version=credential_version+1,\r\n" +
            "       updated_by_user_id=@UpdatedBy, updated_at=@Now, row_version=row_version+1\r\n" +
            " WHERE tenant_id=@TenantId AND branch_id=@BranchId AND " + (terminalId is null ? "terminal_id IS NULL" : "terminal_id=@TerminalId") + "\r\n" +
            "RETURNING credential_version",
            new { Hash = credentialHash, UpdatedBy = updatedByUserId, Now = now, TenantId = tenantId, BranchId = branchId, TerminalId = terminalId },
            flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    /// <summary>Yönetici PIN hash'i — önce terminal satırı, sonra şube satırı. Hiçbirinde yoksa null döner
    /// (yönetici girişi kapalı).</summary>
    public async Task<string?> ResolveAdminPinHashAsync(string tenantId, string branchId, string terminalId, CancellationToken ct)
    {
        // Both lookups share this one connection.
        using var conn = _factory.Create();
        conn.Open();
        var terminalRow = await GetTerminalRowAsync(conn, tenantId, branchId, terminalId, ct);
        // An empty string counts as no PIN, the same as NULL, so the branch PIN is used instead.
        if (!string.IsNullOrEmpty(terminalRow?.AdminPinHash)) return terminalRow.AdminPinHash;
        var branchRow = await GetBranchRowAsync(conn, tenantId, branchId, ct);
        // If neither row has a non-empty hash, the result is null.
        return string.IsNullOrEmpty(branchRow?.AdminPinHash) ? null : branchRow.AdminPinHash;
    }

    /// <summary>Yönetici PIN'ini ayarlar. <paramref name="terminalId"/> null ise şube satırına, doluysa o
    /// terminalin satırına Argon2 hash'i yazılır (satır yoksa önce oluşturulur). <paramref name="pin"/>
    /// null ise hash silinir.</summary>
    public async Task SetAdminPinAsync(string tenantId, string branchId, string? terminalId, string? pin, string updatedByUserId, CancellationToken ct)
    {
        // The PIN must be 4 to 8 ASCII digits, so "123" and "12a4" are rejected. A null PIN skips
        // this check because it clears the hash.
        if (pin is not null && !System.Text.RegularExpressions.Regex.IsMatch(pin, @"^[0-9]{4,8}$"))
            throw new KioskValidationException("KIOSK_ADMIN_PIN_INVALID", "Yönetici PIN'i 4–8 rakam olmalı.", 400);
        // This connection is disposed before the write, and UpsertAsync creates any missing row on
        // a connection of its own.
        using (var conn = _factory.Create())
        {
            conn.Open();
            var existing = terminalId is null
                ? await GetBranchRowAsync(conn, tenantId, branchId, ct)
                : await GetTerminalRowAsync(conn, tenantId, branchId, terminalId, ct);
            if (existing is null)
                await UpsertAsync(tenantId, branchId, new KioskConfigUpsertRequest(terminalId), updatedByUserId, ct);
        }
        // The timestamp is taken after the row is guaranteed to exist and is written to both
        // admin_pin_updated_at and updated_at.
        var now = _clock.GetUtcNow();
        // The UPDATE runs on a separate connection with no transaction, so it only sees a row
        // created by UpsertAsync after that call has committed.
        using var write = _factory.Create();
        write.Open();
        // Argon2 in hybrid mode with 3 passes, 64 × 1024 = 65,536 KiB of memory, one lane and a
        // 32-byte output. It runs only when a PIN is given.
        var hash = pin is null ? null : Isopoh.Cryptography.Argon2.Argon2.Hash(pin, timeCost: 3, memoryCost: 64 * 1024, parallelism: 1, type: Isopoh.Cryptography.Argon2.Argon2Type.HybridAddressing, hashLength: 32);
        // The same terminal/branch choice as the existence check picks the row. row_version is
        // raised, so a PIN change also shows up in VersionAsync.
        await write.ExecuteAsync(new CommandDefinition(
            "UPDATE kiosk_configs\r\n" +
            "   SET admin_pin_hash=@Hash, admin_pin_updated_at=@Now, updated_by_user_id=@UpdatedBy, updated_at=@Now, row_version=row_version+1\r\n" +
            " WHERE tenant_id=@TenantId AND branch_id=@BranchId AND " + (terminalId is null ? "terminal_id IS NULL" : "terminal_id=@TerminalId"),
            new { Hash = hash, Now = now, UpdatedBy = updatedByUserId, TenantId = tenantId, BranchId = branchId, TerminalId = terminalId }, flags: CommandFlags.Buffered, cancellationToken: ct));
    }
}
