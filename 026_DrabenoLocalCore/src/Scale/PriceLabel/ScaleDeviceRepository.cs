/*
 * Stores and reads per-tenant price-label scale devices in the scale_devices table through Dapper,
 * opening a fresh connection from the factory for each public call. Every read uses one shared
 * column projection, so rows map onto the row and DTO types by alias, with timestamps rendered as
 * text by the SQL dialect. Create and update run in a transaction that first rejects an IP already
 * used by another live device of the same tenant, then writes. Update applies only while the
 * caller's row_version still matches, and soft delete also cancels the device's open sync jobs and
 * disables its product assignments in the same transaction.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Scale.PriceLabel;

public sealed class ScaleDeviceRepository
{
    /// <summary>
    /// Gives each public method its own connection, which that method disposes through using.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Supplies the UTC instant written to created_at, updated_at and deleted_at and used to seed
    /// new ULID ids.
    /// </summary>
    private readonly TimeProvider _clock;

    public ScaleDeviceRepository(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock)
    { _factory = factory; _dialect = dialect; _clock = clock; }

    /// <summary>
    /// Column list shared by ListAsync and GetAsync; the quoted aliases must match property names
    /// on the row types for Dapper mapping. It is built per call because three timestamp columns
    /// are wrapped by the dialect, and its unqualified names work because each caller's outer FROM
    /// holds only scale_devices d.
    /// </summary>
    private string SelectColumns() => $"""
id AS "Id", tenant_id AS "TenantId", branch_id AS "BranchId", name AS "Name",
vendor AS "Vendor", model AS "Model", device_code AS "DeviceCode", scale_group AS "ScaleGroup",
ip_address AS "IpAddress", port AS "Port", enabled AS "Enabled", auto_sync_enabled AS "AutoSyncEnabled",
auto_sync_interval_minutes AS "AutoSyncIntervalMinutes",
rongta_installation_path AS "RongtaInstallationPath", rongta_data_path AS "RongtaDataPath",
text_encoding AS "TextEncoding", agent_base_url AS "AgentBaseUrl",
{_dialect.TimestampAsText("last_successful_sync_at")} AS "LastSuccessfulSyncAt",
last_sync_status AS "LastSyncStatus", last_error_masked AS "LastErrorMasked",
{_dialect.TimestampAsText("created_at")} AS "CreatedAt",
{_dialect.TimestampAsText("updated_at")} AS "UpdatedAt",
row_version AS "RowVersion"
""";

    /// <summary>
    /// Lists a tenant's non-deleted devices ordered by name, each with three counts: jobs PENDING
    /// or PROCESSING, jobs FAILED, and enabled assignments whose product is live, scale-enabled,
    /// active and weighted. A device with no jobs gets zeros, since a correlated COUNT(*) yields 0,
    /// not NULL.
    /// </summary>
    public async Task<IReadOnlyList<ScaleDeviceDto>> ListAsync(string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Return rows with basic column alias, then enriched counts via subqueries.
        var sql = "SELECT " + SelectColumns() + """
,
       (SELECT COUNT(*) FROM scale_sync_jobs j
         WHERE j.scale_id = d.id AND j.status IN ('PENDING','PROCESSING')) AS "PendingJobs",
       (SELECT COUNT(*) FROM scale_sync_jobs j
         WHERE j.scale_id = d.id AND j.status = 'FAILED') AS "FailedJobs",
       (SELECT COUNT(*) FROM product_scale_assignments a
          JOIN products p ON p.id = a.product_id AND p.deleted_at IS NULL AND p.scale_enabled = 1 AND p.is_active = 1
               AND p.is_weighted = 1
         WHERE a.scale_id = d.id AND a.enabled = 1) AS "AssignedProducts"
  FROM scale_devices d
 WHERE d.tenant_id = @TenantId AND d.deleted_at IS NULL
 ORDER BY d.name
""";

        // The counts are read into the same row object and passed separately to the DTO
        // constructor alongside the row.
        var rows = await conn.QueryListSafeAsync<ScaleDeviceWithCountsRow>(new CommandDefinition(sql, new { TenantId = tenantId }, cancellationToken: ct));
        return rows.Select(r => new ScaleDeviceDto(r, r.PendingJobs, r.FailedJobs, r.AssignedProducts)).ToList();
    }

    /// <summary>
    /// Opens its own connection and runs the lookup without a transaction.
    /// </summary>
    public async Task<ScaleDeviceRow?> GetAsync(string tenantId, string id, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return await GetAsync(conn, null, tenantId, id, ct);
    }

    /// <summary>
    /// Returns one live device by tenant and id, or null when it is missing, deleted or in another
    /// tenant; pass conn and tx to read inside a caller's transaction. QuerySingleOrDefault throws
    /// if more than one row matches.
    /// </summary>
    public async Task<ScaleDeviceRow?> GetAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string id, CancellationToken ct)
    {
        var sql = "SELECT " + SelectColumns() + """
 FROM scale_devices d
 WHERE d.tenant_id = @TenantId AND d.id = @Id AND d.deleted_at IS NULL
""";
        return await conn.QuerySingleOrDefaultAsync<ScaleDeviceRow>(new CommandDefinition(sql, new { TenantId = tenantId, Id = id }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Inserts a device under a time-ordered ULID id and returns that id. Vendor and model are
    /// fixed literals, not taken from the request. Enabled and AutoSyncEnabled default to on: null
    /// or true store 1, only an explicit false stores 0. created_at and updated_at share one
    /// instant and row_version starts at 1.
    /// </summary>
    public async Task<string> CreateAsync(string tenantId, UpsertScaleDeviceRequest req, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        var id = Ulid.NewUlid(now).ToString();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Checked inside the transaction before the insert, so a duplicate IP throws and the
            // catch rolls back; excludeId is null because no row exists yet.
            await EnsureIpUniqueAsync(conn, tx, tenantId, req.IpAddress, null, ct);
            const string Ins = """
INSERT INTO scale_devices
  (id, tenant_id, branch_id, name, vendor, model, device_code, scale_group,
   ip_address, port, enabled, auto_sync_enabled, auto_sync_interval_minutes, rongta_installation_path,
   rongta_data_path, text_encoding, agent_base_url, created_at, updated_at, row_version)
VALUES
  (@Id, @TenantId, @BranchId, @Name, 'RONGTA', 'RLS1000C', @DeviceCode, @ScaleGroup,
   @IpAddress, @Port, @Enabled, @AutoSyncEnabled, @AutoSyncIntervalMinutes, @RongtaInstallationPath,
   @RongtaDataPath, @TextEncoding, @AgentBaseUrl, @Now, @Now, 1)
""";
            await conn.ExecuteAsync(new CommandDefinition(Ins, new
            {
                Id = id, TenantId = tenantId, BranchId = req.BranchId, Name = req.Name,
                DeviceCode = req.DeviceCode, ScaleGroup = req.ScaleGroup,
                IpAddress = req.IpAddress, Port = req.Port,
                Enabled = req.Enabled != false ? 1 : 0,
                AutoSyncEnabled = req.AutoSyncEnabled != false ? 1 : 0,
                AutoSyncIntervalMinutes = req.AutoSyncIntervalMinutes,
                RongtaInstallationPath = req.RongtaInstallationPath,
                RongtaDataPath = req.RongtaDataPath,
                TextEncoding = req.TextEncoding,
                AgentBaseUrl = req.AgentBaseUrl,
                Now = now,
            }, tx, cancellationToken: ct));
            tx.Commit();
            return id;
        }
        catch
        {
            // Any failure, including the duplicate-IP exception, undoes the transaction and is
            // rethrown unchanged.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// The WHERE requires the caller's rowVersion, so if another writer bumped it first, or the
    /// device is deleted or absent, no row changes and false is returned. Example: the caller read
    /// version 3, a concurrent save moved it to 4, so this call matches nothing. On success
    /// row_version becomes rowVersion+1; vendor and model are left as they are.
    /// </summary>
    public async Task<bool> UpdateAsync(string tenantId, string id, UpsertScaleDeviceRequest req, long rowVersion, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Passes the device's own id as excludeId so keeping its current IP does not count as
            // a duplicate.
            await EnsureIpUniqueAsync(conn, tx, tenantId, req.IpAddress, id, ct);
            const string Upd = """
UPDATE scale_devices
   SET name=@Name, branch_id=@BranchId, device_code=@DeviceCode, scale_group=@ScaleGroup,
       ip_address=@IpAddress, port=@Port, enabled=@Enabled, auto_sync_enabled=@AutoSyncEnabled,
       auto_sync_interval_minutes=@AutoSyncIntervalMinutes,
       rongta_installation_path=@RongtaInstallationPath, rongta_data_path=@RongtaDataPath,
       text_encoding=@TextEncoding, agent_base_url=@AgentBaseUrl,
       updated_at=@Now, row_version=row_version+1
 WHERE tenant_id=@TenantId AND id=@Id AND row_version=@RowVersion AND deleted_at IS NULL
""";
            var affected = await conn.ExecuteAsync(new CommandDefinition(Upd, new
            {
                TenantId = tenantId, Id = id, Name = req.Name,
                BranchId = req.BranchId, DeviceCode = req.DeviceCode, ScaleGroup = req.ScaleGroup,
                IpAddress = req.IpAddress, Port = req.Port,
                Enabled = req.Enabled != false ? 1 : 0,
                AutoSyncEnabled = req.AutoSyncEnabled != false ? 1 : 0,
                AutoSyncIntervalMinutes = req.AutoSyncIntervalMinutes,
                RongtaInstallationPath = req.RongtaInstallationPath,
                RongtaDataPath = req.RongtaDataPath,
                TextEncoding = req.TextEncoding,
                AgentBaseUrl = req.AgentBaseUrl,
                Now = now, RowVersion = rowVersion,
            }, tx, cancellationToken: ct));
            tx.Commit();
            return affected > 0;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Marks the device deleted instead of removing the row, returning false when it is absent, in
    /// another tenant or already deleted.
    /// </summary>
    public async Task<bool> SoftDeleteAsync(string tenantId, string id, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            const string Del = """
UPDATE scale_devices SET deleted_at=@Now, updated_at=@Now, row_version=row_version+1
 WHERE tenant_id=@TenantId AND id=@Id AND deleted_at IS NULL
""";
            var affected = await conn.ExecuteAsync(new CommandDefinition(Del, new { TenantId = tenantId, Id = id, Now = now }, tx, cancellationToken: ct));
            // Cleanup runs only when this call actually deleted the row, so a repeated delete
            // leaves jobs and assignments untouched. All three updates share the transaction, so
            // they commit or roll back together.
            if (affected > 0)
            {
                // Cancel pending jobs.
                await conn.ExecuteAsync(new CommandDefinition("""
UPDATE scale_sync_jobs
   SET status='CANCELLED', completed_at=@Now, row_version=row_version+1
 WHERE tenant_id=@TenantId AND scale_id=@Id AND status IN ('PENDING','PROCESSING')
""", new { TenantId = tenantId, Id = id, Now = now }, tx, cancellationToken: ct));
                // Assignments are disabled rather than removed, and only updated_at is stamped;
                // their row_version is not bumped here.
                await conn.ExecuteAsync(new CommandDefinition("""
UPDATE product_scale_assignments SET enabled=0, updated_at=@Now
 WHERE tenant_id=@TenantId AND scale_id=@Id AND enabled=1
""", new { TenantId = tenantId, Id = id, Now = now }, tx, cancellationToken: ct));
            }
            tx.Commit();
            return affected > 0;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Records a sync outcome by device id alone, with no tenant, deleted or row_version check and
    /// no transaction. Success stamps last_successful_sync_at and clears the stored error; failure
    /// keeps the previous success time and stores errorMasked. row_version is not bumped, so an
    /// UpdateAsync holding the earlier version still succeeds.
    /// </summary>
    public async Task UpdateSyncStatusAsync(string scaleId, bool success, string status, string? errorMasked, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        var sql = success
            ? """
UPDATE scale_devices
   SET last_successful_sync_at=@Now, last_sync_status=@Status, last_error_masked=NULL, updated_at=@Now
 WHERE id=@ScaleId
"""
            : """
UPDATE scale_devices
   SET last_sync_status=@Status, last_error_masked=@ErrorMasked, updated_at=@Now
 WHERE id=@ScaleId
""";
        await conn.ExecuteAsync(new CommandDefinition(sql, new { ScaleId = scaleId, Now = now, Status = status, ErrorMasked = errorMasked }, cancellationToken: ct));
    }

    /// <summary>
    /// Throws ScaleConfigException with code SCALE_IP_DUPLICATE when another live device of the
    /// tenant stores the same IP string. Null or blank IPs skip the check, so several devices may
    /// have none. The excludeId clause lets an update ignore its own row.
    /// </summary>
    private async Task EnsureIpUniqueAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string ip, string? excludeId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(ip)) return;
        const string Sql = """
SELECT COUNT(*) FROM scale_devices
 WHERE tenant_id=@TenantId AND ip_address=@Ip AND deleted_at IS NULL
   AND (@ExcludeId IS NULL OR id<>@ExcludeId)
""";
        var n = await conn.ExecuteScalarAsync<long>(new CommandDefinition(Sql, new { TenantId = tenantId, Ip = ip, ExcludeId = excludeId }, tx, cancellationToken: ct));
        if (n > 0) throw new ScaleConfigException("SCALE_IP_DUPLICATE", "Bu IP adresi başka bir teraride kullanılıyor.");
    }
}

/// <summary>
/// Carries a machine-readable Code next to the user-facing message, so callers can branch on the
/// code, such as SCALE_IP_DUPLICATE.
/// </summary>
public sealed class ScaleConfigException : Exception
{
    public string Code { get; }
    public ScaleConfigException(string code, string message) : base(message) { Code = code; }
}
