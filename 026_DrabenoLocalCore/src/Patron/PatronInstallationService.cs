/*
 * Keeps the local record of the Patron app installation for the tenant whose id is read from
 * configuration key Terminal:TenantId. Enabling or rotating generates a fresh random service
 * secret. The secret's protected form goes to patron_installation_settings, and the raw form goes
 * to the shared secret store and back to the caller. Disabling either suspends the row or tears it
 * down fully. A full teardown first calls the provisioning API to revoke central resources, then
 * clears the tunnel columns, repoints QR base URLs to the cloud and deletes the local token and
 * metadata stores. Heartbeats, hostname updates, default-scope lookup and system-user provisioning
 * work on the same settings row.
 */
using System.Data;
using Dapper;
using Isopoh.Cryptography.Argon2;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.Patron.Shared;

namespace Drabeno.LocalCore.Patron;

public sealed class PatronInstallationService : IPatronInstallationService
{
    private readonly IDbConnectionFactory _factory;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Protects each new secret before it is written to service_secret_protected, and unprotects it
    /// again in TryGetRawServiceSecretAsync.
    /// </summary>
    private readonly IPatronSecretProtector _protector;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Renders timestamp columns as text in GetInfoAsync and is passed to PatronUserEvents so event
    /// SQL matches the database in use.
    /// </summary>
    private readonly SqlDialect _dialect;
    private readonly IPatronSharedSecretStore _sharedSecretStore;
    private readonly IPatronInstallationMetadataStore _metadataStore;
    private readonly IPatronTunnelTokenStore _tunnelTokenStore;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<PatronInstallationService> _log;

    public PatronInstallationService(
        IDbConnectionFactory factory,
        IConfiguration configuration,
        IPatronSecretProtector protector,
        TimeProvider clock,
        SqlDialect dialect,
        IPatronSharedSecretStore sharedSecretStore,
        IPatronInstallationMetadataStore metadataStore,
        IPatronTunnelTokenStore tunnelTokenStore,
        IHttpClientFactory httpClientFactory,
        ILogger<PatronInstallationService> log)
    {
        _factory = factory;
        _configuration = configuration;
        _protector = protector;
        _clock = clock;
        _dialect = dialect;
        _sharedSecretStore = sharedSecretStore;
        _metadataStore = metadataStore;
        _tunnelTokenStore = tunnelTokenStore;
        _httpClientFactory = httpClientFactory;
        _log = log;
    }

    /// <summary>
    /// Returns the configuration value as is, so it is null when the key is absent; the token is
    /// not used.
    /// </summary>
    public Task<string?> GetCurrentTenantIdAsync(CancellationToken ct) =>
        Task.FromResult(_configuration["Terminal:TenantId"]);

