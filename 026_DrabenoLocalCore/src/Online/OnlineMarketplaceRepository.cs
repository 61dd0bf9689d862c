/*
 * Persists the online marketplace integration in SQL through Dapper: per-branch provider
 * connections and their settings, product and modifier mappings, received orders with their items
 * and modifiers, an inbox of provider events, an outbox of commands to send, event and audit logs,
 * sales reports and settlement reconciliation. Public methods that take no connection open their
 * own through the injected factory and dispose it when they return. Methods that take an
 * IDbConnection and IDbTransaction run inside the caller's transaction and leave the commit to the
 * caller; OpenConnection hands out such a connection. Inbox and outbox rows are claimed with a
 * compare-and-set update that writes a lease time into next_attempt_at, so a row left in
 * Processing or Sending by a stopped worker can be claimed again once that time passes.
 * Dialect-specific SQL fragments come from SqlDialect, and the current time comes from the
 * injected TimeProvider or from a now argument.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Sql-only online order persistence.
/// </summary>
public sealed class OnlineMarketplaceRepository
{
    /// <summary>
    /// Source of new connections; Open calls Create and then opens the result, and each caller
    /// disposes the connection.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Supplies the SQL fragments that differ per database: timestamp-to-text and text-to-timestamp
    /// expressions, integer casts, the COALESCE spelling, and an optional notify statement used
    /// after outbox inserts.
    /// </summary>
    private readonly SqlDialect _dialect;
    /// <summary>
    /// The single time source for created_at, updated_at, lease and ULID timestamps in the methods
    /// that do not receive a now argument.
    /// </summary>
    private readonly TimeProvider _clock;
    /// <summary>
    /// Optional wake-up hook for the outbox worker. When it is null, WakeOutbox does nothing and
    /// queued commands wait for the next scan of GetPendingOutboxIdsAsync.
    /// </summary>
    private readonly OnlineQueueSignal? _signal;

    /// <summary>
    /// Stores the dependencies only and does no I/O; the signal may be omitted.
    /// </summary>
    public OnlineMarketplaceRepository(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        OnlineQueueSignal? signal = null)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _signal = signal;
    }

    /// <summary>
    /// Returns a connection that is already open, so callers can begin transactions or run commands
    /// on it at once. Every caller wraps it in a using block, which makes each public call use
    /// exactly one connection.
    /// </summary>
    private IDbConnection Open()
    {
        IDbConnection conn = _factory.Create();
        conn.Open();
        return conn;
    }

    // ------------------------------------------------------------- connections

    private string ConnectionColumns() => $"""
        id AS "Id", tenant_id AS "TenantId", branch_id AS "BranchId", provider_code AS "ProviderCode",
        display_name AS "DisplayName", integration_mode AS "IntegrationMode", is_enabled AS "IsEnabled",
        provider_store_id AS "ProviderStoreId", auto_accept AS "AutoAccept",
        default_prep_minutes AS "DefaultPrepMinutes", capabilities_json AS "CapabilitiesJson",
        health_status AS "HealthStatus",
        {_dialect.TimestampAsText("last_event_at")} AS "LastEventAt", last_pull_cursor AS "LastPullCursor",
        (CASE WHEN api_secret_protected IS NOT NULL THEN 1 ELSE 0 END) AS "HasSecret",
        notify_sound AS "NotifySound", notify_windows AS "NotifyWindows", bring_to_front AS "BringToFront",
        close_on_end_of_day AS "CloseOnEndOfDay",
        auto_ready_mode AS "AutoReadyMode", auto_picked_up_minutes AS "AutoPickedUpMinutes",
        commission_rate_bp AS "CommissionRateBp", commission_fixed_minor AS "CommissionFixedMinor",
        service_user_id AS "ServiceUserId", row_version AS "RowVersion"
        """;

    /// <summary>
    /// Lists the branch's connections that are not soft-deleted, sorted by display name.
    /// ConnectionColumns aliases each column to an OnlineConnectionRow property name.
    /// </summary>
    public async Task<IReadOnlyList<OnlineConnectionRow>> ListConnectionsAsync(string tenantId, string branchId, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // HasSecret comes from a CASE over api_secret_protected, so this query reports whether a
        // secret exists without reading the protected value itself.
        return await conn.QueryListSafeAsync<OnlineConnectionRow>(new CommandDefinition($"""
            SELECT {ConnectionColumns()} FROM online_marketplace_connections
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
             ORDER BY display_name
            """, new { TenantId = tenantId, BranchId = branchId }, cancellationToken: ct));
    }

    /// <summary>
    /// Looks up the connection for one provider in a branch and returns null when none exists or
    /// the row is soft-deleted. If the filter matches more than one row, QuerySingleOrDefault
    /// throws.
    /// </summary>
    public async Task<OnlineConnectionRow?> GetConnectionAsync(string tenantId, string branchId, string providerCode, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        return await conn.QuerySingleOrDefaultAsync<OnlineConnectionRow>(new CommandDefinition($"""
            SELECT {ConnectionColumns()} FROM online_marketplace_connections
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND provider_code=@ProviderCode AND deleted_at IS NULL
            """, new { TenantId = tenantId, BranchId = branchId, ProviderCode = providerCode }, cancellationToken: ct));
    }

    /// <summary>
    /// Creates or updates the branch's connection for one provider in a serializable transaction,
    /// so two concurrent calls cannot both see no row and both insert. Any failure rolls back and
    /// rethrows.
    /// </summary>
    public async Task UpsertConnectionAsync(string tenantId, string branchId, string providerCode, UpsertOnlineConnectionRequest req, CancellationToken ct)
    {
        // The same instant seeds the new ULID and fills created_at and updated_at.
        var now = _clock.GetUtcNow();
        using IDbConnection conn = Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // The lookup has no deleted_at filter, so a soft-deleted row is found and reused. The
            // UPDATE below then revives it by clearing deleted_at, and its id stays the same.
            string? id = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
                "SELECT id FROM online_marketplace_connections WHERE branch_id=@BranchId AND provider_code=@ProviderCode",
                new { BranchId = branchId, ProviderCode = providerCode }, tx, cancellationToken: ct));
            // A flag maps to 0 only when the request holds an explicit false; any other value,
            // including an absent one on a nullable flag, stores 1. Blank store and service-user
            // ids become NULL, and other ids are trimmed.
            var param = new
            {
                Id = id ?? Ulid.NewUlid(now).ToString(), TenantId = tenantId, BranchId = branchId, ProviderCode = providerCode,
                DisplayName = req.DisplayName, IsEnabled = req.IsEnabled == false ? 0 : 1,
                ProviderStoreId = NullIfBlank(req.ProviderStoreId), AutoAccept = req.AutoAccept == false ? 0 : 1,
                DefaultPrepMinutes = req.DefaultPrepMinutes, IntegrationMode = req.IntegrationMode,
                NotifySound = req.NotifySound == false ? 0 : 1, NotifyWindows = req.NotifyWindows == false ? 0 : 1,
                BringToFront = req.BringToFront == false ? 0 : 1, ServiceUserId = NullIfBlank(req.ServiceUserId), Now = now,
            };
            // The update path bumps row_version and leaves tenant_id, branch_id and provider_code
            // as they are. The insert path writes only the listed columns, so columns such as
            // commission or auto-status settings keep their database defaults.
            if (id != null)
                await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE online_marketplace_connections SET
                        display_name=@DisplayName, is_enabled=@IsEnabled, provider_store_id=@ProviderStoreId,
                        auto_accept=@AutoAccept, default_prep_minutes=@DefaultPrepMinutes, integration_mode=@IntegrationMode,
                        notify_sound=@NotifySound, notify_windows=@NotifyWindows, bring_to_front=@BringToFront,
                        service_user_id=@ServiceUserId, deleted_at=NULL, updated_at=@Now, row_version=row_version+1
                     WHERE id=@Id
                    """, param, tx, cancellationToken: ct));
            else
                await conn.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO online_marketplace_connections
                      (id, tenant_id, branch_id, provider_code, display_name, integration_mode, is_enabled,
                       provider_store_id, auto_accept, default_prep_minutes, notify_sound, notify_windows,
                       bring_to_front, service_user_id, created_at, updated_at)
                    VALUES
                      (@Id, @TenantId, @BranchId, @ProviderCode, @DisplayName, @IntegrationMode, @IsEnabled,
                       @ProviderStoreId, @AutoAccept, @DefaultPrepMinutes, @NotifySound, @NotifyWindows,
                       @BringToFront, @ServiceUserId, @Now, @Now)
                    """, param, tx, cancellationToken: ct));
            // The commit happens only after the single write succeeds. An exception from either
            // statement lands in the catch, which rolls back and rethrows.
            tx.Commit();
        }
        catch
        {
            // Rolling back before rethrowing releases the serializable locks at once rather than
            // when the connection is disposed.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Records a provider health value and stamps last_event_at, which also marks the time of the
    /// most recent contact. There is no deleted_at filter here, so soft-deleted rows are updated
    /// too.
    /// </summary>
    public async Task SetConnectionHealthAsync(string tenantId, string branchId, string providerCode, string health, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using IDbConnection conn = Open();
        // Runs without a transaction and returns nothing, so a call that matches no row passes
        // silently.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE online_marketplace_connections SET health_status=@Health, last_event_at=@Now, updated_at=@Now
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND provider_code=@ProviderCode
            """, new { TenantId = tenantId, BranchId = branchId, ProviderCode = providerCode, Health = health, Now = now },
            cancellationToken: ct));
    }

    public async Task<int> SetHubConnectionsHealthAsync(string tenantId, string branchId, IReadOnlyCollection<string> providerCodes, string health, CancellationToken ct)
    {
        // An empty code list returns 0 before any connection is opened, so no query with an empty
        // IN list is ever sent.
        if (providerCodes.Count == 0) return 0;
        using IDbConnection conn = Open();
        // Dapper expands the Codes array into an IN list. For example, with codes A and B, two
        // rows already at the target health and one not, the result is 1. last_event_at is not
        // touched here.
        return await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE online_marketplace_connections SET health_status=@Health, updated_at=@Now
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND provider_code IN @Codes AND health_status <> @Health AND deleted_at IS NULL
            """, new { TenantId = tenantId, BranchId = branchId, Codes = providerCodes.ToArray(), Health = health, Now = _clock.GetUtcNow() },
            cancellationToken: ct));
    }

    /// <summary>
    /// Stores a percentage rate in basis points plus a fixed amount in minor units and returns the
    /// number of rows updated: 0 when the connection is missing or soft-deleted. Only orders
    /// inserted later take these values, because InsertOrderAsync copies the commission onto each
    /// order when it is created.
    /// </summary>
    public async Task<int> SetCommissionAsync(string tenantId, string branchId, string providerCode, long rateBp, long fixedMinor, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        return await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE online_marketplace_connections SET commission_rate_bp=@RateBp, commission_fixed_minor=@FixedMinor, updated_at=@Now, row_version=row_version+1
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND provider_code=@ProviderCode AND deleted_at IS NULL
            """, new { TenantId = tenantId, BranchId = branchId, ProviderCode = providerCode,
                RateBp = rateBp, FixedMinor = fixedMinor, Now = _clock.GetUtcNow() }, cancellationToken: ct));
    }

    /// <summary>Platform satış komisyonu.</summary>
    public static long? CommissionFor(long totalMinor, long rateBp, long fixedMinor)
        => (rateBp > 0 || fixedMinor > 0) ? Math.Max(0, totalMinor) * Math.Max(0, rateBp) / 10_000 + Math.Max(0, fixedMinor) : null;

    /// <summary>Gün sonu oto-kapat. providerCode null ise şubenin TÜM bağlantıları; doluysa TEK platform.</summary>
    public async Task<int> SetCloseOnEndOfDayAsync(string tenantId, string branchId, string? providerCode, bool enabled, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // When @ProviderCode is NULL the OR clause is true for every row, so the update covers all
        // of the branch's connections that are not soft-deleted; otherwise it covers one provider.
        // The return value is the number of rows changed.
        return await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE online_marketplace_connections SET close_on_end_of_day=@Enabled, updated_at=@Now, row_version=row_version+1
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
               AND (@ProviderCode IS NULL OR provider_code=@ProviderCode)
            """, new { TenantId = tenantId, BranchId = branchId, ProviderCode = providerCode, Enabled = enabled ? 1 : 0, Now = _clock.GetUtcNow() }, cancellationToken: ct));
    }

    /// <summary>Otomatik durum ilerletme ayarları — providerCode null ise şubenin TÜM bağlantıları, doluysa TEK platform.</summary>
    public async Task<int> SetAutoStatusAsync(string tenantId, string branchId, string? providerCode, string readyMode, int? pickedUpMinutes, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // Same all-or-one provider filter as the end-of-day setting. The minutes value is cast to
        // long? so that a null clears auto_picked_up_minutes to NULL, and 15 stores 15.
        return await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE online_marketplace_connections SET auto_ready_mode=@Mode, auto_picked_up_minutes=@Minutes, updated_at=@Now, row_version=row_version+1
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
               AND (@ProviderCode IS NULL OR provider_code=@ProviderCode)
            """, new { TenantId = tenantId, BranchId = branchId, ProviderCode = providerCode,
                Mode = readyMode, Minutes = (long?)pickedUpMinutes, Now = _clock.GetUtcNow() }, cancellationToken: ct));
    }

    /// <summary>Operasyonel hazırlık süresi — sipariş satırı. Tenant filtreli.</summary>
    public async Task SetOrderPrepMinutesAsync(string tenantId, string orderId, int minutes, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // Overwrites the order's prep time by id within the tenant and reports nothing back, so an
        // unknown id makes no change and raises no error.
        await conn.ExecuteAsync(new CommandDefinition("UPDATE online_marketplace_orders SET prep_minutes=@Minutes WHERE tenant_id=@TenantId AND id=@Id",
            new { TenantId = tenantId, Id = orderId, Minutes = (long)minutes }, cancellationToken: ct));
    }

    /// <summary>Hub bu siparişin hazırlık süresini değiştirdi; yalnız değer farklıysa yazar, yazdıysa true döner.</summary>
    public async Task<bool> ApplyHubPrepMinutesAsync(string tenantId, string providerCode, string providerOrderId, int minutes, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // The order is found by provider identity rather than by local id. The last condition
        // makes a repeated value a no-op: sending 20 when 20 is already stored updates 0 rows,
        // while 25 updates it, and so does any value when the column is NULL.
        int n = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE online_marketplace_orders SET prep_minutes=@Minutes
             WHERE tenant_id=@TenantId AND provider_code=@ProviderCode AND provider_order_id=@ProviderOrderId
               AND (prep_minutes IS NULL OR prep_minutes<>@Minutes)
            """, new { TenantId = tenantId, ProviderCode = providerCode, ProviderOrderId = providerOrderId, Minutes = (long)minutes },
            cancellationToken: ct));
        // True only when a row really changed, so a caller can act only on real changes.
        return n > 0;
    }

    /// <summary>Varsayılan hazırlık süresi — providerCode null ise şubenin TÜM bağlantıları, doluysa TEK platform.</summary>
    public async Task<int> SetDefaultPrepMinutesAsync(string tenantId, string branchId, string? providerCode, int minutes, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // Default prep minutes for future orders, with the same all-or-one provider filter. Orders
        // that already exist keep their own prep_minutes.
        return await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE online_marketplace_connections SET default_prep_minutes=@Minutes, updated_at=@Now, row_version=row_version+1
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
               AND (@ProviderCode IS NULL OR provider_code=@ProviderCode)
            """, new { TenantId = tenantId, BranchId = branchId, ProviderCode = providerCode, Minutes = minutes, Now = _clock.GetUtcNow() }, cancellationToken: ct));
    }

    /// <summary>
    /// Static overload that reads branch settings for unmapped items on a connection and optional
    /// transaction the caller supplies, so it can run inside an order import transaction.
    /// </summary>
    public static async Task<OnlineUnmappedSettings> GetUnmappedSettingsAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId, CancellationToken ct)
    {
        // One settings row per tenant and branch is expected; QuerySingleOrDefault throws if there
        // are several.
        var row = await conn.QuerySingleOrDefaultAsync<OnlineUnmappedSettings>(new CommandDefinition("""
            SELECT vat_rate_bp AS "VatRateBp", kitchen_name_mode AS "KitchenNameMode"
              FROM online_unmapped_settings WHERE tenant_id=@TenantId AND branch_id=@BranchId
            """, new { TenantId = tenantId, BranchId = branchId }, tx, cancellationToken: ct));
        // With no stored row, a default-constructed settings object is returned, so callers always
        // get a non-null value whose fields hold the type's defaults.
        return row ?? new OnlineUnmappedSettings();
    }

    /// <summary>
    /// Instance overload for callers without a connection: it opens one and passes a null
    /// transaction.
    /// </summary>
    public async Task<OnlineUnmappedSettings> GetUnmappedSettingsAsync(string tenantId, string branchId, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        return await GetUnmappedSettingsAsync(conn, null, tenantId, branchId, ct);
    }

    /// <summary>
    /// Saves the unmapped-item settings as one upsert instead of a read followed by a write.
    /// </summary>
    public async Task SetUnmappedSettingsAsync(string tenantId, string branchId, long vatRateBp, string kitchenNameMode, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // ON CONFLICT (tenant_id, branch_id) relies on a unique constraint over those two columns;
        // on a clash, the excluded values overwrite the stored ones. Unlike the other writes,
        // updated_at is bound as round-trip "O" text rather than as a DateTimeOffset.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO online_unmapped_settings (tenant_id, branch_id, vat_rate_bp, kitchen_name_mode, updated_at)
            VALUES (@TenantId, @BranchId, @VatRateBp, @Mode, @Now)
            ON CONFLICT (tenant_id, branch_id) DO UPDATE SET vat_rate_bp=excluded.vat_rate_bp,
                kitchen_name_mode=excluded.kitchen_name_mode, updated_at=excluded.updated_at
            """, new { TenantId = tenantId, BranchId = branchId, VatRateBp = vatRateBp, Mode = kitchenNameMode,
                Now = _clock.GetUtcNow().ToString("O") }, cancellationToken: ct));
    }

    // ------------------------------------------------------------- mappings

    public async Task<IReadOnlyDictionary<string, string>> ResolveProductMapAsync(IDbConnection conn, IDbTransaction? tx,
        string tenantId, string providerCode, IReadOnlyCollection<string> providerItemIds, CancellationToken ct)
    {
        // An empty id set returns an empty ordinal map without querying. Callers such as
        // RemapUnmappedOrdersAsync can therefore pass an order whose lines all lack provider ids.
        if (providerItemIds.Count == 0) return new Dictionary<string, string>(StringComparer.Ordinal);
        // Runs on the caller's connection and optional transaction, so the lookup sees mapping
        // rows written earlier in that transaction.
        var rows = await conn.QueryAsync<(string ProviderItemId, string ProductId)>(new CommandDefinition("""
            SELECT provider_item_id, product_id FROM online_marketplace_product_mappings
             WHERE tenant_id=@TenantId AND provider_code=@ProviderCode AND provider_item_id IN @Ids
            """, new { TenantId = tenantId, ProviderCode = providerCode, Ids = providerItemIds }, tx, cancellationToken: ct));
        // Keys are compared ordinally, so "Burger" and "burger" are different items. ToDictionary
        // throws if the table holds two rows with the same provider_item_id for this tenant and
        // provider.
        return rows.ToDictionary(r => r.ProviderItemId, r => r.ProductId, StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns mapping rows as dynamic objects with camel-case aliases joined to the product name,
    /// sorted by provider and then by product name.
    /// </summary>
    public async Task<IReadOnlyList<object>> ListProductMapAsync(string tenantId, string providerCode, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // A blank provider code drops the provider filter, and mappings for all providers are
        // listed.
        bool byCode = !string.IsNullOrWhiteSpace(providerCode);
        // The inner join to products in the same tenant leaves out any mapping whose product row
        // is missing. Only the fixed filter text is interpolated; the values themselves are bound
        // as parameters.
        return (await conn.QueryAsync<dynamic>(new CommandDefinition($"""
            SELECT m.id, m.provider_code AS "providerCode", m.provider_item_id AS "providerItemId",
                   m.product_id AS "productId", p.name AS "productName", m.confidence
              FROM online_marketplace_product_mappings m
              JOIN products p ON p.id = m.product_id AND p.tenant_id = m.tenant_id
             WHERE m.tenant_id=@TenantId {(byCode ? "AND m.provider_code=@Provider" : "")}
             ORDER BY m.provider_code, p.name
            """, new { TenantId = tenantId, Provider = providerCode }, cancellationToken: ct))).ToList();
    }

    /// <summary>
    /// Creates or repoints a manual mapping from one provider item to a local product, inside a
    /// serializable transaction so the existence check and the write see the same state.
    /// </summary>
    public async Task UpsertProductMapAsync(string tenantId, string providerCode, string providerItemId, string productId, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using IDbConnection conn = Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // The target product must exist in this tenant and must not be soft-deleted.
            long found = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM products WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { Id = productId, TenantId = tenantId }, tx, cancellationToken: ct));
            // Throwing inside the try sends control to the catch, which rolls back and rethrows,
            // so the caller receives the PRODUCT_NOT_FOUND code.
            if (found == 0) throw new OnlineConfigException("PRODUCT_NOT_FOUND", "Ürün bulunamadı.");

            // A mapping is unique per tenant, provider and provider item id. A match is repointed;
            // otherwise a new row is inserted.
            string? existing = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
                "SELECT id FROM online_marketplace_product_mappings WHERE tenant_id=@TenantId AND provider_code=@Provider AND provider_item_id=@Ext",
                new { TenantId = tenantId, Provider = providerCode, Ext = providerItemId }, tx, cancellationToken: ct));
            // Both paths set confidence to 'MANUAL', so a user-made mapping always replaces
            // whatever confidence the row held before.
            if (existing != null)
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE online_marketplace_product_mappings SET product_id=@ProductId, confidence='MANUAL', updated_at=@Now WHERE id=@Id",
                    new { Id = existing, ProductId = productId, Now = now }, tx, cancellationToken: ct));
            else
                await conn.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO online_marketplace_product_mappings (id, tenant_id, provider_code, provider_item_id, product_id, confidence, created_at, updated_at)
                    VALUES (@Id, @TenantId, @Provider, @Ext, @ProductId, 'MANUAL', @Now, @Now)
                    """, new { Id = Ulid.NewUlid(now).ToString(), TenantId = tenantId, Provider = providerCode, Ext = providerItemId,
                        ProductId = productId, Now = now }, tx, cancellationToken: ct));
            // Mappings saved here affect only orders inserted later; open orders are relinked by
            // RemapUnmappedOrdersAsync.
            tx.Commit();
        }
        catch
        {
            // Rolls back both the product check and any write before rethrowing.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Deletes one mapping by its own id within the tenant and returns true only when a row was
    /// removed. Order lines already linked through it keep their mapped_product_id.
    /// </summary>
    public async Task<bool> DeleteProductMapAsync(string tenantId, string id, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // The tenant filter means an id from another tenant deletes nothing and returns false.
        int n = await conn.ExecuteAsync(new CommandDefinition("DELETE FROM online_marketplace_product_mappings WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = id, TenantId = tenantId }, cancellationToken: ct));
        // n is 0 or 1, since id is the row's key in the lookups above.
        return n > 0;
    }

    /// <summary>Eşleme sonradan eklenince açık siparişlerin eşlenmemiş satırlarını gerçek ürüne bağlar; tüm satırları
    /// eşlenen siparişlerin id'lerini döner.</summary>
    public async Task<IReadOnlyList<string>> RemapUnmappedOrdersAsync(string tenantId, string providerCode, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Selects orders that still carry the unmapped flag and have not reached one of the
            // listed final statuses. Everything below runs in one serializable transaction, so a
            // failure partway leaves no order half relinked.
            var orders = (await conn.QueryAsync<(string Id, string? CheckId)>(new CommandDefinition("""
                SELECT id, check_id FROM online_marketplace_orders
                 WHERE tenant_id=@TenantId AND provider_code=@ProviderCode AND has_unmapped_items=1
                   AND normalized_status NOT IN ('REJECTED','CANCELLED','DELIVERED','COMPLETED','DELIVERY_FAILED')
                """, new { TenantId = tenantId, ProviderCode = providerCode }, tx, cancellationToken: ct))).ToList();

            // Collects only the orders whose flag is cleared; this list is the method's result.
            var cleared = new List<string>();
            // Each order is handled separately: load its unlinked lines, resolve their provider
            // ids, link what resolves, then decide the flag.
            foreach (var (orderId, _) in orders)
            {
                // Only lines with no mapped_product_id are loaded, so lines that are already
                // linked are never rewritten.
                var items = (await conn.QueryAsync<(string Id, string? ProviderItemId)>(new CommandDefinition("""
                    SELECT id, provider_item_id FROM online_marketplace_order_items WHERE order_id=@OrderId AND mapped_product_id IS NULL
                    """, new { OrderId = orderId }, tx, cancellationToken: ct))).ToList();
                // Lines without a provider id are skipped and duplicates are removed, so the IN
                // list holds each id once. Three lines for item X give one key, X.
                var keys = items.Where(i => !string.IsNullOrEmpty(i.ProviderItemId))
                    .Select(i => i.ProviderItemId!).Distinct(StringComparer.Ordinal).ToArray();
                // Passes the transaction through, so the lookup runs on the same transaction as
                // the line updates.
                var map = await ResolveProductMapAsync(conn, tx, tenantId, providerCode, keys, ct);
                // Each line whose provider id is now mapped gets its own UPDATE, even when several
                // lines share one product.
                foreach (var (itemId, key) in items)
                {
                    // Lines without a provider id, or whose id has no mapping yet, are left NULL.
                    if (key != null && map.TryGetValue(key, out string? productId))
                        await conn.ExecuteAsync(new CommandDefinition("UPDATE online_marketplace_order_items SET mapped_product_id=@ProductId WHERE id=@Id",
                            new { ProductId = productId, Id = itemId }, tx, cancellationToken: ct));
                }

                // The flag is cleared only when every unlinked line was either linked now or has
                // no provider id at all. For example, lines A (now mapped), B (no id) and C (still
                // unmapped) keep the flag because of C; without C it is cleared.
                if (items.All(i => string.IsNullOrEmpty(i.ProviderItemId) || map.ContainsKey(i.ProviderItemId!)))
                {
                    // Clearing the flag keeps has_unmapped_items in line with the rule
                    // InsertOrderAsync applies when it sets the flag.
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE online_marketplace_orders SET has_unmapped_items=0, updated_at=@Now WHERE id=@Id",
                        new { Id = orderId, Now = _clock.GetUtcNow() }, tx, cancellationToken: ct));
                    cleared.Add(orderId);
                }
            }

            // Commits all line and flag updates together before returning the cleared ids.
            tx.Commit();
            return cleared;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    // ------------------------------------------------------------- orders (insert + status)

    /// <summary>
    /// Returns accepted ONLINE_MARKETPLACE orders that have no bridged sale yet — the crash-recovery worklist
    /// (a crash between the order commit and the fiscal-bridge commit leaves an accepted order with check_id NULL).
    /// </summary>
    public sealed record AcceptedWithoutCheck(string Id, string TenantId, string BranchId, string ReceivedAt);

    /// <summary>
    /// Scans every tenant for orders in ACCEPTED or PREPARING that have no check_id. The query has
    /// no tenant filter, so the result can span tenants and branches.
    /// </summary>
    public async Task<IReadOnlyList<AcceptedWithoutCheck>> ListAcceptedWithoutCheckAsync(CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // received_at comes back as dialect-formatted text and passes through as a string, without
        // parsing.
        var rows = await conn.QueryAsync<(string Id, string TenantId, string BranchId, string ReceivedAt)>(
            new CommandDefinition($"""
                SELECT id, tenant_id, branch_id, {_dialect.TimestampAsText("received_at")}
                  FROM online_marketplace_orders
                 WHERE check_id IS NULL AND normalized_status IN ('ACCEPTED','PREPARING')
                """, cancellationToken: ct));
        // Rows with a null or empty branch_id are dropped, so every returned item has a branch to
        // route to.
        return rows.Where(r => !string.IsNullOrEmpty(r.BranchId))
            .Select(r => new AcceptedWithoutCheck(r.Id, r.TenantId, r.BranchId!, r.ReceivedAt)).ToList();
    }

    /// <summary>Inserts an order + items + modifiers within the caller's transaction. Returns (orderId, wasNew).</summary>
    public async Task<(string orderId, bool wasNew)> InsertOrderAsync(IDbConnection conn, IDbTransaction tx,
        string tenantId, string branchId, string? connectionId, NormalizedOnlineOrder order,
        IReadOnlyDictionary<string, string> productMap, DateTimeOffset now, CancellationToken ct,
        string? hubBrandId = null, string? brandName = null)
    {
        // Idempotent by provider identity. If this tenant already has an order with this provider
        // and provider order id, that order's id is returned and nothing is written, which lets a
        // redelivered event be replayed.
        string? existing = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            "SELECT id FROM online_marketplace_orders WHERE tenant_id=@TenantId AND provider_code=@ProviderCode AND provider_order_id=@Ext",
            new { TenantId = tenantId, ProviderCode = order.ProviderCode, Ext = order.ProviderOrderId }, tx, cancellationToken: ct));
        // wasNew is false here, so the caller can skip follow-up work for a duplicate.
        if (existing != null) return (existing, false);

        // A ULID seeded with now, so ids from later calls sort after earlier ones by their time
        // part.
        string orderId = Ulid.NewUlid(now).ToString();
        // An item counts as unmapped only when it has a provider id that productMap lacks. Items
        // without a provider id never set the flag, which matches the clearing rule in
        // RemapUnmappedOrdersAsync.
        bool hasUnmapped = order.Items.Any(i => !string.IsNullOrEmpty(i.ProviderItemId) && !productMap.ContainsKey(i.ProviderItemId!));

        // Stays null when no connection id is given, so such orders carry no commission snapshot.
        long? commission = null;
        if (connectionId != null)
        {
            // If the connection row does not exist, QuerySingleOrDefault returns the default tuple
            // (0, 0). CommissionFor then returns null, the same result as a connection with no
            // commission set.
            var rates = await conn.QuerySingleOrDefaultAsync<(long RateBp, long FixedMinor)>(new CommandDefinition(
                "SELECT commission_rate_bp, commission_fixed_minor FROM online_marketplace_connections WHERE id=@Id",
                new { Id = connectionId }, tx, cancellationToken: ct));
            // CommissionFor returns null when both rate and fixed amount are 0; otherwise it
            // returns total × rate / 10000, truncated, plus the fixed amount, with negative inputs
            // treated as 0. For example, total 12345, rate 1500 bp and fixed 200 give 1851 + 200 =
            // 2051. The value is a snapshot, so later rate changes do not alter it.
            commission = CommissionFor(order.TotalMinor, rates.RateBp, rates.FixedMinor);
        }

        // The provider's initial status is kept only when the state machine counts it as an
        // accepted stage; anything else, including null, starts the order as RECEIVED.
        string status = order.InitialStatus is { } s && OnlineOrderStateMachine.IsAcceptedStage(s) ? s : "RECEIVED";
        // The channel column is the fixed literal ONLINE_MARKETPLACE. received_at, created_at and
        // updated_at all take the same now value.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO online_marketplace_orders
              (id, tenant_id, branch_id, connection_id, provider_code, provider_store_id, provider_order_id,
               provider_display_order_id, channel, order_type, customer_name, customer_phone_masked, customer_note,
               restaurant_note, delivery_address, delivery_lat, delivery_lng, delivery_region,
               subtotal_minor, discount_minor, delivery_fee_minor, service_fee_minor, tip_minor, total_minor, currency,
               payment_status, payment_method_raw, payment_owner, delivery_owner, normalized_status, provider_status_raw,
               has_unmapped_items, requested_delivery_at, scheduled_at, provider_event_ts, received_at, accepted_at, created_at, updated_at,
               commission_minor, is_test, hub_brand_id, brand_name, provider_order_code, delivery_instructions, provider_short_code)
            VALUES
              (@Id, @TenantId, @BranchId, @ConnectionId, @ProviderCode, @ProviderStoreId, @Ext,
               @DisplayOrderId, 'ONLINE_MARKETPLACE', @OrderType, @CustomerName, @CustomerPhoneMasked, @CustomerNote,
               @RestaurantNote, @DeliveryAddress, @DeliveryLat, @DeliveryLng, @DeliveryRegion,
               @SubtotalMinor, @DiscountMinor, @DeliveryFeeMinor, @ServiceFeeMinor, @TipMinor, @TotalMinor, @Currency,
               @PaymentStatus, @PaymentMethodRaw, @PaymentOwner, @DeliveryOwner, @Status, @ProviderStatusRaw,
               @HasUnmapped, @RequestedDeliveryAt, @ScheduledAt, @ProviderEventTs, @Now, @AcceptedAt, @Now, @Now,
               @Commission, @IsTest, @HubBrandId, @BrandName, @ProviderOrderCode, @DeliveryInstructions, @ProviderShortCode)
            """, new
            {
                Id = orderId, TenantId = tenantId, BranchId = branchId, ConnectionId = connectionId,
                order.ProviderCode, order.ProviderStoreId, Ext = order.ProviderOrderId, DisplayOrderId = order.ProviderDisplayOrderId,
                order.OrderType, order.CustomerName, order.CustomerPhoneMasked, order.CustomerNote, order.RestaurantNote,
                order.DeliveryAddress, order.DeliveryLat, order.DeliveryLng, order.DeliveryRegion,
                order.SubtotalMinor, order.DiscountMinor, order.DeliveryFeeMinor, order.ServiceFeeMinor, order.TipMinor,
                order.TotalMinor, order.Currency, order.PaymentStatus, order.PaymentMethodRaw, order.PaymentOwner, order.DeliveryOwner,
                Status = status, order.ProviderStatusRaw, HasUnmapped = hasUnmapped ? 1 : 0,
                order.RequestedDeliveryAt, order.ScheduledAt, order.ProviderEventTs, Now = now,
                AcceptedAt = status == "RECEIVED" ? null : (DateTimeOffset?)now,
                Commission = commission, IsTest = order.IsTest ? 1 : 0,
                HubBrandId = hubBrandId, BrandName = brandName,
                order.ProviderOrderCode, order.DeliveryInstructions, order.ProviderShortCode,
            }, tx, cancellationToken: ct));

        // Line numbers start at 1 because of the pre-increment in the parameters, and they follow
        // the order of order.Items.
        long lineNo = 0;
        foreach (NormalizedOnlineItem item in order.Items)
        {
            // The item id is generated before its insert so that the modifier rows below can point
            // to it through order_item_id.
            string itemId = Ulid.NewUlid(now).ToString();
            // The line is linked to a product only when its provider id has a map entry; otherwise
            // mapped_product_id is NULL and RemapUnmappedOrdersAsync can fill it in later.
            string? mappedProductId = item.ProviderItemId != null && productMap.TryGetValue(item.ProviderItemId, out string? pid) ? pid : null;
            // One INSERT runs per item and one per modifier, all on the caller's transaction, so a
            // failure in any of them leaves the whole order for the caller to roll back.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO online_marketplace_order_items
                  (id, tenant_id, order_id, line_no, provider_item_id, provider_sku, provider_name, mapped_product_id,
                   quantity, unit_price_minor, total_price_minor, customer_note, created_at, provider_line_id)
                VALUES
                  (@Id, @TenantId, @OrderId, @LineNo, @ProviderItemId, @ProviderSku, @ProviderName, @MappedProductId,
                   @Quantity, @UnitPriceMinor, @TotalPriceMinor, @CustomerNote, @Now, @ProviderLineId)
                """, new
                {
                    Id = itemId, TenantId = tenantId, OrderId = orderId, LineNo = ++lineNo,
                    item.ProviderItemId, item.ProviderSku, item.ProviderName, MappedProductId = mappedProductId,
                    item.Quantity, item.UnitPriceMinor, item.TotalPriceMinor, item.CustomerNote, Now = now,
                    item.ProviderLineId,
                }, tx, cancellationToken: ct));

            // Modifiers store provider ids and names only; no modifier mapping is resolved at
            // insert time.
            foreach (NormalizedOnlineModifier mod in item.Modifiers)
                await conn.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO online_marketplace_order_modifiers
                      (id, tenant_id, order_item_id, provider_modifier_id, provider_name, quantity, unit_price_minor, created_at)
                    VALUES
                      (@Id, @TenantId, @OrderItemId, @ProviderModifierId, @ProviderName, @Quantity, @UnitPriceMinor, @Now)
                    """, new
                    {
                        Id = Ulid.NewUlid(now).ToString(), TenantId = tenantId, OrderItemId = itemId,
                        mod.ProviderModifierId, mod.ProviderName, mod.Quantity, mod.UnitPriceMinor, Now = now,
                    }, tx, cancellationToken: ct));
        }

        // True marks a newly written order. The caller still has to commit the transaction for the
        // order to become visible.
        return (orderId, true);
    }

    /// <summary>
    /// Column list shared by the order queries, aliased to OnlineOrderRow property names. Timestamp
    /// columns go through the dialect so that they read back as text.
    /// </summary>
    private string OrderColumns() => $"""
        id AS "Id", tenant_id AS "TenantId", branch_id AS "BranchId", connection_id AS "ConnectionId",
        provider_code AS "ProviderCode", provider_store_id AS "ProviderStoreId", provider_order_id AS "ProviderOrderId",
        provider_display_order_id AS "ProviderDisplayOrderId", order_type AS "OrderType", customer_name AS "CustomerName",
        customer_phone_masked AS "CustomerPhoneMasked", customer_note AS "CustomerNote", restaurant_note AS "RestaurantNote",
        delivery_address AS "DeliveryAddress", delivery_lat AS "DeliveryLat", delivery_lng AS "DeliveryLng",
        delivery_region AS "DeliveryRegion", subtotal_minor AS "SubtotalMinor", discount_minor AS "DiscountMinor",
        delivery_fee_minor AS "DeliveryFeeMinor", service_fee_minor AS "ServiceFeeMinor", tip_minor AS "TipMinor",
        total_minor AS "TotalMinor", currency AS "Currency", payment_status AS "PaymentStatus",
        payment_method_raw AS "PaymentMethodRaw", payment_owner AS "PaymentOwner", delivery_owner AS "DeliveryOwner",
        normalized_status AS "NormalizedStatus", provider_status_raw AS "ProviderStatusRaw",
        has_unmapped_items AS "HasUnmappedItems", check_id AS "CheckId", sale_id AS "SaleId",
        {_dialect.TimestampAsText("received_at")} AS "ReceivedAt", row_version AS "RowVersion",
        platform_total_status AS "PlatformTotalStatus", platform_total_warning AS "PlatformTotalWarning",
        is_test AS "IsTest", items_change_status AS "ItemsChangeStatus", items_change_note AS "ItemsChangeNote", {_dialect.TimestampAsText("items_change_at")} AS "ItemsChangeAt",
        hub_brand_id AS "HubBrandId", brand_name AS "BrandName", reject_reason AS "RejectReason",
        {_dialect.TimestampAsText("scheduled_at")} AS "ScheduledAt", delivery_instructions AS "DeliveryInstructions", provider_short_code AS "ProviderShortCode"
        """;

    /// <summary>
    /// Looks up an order by local id within the tenant and returns null when there is none.
    /// </summary>
    public async Task<OnlineOrderRow?> GetOrderAsync(string tenantId, string id, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        return await conn.QuerySingleOrDefaultAsync<OnlineOrderRow>(new CommandDefinition(
            $"SELECT {OrderColumns()} FROM online_marketplace_orders WHERE tenant_id=@TenantId AND id=@Id",
            new { TenantId = tenantId, Id = id }, cancellationToken: ct));
    }

    /// <summary>
    /// Looks up an order by provider identity, the same key InsertOrderAsync uses to detect
    /// duplicates.
    /// </summary>
    public async Task<OnlineOrderRow?> GetOrderByProviderAsync(string tenantId, string providerCode, string providerOrderId, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        return await conn.QuerySingleOrDefaultAsync<OnlineOrderRow>(new CommandDefinition(
            $"SELECT {OrderColumns()} FROM online_marketplace_orders WHERE tenant_id=@TenantId AND provider_code=@ProviderCode AND provider_order_id=@ProviderOrderId",
            new { TenantId = tenantId, ProviderCode = providerCode, ProviderOrderId = providerOrderId }, cancellationToken: ct));
    }

    /// <summary>
    /// Lists the branch's orders that are not in one of the four listed end statuses, newest first.
    /// DELIVERY_FAILED is not in that list, so such orders still appear here.
    /// </summary>
    public async Task<IReadOnlyList<OnlineOrderRow>> ListActiveOrdersAsync(string tenantId, string branchId, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // Sorting by received_at DESC puts the newest order first.
        return await conn.QueryListSafeAsync<OnlineOrderRow>(new CommandDefinition($"""
            SELECT {OrderColumns()} FROM online_marketplace_orders
             WHERE tenant_id=@TenantId AND branch_id=@BranchId
               AND normalized_status NOT IN ('DELIVERED','REJECTED','CANCELLED','COMPLETED')
             ORDER BY received_at DESC
            """, new { TenantId = tenantId, BranchId = branchId }, cancellationToken: ct));
    }

    /// <summary>Sipariş geçmişi sorgusu — tarih aralığı + kanal + durum + arama, sayfalı.</summary>
    public async Task<(IReadOnlyList<OnlineOrderRow> Rows, bool HasMore)> ListOrderHistoryAsync(
        string tenantId, string branchId, string fromIso, string toIso,
        string? providerCode, IReadOnlyList<string>? statuses, string? search, int limit, int offset, CancellationToken ct,
        string? brandId = null)
    {
        // Filters are gathered as SQL fragments and joined with AND. The received_at range
        // includes From and excludes To, so consecutive ranges that share a boundary do not
        // overlap.
        var clauses = new List<string>
        {
            "tenant_id=@TenantId", "branch_id=@BranchId",
            "received_at >= " + _dialect.TimestampFromText("@From"), "received_at < " + _dialect.TimestampFromText("@To"),
        };
        // A blank provider code leaves out the provider filter.
        if (!string.IsNullOrWhiteSpace(providerCode)) clauses.Add("provider_code=@ProviderCode");
        // Hub markası filtresi — "primary" = kendi (ana) siparişleri (hub_brand_id NULL).
        if (brandId == "primary") clauses.Add("hub_brand_id IS NULL");
        else if (!string.IsNullOrWhiteSpace(brandId)) clauses.Add("hub_brand_id=@BrandId");
        // An empty status list adds no filter, so all statuses are returned; an empty array is
        // still bound below so that the parameter exists.
        if (statuses is { Count: > 0 }) clauses.Add("normalized_status IN @Statuses");
        // Stays null when there is no search, and then no LIKE clause refers to it.
        string? like = null;
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term is trimmed, lower-cased and stripped of LIKE wildcard characters before
            // being wrapped in %. For example, " 50%_Off " becomes "%50off%". Matching is a
            // case-insensitive substring test on the display id, provider order id or customer
            // name.
            like = "%" + search.Trim().ToLowerInvariant().Replace("%", "").Replace("_", "") + "%";
            clauses.Add("(LOWER(COALESCE(provider_display_order_id,'')) LIKE @Like OR LOWER(provider_order_id) LIKE @Like OR LOWER(COALESCE(customer_name,'')) LIKE @Like)");
        }

        using IDbConnection conn = Open();
        // id DESC breaks ties between equal received_at values, which keeps the paging order
        // stable from one offset to the next.
        var row = await conn.QueryListSafeAsync<OnlineOrderRow>(new CommandDefinition($"""
            SELECT {OrderColumns()} FROM online_marketplace_orders
             WHERE {string.Join(" AND ", clauses)}
             ORDER BY received_at DESC, id DESC
             LIMIT @Take OFFSET @Skip
            """, new
        {
            TenantId = tenantId, BranchId = branchId, From = fromIso, To = toIso,
            ProviderCode = providerCode, Statuses = statuses ?? Array.Empty<string>(), Like = like,
            Take = limit + 1, Skip = offset, BrandId = brandId,
        }, cancellationToken: ct));
        // One extra row is requested to detect more pages. With limit 20, a result of 21 rows
        // returns the first 20 and HasMore = true; a result of 20 or fewer returns everything and
        // HasMore = false.
        return row.Count > limit ? (row.Take(limit).ToList(), true) : (row, false);
    }

    /// <summary>
    /// Returns an order's items in line-number order, filtered by tenant as well as by order id.
    /// Modifiers are not loaded here.
    /// </summary>
    public async Task<IReadOnlyList<OnlineOrderItemRow>> ListOrderItemsAsync(string tenantId, string orderId, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        return await conn.QueryListSafeAsync<OnlineOrderItemRow>(new CommandDefinition("""
            SELECT id AS "Id", order_id AS "OrderId", line_no AS "LineNo", provider_item_id AS "ProviderItemId",
                   provider_sku AS "ProviderSku", provider_name AS "ProviderName", mapped_product_id AS "MappedProductId",
                   quantity AS "Quantity", unit_price_minor AS "UnitPriceMinor", total_price_minor AS "TotalPriceMinor",
                   customer_note AS "CustomerNote", provider_line_id AS "ProviderLineId"
              FROM online_marketplace_order_items WHERE tenant_id=@TenantId AND order_id=@OrderId ORDER BY line_no
            """, new { TenantId = tenantId, OrderId = orderId }, cancellationToken: ct));
    }

    /// <summary>
    /// Writes a new normalized status on the caller's transaction, stamps the matching milestone
    /// column, and bumps row_version. No transition rules are checked here.
    /// </summary>
    public async Task<bool> UpdateStatusAsync(IDbConnection conn, IDbTransaction tx, string tenantId,
        string orderId, string status, DateTimeOffset now, CancellationToken ct)
    {
        // Both READY and READY_FOR_PICKUP stamp ready_at. Any status not listed, such as RECEIVED
        // or COMPLETED, changes only normalized_status and updated_at.
        string? timeColumn = status switch
        {
            "ACCEPTED" => "accepted_at",
            "PREPARING" => "preparing_at",
            "READY" or "READY_FOR_PICKUP" => "ready_at",
            "PICKED_UP" => "picked_up_at",
            "DELIVERED" => "delivered_at",
            "CANCELLED" => "cancelled_at",
            "REJECTED" => "rejected_at",
            _ => null,
        };
        // The column name comes only from the fixed switch above and is never taken from input, so
        // interpolating it into the SQL adds only a known column.
        string set = timeColumn == null ? "" : $", {timeColumn}=@Now";
        // Each call overwrites the milestone column, so setting the same status again moves its
        // timestamp to the new now.
        int n = await conn.ExecuteAsync(new CommandDefinition(
            $"UPDATE online_marketplace_orders SET normalized_status=@Status{set}, updated_at=@Now, row_version=row_version+1 WHERE tenant_id=@TenantId AND id=@OrderId",
            new { TenantId = tenantId, OrderId = orderId, Status = status, Now = now }, tx, cancellationToken: ct));
        // False when no order with this id exists in the tenant.
        return n > 0;
    }

    /// <summary>
    /// Stores the rejection reason cut to its first 200 characters; a null reason clears the
    /// column.
    /// </summary>
    public Task SetRejectReasonAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string orderId, string? reason, DateTimeOffset now, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            "UPDATE online_marketplace_orders SET reject_reason=@Reason, updated_at=@Now, row_version=row_version+1 WHERE tenant_id=@TenantId AND id=@OrderId",
            new { TenantId = tenantId, OrderId = orderId, Reason = (reason != null && reason.Length > 200 ? reason[..200] : reason), Now = now }, tx, cancellationToken: ct));

    /// <summary>
    /// Inbox claim lease. A row claimed at time t stays owned until t + 120 s, when ClaimInboxAsync
    /// may hand it to another worker.
    /// </summary>
    internal static readonly TimeSpan InboxClaimLease = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Links the order to its check and sale on the caller's transaction. COALESCE keeps a stored
    /// value when the argument is null, so a check id can be written first and the sale id later
    /// without one erasing the other.
    /// </summary>
    public async Task SetBridgeLinksAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string orderId, string? checkId, string? saleId, DateTimeOffset now, CancellationToken ct)
        => await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE online_marketplace_orders
               SET check_id=COALESCE(@CheckId, check_id), sale_id=COALESCE(@SaleId, sale_id), updated_at=@Now, row_version=row_version+1
             WHERE tenant_id=@TenantId AND id=@OrderId
            """, new { TenantId = tenantId, OrderId = orderId, CheckId = checkId, SaleId = saleId, Now = now },
            tx, cancellationToken: ct));

    // ------------------------------------------------------------- outbox / inbox / audit

    public async Task<string?> EnqueueInboxAsync(string tenantId, string branchId, string providerCode, string providerEventId,
        string? providerOrderId, string payloadJson, CancellationToken ct, string? hubBrandId = null)
    {
        // One instant serves for both the ULID and created_at.
        DateTimeOffset now = _clock.GetUtcNow();
        string id = Ulid.NewUlid(now).ToString();
        using IDbConnection conn = Open();
        // ON CONFLICT DO NOTHING makes a duplicate provider event a no-op under whatever unique
        // constraint the table declares, so the same webhook delivered twice creates one inbox
        // row.
        int rows = await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO online_marketplace_inbox
              (id, tenant_id, branch_id, provider_code, provider_event_id, provider_order_id, payload_json, status, created_at, hub_brand_id)
            VALUES
              (@Id, @TenantId, @BranchId, @ProviderCode, @ProviderEventId, @ProviderOrderId, @PayloadJson, 'Pending', @Now, @HubBrandId)
            ON CONFLICT DO NOTHING
            """, new { Id = id, TenantId = tenantId, BranchId = branchId, ProviderCode = providerCode, ProviderEventId = providerEventId,
            ProviderOrderId = providerOrderId, PayloadJson = payloadJson, Now = now, HubBrandId = hubBrandId },
            cancellationToken: ct));
        // Returns the new row id, or null when the insert was skipped as a duplicate; the id is
        // only valid when rows is 1.
        return rows > 0 ? id : null;
    }

    /// <summary>
    /// Lists candidate ids oldest first. Listing does not claim anything, so ClaimInboxAsync may
    /// still return null for an id here.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetPendingInboxIdsAsync(CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // Processing da dönmeli — lease'i dolmuş satırlar ClaimInboxAsync'te yeniden alınır; aksi halde süreç
        // çökerse kurtarılamadan kalıyordu.
        return (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT id FROM online_marketplace_inbox WHERE status IN ('Pending','Processing','Failed') ORDER BY created_at",
            cancellationToken: ct))).ToList();
    }

    /// <summary>Claims an inbox row (CAS). Returns null if another worker (or cycle) already owns it.</summary>
    public async Task<OnlineInboxItem?> ClaimInboxAsync(string id, CancellationToken ct)
    {
        // The same now is used both to test for an expired lease and to compute the new one.
        DateTimeOffset now = _clock.GetUtcNow();
        using IDbConnection conn = Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // A Processing row qualifies only when its lease is unset or has reached now; Pending
            // and Failed rows qualify at once. A DeadLetter or Processed row is never returned.
            OnlineInboxItem? row = await conn.QuerySingleOrDefaultAsync<OnlineInboxItem>(new CommandDefinition("""
                SELECT id AS "Id", tenant_id AS "TenantId", branch_id AS "BranchId", provider_code AS "ProviderCode",
                       provider_event_id AS "ProviderEventId", provider_order_id AS "ProviderOrderId",
                       payload_json AS "PayloadJson", status AS "Status", attempt_count AS "AttemptCount", max_attempts AS "MaxAttempts",
                       hub_brand_id AS "HubBrandId"
                  FROM online_marketplace_inbox
                 WHERE id=@Id
                   AND (status IN ('Pending','Failed')
                        OR (status='Processing' AND (next_attempt_at IS NULL OR next_attempt_at <= @Now)))
                """, new { Id = id, Now = now }, tx, cancellationToken: ct));
            // Not claimable: the empty read is committed and null is returned, telling the caller
            // to skip this id.
            if (row == null) { tx.Commit(); return null; }
            // Claiming sets Processing, counts the attempt and writes the lease end. With now = t
            // this stores t + 120 s.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE online_marketplace_inbox SET status='Processing', attempt_count=attempt_count+1, next_attempt_at=@LeaseUntil WHERE id=@Id",
                new { Id = id, LeaseUntil = now + InboxClaimLease }, tx, cancellationToken: ct));
            // Keeps the returned object's attempt count equal to the value just written, so the
            // caller can compare it with MaxAttempts.
            row.AttemptCount++;
            tx.Commit();
            return row;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Final success state. processed_at is set, and the Processed status takes the row out of both
    /// the pending list and the claim query.
    /// </summary>
    public async Task MarkInboxProcessedAsync(string id, CancellationToken ct)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        using IDbConnection conn = Open();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE online_marketplace_inbox SET status='Processed', processed_at=@Now WHERE id=@Id",
            new { Id = id, Now = now }, cancellationToken: ct));
    }

    /// <summary>
    /// Records a failure. Failed rows remain candidates for another claim, while DeadLetter rows
    /// leave the retry set. The error text is limited to 1000 characters.
    /// </summary>
    public async Task MarkInboxFailedAsync(string id, string error, bool deadLetter, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // next_attempt_at is not reset here, and a Failed row can be claimed again without waiting
        // for it.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE online_marketplace_inbox SET status=@Status, last_error=@Error WHERE id=@Id",
            new { Id = id, Status = deadLetter ? "DeadLetter" : "Failed", Error = Truncate(error) }, cancellationToken: ct));
    }

    /// <summary>
    /// Queues a provider command on the caller's transaction, so the command commits or rolls back
    /// together with the order change that caused it.
    /// </summary>
    public async Task EnqueueOutboxAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string branchId, string orderId,
        string providerCode, string command, string payloadJson, string? idempotencyKey, DateTimeOffset now, CancellationToken ct,
        string? hubBrandId = null)
    {
        // ON CONFLICT DO NOTHING makes a repeated command with the same idempotency key, or
        // another unique value, a silent no-op, provided the table declares such a constraint.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO online_marketplace_outbox
              (id, tenant_id, branch_id, order_id, provider_code, command, payload_json, status, idempotency_key, created_at, hub_brand_id)
            VALUES
              (@Id, @TenantId, @BranchId, @OrderId, @ProviderCode, @Command, @PayloadJson, 'Pending', @Key, @Now, @HubBrandId)
            ON CONFLICT DO NOTHING
            """, new { Id = Ulid.NewUlid(now).ToString(), TenantId = tenantId, BranchId = branchId, OrderId = orderId,
            ProviderCode = providerCode, Command = command, PayloadJson = payloadJson, Key = idempotencyKey, Now = now, HubBrandId = hubBrandId },
            tx, cancellationToken: ct));
        // When the dialect supplies a notify statement, it runs on the same transaction right
        // after the insert, with a payload built for this tenant and branch. Without one, nothing
        // is signalled here.
        if (_dialect.NotifySql != null)
            await conn.ExecuteAsync(new CommandDefinition(
                _dialect.NotifySql, new { Channel = "drabeno_online_outbox", Payload = OnlinePgNotificationListener.PayloadFor(tenantId, branchId) },
                tx, cancellationToken: ct));
    }

    /// <summary>Mağaza aç/kapat niyeti yeniden yazılacağı için, halen gönderilmeyi bekleyen ESKİ aç/kapat komutu
    /// artık anlamsız ve tersine dönmüş olabilir — kapat basılıyken daha önce kuyrukta kalmış bir "aç" sonradan
    /// gönderilip mağazayı yeniden açıyordu. Yalnız Pending/Failed olanlar geçersiz sayılır; `Sending` olanlara
    /// dokunulmaz.</summary>
    public async Task<int> SupersedePendingStoreCommandsAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string? branchId, string providerCode, CancellationToken ct, string? hubBrandId = null)
        => await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE online_marketplace_outbox SET status='Superseded', last_error='SUPERSEDED: daha yeni aç/kapa komutu'
             WHERE tenant_id=@TenantId AND provider_code=@ProviderCode AND status IN ('Pending','Failed')
               AND command IN ('STORE_PAUSE','STORE_OPEN')
               AND COALESCE(branch_id, '') = COALESCE(@BranchId, '')
               AND COALESCE(hub_brand_id, '') = COALESCE(@HubBrandId, '')
            """, new { TenantId = tenantId, BranchId = branchId, ProviderCode = providerCode, HubBrandId = hubBrandId }, tx, cancellationToken: ct));

    /// <summary>En eskiden en yeniye sıralı bekleyen giden komut id'leri. newOnly=true ise yalnız Pending.</summary>
    public async Task<IReadOnlyList<string>> GetPendingOutboxIdsAsync(CancellationToken ct, bool newOnly = false)
    {
        using IDbConnection conn = Open();
        // Sending: çökmüş bir worker göndermiş ama finalize edememiş olabilir. next_attempt_at, ClaimOutboxAsync'in
        // yazdığı teslim lease'idir; dolduysa satır yeniden alınır.
        string statuses = newOnly ? "('Pending')" : "('Pending','Sending','Failed')";
        // The status list is one of two fixed literals, so the interpolation never carries caller
        // text.
        return (await conn.QueryAsync<string>(new CommandDefinition(
            $"SELECT id FROM online_marketplace_outbox WHERE status IN {statuses} ORDER BY created_at",
            cancellationToken: ct))).ToList();
    }

    /// <summary>Giden kuyruğu işleyen worker'ı hemen uyandırır; sinyal yoksa hiçbir şey yapmaz.</summary>
    public void WakeOutbox() => _signal?.WakeOutbox();

    /// <summary>
    /// Claims one outbox row for sending. The status check in C# rejects final states, and the
    /// conditional UPDATE then acts as the compare-and-set that decides ownership.
    /// </summary>
    public async Task<OnlineOutboxItem?> ClaimOutboxAsync(string id, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // The read happens inside the serializable transaction, so the status seen here and
            // the update below work on a consistent state.
            OnlineOutboxItem? row = await conn.QuerySingleOrDefaultAsync<OnlineOutboxItem>(new CommandDefinition("""
                SELECT id AS "Id", tenant_id AS "TenantId", branch_id AS "BranchId", order_id AS "OrderId",
                       provider_code AS "ProviderCode", command AS "Command", payload_json AS "PayloadJson",
                       status AS "Status", attempt_count AS "AttemptCount", max_attempts AS "MaxAttempts",
                       hub_brand_id AS "HubBrandId"
                  FROM online_marketplace_outbox WHERE id=@Id
                """, new { Id = id }, tx, cancellationToken: ct));
            // Sent, DeadLetter, Superseded or a missing row returns null without writing anything.
            if (row == null || (row.Status != "Pending" && row.Status != "Failed" && row.Status != "Processing" && row.Status != "Sending"))
            {
                tx.Commit();
                return null;
            }
            // Read only after the status check, because rows that are rejected early need no
            // timestamp.
            DateTimeOffset now = _clock.GetUtcNow();
            // CAS: Sending durumundaki satır yalnız önceki teslim lease'i dolmuşsa yeniden alınır; aksi halde aynı
            // komut iki kez gönderilebilirdi.
            int updated = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE online_marketplace_outbox SET status='Sending', attempt_count=attempt_count+1, next_attempt_at=@LeaseUntil WHERE id=@Id AND (status IN ('Pending','Failed','Processing') OR (status='Sending' AND (next_attempt_at IS NULL OR next_attempt_at < @Now)))",
                new { Id = id, Now = now, LeaseUntil = now + OutboxSendLease }, tx, cancellationToken: ct));
            // Zero rows updated means another worker holds a Sending lease that has not expired,
            // so this worker backs off with null.
            if (updated == 0)
            {
                tx.Commit();
                return null;
            }
            // Matches the in-memory attempt count to the incremented column, so the caller's
            // MaxAttempts check uses the new value.
            row.AttemptCount++;
            tx.Commit();
            return row;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Final success state. sent_at is recorded, and the Sent status takes the row out of both the
    /// pending list and the claim query.
    /// </summary>
    public async Task MarkOutboxSentAsync(string id, CancellationToken ct)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        using IDbConnection conn = Open();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE online_marketplace_outbox SET status='Sent', sent_at=@Now WHERE id=@Id",
            new { Id = id, Now = now }, cancellationToken: ct));
    }

    /// <summary>
    /// Same failure handling as the inbox: Failed rows can be retried, DeadLetter rows stop, and
    /// the error is limited to 1000 characters.
    /// </summary>
    public async Task MarkOutboxFailedAsync(string id, string error, bool deadLetter, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE online_marketplace_outbox SET status=@Status, last_error=@Error WHERE id=@Id",
            new { Id = id, Status = deadLetter ? "DeadLetter" : "Failed", Error = Truncate(error) }, cancellationToken: ct));
    }

    /// <summary>
    /// Appends a provider event on the caller's transaction, with an expiry 30 days after now.
    /// </summary>
    public async Task AppendEventAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string branchId, string providerCode,
        string? providerOrderId, string eventType, string? eventId, string direction, string? payloadJson,
        DateTimeOffset now, CancellationToken ct)
    {
        // ON CONFLICT DO NOTHING lets the same event be logged again without raising an error or
        // rolling back the caller's transaction.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO online_marketplace_events
              (id, tenant_id, branch_id, provider_code, provider_order_id, event_type, event_id, direction, payload_json, received_at, expires_at)
            VALUES
              (@Id, @TenantId, @BranchId, @ProviderCode, @ProviderOrderId, @EventType, @EventId, @Direction, @PayloadJson, @Now, @Expires)
            ON CONFLICT DO NOTHING
            """, new
        {
            Id = Ulid.NewUlid(now).ToString(), TenantId = tenantId, BranchId = branchId, ProviderCode = providerCode,
            ProviderOrderId = providerOrderId, EventType = eventType, EventId = eventId, Direction = direction,
            PayloadJson = payloadJson, Now = now, Expires = now.AddDays(30),
        }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Appends an audit row on the caller's transaction. Unlike the event log there is no conflict
    /// clause, so every call adds a row.
    /// </summary>
    public async Task AppendAuditAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string branchId, string? orderId,
        string providerCode, string action, string? oldValue, string? newValue, string? source, string? userId, string? terminalId,
        DateTimeOffset now, CancellationToken ct)
    {
        // Each audit row gets a fresh ULID seeded with now, so rows sort by time through their
        // ids.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO online_marketplace_audit_logs
              (id, tenant_id, branch_id, order_id, provider_code, action, old_value, new_value, source, user_id, terminal_id, created_at)
            VALUES
              (@Id, @TenantId, @BranchId, @OrderId, @ProviderCode, @Action, @OldValue, @NewValue, @Source, @UserId, @TerminalId, @Now)
            """, new
        {
            Id = Ulid.NewUlid(now).ToString(), TenantId = tenantId, BranchId = branchId, OrderId = orderId,
            ProviderCode = providerCode, Action = action, OldValue = oldValue, NewValue = newValue, Source = source,
            UserId = userId, TerminalId = terminalId, Now = now,
        }, tx, cancellationToken: ct));
    }

    // ------------------------------------------------------------- reports

    /// <summary>
    /// The caller's ISO text as a UTC instant: bound as a DateTimeOffset it reaches SQLite in the text its
    /// driver stored received_at and completed_at with ("2026-12-14 14:13:05+00:00"), and PostgreSQL as timestamptz.
    /// </summary>
    private static DateTimeOffset Instant(string iso) =>
        DateTimeOffset.Parse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    /// <summary>
    /// Per-provider counts and gross totals for orders received in the range. Gross sums the linked
    /// sales' grand_total, and orders without a sale add 0 through COALESCE.
    /// </summary>
    public async Task<IReadOnlyList<OnlineProviderSummaryRow>> GetProviderSummaryAsync(string tenantId, string branchId, string fromIso, string toIso, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // LEFT JOIN keeps orders that have no sale in OrderCount and in the status counts.
        return await conn.QueryListSafeAsync<OnlineProviderSummaryRow>(new CommandDefinition($"""
            SELECT o.provider_code AS "ProviderCode",
                   COUNT(*) AS "OrderCount",
                   SUM(CASE WHEN o.normalized_status='REJECTED' THEN 1 ELSE 0 END) AS "RejectedCount",
                   SUM(CASE WHEN o.normalized_status='CANCELLED' THEN 1 ELSE 0 END) AS "CancelledCount",
                   SUM(CASE WHEN o.normalized_status='DELIVERED' THEN 1 ELSE 0 END) AS "DeliveredCount",
                   {_dialect.AsLong("COALESCE(SUM(s.grand_total),0)")} AS "GrossMinor"
              FROM online_marketplace_orders o
              LEFT JOIN sales s ON s.id = o.sale_id
             WHERE o.tenant_id=@TenantId AND o.branch_id=@BranchId
               AND o.received_at >= {_dialect.TimestampFromText("@From")} AND o.received_at < {_dialect.TimestampFromText("@To")}
             GROUP BY o.provider_code
             ORDER BY o.provider_code
            """, new { TenantId = tenantId, BranchId = branchId, From = Instant(fromIso), To = Instant(toIso) }, cancellationToken: ct));
    }

    /// <summary>
    /// Report of sale lines booked on online placeholder products, grouped by provider, provider
    /// item, name and VAT rate. It shows whether a mapping exists for each group by now.
    /// </summary>
    public async Task<IReadOnlyList<OnlineUnmappedSaleRow>> GetUnmappedSalesAsync(string tenantId, string branchId, string fromIso, string toIso, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // ORDER BY 7 is the seventh output column, TotalMinor, so the groups with the most revenue
        // come first. MAX picks one mapped product per group, and both mapped columns are NULL
        // when no mapping exists.
        return await conn.QueryListSafeAsync<OnlineUnmappedSaleRow>(new CommandDefinition($"""
            SELECT {_dialect.Coalesce}(o.provider_code, '') AS "ProviderCode", {_dialect.Coalesce}(sl.external_item_ref, '') AS "ProviderItemId",
                   sl.product_name AS "Name", {_dialect.AsLong("sl.vat_rate_bp")} AS "VatRateBp",
                   {_dialect.AsLong("COUNT(*)")} AS "LineCount",
                   {_dialect.AsLong("COALESCE(SUM(sl.quantity),0)")} AS "QuantityScaled",
                   {_dialect.AsLong("COALESCE(SUM(sl.line_total),0)")} AS "TotalMinor",
                   {_dialect.AsLong("COALESCE(SUM(sl.vat_amount),0)")} AS "VatMinor",
                   {_dialect.AsLong("COALESCE(SUM(CASE WHEN sl.online_stock_product_id IS NOT NULL THEN 1 ELSE 0 END),0)")} AS "StockCorrectedLines",
                   MAX(m.product_id) AS "MappedProductId", MAX(mp.name) AS "MappedProductName"
              FROM sale_lines sl
              JOIN sales s ON s.id = sl.sale_id
              JOIN products ph ON ph.id = sl.product_id AND ph.is_online_placeholder = 1
              LEFT JOIN online_marketplace_orders o ON o.sale_id = s.id
              LEFT JOIN online_marketplace_product_mappings m
                     ON m.tenant_id = s.tenant_id AND m.provider_code = o.provider_code AND m.provider_item_id = sl.external_item_ref
              LEFT JOIN products mp ON mp.id = m.product_id
             WHERE s.tenant_id=@TenantId AND s.branch_id=@BranchId AND s.status IN ('Completed','PartiallyRefunded')
               AND s.completed_at >= {_dialect.TimestampFromText("@From")} AND s.completed_at < {_dialect.TimestampFromText("@To")}
             GROUP BY o.provider_code, sl.external_item_ref, sl.product_name, sl.vat_rate_bp
             ORDER BY 7 DESC
            """, new { TenantId = tenantId, BranchId = branchId, From = Instant(fromIso), To = Instant(toIso) }, cancellationToken: ct));
    }

    /// <summary>
    /// Per-provider sales figures and the commission inputs. The commission itself is left to the
    /// caller to combine: SnapshotCommissionMinor plus UnsnapshottedGrossMinor × CommissionRateBp /
    /// 10000.
    /// </summary>
    public async Task<IReadOnlyList<OnlineSalesPlatformRow>> GetSalesPlatformSummaryAsync(string tenantId, string branchId, string fromIso, string toIso, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // NULLIF turns a zero connection rate into NULL, so the aggregator rate is used next and 0
        // last. For example, a connection rate of 0 with an aggregator rate of 1200 gives 1200.
        // Only orders that have a sale add to the snapshot sum.
        return await conn.QueryListSafeAsync<OnlineSalesPlatformRow>(new CommandDefinition($"""
            SELECT o.provider_code AS "ProviderCode",
                   COUNT(*) AS "OrderCount",
                   SUM(CASE WHEN o.normalized_status='DELIVERED' THEN 1 ELSE 0 END) AS "DeliveredCount",
                   SUM(CASE WHEN o.normalized_status='REJECTED' THEN 1 ELSE 0 END) AS "RejectedCount",
                   SUM(CASE WHEN o.normalized_status='CANCELLED' THEN 1 ELSE 0 END) AS "CancelledCount",
                   {_dialect.AsLong("COALESCE(SUM(s.grand_total),0)")} AS "GrossMinor",
                   -- Oran: platform bağlantısı (0481) > eski aggregator ayarı. Komisyon: sipariş anlık görüntüsü; olmayan
                   -- (eski / oran girilmeden gelmiş) satışlar için ciro × oran.
                   {_dialect.AsLong("COALESCE(MAX(NULLIF(c.commission_rate_bp, 0)), MAX(ap.commission_rate_bp), 0)")} AS "CommissionRateBp",
                   {_dialect.AsLong("COALESCE(SUM(CASE WHEN s.id IS NOT NULL THEN o.commission_minor END),0)")} AS "SnapshotCommissionMinor",
                   {_dialect.AsLong("COALESCE(SUM(CASE WHEN o.commission_minor IS NULL THEN s.grand_total ELSE 0 END),0)")} AS "UnsnapshottedGrossMinor"
              FROM online_marketplace_orders o
              LEFT JOIN sales s ON s.id = o.sale_id
              LEFT JOIN online_marketplace_connections c
                     ON c.branch_id = o.branch_id AND c.provider_code = o.provider_code AND c.deleted_at IS NULL
              LEFT JOIN aggregator_providers ap
                     ON ap.branch_id = o.branch_id AND ap.provider_code = o.provider_code AND ap.deleted_at IS NULL
             WHERE o.tenant_id=@TenantId AND o.branch_id=@BranchId
               AND o.received_at >= {_dialect.TimestampFromText("@From")} AND o.received_at < {_dialect.TimestampFromText("@To")}
             GROUP BY o.provider_code
             ORDER BY o.provider_code
            """, new { TenantId = tenantId, BranchId = branchId, From = Instant(fromIso), To = Instant(toIso) }, cancellationToken: ct));
    }

    /// <summary>
    /// Groups orders received in the range by payment status, with a null status counted as
    /// UNKNOWN. Grouping and ordering use the same COALESCE expression, so the output has one
    /// UNKNOWN row.
    /// </summary>
    public async Task<IReadOnlyList<OnlinePaymentOwnershipRow>> GetPaymentOwnershipBreakdownAsync(string tenantId, string branchId, string fromIso, string toIso, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        return await conn.QueryListSafeAsync<OnlinePaymentOwnershipRow>(new CommandDefinition($"""
            SELECT COALESCE(o.payment_status,'UNKNOWN') AS "PaymentStatus",
                   COUNT(*) AS "OrderCount",
                   {_dialect.AsLong("COALESCE(SUM(s.grand_total),0)")} AS "GrossMinor"
              FROM online_marketplace_orders o
              LEFT JOIN sales s ON s.id = o.sale_id
             WHERE o.tenant_id=@TenantId AND o.branch_id=@BranchId
               AND o.received_at >= {_dialect.TimestampFromText("@From")} AND o.received_at < {_dialect.TimestampFromText("@To")}
             GROUP BY COALESCE(o.payment_status,'UNKNOWN')
             ORDER BY COALESCE(o.payment_status,'UNKNOWN')
            """, new { TenantId = tenantId, BranchId = branchId, From = Instant(fromIso), To = Instant(toIso) }, cancellationToken: ct));
    }

    /// <summary>
    /// Per-provider settlement totals for settlements whose period starts in the range. Here the
    /// raw fromIso and toIso text is bound directly, without parsing.
    /// </summary>
    public async Task<IReadOnlyList<OnlineSettlementRollupRow>> GetSettlementRollupAsync(string tenantId, string branchId, string fromIso, string toIso, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // Each sum defaults to 0 through COALESCE, so a provider whose values are all NULL still
        // reports zeros.
        return await conn.QueryListSafeAsync<OnlineSettlementRollupRow>(new CommandDefinition($"""
            SELECT provider_code AS "ProviderCode",
                   COUNT(*) AS "SettlementCount",
                   {_dialect.AsLong("COALESCE(SUM(gross_minor),0)")} AS "SettledGrossMinor",
                   {_dialect.AsLong("COALESCE(SUM(commission_minor),0)")} AS "SettledCommissionMinor",
                   {_dialect.AsLong("COALESCE(SUM(expected_net_minor),0)")} AS "SettledNetMinor"
              FROM online_marketplace_settlements
             WHERE tenant_id=@TenantId AND branch_id=@BranchId
               AND period_start >= {_dialect.TimestampFromText("@From")} AND period_start < {_dialect.TimestampFromText("@To")}
             GROUP BY provider_code
             ORDER BY provider_code
            """, new { TenantId = tenantId, BranchId = branchId, From = fromIso, To = toIso }, cancellationToken: ct));
    }

    /// <summary>
    /// Writes a settlement header and its lines in one serializable transaction and returns the new
    /// settlement id.
    /// </summary>
    public async Task<string> CreateSettlementAsync(string tenantId, string branchId, string providerCode,
        string periodStart, string periodEnd, string source, IReadOnlyList<SettlementLineInput> lines, CancellationToken ct)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        string id = Ulid.NewUlid(now).ToString();
        // Header totals are the sums over the input lines. An empty list gives zeros and a header
        // with no lines, and LINQ's long Sum throws OverflowException if a total exceeds the range
        // of long.
        long totalGross = lines.Sum(l => l.GrossMinor), totalCommission = lines.Sum(l => l.CommissionMinor), totalNet = lines.Sum(l => l.NetMinor);
        using IDbConnection conn = Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // The period start and end strings are stored as given.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO online_marketplace_settlements
                  (id, tenant_id, branch_id, provider_code, period_start, period_end, gross_minor, commission_minor,
                   expected_net_minor, source, created_at, updated_at)
                VALUES (@Id, @TenantId, @BranchId, @Provider, @Start, @End, @Gross, @Commission, @Net, @Source, @Now, @Now)
                """, new { Id = id, TenantId = tenantId, BranchId = branchId, Provider = providerCode, Start = periodStart,
                End = periodEnd, Gross = totalGross, Commission = totalCommission, Net = totalNet, Source = source, Now = now },
                tx, cancellationToken: ct));
            // All lines share the header's now and settlement id, and each gets its own ULID.
            foreach (SettlementLineInput line in lines)
                await conn.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO online_marketplace_settlement_lines
                      (id, tenant_id, settlement_id, provider_order_id, gross_minor, commission_minor, net_minor, note, created_at)
                    VALUES (@Id, @TenantId, @Sid, @Ext, @Gross, @Commission, @Net, @Note, @Now)
                    """, new
                {
                    Id = Ulid.NewUlid(now).ToString(), TenantId = tenantId, Sid = id, Ext = line.ProviderOrderId,
                    Gross = line.GrossMinor, Commission = line.CommissionMinor, Net = line.NetMinor, Note = line.Note, Now = now,
                }, tx, cancellationToken: ct));
            tx.Commit();
            return id;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Lists a branch's settlement headers, newest period first, with the period columns returned
    /// as dialect-formatted text.
    /// </summary>
    public async Task<IReadOnlyList<SettlementHeaderRow>> ListSettlementsAsync(string tenantId, string branchId, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        return await conn.QueryListSafeAsync<SettlementHeaderRow>(new CommandDefinition($"""
            SELECT id AS "Id", provider_code AS "ProviderCode",
                   {_dialect.TimestampAsText("period_start")} AS "PeriodStart",
                   {_dialect.TimestampAsText("period_end")} AS "PeriodEnd",
                   gross_minor AS "GrossMinor", commission_minor AS "CommissionMinor", expected_net_minor AS "ExpectedNetMinor",
                   source AS "Source"
              FROM online_marketplace_settlements WHERE tenant_id=@T AND branch_id=@B ORDER BY period_start DESC
            """, new { T = tenantId, B = branchId }, cancellationToken: ct));
    }

    /// <summary>
    /// Compares one settlement's lines with local orders and sales. Each line becomes OK,
    /// AMOUNT_MISMATCH or MISSING_IN_DRABENO, and orders that have a sale but no settlement line
    /// are added as MISSING_IN_SETTLEMENT.
    /// </summary>
    public async Task<ReconciliationResult> ReconcileAsync(string tenantId, string settlementId, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // The header is read with the tenant filter, so a settlement id from another tenant gives
        // no header.
        var header = await conn.QuerySingleOrDefaultAsync<SettlementPeriodRow>(new CommandDefinition($"""
            SELECT provider_code AS "ProviderCode", {_dialect.TimestampAsText("period_start")} AS "PeriodStart",
                   {_dialect.TimestampAsText("period_end")} AS "PeriodEnd"
              FROM online_marketplace_settlements WHERE id=@Sid AND tenant_id=@T
            """, new { Sid = settlementId, T = tenantId }, cancellationToken: ct));
        // An unknown settlement gives an empty result with all counts at 0, not an error.
        if (header == null) return new ReconciliationResult(0, 0, 0, 0, Array.Empty<ReconLine>());

        // Each line is joined to the order with the same provider order id for this provider, and
        // then to that order's sale.
        var settlementLines = (await conn.QueryAsync<ReconRow>(new CommandDefinition($"""
            SELECT sl.provider_order_id AS "ProviderOrderId", {_dialect.AsLong("sl.gross_minor")} AS "SettlementGross",
                   {_dialect.AsLong("sl.net_minor")} AS "SettlementNet",
                   {_dialect.AsLong("COALESCE(s.grand_total,0)")} AS "SaleGross",
                   (CASE WHEN o.id IS NULL THEN 0 ELSE 1 END) AS "OrderExists"
              FROM online_marketplace_settlement_lines sl
              LEFT JOIN online_marketplace_orders o ON o.tenant_id=@T AND o.provider_code=@P AND o.provider_order_id=sl.provider_order_id
              LEFT JOIN sales s ON s.id = o.sale_id
             WHERE sl.settlement_id=@Sid AND sl.tenant_id=@T
            """, new { Sid = settlementId, T = tenantId, P = header.ProviderCode }, cancellationToken: ct))).ToList();

        // Holds both the settlement-line entries and the missing-in-settlement entries, in that
        // order.
        var result = new List<ReconLine>();
        // These three counts cover the settlement lines; the fourth count in the result is the
        // number of unmatched orders.
        int matched = 0, mismatched = 0, missingInDrabeno = 0;
        foreach (ReconRow line in settlementLines)
        {
            string status;
            // A sale total of zero is reported as missing, the same as no order at all, because
            // the query turns a missing sale into 0 with COALESCE. For example, an order with no
            // linked sale yet, or a sale whose grand_total is 0, becomes MISSING_IN_DRABENO and
            // never AMOUNT_MISMATCH. Only a non-zero sale gross is compared with the settlement
            // gross.
            if (line.OrderExists == 0 || line.SaleGross == 0) { status = "MISSING_IN_DRABENO"; missingInDrabeno++; }
            else if (line.SaleGross != line.SettlementGross) { status = "AMOUNT_MISMATCH"; mismatched++; }
            else { status = "OK"; matched++; }
            // Each line records both grosses so the caller can show the difference. For example, a
            // settlement gross of 5000 against a sale gross of 4800 is listed as AMOUNT_MISMATCH.
            result.Add(new ReconLine(line.ProviderOrderId, line.SettlementGross, line.SaleGross, status));
        }

        // Drabeno online orders in the period not present in the settlement
        var unmatchedOrders = (await conn.QueryAsync<ReconRow>(new CommandDefinition($"""
            SELECT o.provider_order_id AS "ProviderOrderId", 0 AS "SettlementGross", 0 AS "SettlementNet",
                   {_dialect.AsLong("COALESCE(s.grand_total,0)")} AS "SaleGross", 1 AS "OrderExists"
              FROM online_marketplace_orders o JOIN sales s ON s.id=o.sale_id
             WHERE o.tenant_id=@T AND o.provider_code=@P AND o.received_at>={_dialect.TimestampFromText("@Start")} AND o.received_at<{_dialect.TimestampFromText("@End")}
               AND NOT EXISTS (SELECT 1 FROM online_marketplace_settlement_lines sl WHERE sl.settlement_id=@Sid AND sl.tenant_id=@T AND sl.provider_order_id=o.provider_order_id)
            """, new
        {
            T = tenantId, P = header.ProviderCode, Start = header.PeriodStart, End = header.PeriodEnd, Sid = settlementId,
        }, cancellationToken: ct))).ToList();
        // These entries carry a settlement gross of 0 and the sale's gross. Because the query uses
        // an inner join to sales, an order without a sale is never listed here.
        foreach (ReconRow u in unmatchedOrders)
            result.Add(new ReconLine(u.ProviderOrderId, 0, u.SaleGross, "MISSING_IN_SETTLEMENT"));

        // The fourth argument is unmatchedOrders.Count, the number of MISSING_IN_SETTLEMENT
        // entries.
        return new ReconciliationResult(matched, mismatched, missingInDrabeno, unmatchedOrders.Count, result);
    }

    // ------------------------------------------------------------- modifier maps

    public async Task UpsertModifierMapAsync(string tenantId, string providerCode, string providerModifierId, string modifierOptionId, CancellationToken ct)
    {
        // One instant serves for the ULID, created_at and updated_at.
        var now = _clock.GetUtcNow();
        using IDbConnection conn = Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // A modifier mapping is unique per tenant, provider and provider modifier id. A match
            // is repointed; otherwise a row is inserted, under the same serializable
            // read-then-write pattern as product mappings.
            string? existing = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
                "SELECT id FROM online_marketplace_modifier_mappings WHERE tenant_id=@T AND provider_code=@P AND provider_modifier_id=@M",
                new { T = tenantId, P = providerCode, M = providerModifierId }, tx, cancellationToken: ct));
            // Unlike product mappings, the target modifier option is not checked for existence
            // before it is stored.
            if (existing != null)
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE online_marketplace_modifier_mappings SET modifier_option_id=@Opt, updated_at=@Now WHERE id=@Id",
                    new { Id = existing, Opt = modifierOptionId, Now = now }, tx, cancellationToken: ct));
            else
                await conn.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO online_marketplace_modifier_mappings (id, tenant_id, provider_code, provider_modifier_id, modifier_option_id, created_at, updated_at)
                    VALUES (@Id, @T, @P, @M, @Opt, @Now, @Now)
                    """, new { Id = Ulid.NewUlid(now).ToString(), T = tenantId, P = providerCode, M = providerModifierId, Opt = modifierOptionId, Now = now }, tx, cancellationToken: ct));
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Returns modifier mappings as dynamic rows with camel-case aliases, sorted by provider.
    /// </summary>
    public async Task<IReadOnlyList<object>> ListModifierMapAsync(string tenantId, string providerCode, CancellationToken ct)
    {
        using IDbConnection conn = Open();
        // A blank provider code drops the provider filter and lists the mappings for all
        // providers.
        bool byCode = !string.IsNullOrWhiteSpace(providerCode);
        return (await conn.QueryAsync<dynamic>(new CommandDefinition($"""
            SELECT id, provider_code AS "providerCode", provider_modifier_id AS "providerModifierId", modifier_option_id AS "modifierOptionId"
              FROM online_marketplace_modifier_mappings WHERE tenant_id=@T {(byCode ? "AND provider_code=@P" : "")}
             ORDER BY provider_code
            """, new { T = tenantId, P = providerCode }, cancellationToken: ct))).ToList();
    }

    /// <summary>
    /// Gives callers an open connection to pass, with their own transaction, to the methods that
    /// take conn and tx. The caller owns the connection and must dispose it.
    /// </summary>
    public IDbConnection OpenConnection() => Open();

    /// <summary>
    /// Turns null, empty and whitespace-only text into NULL and trims everything else, so "  " is
    /// stored as NULL and " S1 " as "S1".
    /// </summary>
    private static string? NullIfBlank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Limits stored error text to its first 1000 characters.
    /// </summary>
    private static string Truncate(string s) => s.Length > 1000 ? s[..1000] : s;
    // Teslim lease'i: ClaimOutboxAsync'in satırı Sending'e çektiği andan itibaren; dolunca satır yeniden alınabilir.
    private static readonly TimeSpan OutboxSendLease = TimeSpan.FromMinutes(2);
}
