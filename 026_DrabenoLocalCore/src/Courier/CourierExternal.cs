/*
 * Reads and writes the external-company side of a courier dispatch, always on the caller's
 * connection and transaction, so nothing here commits. LoadKindAsync decides at assignment time
 * whether a courier is internal or an external company. For external couriers, EnqueueCreateAsync
 * adds a Pending job row plus a CREATE outbox command, and EnqueueCancelIfActiveAsync later adds
 * at most one CANCEL for the newest open job. The lookups return ExternalJobRow by dispatch, by
 * tenant plus hub job id, or by id. EnableCollectionTrackingAsync moves a third-party dispatch to
 * courier-held collection and emits a dispatch event, while ValidateSourceAsync refuses sources
 * that cannot be handed to a company.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Courier;

/// <summary>
/// dış kurye işin ortak parçaları — tür tekilliği, modül3
/// araliği, kuyruk satırı, izleme kapısı, push teslim olayı. Hepsi DIŞ cömert;
/// kendi committed okumaz/yazmaz.
/// </summary>
public static class CourierExternal
{
    /// <summary>
    /// Written as max_attempts on every CREATE and CANCEL outbox row this class inserts.
    /// </summary>
    public const int DefaultMaxAttempts = 8;

    /// <summary>Job SELECT sütunları (alias'lı) — satır iki projeksiyonda ayrılmaz.</summary>
    internal const string JobColumns =
        "id AS Id, tenant_id AS TenantId, branch_id AS BranchId, dispatch_id AS DispatchId, company_code AS CompanyCode, " +
        "hub_job_id AS HubJobId, external_status AS ExternalStatus, last_revision AS LastRevision, " +
        "courier_name AS CourierName, courier_phone AS CourierPhone, courier_external_id AS CourierExternalId, last_error AS LastError";

    /// <summary>
    /// Atama anında kuralın ikamesi: dağıtım türü + firma kodu.
    /// INTERNAL = bugünkü akış, sıfır ek netlik.
    /// </summary>
    public sealed record KindInfo(string Kind, string? CompanyCode)
    {
        /// <summary>
        /// True only for the exact EXTERNAL_COMPANY value; any other string, including an unknown
        /// kind, is treated as not external here.
        /// </summary>
        public bool IsExternal => Kind == CourierKinds.ExternalCompany;
    }

    /// <summary>
    /// Private mapping target for the couriers query; it is copied into the public KindInfo before
    /// returning.
    /// </summary>
    private sealed record KindRow(string Kind, string? CompanyCode);

    public static async Task<KindInfo> LoadKindAsync(IDbConnection conn, IDbTransaction tx, string courierId, CancellationToken ct)
    {
        const string sql = """
SELECT kind AS Kind, company_code AS CompanyCode FROM couriers WHERE id=@Id
""";
        var r = await conn.QuerySingleOrDefaultAsync<KindRow>(new CommandDefinition(sql, new { Id = courierId }, tx, cancellationToken: ct));
        // A missing courier row falls back to INTERNAL with no company code, so an unknown id
        // takes the internal path instead of throwing.
        return r is null ? new KindInfo(CourierKinds.Internal, null) : new KindInfo(r.Kind, r.CompanyCode);
    }

    /// <summary>Dış iş satırı (Pending) + CREATE kuyruk komutu; ikisi de çağıranın işleminde.</summary>
    public static async Task<string> EnqueueCreateAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string dispatchId, string companyCode, DateTimeOffset now, CancellationToken ct)
    {
        // One ULID serves as the job's primary key, the outbox row's external_job_id and the
        // return value, which ties the two inserts together.
        var jobId = Ulid.NewUlid(now);
        const string jobSql = """
INSERT INTO courier_external_jobs (id, tenant_id, branch_id, dispatch_id, company_code, external_status, last_revision, created_at, updated_at)
VALUES (@Id, @TenantId, @BranchId, @DispatchId, @CompanyCode, 'Pending', 0, @Now, @Now)
""";
        await conn.ExecuteAsync(new CommandDefinition(jobSql,
            new { Id = jobId, scope.TenantId, scope.BranchId, DispatchId = dispatchId, CompanyCode = companyCode, Now = now },
            tx, cancellationToken: ct));

        // The command starts Pending with attempt_count 0 and a null next_attempt_at. It shares tx
        // with the job insert, so a rollback removes both.
        const string outboxSql = """
INSERT INTO courier_outbox (id, tenant_id, branch_id, dispatch_id, external_job_id, command, status, attempt_count, max_attempts, next_attempt_at, created_at)
VALUES (@Id, @TenantId, @BranchId, @DispatchId, @JobId, 'CREATE', 'Pending', 0, @MaxAttempts, NULL, @Now)
""";
        await conn.ExecuteAsync(new CommandDefinition(outboxSql,
            new { Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, DispatchId = dispatchId, JobId = jobId, MaxAttempts = DefaultMaxAttempts, Now = now },
            tx, cancellationToken: ct));
        return jobId;
    }

    /// <summary>
    /// İzleme kapısı: firmaya verilen (THIRD_PARTY) ve yolda/atanmış dağıtımda tahsilatı
    /// kuryeye bağlar ve olayı yayar. Koşul tutmazsa false.
    /// </summary>
    public static async Task<bool> EnableCollectionTrackingAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, ExternalJobRow job,
        string terminalId, DateTimeOffset now, CancellationToken ct)
    {
        // The WHERE clause is the whole gate: same tenant, THIRD_PARTY delivery, not yet tracked,
        // and status Assigned or Out. Because financial_tracking is set to 1, a repeated call
        // matches no row, and version is bumped for other readers of the dispatch.
        const string sql = """
UPDATE courier_dispatches SET collection_owner='COURIER', financial_tracking=1, updated_at=@Now, version=version+1
 WHERE id=@Id AND tenant_id=@TenantId AND delivery_owner='THIRD_PARTY' AND financial_tracking=0 AND delivery_status IN ('Assigned','Out')
""";
        var affected = await conn.ExecuteAsync(new CommandDefinition(sql,
            new { Id = job.DispatchId, job.TenantId, Now = now }, tx, cancellationToken: ct));
        // Zero rows (missing dispatch, wrong owner or status, already tracked) returns false and
        // emits no event.
        if (affected != 1)
            return false;

        // The scope is rebuilt from the job's tenant and branch plus the caller's terminal id, and
        // its last two fields are empty strings.
        var scope = new AuthenticatedScope(job.TenantId, job.BranchId, terminalId, string.Empty, string.Empty);
        // The event is written in the same transaction, so it is rolled back together with the
        // update.
        await CourierEvents.EmitDispatchAsync(conn, tx, dialect, scope, job.DispatchId, now, ct);
        return true;
    }

    /// <summary>Açık dış iş varsa tek seferlik CANCEL komutu kuyruğa yazılır.</summary>
    public static async Task EnqueueCancelIfActiveAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string dispatchId, DateTimeOffset now, CancellationToken ct)
    {
        // Only the newest non-terminal job counts; if every job for the dispatch is terminal,
        // nothing is queued.
        var job = await GetLatestOpenJobAsync(conn, tx, dispatchId, ct);
        if (job is null)
            return;

        // NOT EXISTS makes this once per job: an existing CANCEL for that job id in any status
        // blocks another, so calling twice still leaves one CANCEL row.
        const string sql = """
INSERT INTO courier_outbox (id, tenant_id, branch_id, dispatch_id, external_job_id, command, status, attempt_count, max_attempts, next_attempt_at, created_at)
SELECT @Id, @TenantId, @BranchId, @DispatchId, @JobId, 'CANCEL', 'Pending', 0, @MaxAttempts, NULL, @Now
 WHERE NOT EXISTS (SELECT 1 FROM courier_outbox WHERE external_job_id=@JobId AND command='CANCEL')
""";
        await conn.ExecuteAsync(new CommandDefinition(sql,
            new { Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, DispatchId = dispatchId, JobId = job.Id, MaxAttempts = DefaultMaxAttempts, Now = now },
            tx, cancellationToken: ct));
    }

    /// <summary>O iş için açık kuyruk işi (tek atma; reassign migration'la sınırlı).</summary>
    public static async Task<ExternalJobRow?> GetLatestOpenJobAsync(IDbConnection conn, IDbTransaction tx, string dispatchId, CancellationToken ct)
    {
        // The NOT IN list mirrors CourierExternalStatuses.IsTerminal; if the two differ, a closed
        // job could be treated as open. Ordering by created_at, then id, picks the newest job,
        // with id breaking ties.
        const string sql = """
SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId, dispatch_id AS DispatchId, company_code AS CompanyCode,
       hub_job_id AS HubJobId, external_status AS ExternalStatus, last_revision AS LastRevision,
       courier_name AS CourierName, courier_phone AS CourierPhone, courier_external_id AS CourierExternalId, last_error AS LastError FROM courier_external_jobs
 WHERE dispatch_id=@DispatchId AND external_status NOT IN ('Delivered','Failed','Cancelled','Rejected','SendFailed')
 ORDER BY created_at DESC, id DESC LIMIT 1
""";
        // Returns null when the dispatch has no open job.
        return await conn.QuerySingleOrDefaultAsync<ExternalJobRow>(new CommandDefinition(sql, new { DispatchId = dispatchId }, tx, cancellationToken: ct));
    }

    /// <summary>Hub-push için açık işi (tenant+hub_job_id).</summary>
    public static async Task<ExternalJobRow?> FindByHubJobAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string hubJobId, CancellationToken ct)
    {
        // There is no status filter, so a job is returned whatever its external_status. The tenant
        // condition stops a hub id from another tenant from matching.
        const string sql = """
SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId, dispatch_id AS DispatchId, company_code AS CompanyCode,
       hub_job_id AS HubJobId, external_status AS ExternalStatus, last_revision AS LastRevision,
       courier_name AS CourierName, courier_phone AS CourierPhone, courier_external_id AS CourierExternalId, last_error AS LastError FROM courier_external_jobs WHERE tenant_id=@TenantId AND hub_job_id=@HubJobId
""";
        // Returns null when nothing matches; QuerySingleOrDefaultAsync throws if more than one row
        // matches.
        return await conn.QuerySingleOrDefaultAsync<ExternalJobRow>(new CommandDefinition(sql, new { TenantId = tenantId, HubJobId = hubJobId }, tx, cancellationToken: ct));
    }

    public static async Task<ExternalJobRow?> FindByIdAsync(IDbConnection conn, IDbTransaction tx, string id, CancellationToken ct)
    {
        // Matches on the primary key alone, with no tenant or status condition.
        const string sql = """
SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId, dispatch_id AS DispatchId, company_code AS CompanyCode,
       hub_job_id AS HubJobId, external_status AS ExternalStatus, last_revision AS LastRevision,
       courier_name AS CourierName, courier_phone AS CourierPhone, courier_external_id AS CourierExternalId, last_error AS LastError FROM courier_external_jobs WHERE id=@Id
""";
        return await conn.QuerySingleOrDefaultAsync<ExternalJobRow>(new CommandDefinition(sql, new { Id = id }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Dış işe verilebilen kaynağın adresli pakette olması: şube-içi
    /// (Dining) ve adressiz (RetailInStore) → (ErrorCode, Message); uygunsa null.
    /// UX/OMS: adressiz/şube-içi paket firmaya verilemez.
    /// </summary>
    public static async Task<(string ErrorCode, string Message)?> ValidateSourceAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string sourceType, string sourceId, CancellationToken ct)
    {
        // Assigned in both supported branches; the default branch returns before address is read.
        string? address;
        const string checkSql = "SELECT delivery_address_snapshot FROM restaurant_checks WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId";
        const string retailSql = "SELECT delivery_address_snapshot FROM retail_package_orders WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId";
        // The match is exact and case-sensitive. Any other sourceType, such as a platform order,
        // gets EXTERNAL_SOURCE_NOT_SUPPORTED without a query.
        switch (sourceType)
        {
            case "RestaurantCheck":
                // The lookup is scoped to the caller's tenant and branch, so a source from another
                // branch or a missing source yields null and is reported as a missing address.
                address = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(checkSql, new { Id = sourceId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
                break;
            case "RetailPackage":
                address = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(retailSql, new { Id = sourceId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
                break;
            default:
                return ("EXTERNAL_SOURCE_NOT_SUPPORTED", "Platform (online) siparişi kurye firmasına verilemez.");
        }
        // Null, empty or whitespace-only addresses fail, so "  " gives EXTERNAL_ADDRESS_REQUIRED;
        // a null result means the source may be sent.
        return string.IsNullOrWhiteSpace(address) ? ("EXTERNAL_ADDRESS_REQUIRED", "Kurye firmasına vermek için teslimat adresi gerekli.") : null;
    }
}