    /// <summary>
    /// Returns null when no tenant id is configured or the tenant has no settings row. Timestamps
    /// come back as text and are turned into values by ParseDate. The suspended flag is true
    /// exactly when suspended_at is not null.
    /// </summary>
    public async Task<PatronInstallationInfo?> GetInfoAsync(CancellationToken ct)
    {
        var tenantId = _configuration["Terminal:TenantId"];
        if (string.IsNullOrWhiteSpace(tenantId)) return null;

        using var conn = _factory.Create();
        conn.Open();

        // QuerySingleOrDefaultAsync throws if more than one row matches the tenant id, and yields
        // null when none does.
        var row = await conn.QuerySingleOrDefaultAsync<SettingsRow>(new CommandDefinition(
            $"""
            SELECT installation_id AS InstallationId, patron_app_enabled AS PatronAppEnabled,
                   store_slug AS StoreSlug, hostname AS Hostname, gateway_status AS GatewayStatus,
                   agent_status AS AgentStatus, tunnel_status AS TunnelStatus,
                   {_dialect.TimestampAsText("last_heartbeat_at")} AS LastHeartbeatAt,
                   {_dialect.TimestampAsText("last_connected_at")} AS LastConnectedAt,
                   last_error AS LastError,
                   {_dialect.TimestampAsText("suspended_at")} AS SuspendedAt
              FROM patron_installation_settings WHERE tenant_id=@TenantId
            """,
            new { TenantId = tenantId }, cancellationToken: ct));

        if (row is null) return null;

        // Takes the email of the earliest-created patron user; it stays null when the tenant has
        // no patron users.
        var userEmail = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT email_normalized FROM patron_users WHERE tenant_id=@TenantId ORDER BY created_at LIMIT 1",
            new { TenantId = tenantId }, cancellationToken: ct));

        return new PatronInstallationInfo(
            row.InstallationId, row.PatronAppEnabled, row.StoreSlug, row.Hostname, userEmail,
            row.GatewayStatus, row.AgentStatus, row.TunnelStatus,
            ParseDate(row.LastHeartbeatAt), ParseDate(row.LastConnectedAt), row.LastError,
            row.SuspendedAt is not null);
    }

    /// <summary>
    /// Every call generates a new secret and replaces the stored one, so a secret handed out
    /// earlier no longer matches the database. Throws when the tenant id is not configured.
    /// </summary>
    public async Task<(PatronInstallationInfo Info, string ServiceSecret)> EnableAsync(
        string storeName, string? patronEmail, CancellationToken ct)
    {
        // storeName/patronEmail kullanılmıyor; parametreler imza uyumu için durur.
        var tenantId = _configuration["Terminal:TenantId"]
            ?? throw new InvalidOperationException("Kurulum henüz etkinleştirilmemiş (Terminal:TenantId yok).");

        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // This check runs inside the transaction and decides between inserting a new settings
            // row and reactivating the existing one.
            var existingId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT installation_id FROM patron_installation_settings WHERE tenant_id=@TenantId",
                new { TenantId = tenantId }, tx, cancellationToken: ct));

            // One timestamp feeds the ULIDs and both created_at and updated_at, so the row's times
            // agree.
            var now = _clock.GetUtcNow();
            var rawSecret = GenerateSecret();
            // Only the protected form reaches the database; the raw form is kept for the shared
            // store and the return value.
            var protectedSecret = _protector.Protect(rawSecret);

            if (existingId is null)
            {
                // The installation id and the row id are two separate ULIDs made from the same
                // instant.
                var installationId = Ulid.NewUlid(now);
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO patron_installation_settings
                     (id, tenant_id, installation_id, patron_app_enabled, service_secret_protected, created_at, updated_at)
                    VALUES (@Id, @TenantId, @InstallationId, TRUE, @Secret, @Now, @Now)
                    """,
                    new { Id = Ulid.NewUlid(now), TenantId = tenantId, InstallationId = installationId,
                          Secret = protectedSecret, Now = now }, tx, cancellationToken: ct));
                existingId = installationId;
            }
            else
            {
                // Clearing suspended_at here makes GetInfoAsync report the installation as not
                // suspended after re-enabling.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE patron_installation_settings
                       SET patron_app_enabled=TRUE, service_secret_protected=@Secret,
                           suspended_at=NULL, updated_at=@Now
                     WHERE tenant_id=@TenantId
                    """,
                    new { TenantId = tenantId, Secret = protectedSecret, Now = now }, tx, cancellationToken: ct));
            }

            // Events are written in the same transaction, so they commit or roll back together
            // with the settings change.
            await PatronUserEvents.EmitAllForTenantAsync(conn, tx, _dialect, tenantId, now, ct);

            tx.Commit();

            // The shared store is written only after the commit, so it never receives a secret for
            // a change that was rolled back.
            await _sharedSecretStore.WriteServiceSecretAsync(rawSecret, ct);

            // GetInfoAsync opens its own connection and therefore reads the committed row.
            var info = await GetInfoAsync(ct) ?? throw new InvalidOperationException("Patron kurulum kaydı okunamadı.");
            return (info, rawSecret);
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Does nothing when no tenant id is configured. With removeCompletely false, the row is only
    /// flagged disabled and suspended, and the protected secret, hostname and tunnel id stay in the
    /// database. With true, central resources are revoked, those columns are cleared, QR addresses
    /// move to the cloud, and the token and metadata stores are deleted. The shared secret is
    /// deleted in both modes.
    /// </summary>
    public async Task DisableAsync(
        bool removeCompletely, CancellationToken ct, string? cloudBaseUrl = null)
    {
        var tenantId = _configuration["Terminal:TenantId"];
        if (string.IsNullOrWhiteSpace(tenantId)) return;

        // Metadata silinmeden ÖNCE okunur.
        var metadataHostname = removeCompletely
            ? (await _metadataStore.TryReadAsync(ct))?.Hostname : null;

        if (removeCompletely)
        {
            // The revoke result is ignored here: a failed or skipped revocation does not stop the
            // local teardown. It runs before the metadata store is deleted further down, because
            // the revoke reads that store.
            await RevokeCentralResourcesAsync(ct);
        }

        using var conn = _factory.Create();
        conn.Open();
        var now = _clock.GetUtcNow();

        using (var tx = conn.BeginTransaction())
        {
            try
            {
                // The hostname is read inside the transaction before the UPDATE below sets it to
                // NULL.
                string? dbHostname = removeCompletely
                    ? await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                        "SELECT hostname FROM patron_installation_settings WHERE tenant_id=@TenantId",
                        new { TenantId = tenantId }, tx, cancellationToken: ct))
                    : null;

                await conn.ExecuteAsync(new CommandDefinition(
                    removeCompletely
                        ? """
                          UPDATE patron_installation_settings
                             SET patron_app_enabled=FALSE, service_secret_protected=NULL, hostname=NULL,
                                 tunnel_id=NULL, suspended_at=@Now, updated_at=@Now
                           WHERE tenant_id=@TenantId
                          """
                        : "UPDATE patron_installation_settings SET patron_app_enabled=FALSE, suspended_at=@Now, updated_at=@Now WHERE tenant_id=@TenantId",
                    new { TenantId = tenantId, Now = now }, tx, cancellationToken: ct));

                if (removeCompletely)
                {
                    // Both hostnames are passed because the metadata store and the database may
                    // disagree. Blank entries are dropped in MoveQrBaseToCloudAsync, and a blank
                    // cloudBaseUrl leaves QR settings untouched.
                    await MoveQrBaseToCloudAsync(conn, tx, cloudBaseUrl,
                        [metadataHostname, dbHostname], now, ct);
                }

                await PatronUserEvents.EmitAllForTenantAsync(conn, tx, _dialect, tenantId, now, ct);

                tx.Commit();
            }
            catch
            {
                // Rolls back and rethrows, so the store deletions after this block do not run when
                // the database step fails.
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }

        // The local token and metadata stores are removed only after the commit and only on a full
        // removal.
        if (removeCompletely)
        {
            await _tunnelTokenStore.DeleteAsync(ct);
            await _metadataStore.DeleteAsync(ct);
        }
        // After a soft disable the database still holds the protected secret, but
        // TryGetRawServiceSecretAsync filters on patron_app_enabled and returns null for it.
        await _sharedSecretStore.DeleteServiceSecretAsync(ct);
    }

    /// <summary>
    /// Tears down only the tunnel and leaves patron_app_enabled and suspended_at as they are. When
    /// neither the metadata nor the token store holds anything, it returns with every flag false,
    /// without doing any HTTP or database work.
    /// </summary>
    public async Task<PatronTunnelDisableResult> DisableTunnelAsync(string? cloudBaseUrl, CancellationToken ct)
    {
        var metadata = await _metadataStore.TryReadAsync(ct);
        var token = await _tunnelTokenStore.TryReadAsync(ct);

        if (metadata is null && token is null)
        {
            return new PatronTunnelDisableResult(false, null, null, false, false);
        }

        var tenantId = _configuration["Terminal:TenantId"];
        string? dbHostname = null;
        // The hostname is read on a separate connection outside any transaction, and only when a
        // tenant id is configured.
        if (!string.IsNullOrWhiteSpace(tenantId))
        {
            using var read = _factory.Create();
            read.Open();
            dbHostname = await read.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT hostname FROM patron_installation_settings WHERE tenant_id=@TenantId",
                new { TenantId = tenantId }, cancellationToken: ct));
        }

        // The metadata hostname wins over the database one, and either is trimmed. For example,
        // metadata " shop.a.example " with database "old.a.example" gives "shop.a.example", while
        // blank metadata falls back to "old.a.example".
        var previousHostname = !string.IsNullOrWhiteSpace(metadata?.Hostname)
            ? metadata!.Hostname.Trim()
            : string.IsNullOrWhiteSpace(dbHostname) ? null : dbHostname.Trim();

        // The result has three states: null means revocation was skipped because metadata or the
        // API key is missing, false means it failed, and true means it succeeded. Only false stops
        // here, so the local stores and columns stay intact when central revocation fails.
        var revoked = await RevokeCentralResourcesAsync(ct);
        if (revoked == false)
        {
            // The early return carries the previous hostname and sets the trailing flag to mark
            // that revocation failed.
            return new PatronTunnelDisableResult(false, previousHostname, false, false, true);
        }

        var qrMoved = false;
        if (!string.IsNullOrWhiteSpace(tenantId))
        {
            var now = _clock.GetUtcNow();
            using var conn = _factory.Create();
            conn.Open();
            using (var tx = conn.BeginTransaction())
            {
                try
                {
                    // The protected secret is cleared together with the tunnel columns, so
                    // TryGetRawServiceSecretAsync returns null afterwards.
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        UPDATE patron_installation_settings
                           SET hostname=NULL, tunnel_id=NULL, service_secret_protected=NULL, updated_at=@Now
                         WHERE tenant_id=@TenantId
                        """,
                        new { TenantId = tenantId, Now = now }, tx, cancellationToken: ct));

                    // Stays false when cloudBaseUrl is blank or when no QR row pointed at either
                    // tunnel hostname.
                    qrMoved = await MoveQrBaseToCloudAsync(conn, tx, cloudBaseUrl,
                        [metadata?.Hostname, dbHostname], now, ct);

                    tx.Commit();
                }
                catch
                {
                    TransactionRetry.SafeRollback(tx);
                    throw;
                }
            }
        }

        // These deletions run even when no tenant id is configured and the database step was
        // skipped.
        await _tunnelTokenStore.DeleteAsync(ct);
        await _metadataStore.DeleteAsync(ct);
        await _sharedSecretStore.DeleteServiceSecretAsync(ct);

        _log.LogInformation(
            "Patron tüneli kapatıldı (hostname={Hostname}, merkezi iptal={Revoked}, QR bulut adresine alındı={QrMoved}).",
            previousHostname ?? "(yok)", revoked?.ToString() ?? "atlandı", qrMoved);
        return new PatronTunnelDisableResult(true, previousHostname, revoked, qrMoved, false);
    }

    /// <summary>
    /// Verilen tünel hostname'lerinden birine bakan QR baz adreslerini bulut adresine alır.
    /// Bulut adresi boşsa adres olduğu gibi kalır.
    /// </summary>
    private static async Task<bool> MoveQrBaseToCloudAsync(
        IDbConnection conn, IDbTransaction tx, string? cloudBaseUrl,
        IEnumerable<string?> tunnelHostnames, DateTimeOffset now, CancellationToken ct)
    {
        var cloud = string.IsNullOrWhiteSpace(cloudBaseUrl) ? null : cloudBaseUrl.Trim().TrimEnd('/');
        if (cloud is null) return false;

        var bases = tunnelHostnames
            .Where(h => !string.IsNullOrWhiteSpace(h))
            .Select(h => "https://" + h!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var moved = false;
        foreach (var tunnelBase in bases)
        {
            // Matches a stored base URL with or without one trailing slash. The timestamp is
            // passed here as round-trip "O" text rather than as a DateTimeOffset.
            var affected = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_qr_settings SET base_url=@Cloud, updated_at=@Now WHERE base_url=@Tunnel OR base_url=@TunnelSlash",
                new { Cloud = cloud, Now = now.ToString("O"), Tunnel = tunnelBase, TunnelSlash = tunnelBase + "/" },
                tx, cancellationToken: ct));
            // The result is true if any base updated at least one row.
            moved |= affected > 0;
        }
        return moved;
    }

    /// <summary>
    /// Returns null when the metadata or the raw API key is missing, true on a success status, and
    /// false on any other status, an HTTP failure or a timeout. Cancellation through ct also
    /// surfaces as TaskCanceledException and yields false rather than an exception. Other
    /// exceptions propagate.
    /// </summary>
    private async Task<bool?> RevokeCentralResourcesAsync(CancellationToken ct)
    {
        var metadata = await _metadataStore.TryReadAsync(ct);
        var rawToken = await _metadataStore.TryReadRawApiKeyAsync(ct);
        if (metadata is null || rawToken is null)
        {
            return null;
        }

        try
        {
            using var http = _httpClientFactory.CreateClient();
            // When the 15-second timeout elapses, HttpClient throws TaskCanceledException, which
            // is caught below.
            http.Timeout = TimeSpan.FromSeconds(15);

            var url = metadata.ProvisioningApiBaseUrl.TrimEnd('/')
                + "/api/v1/patron/installations/" + metadata.InstallationId + "/revoke";
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", rawToken);

            using var response = await http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                _log.LogWarning(
                    "Provisioning API revoke başarısız (HTTP {StatusCode}) — Cloudflare Tunnel/DNS elle temizlenmesi gerekebilir. installationId={InstallationId}",
                    (int)response.StatusCode, metadata.InstallationId);
                return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _log.LogWarning(ex,
                "Provisioning API'ye ulaşılamadı — Cloudflare Tunnel/DNS elle temizlenmesi gerekebilir. installationId={InstallationId}",
                metadata.InstallationId);
            return false;
        }
    }

    /// <summary>
    /// Throws only when the tenant id is null; an empty value passes the ?? check. The update does
    /// not check patron_app_enabled, and the database is written before the shared store.
    /// </summary>
    public async Task<string> RotateServiceSecretAsync(CancellationToken ct)
    {
        var tenantId = _configuration["Terminal:TenantId"]
            ?? throw new InvalidOperationException("Kurulum etkinleştirilmemiş.");

        var raw = GenerateSecret();
        using var conn = _factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE patron_installation_settings SET service_secret_protected=@Secret, updated_at=@Now WHERE tenant_id=@TenantId",
            new { TenantId = tenantId, Secret = _protector.Protect(raw), Now = _clock.GetUtcNow() }, cancellationToken: ct));
        await _sharedSecretStore.WriteServiceSecretAsync(raw, ct);

        return raw;
    }

    /// <summary>
    /// Does nothing without a tenant id. Otherwise it overwrites hostname, slug, base domain and
    /// tunnel id whether or not the app is enabled.
    /// </summary>
    public async Task UpdateHostnameAsync(
        string hostname, string storeSlug, string baseDomain, string tunnelId, CancellationToken ct)
    {
        var tenantId = _configuration["Terminal:TenantId"];
        if (string.IsNullOrWhiteSpace(tenantId)) return;

        using var conn = _factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE patron_installation_settings
               SET hostname=@Hostname, store_slug=@StoreSlug, patron_base_domain=@BaseDomain,
                   tunnel_id=@TunnelId, updated_at=@Now
             WHERE tenant_id=@TenantId
            """,
            new { TenantId = tenantId, Hostname = hostname, StoreSlug = storeSlug,
                  BaseDomain = baseDomain, TunnelId = tunnelId, Now = _clock.GetUtcNow() },
            cancellationToken: ct));
    }

    /// <summary>
    /// COALESCE keeps the stored status and version columns when a parameter is null, but
    /// last_error is always overwritten, so a null clears it. last_connected_at advances only when
    /// tunnelStatus is exactly 'connected'. For example, tunnelStatus null keeps both tunnel_status
    /// and last_connected_at while last_heartbeat_at still moves to now.
    /// </summary>
    public async Task RecordHeartbeatAsync(
        string? gatewayStatus, string? agentStatus, string? tunnelStatus,
        string? gatewayVersion, string? agentVersion, string? cloudflaredVersion,
        string? lastError, CancellationToken ct)
    {
        var tenantId = _configuration["Terminal:TenantId"];
        if (string.IsNullOrWhiteSpace(tenantId)) return;

        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE patron_installation_settings
               SET gateway_status=COALESCE(@GatewayStatus, gateway_status),
                   agent_status=COALESCE(@AgentStatus, agent_status),
                   tunnel_status=COALESCE(@TunnelStatus, tunnel_status),
                   gateway_version=COALESCE(@GatewayVersion, gateway_version),
                   agent_version=COALESCE(@AgentVersion, agent_version),
                   cloudflared_version=COALESCE(@CloudflaredVersion, cloudflared_version),
                   last_error=@LastError,
                   last_heartbeat_at=@Now,
                   last_connected_at=CASE WHEN @TunnelStatus='connected' THEN @Now ELSE last_connected_at END,
                   updated_at=@Now
             WHERE tenant_id=@TenantId
            """,
            new { TenantId = tenantId, GatewayStatus = gatewayStatus, AgentStatus = agentStatus,
                  TunnelStatus = tunnelStatus, GatewayVersion = gatewayVersion, AgentVersion = agentVersion,
                  CloudflaredVersion = cloudflaredVersion, LastError = lastError, Now = now },
            cancellationToken: ct));
    }

    /// <summary>
    /// Returns null when no tenant id is configured, when the app is disabled, or when the secret
    /// column was cleared by a full removal or a tunnel teardown.
    /// </summary>
    public async Task<string?> TryGetRawServiceSecretAsync(CancellationToken ct)
    {
        var tenantId = _configuration["Terminal:TenantId"];
        if (string.IsNullOrWhiteSpace(tenantId)) return null;

        using var conn = _factory.Create();
        conn.Open();
        var protectedSecret = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT service_secret_protected FROM patron_installation_settings WHERE tenant_id=@TenantId AND patron_app_enabled",
            new { TenantId = tenantId }, cancellationToken: ct));
        return protectedSecret is null ? null : _protector.Unprotect(protectedSecret);
    }

    /// <summary>
    /// Returns null when the tenant has no active branch, or when that single branch has no active
    /// default warehouse; other branches are not tried.
    /// </summary>
    public async Task<(string BranchId, string WarehouseId)?> ResolveDefaultScopeAsync(string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // En eski aktif şube ve onun varsayılan deposu.
        var branchId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM branches WHERE tenant_id=@TenantId AND deleted_at IS NULL ORDER BY created_at LIMIT 1",
            new { TenantId = tenantId }, cancellationToken: ct));
        if (branchId is null) return null;

        var warehouseId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM warehouses WHERE tenant_id=@TenantId AND branch_id=@BranchId AND is_default AND deleted_at IS NULL LIMIT 1",
            new { TenantId = tenantId, BranchId = branchId }, cancellationToken: ct));
        return warehouseId is null ? null : (branchId, warehouseId);
    }

    /// <summary>
    /// The first call finds or creates the inactive __patron_system__ user and caches its id on the
    /// settings row. When the tenant has no settings row, nothing is cached, and the lookup repeats
    /// on every call.
    /// </summary>
    public async Task<string> GetOrCreateSystemUserIdAsync(string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // Kurulum satırındaki önbellek.
        var cached = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT system_user_id FROM patron_installation_settings WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, cancellationToken: ct));
        if (cached is not null) return cached;

        var now = _clock.GetUtcNow();
        var userId = await FindSystemUserAsync(conn, tenantId, now, ct);
        if (userId is null)
        {
            // Tahmin edilemez rastgele şifre; kullanıcı pasif olduğundan giriş yapılamaz.
            var hash = Argon2.Hash(Convert.ToBase64String(
                System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)));

            // ON CONFLICT DO NOTHING means a concurrent insert of the same username is not an
            // error; the id is read back below either way.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO users (id, tenant_id, username, full_name, password_hash, is_active, created_at, updated_at)
                VALUES (@Id, @TenantId, '__patron_system__', 'Patron Uygulaması (Sistem)', @Hash, FALSE, @Now, @Now)
                ON CONFLICT (tenant_id, username) DO NOTHING
                """,
                new { Id = Ulid.NewUlid(now), TenantId = tenantId, Hash = hash, Now = now },
                cancellationToken: ct));

            // Yarış: ON CONFLICT kazanansa kendi yazdığımız değil mevcut (belki deaktif edilmiş) satır döner.
            userId = await FindSystemUserAsync(conn, tenantId, now, ct)
                ?? throw new InvalidOperationException("__patron_system__ kullanıcısı oluşturulamadı.");
        }

        // The update fills only an empty cache, so an id stored first by a concurrent call is not
        // overwritten, although this call still returns its own userId.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE patron_installation_settings SET system_user_id=@UserId, updated_at=@Now WHERE tenant_id=@TenantId AND system_user_id IS NULL",
            new { UserId = userId, TenantId = tenantId, Now = now }, cancellationToken: ct));

        return userId;
    }

    /// <summary>
    /// Besides looking up the id, this undeletes a soft-deleted system user; is_active is left
    /// unchanged.
    /// </summary>
    private static async Task<string?> FindSystemUserAsync(
        System.Data.IDbConnection conn, string tenantId, DateTimeOffset now, CancellationToken ct)
    {
        var id = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM users WHERE tenant_id=@TenantId AND username='__patron_system__'",
            new { TenantId = tenantId }, cancellationToken: ct));
        if (id is null) return null;

        // Silinmişse (deleted_at) diriltilir.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE users SET deleted_at=NULL, updated_at=@Now WHERE id=@Id AND deleted_at IS NOT NULL",
            new { Id = id, Now = now }, cancellationToken: ct));
        return id;
    }

    /// <summary>
    /// 32 random bytes encode to a 44-character Base64 string.
    /// </summary>
    private static string GenerateSecret() =>
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// A null or empty value gives null; any other text goes to DateTimeOffset.Parse, which throws
    /// on text it cannot parse.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? value) =>
        string.IsNullOrEmpty(value) ? null : DateTimeOffset.Parse(value);

    /// <summary>
    /// Column aliases in GetInfoAsync match these property names for Dapper mapping. Timestamps are
    /// strings because the query renders them as text through the dialect.
    /// </summary>
    private sealed class SettingsRow
    {
        public string InstallationId { get; set; } = "";
        public bool PatronAppEnabled { get; set; }
        public string? StoreSlug { get; set; }
        public string? Hostname { get; set; }
        public string? GatewayStatus { get; set; }
        public string? AgentStatus { get; set; }
        public string? TunnelStatus { get; set; }
        public string? LastHeartbeatAt { get; set; }
        public string? LastConnectedAt { get; set; }
        public string? LastError { get; set; }
        public string? SuspendedAt { get; set; }
    }
}
