/*
 * Admin-side field sales operations: saving branch settings, listing reps, reading and replacing a
 * rep's customer assignments, and listing devices. Each method opens its own connection from the
 * factory and filters by the scope's tenant id. Settings are also keyed by branch, while
 * assignments and devices are keyed by tenant only. Both write paths validate, write and add their
 * audit entry inside one transaction, so an exception thrown before Commit leaves the disposed
 * transaction uncommitted. EnsureUserAsync is shared through the caller's connection and
 * transaction.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.FieldSales;

/// <summary>
/// Saha-satış yönetici servisi — admin portali tarafı: ayarlar (field_sales_settings),
/// plasiyer listesi, müşteri→plasiyer atamaları (field_sales_customer_assignments) ve tüm cihazlar
/// (field_sales_devices). Mobil tarafta okuma ayarlar/atamalar üzerinden sunulur
/// (<see cref="FieldSalesQueries"/>).
/// </summary>
public sealed class FieldSalesAdminService
{
    /// <summary>Ayarlarda izin verilen müşteri görünürlükleri (plasiyer zarf <c>customerVisibility</c> dizeleriyle uyumlu).</summary>
    public static readonly string[] CustomerVisibilities = ["branch-all", "assigned-only"];

    /// <summary>Stok / kredi politikası seçenekleri.</summary>
    public static readonly string[] Policies = ["OFF", "WARN", "BLOCK"];

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Supplies both the ISO text timestamps stored in rows and the instant used to seed new ULIDs.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly FieldSalesAuditService _audit;

    public FieldSalesAdminService(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, FieldSalesAuditService audit)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _audit = audit;
    }

    /// <summary>Şube ayarlarını kaydeder (UPDATE veya INSERT), denetim kaydı düşer.</summary>
    public async Task SaveSettingsAsync(AuthenticatedScope scope, FieldSalesQueries.FieldSalesSettingsView s, CancellationToken ct)
    {
        // Both checks use plain string equality, so the case must match exactly: "WARN" passes,
        // "warn" is rejected.
        if (!CustomerVisibilities.Contains(s.CustomerVisibility))
            throw new FieldSalesValidationException("Geçersiz müşteri görünürlüğü.", "FIELD_SALES_INVALID_SETTING", 400);
        if (!Policies.Contains(s.CreditLimitPolicy) || !Policies.Contains(s.StockPolicy))
            throw new FieldSalesValidationException("Geçersiz stok/kredi politikası (OFF, WARN, BLOCK).", "FIELD_SALES_INVALID_SETTING", 400);
        // Both bounds are inclusive: 0 and 100 pass, while -1 and 101 are rejected.
        if (s.MaxDiscountPercent < 0 || s.MaxDiscountPercent > 100)
            throw new FieldSalesValidationException("İskonto tavanı 0–100 arası olmalı (0 = sınır yok).", "FIELD_SALES_INVALID_SETTING", 400);
        // The pattern rejects values outside 1–90, so 1 and 90 are accepted and 0 or 91 fail with
        // a 400.
        if (s.OfflineCacheDays is < 1 or > 90)
            throw new FieldSalesValidationException("Çevrimdışı önbellek süresi 1–90 gün olmalı.", "FIELD_SALES_INVALID_SETTING", 400);

        // The "O" round-trip format gives an ISO 8601 UTC string, which serves as updated_at and,
        // on insert, also as created_at.
        var now = _clock.GetUtcNow().ToString("O");
        using var conn = _factory.Create();
        conn.Open();
        // The transaction starts before the warehouse lookup, so the check, the write and the
        // audit entry all run in one unit.
        using var tx = conn.BeginTransaction();
        // A blank or whitespace warehouse id skips the lookup and is stored as NULL below. A
        // non-blank id must belong to this tenant or the call fails with 400.
        if (!string.IsNullOrWhiteSpace(s.DefaultWarehouseId))
        {
            var ok = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM warehouses WHERE id = @Id AND tenant_id = @TenantId",
                new { Id = s.DefaultWarehouseId, scope.TenantId }, tx, cancellationToken: ct));
            if (ok == 0) throw new FieldSalesValidationException("Depo bulunamadı.", "FIELD_SALES_INVALID_SETTING", 400);
        }

        // One argument object serves both the UPDATE and the INSERT. Booleans become 1/0 integers,
        // the price conflict policy is always the fixed "LOCK_ORDER_PRICE", and the new Id is only
        // used if the insert path runs.
        var args = new
        {
            Id = Ulid.NewUlid(_clock.GetUtcNow()),
            scope.TenantId, scope.BranchId,
            Enabled = s.Enabled ? 1 : 0,
            DefaultWarehouseId = string.IsNullOrWhiteSpace(s.DefaultWarehouseId) ? null : s.DefaultWarehouseId,
            AllowOfflineOrders = s.AllowOfflineOrders ? 1 : 0, s.OfflineCacheDays,
            AllowDiscount = s.AllowDiscount ? 1 : 0, s.MaxDiscountPercent,
            s.CustomerVisibility, s.CreditLimitPolicy, s.StockPolicy,
            PriceConflictPolicy = "LOCK_ORDER_PRICE",
            RequireStoreApproval = s.RequireStoreApproval ? 1 : 0,
            Now = now,
        };

        // Update-then-insert upsert keyed by tenant and branch. The affected-row count tells
        // whether a settings row already existed.
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            """
UPDATE field_sales_settings SET
    enabled = @Enabled, default_warehouse_id = @DefaultWarehouseId, allow_offline_orders = @AllowOfflineOrders,
    offline_cache_days = @OfflineCacheDays, allow_discount = @AllowDiscount, max_discount_percent = @MaxDiscountPercent,
    customer_visibility = @CustomerVisibility, credit_limit_policy = @CreditLimitPolicy, stock_policy = @StockPolicy,
    price_conflict_policy = @PriceConflictPolicy, require_store_approval = @RequireStoreApproval, updated_at = @Now
 WHERE tenant_id = @TenantId AND branch_id = @BranchId
""", args, tx, cancellationToken: ct));
        // Zero rows updated means this branch has no settings yet, so the same values are inserted
        // as a new row.
        if (updated == 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
INSERT INTO field_sales_settings
    (id, tenant_id, branch_id, enabled, default_warehouse_id, allow_offline_orders, offline_cache_days,
     allow_discount, max_discount_percent, customer_visibility, credit_limit_policy, stock_policy,
     price_conflict_policy, require_store_approval, created_at, updated_at)
VALUES
    (@Id, @TenantId, @BranchId, @Enabled, @DefaultWarehouseId, @AllowOfflineOrders, @OfflineCacheDays,
     @AllowDiscount, @MaxDiscountPercent, @CustomerVisibility, @CreditLimitPolicy, @StockPolicy,
     @PriceConflictPolicy, @RequireStoreApproval, @Now, @Now)
""", args, tx, cancellationToken: ct));
        }

        // The audit entry uses the same connection and transaction, so it commits or rolls back
        // together with the settings write. NewValuesJson holds the submitted view as given, not the
        // normalized arguments.
        await _audit.WriteWithinAsync(conn, tx, new FieldSalesAuditService.Entry(
            scope.TenantId, scope.BranchId, scope.UserId, "SETTINGS_UPDATED", "field_sales_settings", scope.BranchId,
            NewValuesJson: JsonSerializer.Serialize(s)), ct);
        tx.Commit();
    }

    /// <summary>Tenant'taki tüm saha-satış plasiyerleri (kullanıcı + rol 'field_sales.order.create' veya '*' iznine sahip).</summary>
    public async Task<IReadOnlyList<RepView>> ListRepsAsync(AuthenticatedScope scope, CancellationToken ct)
    {
        // The lookup counts roles bound to this branch and roles with a NULL branch (tenant-wide).
        // Inactive or soft-deleted users are excluded.
        using var conn = _factory.Create();
        conn.Open();
        // DISTINCT is needed because a user whose roles grant both permissions, or who holds
        // several matching roles, would otherwise appear once per matching join row.
        var rows = await conn.QueryAsync<RepRow>(new CommandDefinition(
            """
SELECT DISTINCT u.id AS Id, u.username AS Username, u.full_name AS FullName
  FROM users u
  JOIN user_roles ur ON ur.user_id = u.id AND (ur.branch_id IS NULL OR ur.branch_id = @BranchId)
  JOIN role_permissions rp ON rp.role_id = ur.role_id AND rp.permission IN ('field_sales.order.create', '*')
 WHERE u.tenant_id = @TenantId AND u.is_active = 1 AND u.deleted_at IS NULL
 ORDER BY u.full_name
""", new { scope.TenantId, scope.BranchId }, cancellationToken: ct));
        return rows.Select(r => new RepView(r.Id, r.Username, r.FullName)).ToList();
    }

    /// <summary>Bir plasiyere atanmış cari id'leri.</summary>
    public async Task<IReadOnlyList<string>> GetAssignmentsAsync(AuthenticatedScope scope, string repUserId, CancellationToken ct)
    {
        // Filters only by tenant and rep id without checking that the rep exists, so an unknown
        // rep yields an empty list rather than a 404.
        using var conn = _factory.Create();
        conn.Open();
        var ids = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT customer_id FROM field_sales_customer_assignments WHERE tenant_id = @TenantId AND salesperson_user_id = @Rep",
            new { scope.TenantId, Rep = repUserId }, cancellationToken: ct));
        return ids.ToList();
    }

    /// <summary>Bir plasiyerin atanmış cari kümesini <paramref name="customerIds"/> ile değiştirir (sil + ekle).</summary>
    public async Task SetAssignmentsAsync(AuthenticatedScope scope, string repUserId, IReadOnlyList<string> customerIds, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // Blank entries are dropped and duplicates removed with ordinal comparison. For example,
        // ["a","a"," ","A"] becomes ["a","A"]. This matters because the existence count below is
        // compared against this deduplicated list.
        var distinct = customerIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The rep must be a non-deleted user of this tenant. Otherwise a 404 is thrown before
        // anything is deleted.
        await EnsureUserAsync(conn, tx, scope, repUserId, ct);
        // An empty list skips the lookup, and the delete below then clears every assignment for
        // the rep.
        if (distinct.Count > 0)
        {
            // Dapper expands @Ids into an IN list. If 3 distinct ids are sent but only 2 match
            // customers in this tenant, the count is 2 and the call fails with 404.
            var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM cari_hesap WHERE tenant_id = @TenantId AND id IN @Ids",
                new { scope.TenantId, Ids = distinct }, tx, cancellationToken: ct));
            if (count != distinct.Count)
                throw new FieldSalesValidationException("Atanan müşterilerden biri bulunamadı.", "FIELD_SALES_CUSTOMER_NOT_FOUND", 404);
        }

        // The rep's whole existing set is deleted before the new ids are inserted, giving full
        // replacement rather than merging. A failure partway is not committed.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM field_sales_customer_assignments WHERE tenant_id = @TenantId AND salesperson_user_id = @Rep",
            new { scope.TenantId, Rep = repUserId }, tx, cancellationToken: ct));
        foreach (var customerId in distinct)
        {
            // Every inserted row shares the same timestamp; each gets its own ULID seeded from
            // that instant.
            await conn.ExecuteAsync(new CommandDefinition(
                """
INSERT INTO field_sales_customer_assignments (id, tenant_id, salesperson_user_id, customer_id, created_at)
VALUES (@Id, @TenantId, @Rep, @CustomerId, @Now)
""", new { Id = Ulid.NewUlid(now), scope.TenantId, Rep = repUserId, CustomerId = customerId, Now = now.ToString("O") },
                tx, cancellationToken: ct));
        }

        // The audit entry records only how many customers were assigned, not which ones. It is
        // written in the same transaction.
        await _audit.WriteWithinAsync(conn, tx, new FieldSalesAuditService.Entry(
            scope.TenantId, scope.BranchId, scope.UserId, "ASSIGNMENTS_UPDATED", "user", repUserId,
            NewValuesJson: JsonSerializer.Serialize(new { count = distinct.Count })), ct);
        tx.Commit();
    }

    /// <summary>Tenant'taki tüm cihazlar (yönetici iptali için; kullanıcı + iptal durumu dahil).</summary>
    public async Task<IReadOnlyList<DeviceAdminView>> ListAllDevicesAsync(AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // TimestampAsText renders the timestamp columns as text so they map onto the row's string
        // properties. Devices are listed newest activity first.
        var rows = await conn.QueryAsync<DeviceAdminRow>(new CommandDefinition(
            $"""
SELECT d.user_id AS UserId, u.full_name AS UserName, d.device_id AS DeviceId, d.device_label AS Label,
       d.platform AS Platform, d.app_version AS AppVersion,
       {_dialect.TimestampAsText("d.first_seen_at")} AS FirstSeenAt, {_dialect.TimestampAsText("d.last_seen_at")} AS LastSeenAt,
       {_dialect.TimestampAsText("d.revoked_at")} AS RevokedAt
  FROM field_sales_devices d
  LEFT JOIN users u ON u.id = d.user_id
 WHERE d.tenant_id = @TenantId
 ORDER BY d.last_seen_at DESC
""", new { scope.TenantId }, cancellationToken: ct));
        // Revoked is derived only from whether revoked_at is set; the revocation time itself is
        // not exposed.
        return rows.Select(r => new DeviceAdminView(r.UserId, r.UserName, r.DeviceId, r.Label, r.Platform, r.AppVersion,
            r.FirstSeenAt, r.LastSeenAt, r.RevokedAt is not null)).ToList();
    }

    /// <summary>
    /// Existence check used by the assignment write. It runs on the caller's connection and
    /// transaction, so its read is part of that unit. It throws a 404 validation error when no
    /// non-deleted user with that id exists in the tenant.
    /// </summary>
    internal static async Task EnsureUserAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string userId, CancellationToken ct)
    {
        var found = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM users WHERE id = @Id AND tenant_id = @TenantId AND deleted_at IS NULL",
            new { Id = userId, scope.TenantId }, tx, cancellationToken: ct));
        if (found == 0) throw new FieldSalesValidationException("Plasiyer bulunamadı.", "FIELD_SALES_REP_NOT_FOUND", 404);
    }

    /// <summary>Yönetici portali saha-satış plasiyer özeti.</summary>
    public sealed record RepView(string Id, string Username, string FullName);

    /// <summary>Yönetici portali cihaz özeti (plasiyer adıyla).</summary>
    public sealed record DeviceAdminView(string UserId, string? UserName, string DeviceId, string? Label, string? Platform,
        string? AppVersion, string FirstSeenAt, string LastSeenAt, bool Revoked);

    /// <summary>
    /// Dapper mapping target whose property names match the column aliases in the rep query. The
    /// empty-string defaults keep the properties non-null when nothing is mapped into them.
    /// </summary>
    private sealed class RepRow { public string Id { get; set; } = ""; public string Username { get; set; } = ""; public string FullName { get; set; } = ""; }

    /// <summary>
    /// Mapping target for the device query. Columns that may be null, including UserName from the
    /// LEFT JOIN, are nullable.
    /// </summary>
    private sealed class DeviceAdminRow
    {
        public string UserId { get; set; } = "";
        public string? UserName { get; set; }
        public string DeviceId { get; set; } = "";
        public string? Label { get; set; }
        public string? Platform { get; set; }
        public string? AppVersion { get; set; }
        public string FirstSeenAt { get; set; } = "";
        public string LastSeenAt { get; set; } = "";
        public string? RevokedAt { get; set; }
    }
}
