/*
 * Runs the courier side of delivery work: courier cards, the per-branch dispatch switch, and
 * dispatches that tie a delivery source (a restaurant check, retail package or online order) to a
 * courier. Public write methods open their own connection and transaction, while the methods that
 * take a connection and transaction join the caller's unit of work and never commit it. Dispatch
 * creation, reassignment and transitions run serializable through TransactionRetry and store their
 * result under the client request id, so a replay returns the stored response. Creation and status
 * changes go through InsertDispatchCoreAsync or ApplyTransitionCoreAsync. Both write the dispatch
 * row, an append-only event and an audit entry together, and queue courier company jobs when
 * needed.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Restaurant;

namespace Drabeno.LocalCore.Courier;

/// <summary>
/// Kurye zimmeti. Dört küçük, kendi etrafında tamamlanmış yazma:
/// - CreateDispatchAsync: paket işi kuryeye verme (teslimat kaydıyla aynı transaction)
/// - ReassignAsync: yetkili kurye değişikliği
/// - TransitionAsync: normalize edilmiş teslimat eylemleri; her biri paket işi statüsü +
///   append-only olay + denetim kaydını tek transaction'da birlikte kapatır
/// - SetDispatchEnabledAsync: şubede zimmet akışını aç/kapat
/// </summary>
public sealed partial class CourierDispatchService
{
    /// <summary>
    /// A company code starts with a lower-case letter or digit, followed by 1 to 62 lower-case
    /// letters, digits or hyphens, so it is 2 to 63 characters long: 'ab' and 'fast-go' pass, while
    /// 'a' and '-ab' fail. NormalizeKind lower-cases the input before matching.
    /// </summary>
    private static readonly Regex CompanyCodePattern = new("^[a-z0-9][a-z0-9-]{1,62}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Each public entry point asks the factory for a new connection. The dialect supplies the SQL
    /// fragments that differ between databases: boolean as int, text to date and timestamp as text.
    /// The clock provides the single 'now' that each operation writes everywhere.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;

    public CourierDispatchService(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
    }

    // ============================================================== Şube ayarı

    public async Task<bool> IsDispatchEnabledAsync(AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Reads on a fresh connection without a transaction; write paths use the overload below
        // inside their own transaction.
        return await IsDispatchEnabledAsync(conn, null, scope, ct);
    }

    internal async Task<bool> IsDispatchEnabledAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, CancellationToken ct)
    {
        // Varsayılan kapalı: şube kaydı yazılana kadar zimmet akışı kapalı davranır.
        var enabled = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            $"SELECT {_dialect.BoolAsInt("dispatch_enabled")} FROM courier_settings WHERE branch_id=@BranchId",
            new { scope.BranchId }, transaction: tx, cancellationToken: ct));
        // BoolAsInt turns the column into 0 or 1; a missing settings row comes back as null and
        // therefore reads as false.
        return enabled == 1L;
    }

    public async Task SetDispatchEnabledAsync(AuthenticatedScope scope, bool enabled, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The old value is read inside the same transaction so the audit entry records the state
        // this write replaced.
        var previous = await IsDispatchEnabledAsync(conn, tx, scope, ct);
        // This upsert is keyed on branch_id: the first call inserts the row, and later calls only
        // change the flag and the timestamp, so tenant_id is written only on insert.
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO courier_settings (branch_id, tenant_id, dispatch_enabled, updated_at)
VALUES (@BranchId, @TenantId, @Enabled, @Now)
ON CONFLICT (branch_id) DO UPDATE SET dispatch_enabled=@Enabled, updated_at=@Now",
            new { scope.BranchId, scope.TenantId, Enabled = enabled ? 1 : 0, Now = now }, transaction: tx, cancellationToken: ct));
        await CariLedger.InsertAuditAsync(conn, tx, _dialect, scope, "courier.settings.update", "CourierSettings", scope.BranchId,
            new { dispatchEnabled = previous }, new { dispatchEnabled = enabled }, now, ct);
        tx.Commit();
    }

    // ======================================================= Kurye listesi/CRUD

    public async Task<IReadOnlyList<CourierRow>> ListCouriersAsync(AuthenticatedScope scope, bool includeInactive, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The {0} slot takes the dialect's 0/1 form of is_active. Couriers with no branch are
        // shared by every branch of the tenant and are listed together with this branch's own
        // couriers; active couriers sort first, then by name.
        const string sql = @"SELECT c.id AS Id, c.name AS Name, c.phone AS Phone, c.user_id AS UserId, c.employee_id AS EmployeeId,
       c.branch_id AS BranchId, {0} AS IsActive, c.row_version AS RowVersion,
       c.kind AS Kind, c.company_code AS CompanyCode
  FROM couriers c
 WHERE c.tenant_id=@TenantId AND c.deleted_at IS NULL
   AND (c.branch_id IS NULL OR c.branch_id=@BranchId)
   AND (@IncludeInactive=1 OR c.is_active=1)
 ORDER BY c.is_active DESC, c.name";
        // includeInactive is sent as 1 or 0 so the @IncludeInactive=1 test in the SQL can read it.
        var rows = await conn.QueryAsync<CourierRow>(new CommandDefinition(
            string.Format(sql, _dialect.BoolAsInt("c.is_active")), new { scope.TenantId, scope.BranchId, IncludeInactive = includeInactive ? 1 : 0 }, cancellationToken: ct));
        return rows.ToList();
    }

    public async Task<CourierDispatchResult> CreateCourierAsync(UpsertCourierRequest request, AuthenticatedScope scope, CancellationToken ct)
    {
        // The name is trimmed and required before any connection opens, so a blank name costs no
        // database work.
        var name = request.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return Invalid("Kurye adı zorunludur.", "COURIER_NAME_REQUIRED");
        }

        var now = _clock.GetUtcNow();
        var id = Ulid.NewUlid(now);
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Links are checked before the kind rules, so a request naming an unknown user gets
            // COURIER_USER_NOT_FOUND even if its kind is also invalid.
            var guard = await ValidateCourierLinksAsync(conn, tx, scope, request, ct);
            if (guard is not null) { return Rollback(tx, guard); }

            var (kind, companyCode, kindError) = NormalizeKind(request);
            if (kindError is not null) { return Rollback(tx, kindError); }

            // A new courier starts active with row_version 1; blank optional fields are stored as
            // null through NormalizeOptional.
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO couriers (id, tenant_id, branch_id, user_id, employee_id, name, phone, is_active, kind, company_code, created_at, updated_at, row_version)
VALUES (@Id, @TenantId, @BranchId, @UserId, @EmployeeId, @Name, @Phone, 1, @Kind, @CompanyCode, @Now, @Now, 1)",
                new { Id = id, scope.TenantId, BranchId = NormalizeOptional(request.BranchId), UserId = NormalizeOptional(request.UserId),
                      EmployeeId = NormalizeOptional(request.EmployeeId), Name = name, Phone = NormalizeOptional(request.Phone), Kind = kind, CompanyCode = companyCode, Now = now }, transaction: tx, cancellationToken: ct));
            await CariLedger.InsertAuditAsync(conn, tx, _dialect, scope, "courier.create", "Courier", id,
                null, new { name, userId = request.UserId, employeeId = request.EmployeeId }, now, ct);
            // The courier notification is emitted after the audit row, and the row is reloaded
            // inside the transaction so the 201 body shows the stored values.
            await CourierEvents.EmitCourierAsync(conn, tx, _dialect, scope, id, now, ct);
            var created = await LoadCourierAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return new CourierDispatchResult(StatusCodes.Status201Created, created!);
        }
        catch (Exception ex) when (IsUniqueViolation(ex))
        {
            SafeRollback(tx);
            return new CourierDispatchResult(StatusCodes.Status409Conflict, new { error = "Bu kullanıcı zaten bir kuryeye bağlı.", code = "COURIER_USER_ALREADY_LINKED" });
        }
        catch
        {
            SafeRollback(tx);
            throw;
        }
    }

    public async Task<CourierDispatchResult> UpdateCourierAsync(string id, UpsertCourierRequest request, AuthenticatedScope scope, CancellationToken ct)
    {
        var name = request.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return Invalid("Kurye adı zorunludur.", "COURIER_NAME_REQUIRED");
        }

        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The stored row serves as the audit 'before' value and supplies the kind and company
            // code that the update keeps.
            var before = await LoadCourierAsync(conn, tx, scope, id, ct);
            if (before is null) { return Rollback(tx, NotFound("Kurye bulunamadı.")); }

            var guard = await ValidateCourierLinksAsync(conn, tx, scope, request, ct);
            if (guard is not null) { return Rollback(tx, guard); }

            // Kurye türü sonradan değiştirilemez.
            if (!string.IsNullOrWhiteSpace(request.Kind) && !string.Equals(request.Kind.Trim(), before.Kind, StringComparison.OrdinalIgnoreCase))
            {
                return Rollback(tx, Invalid("Kurye türü sonradan değiştirilemez.", "COURIER_KIND_IMMUTABLE"));
            }
            // Firma kodu gönderilmemişse mevcut değer korunur.
            var effectiveRequest = request with { Kind = before.Kind, CompanyCode = request.CompanyCode ?? before.CompanyCode };
            // Normalisation runs on the stored kind, so an internal courier comes out with a null
            // company code. For a company courier, a null code in the request falls back to the
            // stored one, while a blank string is kept and then fails the company-code pattern.
            var (kind, companyCode, kindError) = NormalizeKind(effectiveRequest);
            if (kindError is not null) { return Rollback(tx, kindError); }
            // Kind and is_active are not written here; row_version grows by one on every update.
            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE couriers SET name=@Name, phone=@Phone, user_id=@UserId, employee_id=@EmployeeId, branch_id=@BranchId,
       company_code=@CompanyCode, updated_at=@Now, row_version=row_version+1
 WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = id, scope.TenantId, Name = name, Phone = NormalizeOptional(request.Phone),
                      UserId = NormalizeOptional(request.UserId), EmployeeId = NormalizeOptional(request.EmployeeId),
                      BranchId = NormalizeOptional(request.BranchId), CompanyCode = companyCode, Now = now }, transaction: tx, cancellationToken: ct));
            // The audit 'after' value is the request as sent, not the normalised values that were
            // written.
            await CariLedger.InsertAuditAsync(conn, tx, _dialect, scope, "courier.update", "Courier", id, before, request, now, ct);
            await CourierEvents.EmitCourierAsync(conn, tx, _dialect, scope, id, now, ct);
            var updated = await LoadCourierAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return Ok(updated!);
        }
        catch (Exception ex) when (IsUniqueViolation(ex))
        {
            SafeRollback(tx);
            return new CourierDispatchResult(StatusCodes.Status409Conflict, new { error = "Bu kullanıcı zaten bir kuryeye bağlı.", code = "COURIER_USER_ALREADY_LINKED" });
        }
        catch
        {
            SafeRollback(tx);
            throw;
        }
    }

    public async Task<CourierDispatchResult> SetCourierActiveAsync(string id, bool active, AuthenticatedScope scope, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var before = await LoadCourierAsync(conn, tx, scope, id, ct);
            if (before is null) { return Rollback(tx, NotFound("Kurye bulunamadı.")); }
            // Only deactivation checks for open work. The count covers the courier's Assigned and
            // Out dispatches in every branch of the tenant; for example, 2 open dispatches return
            // the message with 2 and COURIER_HAS_OPEN_DISPATCHES.
            if (!active)
            {
                // Açık (Assigned/Out) zimmeti olan kurye pasifleştirilmez.
                var openDispatches = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM courier_dispatches WHERE tenant_id=@TenantId AND courier_id=@Id AND delivery_status IN ('Assigned','Out')",
                    new { scope.TenantId, Id = id }, transaction: tx, cancellationToken: ct));
                if (openDispatches > 0)
                {
                    return Rollback(tx, Invalid($"Kuryenin {openDispatches} açık zimmeti var; önce teslim/iade edin.", "COURIER_HAS_OPEN_DISPATCHES"));
                }
            }
            // Activation and deactivation are written, audited and announced even when the flag
            // already has that value.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE couriers SET is_active=@Active, updated_at=@Now, row_version=row_version+1 WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = id, scope.TenantId, Active = active ? 1 : 0, Now = now }, transaction: tx, cancellationToken: ct));
            await CariLedger.InsertAuditAsync(conn, tx, _dialect, scope, active ? "courier.activate" : "courier.deactivate", "Courier", id,
                before, new { active }, now, ct);
            await CourierEvents.EmitCourierAsync(conn, tx, _dialect, scope, id, now, ct);
            var updated = await LoadCourierAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return Ok(updated!);
        }
        catch
        {
            SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Checks each link the request names against the tenant and skips blank ones. A user must also
    /// not be soft-deleted, while employees and branches are matched by id and tenant only. The
    /// first failing link is returned as a 400 result; null means every named link exists.
    /// </summary>
    private async Task<CourierDispatchResult?> ValidateCourierLinksAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        UpsertCourierRequest request, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(request.UserId))
        {
            var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM users WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { Id = request.UserId, scope.TenantId }, transaction: tx, cancellationToken: ct));
            if (exists == 0) { return Invalid("Bağlanacak kullanıcı bulunamadı.", "COURIER_USER_NOT_FOUND"); }
        }

        if (!string.IsNullOrWhiteSpace(request.EmployeeId))
        {
            var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM employees WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = request.EmployeeId, scope.TenantId }, transaction: tx, cancellationToken: ct));
            if (exists == 0) { return Invalid("Bağlanacak personel bulunamadı.", "COURIER_EMPLOYEE_NOT_FOUND"); }
        }

        if (!string.IsNullOrWhiteSpace(request.BranchId))
        {
            var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM branches WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = request.BranchId, scope.TenantId }, transaction: tx, cancellationToken: ct));
            if (exists == 0) { return Invalid("Şube bulunamadı.", "COURIER_BRANCH_NOT_FOUND"); }
        }

        return null;
    }

    /// <summary>
    /// Returns the tenant's courier when it is not soft-deleted, whether active or not and whatever
    /// its branch; LoadActiveCourierAsync adds the activity and branch rules.
    /// </summary>
    private async Task<CourierRow?> LoadCourierAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, string id, CancellationToken ct)
    {
        const string sql = @"SELECT c.id AS Id, c.name AS Name, c.phone AS Phone, c.user_id AS UserId, c.employee_id AS EmployeeId,
       c.branch_id AS BranchId, {0} AS IsActive, c.row_version AS RowVersion,
       c.kind AS Kind, c.company_code AS CompanyCode
  FROM couriers c WHERE c.id=@Id AND c.tenant_id=@TenantId AND c.deleted_at IS NULL";
        return await conn.QuerySingleOrDefaultAsync<CourierRow>(new CommandDefinition(
            string.Format(sql, _dialect.BoolAsInt("c.is_active")), new { Id = id, scope.TenantId }, transaction: tx, cancellationToken: ct));
    }

    // ======================================================== Zimmet (dispatch)

    public async Task<CourierDispatchResult> CreateDispatchAsync(CreateCourierDispatchRequest request, AuthenticatedScope scope, CancellationToken ct)
    {
        // The request is validated before any connection opens: ULID request and source ids, a
        // known source type, a courier id, and owner overrides that are either absent or known
        // values.
        if (!Ulid.IsValid(request.ClientRequestId))
        {
            return Invalid("Geçersiz istek kimliği.", "CLIENT_REQUEST_ID_INVALID");
        }

        if (!CourierSourceTypes.IsValid(request.SourceType))
        {
            return Invalid("Geçersiz kaynak türü.", "SOURCE_TYPE_INVALID");
        }

        if (!Ulid.IsValid(request.SourceId))
        {
            return Invalid("Geçersiz kaynak kimliği.", "SOURCE_ID_INVALID");
        }

        if (string.IsNullOrWhiteSpace(request.CourierId))
        {
            return Invalid("Kurye seçilmelidir.", "COURIER_REQUIRED");
        }

        if (request.DeliveryOwner is not null && !DeliveryOwners.IsValid(request.DeliveryOwner))
        {
            return Invalid("Geçersiz teslimat sahibi.", "DELIVERY_OWNER_INVALID");
        }

        if (request.CollectionOwner is not null && !CollectionOwners.IsValid(request.CollectionOwner))
        {
            return Invalid("Geçersiz tahsilat sahibi.", "COLLECTION_OWNER_INVALID");
        }

        DateTimeOffset? promisedAt = null;
        if (!string.IsNullOrWhiteSpace(request.PromisedAt))
        {
            // A promised time without an offset is read as UTC, and every result is converted to
            // UTC; unparsable text is rejected here, not ignored.
            if (!DateTimeOffset.TryParse(request.PromisedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsedPromised))
            {
                return Invalid("Geçersiz söz verilen zaman.", "PROMISED_AT_INVALID");
            }
            promisedAt = parsedPromised;
        }

        var now = _clock.GetUtcNow();
        // Serileştirme çakışmasında işlem yeni transaction ile yeniden denenir; ikinci denemede
        // idempotency önbelleğinden aynı sonuç döner, insert yarışını kaybeden çağıran ise
        // sunucu hatası değil anlamlı bir çakışma alır.
        var requestHash = CourierOperationRequests.Hash(request);
        // The hash is computed once, outside the retry delegate, so every attempt compares the
        // stored request against the same value.
        return await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            using var conn = _factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // The stored result is keyed by operation 'DISPATCH' plus the client request id; a
                // hit returns it without checking the courier or the source again.
                var cached = await CourierOperationRequests.TryGetCachedAsync(conn, tx, scope, "DISPATCH", request.ClientRequestId, requestHash, ct);
                if (cached is not null)
                {
                    // The read-only transaction is committed, so the replay path ends normally.
                    tx.Commit();
                    return cached;
                }

                // This runs after the cache lookup, so a replay of an earlier success still
                // returns even if dispatching was turned off since then; a new request on a
                // disabled branch gets 403.
                if (!await IsDispatchEnabledAsync(conn, tx, scope, ct))
                {
                    return Rollback(tx, Disabled());
                }

                // The courier must be active and either shared or bound to this branch.
                var courier = await LoadActiveCourierAsync(conn, tx, scope, request.CourierId, ct);
                if (courier is null)
                {
                    return Rollback(tx, Invalid("Kurye bulunamadı veya pasif.", "COURIER_NOT_FOUND"));
                }

                // LoadSourceAsync checks the source's state and supplies the amount due, the
                // default owners and the expected payments used by the insert.
                var preparing = await LoadSourceAsync(conn, tx, scope, request.SourceType, request.SourceId, ct);
                if (preparing.Error is not null)
                {
                    return Rollback(tx, preparing.Error);
                }

                // Only company couriers are checked; internal couriers pass straight through.
                var external = await ValidateExternalCourierAsync(conn, tx, scope, courier, preparing.DeliveryOwner, request.SourceType, request.SourceId, ct);
                if (external is not null) { return Rollback(tx, external); }

                // Kaynakta Assigned/Out/Delivered durumunda bir zimmet varsa yenisi verilmez;
                // Returned/Cancelled/Failed zimmet engel değildir.
                var existing = await conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
                    "SELECT id FROM courier_dispatches WHERE tenant_id=@TenantId AND source_type=@SourceType AND source_id=@SourceId AND delivery_status IN ('Assigned','Out','Delivered')",
                    new { scope.TenantId, request.SourceType, request.SourceId }, transaction: tx, cancellationToken: ct));
                // The SELECT catches a live dispatch that already exists; a concurrent insert that
                // gets past it surfaces as the unique violation caught below.
                if (existing is not null)
                {
                    return Rollback(tx, Conflict("Bu sipariş zaten bir kuryede.", "DISPATCH_EXISTS", new { dispatchId = existing }));
                }

                // The owner overrides and origin device from the request go into the insert, but
                // for a company courier InsertDispatchCoreAsync replaces the owners itself.
                var dispatchId = await InsertDispatchCoreAsync(
                    conn, tx, scope, request.CourierId, request.SourceType, request.SourceId, preparing,
                    request.DeliveryOwner, request.CollectionOwner, promisedAt, NormalizeOptional(request.OriginDeviceId),
                    request.ClientRequestId, now, ct);
                // Immediate departure applies the Out transition in the same transaction, which
                // writes a second event and audit entry after the assignment ones.
                if (request.DepartImmediately && courier.Kind != "EXTERNAL_COMPANY")
                {
                    // Firma kuryesinde yola çıkış firmanın durum olayından gelir.
                    var current = await LoadDispatchRowAsync(conn, tx, scope, dispatchId, ct);
                    // The row was inserted earlier in this transaction, so it is loaded as
                    // non-null.
                    await ApplyTransitionCoreAsync(conn, tx, scope, current!, "Out", null, now, ct);
                }

                // The detail is stored with the request hash before commit, so a retry or replay
                // with the same id returns exactly this 201 body.
                var detail = await LoadDispatchDetailAsync(conn, tx, scope, dispatchId, ct);
                var result = new CourierDispatchResult(StatusCodes.Status201Created, detail!);
                await CourierOperationRequests.StoreAsync(conn, tx, scope, "DISPATCH", request.ClientRequestId, dispatchId, requestHash, result, now, ct);
                tx.Commit();
                return result;
            }
            catch (Exception ex) when (TransactionRetry.IsUniqueViolation(ex))
            {
                // This catch sits inside the retry delegate, so a unique violation is not retried:
                // it is rolled back and returned as 409 DISPATCH_EXISTS.
                SafeRollback(tx);
                return Conflict("Bu sipariş az önce başka bir kuryeye verildi.", "DISPATCH_EXISTS");
            }
            catch
            {
                SafeRollback(tx);
                throw;
            }
        }, ct);
    }

    public async Task<CourierDispatchResult> ReassignAsync(string id, ReassignCourierDispatchRequest request, AuthenticatedScope scope, CancellationToken ct)
    {
        if (!Ulid.IsValid(request.ClientRequestId))
        {
            return Invalid("Geçersiz istek kimliği.", "CLIENT_REQUEST_ID_INVALID");
        }

        if (string.IsNullOrWhiteSpace(request.CourierId))
        {
            return Invalid("Kurye seçilmelidir.", "COURIER_REQUIRED");
        }

        var now = _clock.GetUtcNow();
        // The dispatch id is part of the hashed value, so reusing a client request id for another
        // dispatch counts as a different request.
        var requestHash = CourierOperationRequests.Hash(new { id, request });
        return await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            using var conn = _factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                var cached = await CourierOperationRequests.TryGetCachedAsync(conn, tx, scope, "REASSIGN", request.ClientRequestId, requestHash, ct);
                if (cached is not null)
                {
                    tx.Commit();
                    return cached;
                }

                if (!await IsDispatchEnabledAsync(conn, tx, scope, ct))
                {
                    return Rollback(tx, Disabled());
                }

                var current = await LoadDispatchRowAsync(conn, tx, scope, id, ct);
                if (current is null)
                {
                    return Rollback(tx, NotFound("Zimmet bulunamadı."));
                }

                // Delivered, Failed, Returned and Cancelled dispatches keep their courier.
                if (current.DeliveryStatus is not ("Assigned" or "Out"))
                {
                    return Rollback(tx, Invalid("Yalnız atanmış veya yoldaki zimmetin kuryesi değiştirilebilir.", "INVALID_TRANSITION"));
                }

                // Reassigning to the same courier is refused with 400 SAME_COURIER instead of
                // being written as an empty change.
                if (current.CourierId == request.CourierId)
                {
                    return Rollback(tx, Invalid("Zimmet zaten bu kuryede.", "SAME_COURIER"));
                }

                var courier = await LoadActiveCourierAsync(conn, tx, scope, request.CourierId, ct);
                if (courier is null)
                {
                    return Rollback(tx, Invalid("Kurye bulunamadı veya pasif.", "COURIER_NOT_FOUND"));
                }

                // This runs before courier_id changes: a switch between internal and company
                // couriers may derive the owners again and queue company jobs, and any error from
                // it aborts the whole reassignment.
                var convert = await ApplyCourierKindChangeAsync(conn, tx, scope, id, current.CourierId, courier, now, ct);
                if (convert is not null) { return Rollback(tx, convert); }

                // Only courier_id changes; the delivery status and its timestamps stay, so an Out
                // dispatch is still Out under the new courier.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE courier_dispatches SET courier_id=@CourierId, updated_at=@Now, version=version+1 WHERE id=@Id",
                    new { Id = id, CourierId = request.CourierId, Now = now }, transaction: tx, cancellationToken: ct));
                // The REASSIGNED event keeps both the new and the previous courier id, and the
                // audit stores them as its before and after values.
                await InsertEventAsync(conn, tx, scope, id, "REASSIGNED", request.CourierId, current.CourierId, NormalizeOptional(request.Reason), null, null, now, ct);
                await CariLedger.InsertAuditAsync(conn, tx, _dialect, scope, "courier.dispatch.reassign", "CourierDispatch", id,
                    new { courierId = current.CourierId }, new { courierId = request.CourierId, request.Reason }, now, ct);
                var detail = await LoadDispatchDetailAsync(conn, tx, scope, id, ct);
                var result = Ok(detail!);
                await CourierOperationRequests.StoreAsync(conn, tx, scope, "REASSIGN", request.ClientRequestId, id, requestHash, result, now, ct);
                tx.Commit();
                return result;
            }
            catch
            {
                SafeRollback(tx);
                throw;
            }
        }, ct);
    }

    /// <summary>
    /// app is set for calls from the courier app; its courier id and device id narrow what the call
    /// may see and do.
    /// </summary>
    public async Task<CourierDispatchResult> TransitionAsync(string id, string targetStatus, CourierDispatchTransitionRequest request, AuthenticatedScope scope, CancellationToken ct, CourierAppActor? app = null)
    {
        // Uygulama yalnız teslimat eylemlerini yapar: yola çıkış, teslim, başarısız.
        if (app is not null && targetStatus is not ("Out" or "Delivered" or "Failed"))
        {
            return Invalid("Geçersiz hedef durum.", "STATUS_INVALID");
        }

        if (!Ulid.IsValid(request.ClientRequestId))
        {
            return Invalid("Geçersiz istek kimliği.", "CLIENT_REQUEST_ID_INVALID");
        }

        // Assigned cannot be a target: ApplyTransitionCoreAsync has no event type for it.
        if (!DeliveryStatuses.IsValid(targetStatus) || targetStatus == "Assigned")
        {
            return Invalid("Geçersiz hedef durum.", "STATUS_INVALID");
        }

        var reason = NormalizeOptional(request.Reason);
        // The reason is trimmed and blank counts as missing, so a Failed transition whose reason
        // is only spaces is rejected.
        if (targetStatus == "Failed" && reason is null)
        {
            return Invalid("Teslimat başarısızlık nedeni zorunludur.", "FAILURE_REASON_REQUIRED");
        }

        // The operation name keys the idempotency store per action; any valid status outside these
        // five throws instead of being cached under a wrong name.
        var operation = targetStatus switch
        {
            "Out" => "DEPART",
            "Delivered" => "DELIVER",
            "Failed" => "FAIL",
            "Returned" => "RETURN",
            "Cancelled" => "CANCEL",
            _ => throw new InvalidOperationException(targetStatus)
        };

        var now = _clock.GetUtcNow();
        // Because the id and the target are hashed with the request, the same client request id
        // used for another dispatch or another target gives a different hash.
        var requestHash = CourierOperationRequests.Hash(new { id, targetStatus, request });
        // Bkz. CreateDispatchAsync yorumu: ikinci denemede önbellekten aynı sonuç döner.
        return await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            using var conn = _factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                var cached = await CourierOperationRequests.TryGetCachedAsync(conn, tx, scope, operation, request.ClientRequestId, requestHash, ct);
                if (cached is not null)
                {
                    tx.Commit();
                    return cached;
                }

                if (!await IsDispatchEnabledAsync(conn, tx, scope, ct))
                {
                    return Rollback(tx, Disabled());
                }

                var current = await LoadDispatchRowAsync(conn, tx, scope, id, ct);
                // Uygulama yalnız KENDİ zimmetini görür: başkasınınki tanınmaz (404).
                if (current is null || (app is not null && current.CourierId != app.CourierId))
                {
                    // A dispatch belonging to another courier gets the same 404 as a missing one,
                    // so the app cannot tell the two apart.
                    return Rollback(tx, NotFound("Zimmet bulunamadı."));
                }

                // A move the state machine refuses returns 409, with the current status in the
                // extra field.
                if (!DeliveryStatuses.CanTransition(current.DeliveryStatus, targetStatus))
                {
                    return Rollback(tx, Conflict($"'{current.DeliveryStatus}' durumundan '{targetStatus}' durumuna geçilemez.",
                        "INVALID_TRANSITION", new { status = current.DeliveryStatus }));
                }

                // Only app calls pass a device id, which marks the event and the audit entry as
                // coming from the courier app.
                await ApplyTransitionCoreAsync(conn, tx, scope, current, targetStatus, reason, now, ct, null, app?.DeviceId);
                if (app is not null)
                {
                    // Only app-driven transitions are mirrored onto the linked restaurant check
                    // here.
                    await SyncRestaurantCheckFromAppAsync(conn, tx, scope, id, targetStatus, reason, app.CourierUserId, now, ct);
                }

                // Null amounts count as 0, so a delivery whose amounts are both null or
                // non-positive books nothing. A non-null result from CollectCoreAsync rolls the
                // transition back too and is returned without being stored under the request id.
                if (targetStatus == "Delivered" &&
                    (request.CollectedCash > 0 || request.CollectedCard > 0))
                {
                    // Tahsilat teslimatla aynı transaction'da defterlenir; hata olursa tümü geri alınır.
                    var collect = await CourierAccountService.CollectCoreAsync(conn, tx, _dialect, this, scope, current, request.CollectedCash.GetValueOrDefault(),
                        request.CollectedCard.GetValueOrDefault(), request.ClientRequestId, now, ct, app is not null);
                    if (collect is not null) { return Rollback(tx, collect); }
                }

                var detail = await LoadDispatchDetailAsync(conn, tx, scope, id, ct);
                var result = Ok(detail!);
                // The result is stored under this operation's name and hash inside the same
                // transaction, so it exists only if the transition commits.
                await CourierOperationRequests.StoreAsync(conn, tx, scope, operation, request.ClientRequestId, id, requestHash, result, now, ct);
                tx.Commit();
                return result;
            }
            catch
            {
                SafeRollback(tx);
                throw;
            }
        }, ct);
    }

    /// <summary>Zimmet INSERT özünü yapar; transaction commit etmez.</summary>
    private async Task<string> InsertDispatchCoreAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string courierId, string sourceType, string sourceId, SourceInfo source, string? deliveryOwnerOverride, string? collectionOwnerOverride,
        DateTimeOffset? promisedAt, string? originDeviceId, string? clientRequestId, DateTimeOffset now, CancellationToken ct)
    {
        // Firma kuryesinde teslimat üçüncü tarafta, tahsilat kuryede değildir; istekteki
        // sahiplik değerleri bu durumda yok sayılır.
        var courier = await CourierExternal.LoadKindAsync(conn, tx, courierId, ct);
        // A company courier forces THIRD_PARTY delivery and NONE collection. Otherwise a request
        // override wins over the source's default; for example, a null override on an open CASH
        // check gives COURIER collection from LoadSourceAsync.
        var deliveryOwner = courier.IsExternal ? "THIRD_PARTY" : (deliveryOwnerOverride ?? source.DeliveryOwner);
        var collectionOwner = courier.IsExternal ? "NONE" : (collectionOwnerOverride ?? source.CollectionOwner);
        var dispatchId = Ulid.NewUlid(now);
        // The business date comes from the branch's business-day rule for the current time and is
        // stored through the dialect's text-to-date conversion.
        var businessDate = await BusinessDay.ForBranchAsync(conn, tx, scope.BranchId, now, ct);
        // A new dispatch starts as Assigned with settlement None and version 1. financial_tracking
        // is 1 only when the courier collects, so company couriers and store or platform
        // collections are never tracked.
        await conn.ExecuteAsync(new CommandDefinition(
            $@"INSERT INTO courier_dispatches
 (id, tenant_id, branch_id, terminal_id, courier_id, source_type, source_id, delivery_owner, collection_owner,
  delivery_status, settlement_status, amount_due, business_date, dispatched_at, dispatched_by_user_id,
  promised_at, origin_device_id, client_request_id, legacy_import, financial_tracking, created_at, updated_at, version)
VALUES
 (@Id, @TenantId, @BranchId, @TerminalId, @CourierId, @SourceType, @SourceId, @DeliveryOwner, @CollectionOwner,
  'Assigned', 'None', @AmountDue, {_dialect.DateFromText("@BusinessDate")}, @Now, @UserId,
  @PromisedAt, @OriginDeviceId, @ClientRequestId, 0, @FinancialTracking, @Now, @Now, 1)",
            new
            {
                Id = dispatchId,
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId,
                CourierId = courierId,
                SourceType = sourceType,
                SourceId = sourceId,
                DeliveryOwner = deliveryOwner,
                CollectionOwner = collectionOwner,
                source.AmountDue,
                BusinessDate = businessDate,
                Now = now,
                UserId = scope.UserId,
                PromisedAt = promisedAt,
                OriginDeviceId = originDeviceId,
                ClientRequestId = clientRequestId,
                FinancialTracking = collectionOwner == "COURIER" ? 1 : 0
            }, transaction: tx, cancellationToken: ct));

        // One expectation row is written per expected payment from the source, each with its own
        // ULID; an empty list writes none.
        foreach (var expectation in source.Expectations)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO courier_dispatch_payment_expectations (id, dispatch_id, payment_method, expected_amount, created_at) VALUES (@Id, @DispatchId, @Method, @Amount, @Now)",
                new { Id = Ulid.NewUlid(now), DispatchId = dispatchId, Method = expectation.Method, Amount = expectation.Amount, Now = now }, transaction: tx, cancellationToken: ct));
        }

        // The ASSIGNED event carries the amount and owners in its metadata and also triggers the
        // dispatch notification inside InsertEventAsync.
        await InsertEventAsync(conn, tx, scope, dispatchId, "ASSIGNED", courierId, null, null,
            new { sourceType, sourceId, source.AmountDue, deliveryOwner, collectionOwner }, originDeviceId, now, ct);
        await CariLedger.InsertAuditAsync(conn, tx, _dialect, scope, "courier.dispatch.create", "CourierDispatch", dispatchId, null,
            new { sourceType, sourceId, courierId, source.AmountDue }, now, ct);
        // Firma kuryesine verilen zimmette iş, aynı transaction'da kuyruğa yazılır.
        if (courier.IsExternal)
        {
            // The job is queued in the same transaction, so it exists only if the dispatch
            // commits; the company code comes from the courier's kind record.
            await CourierExternal.EnqueueCreateAsync(conn, tx, scope, dispatchId, courier.CompanyCode!, now, ct);
        }

        return dispatchId;
    }

    /// <summary>Durum geçişi özünü yapar; transaction commit etmez.</summary>
    private async Task ApplyTransitionCoreAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        DispatchRow current, string targetStatus, string? reason, DateTimeOffset now, CancellationToken ct,
        object? metadata = null, string? deviceId = null)
    {
        // Each target maps to one event type; Assigned or any other status throws before anything
        // is written.
        var eventType = targetStatus switch
        {
            "Out" => "DEPARTED",
            "Delivered" => "DELIVERED",
            "Failed" => "FAILED",
            "Returned" => "RETURNED",
            "Cancelled" => "CANCELLED",
            _ => throw new InvalidOperationException(targetStatus)
        };

        // One UPDATE sets the new status and stamps only the timestamp column for that status, so
        // earlier stamps such as departed_at stay in place. failure_reason changes only on Failed,
        // and the row's own financial_tracking decides whether a delivery opens the settlement as
        // Unsettled.
        await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE courier_dispatches
   SET delivery_status=@Status, updated_at=@Now, version=version+1,
       departed_at =CASE WHEN @Status='Out'       THEN @Now ELSE departed_at  END,
       delivered_at=CASE WHEN @Status='Delivered' THEN @Now ELSE delivered_at END,
       failed_at   =CASE WHEN @Status='Failed'    THEN @Now ELSE failed_at    END,
       returned_at =CASE WHEN @Status='Returned'  THEN @Now ELSE returned_at  END,
       cancelled_at=CASE WHEN @Status='Cancelled' THEN @Now ELSE cancelled_at END,
       failure_reason=CASE WHEN @Status='Failed' THEN @Reason ELSE failure_reason END,
       -- Kurye tahsil ediyorsa teslimatla birlikte hesap AÇIK hale gelir (FAZ 3/4 kapatır).
       settlement_status=CASE WHEN @Status='Delivered' AND financial_tracking=1 THEN 'Unsettled' ELSE settlement_status END
 WHERE id=@Id",
            new { Id = current.Id, Status = targetStatus, Now = now, Reason = reason }, transaction: tx, cancellationToken: ct));
        // The event is attributed to the dispatch's current courier; metadata and device id are
        // passed in only by the external and app paths.
        await InsertEventAsync(conn, tx, scope, current.Id, eventType, current.CourierId, null, reason, metadata, deviceId, now, ct);

        // The audit action is built from the event type, so DEPARTED becomes
        // courier.dispatch.departed; when a device id is given, the 'after' value adds source
        // courier-app and the device.
        await CariLedger.InsertAuditAsync(conn, tx, _dialect, scope, $"courier.dispatch.{eventType.ToLowerInvariant()}", "CourierDispatch", current.Id,
            new { status = current.DeliveryStatus },
            deviceId is null ? (object)new { targetStatus, reason } : new { targetStatus, reason, source = "courier-app", deviceId }, now, ct);
        // Yola çıkış dışındaki geçişlerde kurye boştaysa canlı konumu temizlenir.
        if (targetStatus != "Out")
        {
            await CourierAppService.ClearLocationIfIdleAsync(conn, tx, current.CourierId, ct);
        }

        if (targetStatus == "Cancelled")
        {
            // İptalde firmadaki aktif iş de iptal kuyruğuna yazılır.
            await CourierExternal.EnqueueCancelIfActiveAsync(conn, tx, scope, current.Id, now, ct);
        }
    }

    /// <summary>
    /// Uygulama (saha cihazı) akışında zimmet geçişleri paket servis adisyonunun teslimat durumuna
    /// da yansıtılır: Out→OutForDelivery, Delivered→Delivered, Failed→DeliveryFailed. Durum
    /// değiştiyse adisyon değişiklik günlüğüne yazılır.
    /// </summary>
    private async Task SyncRestaurantCheckFromAppAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string dispatchId, string targetStatus, string? reason, string? courierUserId, DateTimeOffset now, CancellationToken ct)
    {
        // The source is read by dispatch id alone, and only RestaurantCheck dispatches have a
        // check to update.
        var source = await conn.QuerySingleOrDefaultAsync<DispatchSourceRow>(new CommandDefinition(
            "SELECT source_type AS SourceType, source_id AS SourceId FROM courier_dispatches WHERE id=@Id",
            new { Id = dispatchId }, transaction: tx, cancellationToken: ct));
        if (source is null || source.SourceType != "RestaurantCheck")
        {
            return;
        }

        // Each mapping lists the check statuses it may overwrite: Out moves only a check that is
        // New, Preparing or Ready, while Delivered and Failed also accept OutForDelivery. Any
        // other target maps to null and leaves the check alone.
        var mapping = targetStatus switch
        {
            "Out" => (Status: "OutForDelivery", From: new[] { "New", "Preparing", "Ready" }),
            "Delivered" => (Status: "Delivered", From: new[] { "New", "Preparing", "Ready", "OutForDelivery" }),
            "Failed" => (Status: "DeliveryFailed", From: new[] { "New", "Preparing", "Ready", "OutForDelivery" }),
            _ => (Status: (string?)null, From: Array.Empty<string>())
        };
        if (mapping.Status is null)
        {
            return;
        }

        // The IN list is built from the fixed literals above, each quoted, for example
        // 'New','Preparing','Ready'.
        var fromList = string.Join(",", mapping.From.Select(s => $"'{s}'"));
        // The WHERE clause limits the write to a Delivery check of this branch that is in one of
        // the allowed statuses, so a check that is already Delivered is not reset by a later Out.
        var set = await conn.ExecuteAsync(new CommandDefinition(
            $@"UPDATE restaurant_checks
   SET fulfillment_status=@Status, row_version=row_version+1, last_modified_by_user_id=@UserId,
       -- Eski kurye raporu courier_user_id'den okur: kurye kartı bir kasa kullanıcısına bağlıysa yola çıkışta yazılır.
       courier_user_id=CASE WHEN @Status='OutForDelivery' THEN COALESCE(@CourierUserId, courier_user_id) ELSE courier_user_id END,
       courier_assigned_at=CASE WHEN @Status='OutForDelivery' THEN COALESCE(courier_assigned_at, @Now) ELSE courier_assigned_at END,
       courier_departed_at=CASE WHEN @Status='OutForDelivery' THEN @Now ELSE courier_departed_at END,
       delivered_at=CASE WHEN @Status='Delivered' THEN @Now ELSE delivered_at END,
       failure_reason=CASE WHEN @Status='DeliveryFailed' THEN @Reason ELSE failure_reason END
 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND check_type='Delivery'
   AND fulfillment_status IN ({fromList})",
            new { Id = source.SourceId, scope.TenantId, scope.BranchId, Status = mapping.Status, UserId = scope.UserId, CourierUserId = courierUserId, Now = now, Reason = reason },
            transaction: tx, cancellationToken: ct));
        // The change log entry is written only when a row actually changed.
        if (set > 0)
        {
            await RestaurantOrderEndpoints.InsertChangeLogAsync(conn, tx, scope, source.SourceId, "RestaurantCheck", source.SourceId, "FulfillmentStatusChanged", now, ct);
        }
    }

    // ============================================================ Okuma/liste

    /// <summary>
    /// Adisyonun kurye seçimini çözer. Şubede zimmet akışı kapalıysa FeatureEnabled=false döner
    /// ve çağıran zimmete dokunmaz. Kurye kimliği verilmişse aktif kurye yüklenir; yalnız kullanıcı
    /// verilmişse o kullanıcıya bağlı kurye kartı kullanılır, kart yoksa oluşturulur. Hiçbiri
    /// verilmemişse kurye ve hata null döner.
    /// </summary>
    public async Task<(bool FeatureEnabled, CourierRow? Courier, CourierDispatchResult? Error)> ResolveCourierForCheckAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string? courierId, string? courierUserId, DateTimeOffset now, CancellationToken ct)
    {
        // For a disabled branch, nothing else is read and the tuple holds no courier and no error.
        if (!await IsDispatchEnabledAsync(conn, tx, scope, ct))
        {
            return (false, null, null);
        }

        if (!string.IsNullOrWhiteSpace(courierId))
        {
            // An explicit courier id wins over the user id, and that courier must be active and
            // usable in this branch.
            var selected = await LoadActiveCourierAsync(conn, tx, scope, courierId, ct);
            return selected is null
                ? (true, null, Invalid("Kurye bulunamadı veya pasif.", "COURIER_NOT_FOUND"))
                : (true, selected, null);
        }

        if (string.IsNullOrWhiteSpace(courierUserId))
        {
            return (true, null, null);
        }

        // Kullanıcıya bağlı kurye kartı varsa o kullanılır; yoksa aşağıda oluşturulur.
        var existingId = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            "SELECT id FROM couriers WHERE tenant_id=@TenantId AND user_id=@UserId AND deleted_at IS NULL",
            new { scope.TenantId, UserId = courierUserId }, transaction: tx, cancellationToken: ct));
        // A user who is already linked to a card reuses it; if that card is inactive or bound to
        // another branch, an error is returned instead of making a second card.
        if (existingId is not null)
        {
            var byUser = await LoadActiveCourierAsync(conn, tx, scope, existingId, ct);
            return byUser is null
                ? (true, null, Invalid("Kurye kartı pasif.", "COURIER_NOT_FOUND"))
                : (true, byUser, null);
        }

        // Only an active user of the tenant gets a card, and the user's full name becomes the
        // courier name.
        var fullName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT full_name FROM users WHERE id=@Id AND tenant_id=@TenantId AND is_active",
            new { Id = courierUserId, scope.TenantId }, transaction: tx, cancellationToken: ct));
        if (fullName is null)
        {
            return (true, null, Invalid("Seçilen kurye bulunamadı veya pasif.", "COURIER_NOT_FOUND"));
        }

        var newId = Ulid.NewUlid(now);
        // The new card is shared by all branches (branch_id NULL), has no employee or phone,
        // starts active, and is audited and announced the same way as a card made through
        // CreateCourierAsync.
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO couriers (id, tenant_id, branch_id, user_id, employee_id, name, phone, is_active, created_at, updated_at, row_version)
VALUES (@Id, @TenantId, NULL, @UserId, NULL, @Name, NULL, 1, @Now, @Now, 1)",
            new { Id = newId, scope.TenantId, UserId = courierUserId, Name = fullName, Now = now }, transaction: tx, cancellationToken: ct));
        await CariLedger.InsertAuditAsync(conn, tx, _dialect, scope, "courier.create", "Courier", newId, null,
            new { name = fullName, userId = courierUserId, isActive = true }, now, ct);
        await CourierEvents.EmitCourierAsync(conn, tx, _dialect, scope, newId, now, ct);
        return (true, await LoadCourierAsync(conn, tx, scope, newId, ct), null);
    }

    public async Task<CourierDispatchResult?> SyncRestaurantCheckAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string checkId, string fulfillmentStatus, CourierRow? courier, string? reason, DateTimeOffset now, CancellationToken ct)
    {
        // Mirrors a restaurant check's fulfillment status onto its live dispatch (Assigned, Out or
        // Delivered) inside the caller's transaction. A null return means done or nothing to do; a
        // result is an error for the caller. The lookup filters by tenant, not by branch.
        var active = await conn.QuerySingleOrDefaultAsync<DispatchRow>(new CommandDefinition(
            $"SELECT id AS Id, courier_id AS CourierId, delivery_status AS DeliveryStatus, settlement_status AS SettlementStatus, version AS Version, amount_due AS AmountDue, {_dialect.BoolAsInt("financial_tracking")} AS FinancialTracking FROM courier_dispatches WHERE tenant_id=@TenantId AND source_type='RestaurantCheck' AND source_id=@SourceId AND delivery_status IN ('Assigned','Out','Delivered')",
            new { scope.TenantId, SourceId = checkId }, transaction: tx, cancellationToken: ct));
        switch (fulfillmentStatus)
        {
            case "OutForDelivery":
                // Going out without a courier leaves the dispatch alone.
                if (courier is null) { return null; }
                if (active is null)
                {
                    // With no live dispatch, one is created for this courier from the check's own
                    // data, with no owner overrides, promised time or request id; the step below
                    // then moves it to Out.
                    var info = await LoadSourceAsync(conn, tx, scope, "RestaurantCheck", checkId, ct);
                    if (info.Error is not null) { return info.Error; }
                    var newId = await InsertDispatchCoreAsync(conn, tx, scope, courier.Id, "RestaurantCheck", checkId, info, null, null, null, null, null, now, ct);
                    active = await LoadDispatchRowAsync(conn, tx, scope, newId, ct);
                }
                else if (active.CourierId != courier.Id && active.DeliveryStatus is "Assigned" or "Out")
                {
                    // A different courier on an Assigned or Out dispatch is switched first:
                    // kind-change checks, the courier_id update and a REASSIGNED event. The local
                    // copy is then updated so the Out transition below is recorded under the new
                    // courier.
                    var convert = await ApplyCourierKindChangeAsync(conn, tx, scope, active.Id, active.CourierId, courier, now, ct);
                    if (convert is not null) { return convert; }
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE courier_dispatches SET courier_id=@CourierId, updated_at=@Now, version=version+1 WHERE id=@Id",
                        new { Id = active.Id, CourierId = courier.Id, Now = now }, transaction: tx, cancellationToken: ct));
                    await InsertEventAsync(conn, tx, scope, active.Id, "REASSIGNED", courier.Id, active.CourierId, "Adisyondan kurye değişti", null, null, now, ct);
                    active = active with { CourierId = courier.Id };
                }
                // The Out step runs only when the state machine allows it from the dispatch's
                // current status.
                if (active is not null && DeliveryStatuses.CanTransition(active.DeliveryStatus, "Out"))
                {
                    await ApplyTransitionCoreAsync(conn, tx, scope, active, "Out", null, now, ct);
                }
                return null;
            case "Delivered":
                if (active is not null && DeliveryStatuses.CanTransition(active.DeliveryStatus, "Delivered"))
                {
                    await ApplyTransitionCoreAsync(conn, tx, scope, active, "Delivered", null, now, ct);
                }
                return null;
            case "DeliveryFailed":
                if (active is not null && DeliveryStatuses.CanTransition(active.DeliveryStatus, "Failed"))
                {
                    // A missing reason falls back to a fixed text, so a Failed dispatch always
                    // carries one.
                    await ApplyTransitionCoreAsync(conn, tx, scope, active, "Failed", reason ?? "Teslimat başarısız", now, ct);
                }
                return null;
            case "Cancelled":
                if (active is not null && DeliveryStatuses.CanTransition(active.DeliveryStatus, "Cancelled"))
                {
                    await ApplyTransitionCoreAsync(conn, tx, scope, active, "Cancelled", reason, now, ct);
                }
                return null;
            default:
                return null; // Zimmete dokunmayan durumlar: hazırlanıyor/hazır vb.
        }
    }

    /// <summary>
    /// Adisyon tutarı veya ödeme yöntemi değiştiğinde açık zimmetin tutarı ve beklenen ödeme
    /// satırı aynı transaction'da güncellenir. Mutabakatı yapılmış (Settled) zimmete dokunulmaz.
    /// </summary>
    public async Task RefreshRestaurantCheckExpectationAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string checkId, long amountDue, string? method, string eventType, string? reason, DateTimeOffset now, CancellationToken ct)
    {
        // Delegates with the RestaurantCheck source type.
        await RefreshSourceExpectationAsync(conn, tx, scope, "RestaurantCheck", checkId, amountDue, method, eventType, reason, now, ct);
    }

    public async Task RefreshSourceExpectationAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string sourceType, string sourceId, long amountDue, string? method, string eventType, string? reason, DateTimeOffset now, CancellationToken ct)
    {
        // Only a live dispatch that is not yet Settled is adjusted; with none, nothing is written.
        var active = await conn.QuerySingleOrDefaultAsync<DispatchRow>(new CommandDefinition(
            $"SELECT id AS Id, courier_id AS CourierId, delivery_status AS DeliveryStatus, settlement_status AS SettlementStatus, version AS Version, amount_due AS AmountDue, {_dialect.BoolAsInt("financial_tracking")} AS FinancialTracking FROM courier_dispatches WHERE tenant_id=@TenantId AND source_type=@SourceType AND source_id=@SourceId AND delivery_status IN ('Assigned','Out','Delivered') AND settlement_status<>'Settled'",
            new { scope.TenantId, SourceType = sourceType, SourceId = sourceId }, transaction: tx, cancellationToken: ct));
        if (active is null) { return; }

        // A negative total is stored as 0.
        var amount = Math.Max(0, amountDue);
        // The current method is taken from the alphabetically first expectation row, or is null
        // when the dispatch has none.
        var previousMethod = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT payment_method FROM courier_dispatch_payment_expectations WHERE dispatch_id=@Id ORDER BY payment_method LIMIT 1",
            new { Id = active.Id }, transaction: tx, cancellationToken: ct));
        // Nothing is written when the amount is unchanged and the method is the same or null on
        // either side. For example, 500 to 500 with a null method returns here, while 500 to 450
        // goes on.
        if (active.AmountDue == amount && (method is null || previousMethod is null || previousMethod == method))
        {
            return;
        }

        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE courier_dispatches SET amount_due=@Amount, updated_at=@Now, version=version+1 WHERE id=@Id",
            new { Id = active.Id, Amount = amount, Now = now }, transaction: tx, cancellationToken: ct));

        // A null method keeps the previous one.
        var effectiveMethod = method ?? previousMethod;
        // Expectation rows are kept only for tracked dispatches paid in CASH or CARD; other
        // methods change only the amount.
        if (active.FinancialTracking == 1 && effectiveMethod is "CASH" or "CARD")
        {
            // When there is no expectation row, one is inserted; otherwise every row of the
            // dispatch is rewritten to the new method and amount.
            if (previousMethod is null)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO courier_dispatch_payment_expectations (id, dispatch_id, payment_method, expected_amount, created_at) VALUES (@Id, @DispatchId, @Method, @Amount, @Now)",
                    new { Id = Ulid.NewUlid(now), DispatchId = active.Id, Method = effectiveMethod, Amount = amount, Now = now }, transaction: tx, cancellationToken: ct));
            }
            else
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE courier_dispatch_payment_expectations SET payment_method=@Method, expected_amount=@Amount WHERE dispatch_id=@DispatchId",
                    new { DispatchId = active.Id, Method = effectiveMethod, Amount = amount }, transaction: tx, cancellationToken: ct));
            }
        }

        // The caller's event type is recorded with the old and new amount and method, and the
        // event also emits the dispatch notification.
        await InsertEventAsync(conn, tx, scope, active.Id, eventType, active.CourierId, null, reason,
            new { amount, previousAmount = active.AmountDue, method, previousMethod }, null, now, ct);
    }

    /// <summary>
    /// Sipariş iptalinde transaction içinde çağrılır: açık zimmet sonlandırılır (yola çıkmamışsa
    /// iptal, çıkmışsa başarısız) ve zimmetin önceki durumu döndürülür.
    /// </summary>
    public async Task<string?> EndUndeliveredSourceDispatchAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string sourceType, string sourceId, string reason, DateTimeOffset now, CancellationToken ct)
    {
        // Only Assigned or Out dispatches are ended; a Delivered one is left alone.
        var active = await conn.QuerySingleOrDefaultAsync<DispatchRow>(new CommandDefinition(
            $"SELECT id AS Id, courier_id AS CourierId, delivery_status AS DeliveryStatus, settlement_status AS SettlementStatus, version AS Version, amount_due AS AmountDue, {_dialect.BoolAsInt("financial_tracking")} AS FinancialTracking FROM courier_dispatches WHERE tenant_id=@TenantId AND source_type=@SourceType AND source_id=@SourceId AND delivery_status IN ('Assigned','Out')",
            new { scope.TenantId, SourceType = sourceType, SourceId = sourceId }, transaction: tx, cancellationToken: ct));
        if (active is null)
        {
            return null;
        }

        // Out becomes Failed and Assigned becomes Cancelled, both with the caller's reason.
        var target = active.DeliveryStatus == "Out" ? "Failed" : "Cancelled";
        if (DeliveryStatuses.CanTransition(active.DeliveryStatus, target))
        {
            await ApplyTransitionCoreAsync(conn, tx, scope, active, target, reason, now, ct);
        }

        // Returns the status from before the ending, or null when there was no live dispatch.
        return active.DeliveryStatus;
    }

    /// <summary>
    /// Assigns a check's dispatch to the given courier, or moves it to that courier, inside the
    /// caller's transaction without departing it; null means done, and a result is an error.
    /// </summary>
    public async Task<CourierDispatchResult?> AssignFromCheckAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string checkId, CourierRow courier, string? promisedAtText, DateTimeOffset now, CancellationToken ct)
    {
        DateTimeOffset? promisedAt = null;
        // A null or unparsable promised time is treated as no change instead of an error.
        if (promisedAtText is not null && DateTimeOffset.TryParse(promisedAtText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed))
        {
            promisedAt = parsed;
        }

        var active = await conn.QuerySingleOrDefaultAsync<DispatchRow>(new CommandDefinition(
            $"SELECT id AS Id, courier_id AS CourierId, delivery_status AS DeliveryStatus, settlement_status AS SettlementStatus, version AS Version, amount_due AS AmountDue, {_dialect.BoolAsInt("financial_tracking")} AS FinancialTracking FROM courier_dispatches WHERE tenant_id=@TenantId AND source_type='RestaurantCheck' AND source_id=@SourceId AND delivery_status IN ('Assigned','Out','Delivered')",
            new { scope.TenantId, SourceId = checkId }, transaction: tx, cancellationToken: ct));
        // With no live dispatch, a new one is created as Assigned, carrying the parsed promised
        // time.
        if (active is null)
        {
            var info = await LoadSourceAsync(conn, tx, scope, "RestaurantCheck", checkId, ct);
            if (info.Error is not null) { return info.Error; }
            await InsertDispatchCoreAsync(conn, tx, scope, courier.Id, "RestaurantCheck", checkId, info, null, null, promisedAt, null, null, now, ct);
            return null;
        }

        // A Delivered dispatch is left as it is.
        if (active.DeliveryStatus is not ("Assigned" or "Out"))
        {
            return null;
        }

        if (active.CourierId != courier.Id)
        {
            // A courier switch first runs the kind-change checks, which may block it.
            var convert = await ApplyCourierKindChangeAsync(conn, tx, scope, active.Id, active.CourierId, courier, now, ct);
            if (convert is not null) { return convert; }
        }

        // promised_at keeps its old value when no new time was parsed, and the version grows even
        // when the courier is the same.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE courier_dispatches SET courier_id=@CourierId, promised_at=COALESCE(@PromisedAt, promised_at), updated_at=@Now, version=version+1 WHERE id=@Id",
            new { Id = active.Id, CourierId = courier.Id, PromisedAt = promisedAt, Now = now }, transaction: tx, cancellationToken: ct));
        // A courier change writes a REASSIGNED event, which emits the notification itself; with
        // the same courier no event is written, so the notification is emitted directly.
        if (active.CourierId != courier.Id)
        {
            await InsertEventAsync(conn, tx, scope, active.Id, "REASSIGNED", courier.Id, active.CourierId, "Adisyondan kurye değişti (assign-courier)", null, null, now, ct);
        }
        else
        {
            // Aynı kurye: söz verilen zaman değişmiş olabilir, zimmet bildirimi yine yayınlanır.
            await CourierEvents.EmitDispatchAsync(conn, tx, _dialect, scope, active.Id, now, ct);
        }

        return null;
    }

    /// <summary>
    /// True only when the check has a marketplace order whose delivery owner is set and is not
    /// RESTAURANT; a check without such an order gives false.
    /// </summary>
    public static async Task<bool> IsPlatformDeliveredCheckAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string checkId, CancellationToken ct)
    {
        var deliveryOwner = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT delivery_owner FROM online_marketplace_orders WHERE check_id=@Id AND tenant_id=@TenantId",
            new { Id = checkId, scope.TenantId }, transaction: tx, cancellationToken: ct));
        return deliveryOwner is not null && deliveryOwner != "RESTAURANT";
    }

    public async Task<object?> GetDispatchAsync(string id, AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Returns null when the dispatch is missing or lies outside the caller's tenant and
        // branch.
        return await LoadDispatchDetailAsync(conn, null, scope, id, ct);
    }

    public async Task<IReadOnlyList<DispatchListRow>> ListDispatchesAsync(DispatchFilter filter, AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // A zero or negative limit means 200, and every value is clamped to 1..500, so 1000 gives
        // 500.
        var limit = Math.Clamp(filter.Limit <= 0 ? 200 : filter.Limit, 1, 500);
        // Each filter is optional, since a null parameter disables its condition; business dates
        // are compared after the dialect turns the text into a date. The newest dispatches come
        // first.
        var sql = $@"SELECT {DispatchSelectColumns}
  FROM courier_dispatches d
  JOIN couriers c ON c.id = d.courier_id
 WHERE d.tenant_id=@TenantId AND d.branch_id=@BranchId
   AND (@Status IS NULL OR d.delivery_status=@Status)
   AND (@CourierId IS NULL OR d.courier_id=@CourierId)
   AND (@SourceType IS NULL OR d.source_type=@SourceType)
   AND (@From IS NULL OR d.business_date >= {_dialect.DateFromText("@From")})
   AND (@To IS NULL OR d.business_date <= {_dialect.DateFromText("@To")})
 ORDER BY d.dispatched_at DESC
 LIMIT @Limit";
        var rows = await conn.QueryAsync<DispatchListRow>(new CommandDefinition(
            sql,
            new
            {
                scope.TenantId,
                scope.BranchId,
                Status = NormalizeOptional(filter.Status),
                CourierId = NormalizeOptional(filter.CourierId),
                SourceType = NormalizeOptional(filter.SourceType),
                From = NormalizeOptional(filter.FromBusinessDate),
                To = NormalizeOptional(filter.ToBusinessDate),
                Limit = limit
            }, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// Column list shared by the list and detail queries; timestamps come back as text and flags as
    /// 0/1 through the dialect, matching the string and long fields of DispatchListRow.
    /// </summary>
    private string DispatchSelectColumns => $@"d.id AS Id, d.courier_id AS CourierId, c.name AS CourierName, d.source_type AS SourceType, d.source_id AS SourceId,
d.delivery_owner AS DeliveryOwner, d.collection_owner AS CollectionOwner, d.delivery_status AS DeliveryStatus,
d.settlement_status AS SettlementStatus, d.amount_due AS AmountDue,
{_dialect.TimestampAsText("d.business_date")} AS BusinessDate,
{_dialect.TimestampAsText("d.dispatched_at")} AS DispatchedAt, d.dispatched_by_user_id AS DispatchedByUserId,
{_dialect.TimestampAsText("d.departed_at")} AS DepartedAt, {_dialect.TimestampAsText("d.delivered_at")} AS DeliveredAt,
{_dialect.TimestampAsText("d.failed_at")} AS FailedAt, {_dialect.TimestampAsText("d.returned_at")} AS ReturnedAt,
{_dialect.TimestampAsText("d.cancelled_at")} AS CancelledAt, {_dialect.TimestampAsText("d.promised_at")} AS PromisedAt,
d.failure_reason AS FailureReason, {_dialect.BoolAsInt("d.financial_tracking")} AS FinancialTracking,
{_dialect.BoolAsInt("d.legacy_import")} AS LegacyImport, d.version AS Version";

    internal async Task<object?> LoadDispatchDetailAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, string id, CancellationToken ct)
    {
        // The head row is scoped to tenant and branch; the queries below filter by dispatch id
        // only and run only once the head is found.
        var sql = $@"SELECT {DispatchSelectColumns} FROM courier_dispatches d JOIN couriers c ON c.id=d.courier_id WHERE d.id=@Id AND d.tenant_id=@TenantId AND d.branch_id=@BranchId";
        var head = await conn.QuerySingleOrDefaultAsync<DispatchListRow>(new CommandDefinition(
            sql, new { Id = id, scope.TenantId, scope.BranchId }, transaction: tx, cancellationToken: ct));
        if (head is null) { return null; }

        var expectations = await conn.QueryAsync<ExpectationRow>(new CommandDefinition(
            "SELECT payment_method AS PaymentMethod, expected_amount AS ExpectedAmount FROM courier_dispatch_payment_expectations WHERE dispatch_id=@Id ORDER BY payment_method",
            new { Id = id }, transaction: tx, cancellationToken: ct));

        // Events come back in seq order, the numbering InsertEventAsync gave them.
        var events = await conn.QueryAsync<EventRow>(new CommandDefinition(
            $@"SELECT e.seq AS Seq, e.event_type AS EventType, e.courier_id AS CourierId, e.previous_courier_id AS PreviousCourierId,
       e.actor_user_id AS ActorUserId, e.reason AS Reason, e.metadata_json AS MetadataJson,
       {_dialect.TimestampAsText("e.occurred_at")} AS OccurredAt
  FROM courier_dispatch_events e WHERE e.dispatch_id=@Id ORDER BY e.seq",
            new { Id = id }, transaction: tx, cancellationToken: ct));

        // Only the newest external job is shown, with ties on created_at broken by id; it is null
        // for a dispatch never sent to a company.
        var external = await conn.QuerySingleOrDefaultAsync<ExternalDetailRow?>(new CommandDefinition(
            $@"SELECT company_code AS CompanyCode, hub_job_id AS HubJobId, external_status AS ExternalStatus, courier_name AS CourierName,
       courier_phone AS CourierPhone, {_dialect.TimestampAsText("estimated_delivery_at")} AS EstimatedDeliveryAt, last_error AS LastError
  FROM courier_external_jobs WHERE dispatch_id=@Id ORDER BY created_at DESC, id DESC LIMIT 1",
            new { Id = id }, transaction: tx, cancellationToken: ct));

        return new { dispatch = head, expectations = expectations.ToList(), events = events.ToList(), external };
    }

    // ============================================================== Yardımcılar

    private async Task<SourceInfo> LoadSourceAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope,
        string sourceType, string sourceId, CancellationToken ct)
    {
        // Returns the amount, owners and expected payments a dispatch for this source starts with,
        // or a SourceInfo carrying an error.
        switch (sourceType)
        {
            case "RestaurantCheck":
            {
                // The check must belong to this tenant and branch.
                var row = await conn.QuerySingleOrDefaultAsync<RestaurantSourceRow>(new CommandDefinition(
                    $"SELECT check_type AS CheckType, lifecycle_status AS LifecycleStatus, grand_total AS GrandTotal, collection_method AS CollectionMethod, order_source AS OrderSource, {_dialect.BoolAsInt("settled_at_order")} AS SettledAtOrder FROM restaurant_checks WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
                    new { Id = sourceId, scope.TenantId, scope.BranchId }, transaction: tx, cancellationToken: ct));
                if (row is null) { return SourceInfo.Fail(NotFound("Adisyon bulunamadı.")); }
                // Yalnız paket servis (Delivery) adisyonu zimmete girer.
                if (row.CheckType != "Delivery")
                {
                    return SourceInfo.Fail(Invalid("Yalnız paket servis adisyonu kuryeye verilebilir.", "SOURCE_NOT_DELIVERY"));
                }
                // Siparişte ödenip kapanmış adisyon: nakit/kart ise beklenen ödeme kuryede,
                // değilse tahsilat mağazadadır.
                if (row.LifecycleStatus == "Closed" && row.SettledAtOrder == 1)
                {
                    // A check paid and closed at order time can still be dispatched. CASH or CARD
                    // keeps collection with the courier and one expectation for the grand total;
                    // any other method sets collection to STORE with no expectation.
                    return row.CollectionMethod is "CASH" or "CARD"
                        ? new SourceInfo(null, row.GrandTotal, "STORE", "COURIER", new[] { (row.CollectionMethod, row.GrandTotal) })
                        : new SourceInfo(null, row.GrandTotal, "STORE", "STORE", Array.Empty<(string, long)>());
                }
                // Any other check that is not Open is rejected.
                if (row.LifecycleStatus != "Open")
                {
                    return SourceInfo.Fail(Invalid("Adisyon açık değil.", "SOURCE_NOT_OPEN"));
                }

                // A third-party check takes its owners from its marketplace order; if no order row
                // is found, it falls through to the defaults below.
                if (row.OrderSource == "ThirdParty")
                {
                    var online = await conn.QuerySingleOrDefaultAsync<OnlineSourceRow>(new CommandDefinition(
                        "SELECT normalized_status AS NormalizedStatus, total_minor AS TotalMinor, delivery_owner AS DeliveryOwner, payment_status AS PaymentStatus FROM online_marketplace_orders WHERE check_id=@Id AND tenant_id=@TenantId",
                        new { Id = sourceId, scope.TenantId }, transaction: tx, cancellationToken: ct));
                    if (online is not null)
                    {
                        var (mappedOwner, mappedCollector, expectedMethod, ownershipError) = MapOnlineOwnership(online);
                        if (ownershipError is not null)
                        {
                            return SourceInfo.Fail(ownershipError);
                        }

                        return new SourceInfo(null, row.GrandTotal, mappedOwner!, mappedCollector!,
                            expectedMethod is null ? Array.Empty<(string, long)>() : new[] { (expectedMethod, row.GrandTotal) });
                    }
                }

                // Açık adisyon: nakit/kart yöntemi varsa kuryeden beklenen ödeme olarak yazılır.
                var defaultMethod = row.CollectionMethod is "CASH" or "CARD"
                    ? new[] { (row.CollectionMethod, row.GrandTotal) }
                    : Array.Empty<(string, long)>();
                // Default for an open check: store delivery, courier collection, and an
                // expectation only for CASH or CARD, so a CASH check with total 1500 expects 1500
                // in cash.
                return new SourceInfo(null, row.GrandTotal,
                    "STORE", "COURIER", defaultMethod);
            }
            case "RetailPackage":
            {
                var row = await conn.QuerySingleOrDefaultAsync<PackageSourceRow>(new CommandDefinition(
                    $"SELECT status AS Status, grand_total AS GrandTotal, declared_method AS DeclaredMethod, {_dialect.BoolAsInt("settled_at_order")} AS SettledAtOrder FROM retail_package_orders WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
                    new { Id = sourceId, scope.TenantId, scope.BranchId }, transaction: tx, cancellationToken: ct));
                if (row is null) { return SourceInfo.Fail(NotFound("Paket sipariş bulunamadı.")); }
                // A package can be dispatched when Open, or when it was settled at order time and
                // closed as cash or card; in both cases its declared method becomes one
                // expectation for the full total.
                var settled = row.SettledAtOrder == 1
                              && row.Status is "ClosedCash" or "ClosedCard";
                if (row.Status != "Open" && !settled)
                {
                    return SourceInfo.Fail(Invalid("Paket sipariş açık değil.", "SOURCE_NOT_OPEN"));
                }

                // Beyan edilen ödeme yöntemi kuryeden beklenen ödeme olarak yazılır.
                return new SourceInfo(null, row.GrandTotal, "STORE", "COURIER",
                    new[] { (row.DeclaredMethod, row.GrandTotal) });
            }
            case "OnlineOrder":
            {
                // Online orders are matched by their own id here, not by a check id, and must
                // belong to this branch.
                var row = await conn.QuerySingleOrDefaultAsync<OnlineSourceRow>(new CommandDefinition(
                    "SELECT normalized_status AS NormalizedStatus, total_minor AS TotalMinor, delivery_owner AS DeliveryOwner, payment_status AS PaymentStatus FROM online_marketplace_orders WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
                    new { Id = sourceId, scope.TenantId, scope.BranchId }, transaction: tx, cancellationToken: ct));
                if (row is null) { return SourceInfo.Fail(NotFound("Online sipariş bulunamadı.")); }
                // Finished or refused marketplace statuses cannot be dispatched.
                if (row.NormalizedStatus is "REJECTED" or "CANCELLED" or "DELIVERED" or "COMPLETED" or "DELIVERY_FAILED")
                {
                    return SourceInfo.Fail(Invalid("Online sipariş kapanmış.", "SOURCE_NOT_OPEN"));
                }

                var (mappedOwner, mappedCollector, expectedMethod, ownershipError) = MapOnlineOwnership(row);
                if (ownershipError is not null)
                {
                    return SourceInfo.Fail(ownershipError);
                }

                // The amount is the marketplace total_minor, and the expectation uses the mapped
                // method, with none when that method is null.
                return new SourceInfo(null, row.TotalMinor, mappedOwner!, mappedCollector!,
                    expectedMethod is null ? Array.Empty<(string, long)>() : new[] { (expectedMethod, row.TotalMinor) });
            }
            default:
                return SourceInfo.Fail(Invalid("Geçersiz kaynak türü.", "SOURCE_TYPE_INVALID"));
        }
    }

    /// <summary>
    /// RESTAURANT becomes STORE, THIRD_PARTY stays, PICKUP is refused and anything else becomes
    /// PLATFORM. Collection goes to the courier only when the store delivers: CASH_ON_DELIVERY
    /// gives (STORE, COURIER, CASH) for a restaurant delivery but (PLATFORM, PLATFORM, CASH) for a
    /// platform one. PLATFORM_PREPAID always gives PLATFORM collection with PREPAID expected.
    /// </summary>
    private static (string? Owner, string? Collector, string? ExpectedMethod, CourierDispatchResult? Error) MapOnlineOwnership(OnlineSourceRow online)
    {
        var owner = online.DeliveryOwner switch
        {
            "RESTAURANT" => "STORE",
            "THIRD_PARTY" => "THIRD_PARTY",
            "PICKUP" => null,
            _ => "PLATFORM"
        };
        // PICKUP returns an error together with placeholder owners; callers check the error first
        // and do not use them.
        if (owner is null)
        {
            return ("STORE", "NONE", null,
                Invalid("Gel-al (PICKUP) siparişi kuryeye verilemez.", "SOURCE_PICKUP"));
        }

        var storeDelivered = owner == "STORE";
        return online.PaymentStatus switch
        {
            "PLATFORM_PREPAID" => (owner, "PLATFORM", "PREPAID", null),
            "CASH_ON_DELIVERY" => (owner, storeDelivered ? "COURIER" : "PLATFORM", "CASH", null),
            "CARD_ON_DELIVERY" => (owner, storeDelivered ? "COURIER" : "PLATFORM", "CARD", null),
            // Ödeme restoranda alınır: tahsilat mağazada, beklenen ödeme yok.
            "RESTAURANT_PAYMENT" => (owner, "STORE", null, null),
            // Bilinmeyen ödeme durumu: beklenen ödeme yöntemi yazılmaz.
            _ => (owner, storeDelivered ? "COURIER" : "PLATFORM", null, null)
        };
    }

    /// <summary>
    /// Returns null for a missing, inactive or other-branch courier; a courier with no branch may
    /// be used in any branch.
    /// </summary>
    internal async Task<CourierRow?> LoadActiveCourierAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, string courierId, CancellationToken ct)
    {
        var courier = await LoadCourierAsync(conn, tx, scope, courierId, ct);
        if (courier is null || courier.IsActive != 1)
        {
            return null;
        }

        // Başka şubeye bağlı kurye bu şubede kullanılamaz.
        if (courier.BranchId is not null && courier.BranchId != scope.BranchId)
        {
            return null;
        }

        return courier;
    }

    /// <summary>
    /// Loads the small dispatch row used for decisions, scoped to tenant and branch, so another
    /// branch's dispatch reads as missing.
    /// </summary>
    internal async Task<DispatchRow?> LoadDispatchRowAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, string id, CancellationToken ct)
    {
        const string sql = @"SELECT id AS Id, courier_id AS CourierId, delivery_status AS DeliveryStatus, settlement_status AS SettlementStatus, version AS Version, amount_due AS AmountDue, {0} AS FinancialTracking FROM courier_dispatches WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId";
        return await conn.QuerySingleOrDefaultAsync<DispatchRow>(new CommandDefinition(
            string.Format(sql, _dialect.BoolAsInt("financial_tracking")), new { Id = id, scope.TenantId, scope.BranchId }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Events are numbered per dispatch as the highest seq plus one, so a dispatch with events 1 to
    /// 3 gets 4 and its first event gets 1. Metadata is stored as JSON text or null, and every
    /// event also emits the dispatch notification.
    /// </summary>
    internal async Task InsertEventAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string dispatchId,
        string eventType, string? courierId, string? previousCourierId, string? reason, object? metadata, string? deviceId, DateTimeOffset now, CancellationToken ct)
    {
        var nextSeq = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(MAX(seq),0)+1 FROM courier_dispatch_events WHERE dispatch_id=@Id", new { Id = dispatchId }, transaction: tx, cancellationToken: ct));
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO courier_dispatch_events
 (id, tenant_id, branch_id, dispatch_id, seq, event_type, courier_id, previous_courier_id, actor_user_id, device_id, reason, metadata_json, occurred_at, created_at)
VALUES (@Id, @TenantId, @BranchId, @DispatchId, @Seq, @EventType, @CourierId, @PreviousCourierId, @ActorUserId, @DeviceId, @Reason, @MetadataJson, @Now, @Now)",
            new
            {
                Id = Ulid.NewUlid(now),
                scope.TenantId,
                scope.BranchId,
                DispatchId = dispatchId,
                Seq = nextSeq,
                EventType = eventType,
                CourierId = courierId,
                PreviousCourierId = previousCourierId,
                ActorUserId = scope.UserId,
                DeviceId = deviceId,
                Reason = reason,
                MetadataJson = metadata is null ? null : JsonSerializer.Serialize(metadata),
                Now = now
            }, transaction: tx, cancellationToken: ct));
        await CourierEvents.EmitDispatchAsync(conn, tx, _dialect, scope, dispatchId, now, ct);
    }

    /// <summary>
    /// Blank or whitespace becomes null; any other value is trimmed.
    /// </summary>
    private static string? NormalizeOptional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// A blank kind means INTERNAL, and the kind is upper-cased before CourierKinds checks it. An
    /// internal courier drops any company code. A company courier needs a code that, after trimming
    /// and lower-casing, fits the pattern (' Acme-1 ' becomes 'acme-1'), and it may not link a user
    /// or an employee.
    /// </summary>
    private static (string Kind, string? CompanyCode, CourierDispatchResult? Error) NormalizeKind(UpsertCourierRequest request)
    {
        var kind = string.IsNullOrWhiteSpace(request.Kind) ? "INTERNAL" : request.Kind.Trim().ToUpperInvariant();
        if (!CourierKinds.IsValid(kind))
        {
            return (kind, null, Invalid("Geçersiz kurye türü.", "COURIER_KIND_INVALID"));
        }

        if (kind == "INTERNAL")
        {
            return (kind, null, null);
        }

        // Firma kuryesi: geçerli firma kodu zorunlu, kullanıcı/personel bağlanamaz.
        var companyCode = NormalizeOptional(request.CompanyCode)?.ToLowerInvariant();
        if (companyCode is null || !CompanyCodePattern.IsMatch(companyCode))
        {
            return (kind, null, Invalid("Kurye firması kodu zorunludur (küçük harf, rakam, tire).", "COURIER_COMPANY_CODE_INVALID"));
        }

        if (!string.IsNullOrWhiteSpace(request.UserId) || !string.IsNullOrWhiteSpace(request.EmployeeId))
        {
            return (kind, null, Invalid("Kurye firmasına kullanıcı/personel bağlanamaz.", "COURIER_COMPANY_NO_LINKS"));
        }

        return (kind, companyCode, null);
    }

    /// <summary>
    /// Internal couriers always pass. A company courier accepts only store-delivered sources, which
    /// must then pass CourierExternal's own source rules; a failure there becomes a 400 with that
    /// message and code.
    /// </summary>
    private static async Task<CourierDispatchResult?> ValidateExternalCourierAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        CourierRow courier, string deliveryOwner, string sourceType, string sourceId, CancellationToken ct)
    {
        if (courier.Kind != "EXTERNAL_COMPANY")
        {
            return null;
        }

        if (deliveryOwner != "STORE")
        {
            return Invalid("Platform teslimatlı sipariş kurye firmasına verilemez.", "EXTERNAL_SOURCE_NOT_SUPPORTED");
        }

        var error = await CourierExternal.ValidateSourceAsync(conn, tx, scope, sourceType, sourceId, ct);
        return error is null ? null : Invalid(error.Value.Message, error.Value.ErrorCode);
    }

    /// <summary>
    /// Zimmette kurye türü (firma/dahili) değiştiğinde sahiplik ve tahsilat alanlarını yeniden
    /// belirler: tahsilat kaydı varken değişiklik yasaktır; firmaya geçişte kaynak firma kurallarıyla
    /// doğrulanır, dahiliye dönüşte kaynak yeniden yüklenir. Önceki kurye firmaysa aktif iş iptal,
    /// yeni kurye firmaysa oluşturma kuyruğuna yazılır. Dönüş değeri doluysa çağıran işlemi geri almalı.
    /// </summary>
    private async Task<CourierDispatchResult?> ApplyCourierKindChangeAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string dispatchId, string oldCourierId, CourierRow newCourier, DateTimeOffset now, CancellationToken ct)
    {
        // Looks up the old courier's kind; when neither side is a company courier, nothing
        // changes.
        var previous = await CourierExternal.LoadKindAsync(conn, tx, oldCourierId, ct);
        var newExternal = newCourier.Kind == "EXTERNAL_COMPANY";
        if (!previous.IsExternal && !newExternal)
        {
            return null;
        }

        // QuerySingleAsync throws when the dispatch row is missing instead of returning null.
        var dispatch = await conn.QuerySingleAsync<DispatchSourceRow>(new CommandDefinition(
            "SELECT source_type AS SourceType, source_id AS SourceId FROM courier_dispatches WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = dispatchId, scope.TenantId }, transaction: tx, cancellationToken: ct));
        if (newExternal)
        {
            // A move to a company courier reads the source again, so its current state and
            // delivery owner are checked the same way as on creation.
            var info = await LoadSourceAsync(conn, tx, scope, dispatch.SourceType, dispatch.SourceId, ct);
            if (info.Error is not null) { return info.Error; }
            var external = await ValidateExternalCourierAsync(conn, tx, scope, newCourier, info.DeliveryOwner, dispatch.SourceType, dispatch.SourceId, ct);
            if (external is not null) { return external; }
        }

        // The owner fields change only when the kind flips; a company-to-company move keeps them
        // and only swaps the queued jobs below.
        if (previous.IsExternal != newExternal)
        {
            var entryCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM courier_account_entries WHERE dispatch_id=@Id", new { Id = dispatchId }, transaction: tx, cancellationToken: ct));
            // Any ledger entry on the dispatch blocks the flip with a 409.
            if (entryCount > 0)
            {
                return Conflict("Tahsilat kaydı olan zimmetin kurye türü (firma/dahili) değiştirilemez.", "COURIER_KIND_CHANGE_BLOCKED");
            }

            string deliveryOwner, collectionOwner;
            if (newExternal)
            {
                deliveryOwner = "THIRD_PARTY";
                collectionOwner = "NONE";
            }
            else
            {
                // When going back to an internal courier, the owners are derived again from the
                // source's defaults.
                var info = await LoadSourceAsync(conn, tx, scope, dispatch.SourceType, dispatch.SourceId, ct);
                if (info.Error is not null) { return info.Error; }
                deliveryOwner = info.DeliveryOwner;
                collectionOwner = info.CollectionOwner;
            }

            // financial_tracking follows the new collection owner and is 1 only for COURIER.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE courier_dispatches SET delivery_owner=@DeliveryOwner, collection_owner=@CollectionOwner, financial_tracking=@Tracking WHERE id=@Id",
                new { Id = dispatchId, DeliveryOwner = deliveryOwner, CollectionOwner = collectionOwner, Tracking = collectionOwner == "COURIER" ? 1 : 0 }, transaction: tx, cancellationToken: ct));
        }

        // The old company's active job is queued for cancellation and, for a company target, a
        // create job is queued, so a company-to-company move cancels one job and creates another.
        if (previous.IsExternal)
        {
            await CourierExternal.EnqueueCancelIfActiveAsync(conn, tx, scope, dispatchId, now, ct);
        }

        if (newExternal)
        {
            await CourierExternal.EnqueueCreateAsync(conn, tx, scope, dispatchId, newCourier.CompanyCode!, now, ct);
        }

        return null;
    }

    /// <summary>
    /// Each result helper pairs an HTTP status with a body of error text and code; Conflict adds
    /// the extra object only when one is given.
    /// </summary>
    private static CourierDispatchResult Ok(object body) => new(StatusCodes.Status200OK, body);
    private static CourierDispatchResult Invalid(string message, string code) => new(StatusCodes.Status400BadRequest, new { error = message, code });
    private static CourierDispatchResult NotFound(string message) => new(StatusCodes.Status404NotFound, new { error = message, code = "NOT_FOUND" });
    private static CourierDispatchResult Conflict(string message, string code, object? extra = null) =>
        new(StatusCodes.Status409Conflict, extra is null ? (object)new { error = message, code } : new { error = message, code, extra });
    private static CourierDispatchResult Disabled() => new(StatusCodes.Status403Forbidden,
        new { error = "Kurye zimmeti bu şubede kapalı.", code = "COURIER_DISPATCH_DISABLED" });

    /// <summary>
    /// Rolls the transaction back before returning a refusal, so none of the writes made before an
    /// early exit survive.
    /// </summary>
    private static CourierDispatchResult Rollback(IDbTransaction tx, CourierDispatchResult result)
    {
        tx.Rollback();
        return result;
    }

    private static void SafeRollback(IDbTransaction tx) => TransactionRetry.SafeRollback(tx);

    private static bool IsUniqueViolation(Exception ex) => TransactionRetry.IsUniqueViolation(ex);

    // ============================================================== Satır tipleri

    public sealed record DispatchFilter(string? Status, string? CourierId, string? SourceType, string? FromBusinessDate, string? ToBusinessDate, int Limit);

    private sealed record SourceInfo(CourierDispatchResult? Error, long AmountDue, string DeliveryOwner, string CollectionOwner,
        IReadOnlyList<(string Method, long Amount)> Expectations)
    {
        /// <summary>
        /// Fail fills the other fields with placeholders, which callers never read because they
        /// check Error first.
        /// </summary>
        public static SourceInfo Fail(CourierDispatchResult error) => new(error, 0, "STORE", "COURIER", Array.Empty<(string, long)>());
    }

    private sealed record DispatchSourceRow(string SourceType, string SourceId);

    /// <summary>
    /// IsActive holds the dialect's 0/1 form, and Kind defaults to INTERNAL when not supplied.
    /// </summary>
    public sealed record CourierRow(string Id, string Name, string? Phone, string? UserId, string? EmployeeId, string? BranchId,
        long IsActive, long RowVersion, string Kind = "INTERNAL", string? CompanyCode = null);

    public sealed record DispatchListRow(string Id, string CourierId, string CourierName, string SourceType, string SourceId,
        string DeliveryOwner, string CollectionOwner, string DeliveryStatus, string SettlementStatus, long AmountDue,
        string BusinessDate, string DispatchedAt, string? DispatchedByUserId, string? DepartedAt, string? DeliveredAt,
        string? FailedAt, string? ReturnedAt, string? CancelledAt, string? PromisedAt, string? FailureReason,
        long FinancialTracking, long LegacyImport, long Version);

    /// <summary>
    /// AmountDue and FinancialTracking default to 0 and 1 when the record is built without them.
    /// </summary>
    internal sealed record DispatchRow(string Id, string CourierId, string DeliveryStatus, string SettlementStatus, long Version,
        long AmountDue = 0, long FinancialTracking = 1);

    private sealed record ExpectationRow(string PaymentMethod, long ExpectedAmount);

    private sealed record ExternalDetailRow(string? CompanyCode, string? HubJobId, string? ExternalStatus, string? CourierName,
        string? CourierPhone, string? EstimatedDeliveryAt, string? LastError);

    private sealed record EventRow(long Seq, string EventType, string? CourierId, string? PreviousCourierId, string? ActorUserId,
        string? Reason, string? MetadataJson, string OccurredAt);

    private sealed record RestaurantSourceRow(string CheckType, string LifecycleStatus, long GrandTotal, string? CollectionMethod,
        string? OrderSource, long SettledAtOrder);

    private sealed record PackageSourceRow(string Status, long GrandTotal, string DeclaredMethod, long SettledAtOrder = 0);

    private sealed record OnlineSourceRow(string NormalizedStatus, long TotalMinor, string DeliveryOwner, string PaymentStatus);
}
