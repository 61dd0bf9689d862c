/*
 * Exposes minimal-API routes for managing a tenant's waste reasons and for posting stock waste
 * documents that reduce stock. Every mutating handler runs one transaction: it validates, writes
 * rows, an audit record and, for reasons, a reason event, and only then commits. Early failures
 * roll back through Rollback. A waste post gets a document id derived from tenant, branch and
 * clientRequestId. ExecuteWasteAsync replays an earlier document if one exists, validates the
 * reason, warehouse, products and variants, then writes movements, splitting recipe lines across
 * their components. Its create audit row is what TryReadExistingAsync later reads back to answer
 * repeated requests.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Industry;
using Drabeno.LocalCore.Licensing.Modules;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.LocalCore.Sales;

namespace Drabeno.LocalCore.Warehouses;

// POST /stock/waste = "stoktan düş", belge türü STOCK_WASTE. Zayi nedeni zorunludur;
// belge türü ve neden her hareket satırına kopyalanır. Reçeteli ürünlerde düşüm
// bileşenlere dağıtılır. Şube `negative_stock_mode` ayarına göre negatif stok ya
// reddedilir ya da uyarı olarak işaretlenir. Aynı clientRequestId ile gelen tekrar
// istek, yazılmış belgeyi döndürür. Zayi nedenleri backoffice uçlarıyla yönetilir.
public static class StockWasteEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Policy for the active-reason list only; the backoffice reason routes use the literal
    /// "stock.adjust" policy and the waste post uses "stock.waste.create".
    /// </summary>
    public const string ReadPolicy = "stock-waste-reasons-read";
    /// <summary>
    /// Stamped on every movement this file writes, and used by TryReadExistingAsync to filter
    /// stock_movements when a document is replayed.
    /// </summary>
    public const string DocumentType = "STOCK_WASTE";
    /// <summary>
    /// Upper bound on a line quantity. TryCost divides by 1000, so quantities are in thousandths:
    /// 1500 means 1.5 units. The cap also keeps unit cost times quantity within the decimal range
    /// that TryCost works in.
    /// </summary>
    const long MaxQuantityScaled = 1_000_000_000_000L;
    /// <summary>
    /// Requests with more lines than this are rejected with 400 before any database work.
    /// </summary>
    const int MaxLines = 200;
    /// <summary>
    /// Checked against the trimmed note, so surrounding whitespace does not count toward the limit.
    /// </summary>
    const int MaxNoteLength = 500;
    /// <summary>
    /// Applies to the trimmed id. Together with the empty check, the accepted length is 1 to 64
    /// characters.
    /// </summary>
    const int MaxClientRequestIdLength = 64;
    /// <summary>
    /// Entity type of the create audit row. That row doubles as the idempotency record, so changing
    /// this value would stop existing documents from being found on replay.
    /// </summary>
    const string AuditEntityType = "StockWaste";

    // Etiketler tr-TR kültürüyle karşılaştırılır (i/İ/ı/I tuzağına karşı), "Çay" ile
    // "çay" tek sayılır.
    static readonly System.Globalization.CultureInfo TurkishCulture =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Dapper target for SelectReasons. The flags come back as long via BoolAsInt so that both SQL
    /// dialects map to the same shape.
    /// </summary>
    internal sealed class ReasonRow
    {
        public string Id { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public long SortOrder { get; set; }
        public long IsActive { get; set; }
        public long IsSystem { get; set; }

        public StockWasteReasonResponse ToResponse()
        {
            // Any nonzero flag becomes true; SortOrder is narrowed to int for the response.
            return new StockWasteReasonResponse(Id, Code, Label, (int)SortOrder, IsActive != 0, IsSystem != 0);
        }
    }

    /// <summary>
    /// Carries a ready HTTP result out of the local WriteMovementAsync, which cannot return one to
    /// the handler directly. ExecuteWasteAsync catches it, rolls back every movement written so far
    /// and returns the result.
    /// </summary>
    private sealed class WasteRejectedException(IResult result) : Exception
    {
        public IResult Result { get; } = result;
    }

    /// <summary>
    /// Registers all seven routes. The waste post also goes through the ModifyStock license filter
    /// and needs the "stok_sayim" module; the reason routes do not.
    /// </summary>
    public static IEndpointRouteBuilder MapStockWasteEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/stock/waste-reasons", ListActiveAsync)
            .RequireAuthorization(ReadPolicy)
            .Produces<List<StockWasteReasonResponse>>();
        app.MapGet("/backoffice/waste-reasons", ListAllAsync)
            .RequireAuthorization("stock.adjust")
            .Produces<List<StockWasteReasonResponse>>();
        app.MapPost("/backoffice/waste-reasons", CreateAsync)
            .RequireAuthorization("stock.adjust")
            .Produces<StockWasteReasonResponse>();
        app.MapPut("/backoffice/waste-reasons/{id}", UpdateAsync)
            .RequireAuthorization("stock.adjust")
            .Produces<StockWasteReasonResponse>();
        app.MapPost("/backoffice/waste-reasons/reorder", ReorderAsync)
            .RequireAuthorization("stock.adjust")
            .Produces<List<StockWasteReasonResponse>>();
        app.MapDelete("/backoffice/waste-reasons/{id}", DeleteAsync)
            .RequireAuthorization("stock.adjust");

        app.MapPost("/stock/waste", CreateWasteAsync)
            .RequireAuthorization("stock.waste.create")
            .AddEndpointFilter(new Licensing.LicenseGuardFilter(Licensing.LicensePermission.ModifyStock))
            .RequireModule("stok_sayim")
            .Produces<StockWasteResponse>();
        return app;
    }

    /// <summary>
    /// Shared projection; callers append their own WHERE and ORDER BY. The quoted aliases keep the
    /// column names matching ReasonRow's properties even where the database folds unquoted names to
    /// lower case.
    /// </summary>
    static string SelectReasons(SqlDialect dialect) => $"""
        SELECT id AS "Id", code AS "Code", label AS "Label", sort_order AS "SortOrder",
               {dialect.BoolAsInt("is_active")} AS "IsActive", {dialect.BoolAsInt("is_system")} AS "IsSystem"
          FROM stock_waste_reasons
        """;

    /// <summary>
    /// Returns only active, non-deleted reasons of the caller's tenant, ordered by sort_order and
    /// then label. This is the list a terminal offers for picking.
    /// </summary>
    static async Task<IResult> ListActiveAsync(ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var sql = SelectReasons(dialect) + """

             WHERE tenant_id=@TenantId AND is_active=1 AND deleted_at IS NULL
             ORDER BY sort_order, label
            """;
        var rows = await conn.QueryListSafeAsync<ReasonRow>(new CommandDefinition(sql, new { scope.TenantId }, cancellationToken: ct));
        return Results.Ok(rows.Select(r => r.ToResponse()).ToList());
    }

    /// <summary>
    /// Backoffice view: unlike ListActiveAsync it also returns inactive reasons, but still excludes
    /// soft-deleted ones.
    /// </summary>
    static async Task<IResult> ListAllAsync(ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var responses = await ListAllRowsAsync(conn, tx: null, dialect, scope.TenantId, ct);
        return Results.Ok(responses);
    }

    /// <summary>
    /// Takes an optional transaction so that ReorderAsync can read its own uncommitted sort_order
    /// updates before it commits.
    /// </summary>
    static async Task<List<StockWasteReasonResponse>> ListAllRowsAsync(IDbConnection conn, IDbTransaction? tx,
        SqlDialect dialect, string tenantId, CancellationToken ct)
    {
        var sql = SelectReasons(dialect) + """

             WHERE tenant_id=@TenantId AND deleted_at IS NULL
             ORDER BY sort_order, label
            """;
        var rows = await conn.QueryListSafeAsync<ReasonRow>(new CommandDefinition(sql, new { TenantId = tenantId }, transaction: tx, cancellationToken: ct));
        return rows.Select(r => r.ToResponse()).ToList();
    }

    /// <summary>
    /// Returns null for an id that belongs to another tenant or is soft-deleted, so update and
    /// delete answer 404 in both cases.
    /// </summary>
    static async Task<ReasonRow?> GetReasonAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        string tenantId, string id, CancellationToken ct)
    {
        var sql = SelectReasons(dialect) + """

             WHERE tenant_id=@TenantId AND id=@Id AND deleted_at IS NULL
            """;
        var rows = await conn.QueryListSafeAsync<ReasonRow>(new CommandDefinition(sql, new { TenantId = tenantId, Id = id }, transaction: tx, cancellationToken: ct));
        return rows.FirstOrDefault();
    }

    /// <summary>
    /// Trims first, then checks the length, so "  Kırık  " counts as 5 characters. It returns null
    /// exactly when it sets error, and callers rely on that pairing with error!.
    /// </summary>
    static string? NormalizeLabel(string? label, out IResult? error)
    {
        error = null;
        var trimmed = label?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            error = Invalid("Neden adı zorunludur.", "WASTE_REASON_LABEL_REQUIRED");
            return null;
        }
        if (trimmed.Length > StockWasteReasons.MaxLabelLength)
        {
            error = Invalid("Neden adı 80 karakteri geçemez.", "WASTE_REASON_LABEL_TOO_LONG");
            return null;
        }
        return trimmed;
    }

    /// <summary>
    /// Validates the label before opening a connection. The duplicate check, code generation,
    /// sort-order choice, insert, audit and event then all share one transaction.
    /// </summary>
    static async Task<IResult> CreateAsync(CreateStockWasteReasonRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var label = NormalizeLabel(request.Label, out var labelError);
        if (label is null) return labelError!;

        var scope = AuthenticatedScope.From(user);
        // One timestamp is used for the ULID, created_at, updated_at, the audit row and the event,
        // so they all agree.
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Küçük-büyük harf bağımsız benzersizlik, insert'ten önce aynı işlem
            // içinde tr-TR karşılaştırmasıyla denetlenir.
            if (await LabelTakenAsync(conn, tx, scope.TenantId, label, exceptId: null, ct))
                return Rollback(tx, DuplicateLabel());

            // Gets the reason's code from StockWasteReasons using the label, inside the same
            // transaction as the insert.
            var code = await StockWasteReasons.GenerateCodeAsync(conn, tx, scope.TenantId, label, ct);

            // sort_order client'tan gelirse ona uyulur; gelmezse mevcut listenin
            // sonuna eklenir (MAX+1).
            var sortOrder = request.SortOrder ?? (int)await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COALESCE(MAX(sort_order),-1)+1 FROM stock_waste_reasons WHERE tenant_id=@TenantId AND deleted_at IS NULL",
                new { TenantId = scope.TenantId }, tx, cancellationToken: ct));

            // The new id is a ULID built from the request time, so ids created later sort after
            // earlier ones.
            var id = Ulid.NewUlid(now);
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO stock_waste_reasons
                    (id, tenant_id, code, label, sort_order, is_active, is_system, row_version, created_at, updated_at)
                VALUES (@Id, @TenantId, @Code, @Label, @SortOrder, 1, 0, 1, @Now, @Now)
                """,
                new
                {
                    Id = id,
                    scope.TenantId,
                    Code = code,
                    Label = label,
                    SortOrder = sortOrder,
                    Now = now,
                }, tx, cancellationToken: ct));

            // The old value is null because nothing existed before. The new value records code,
            // label and the sort order that was actually chosen.
            await AuditAsync(conn, tx, dialect, scope, "stock.waste_reason.create", "StockWasteReason", id,
                null, new Dictionary<string, object?> { ["code"] = code, ["label"] = label, ["sortOrder"] = sortOrder },
                now, ct);
            // The event is written inside the transaction, so it is committed or rolled back
            // together with the reason row.
            await StockWasteReasonEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
                scope.UserId, id, now, ct);
            tx.Commit();
            return Results.Ok(new StockWasteReasonResponse(id, code, label, sortOrder, IsActive: true, IsSystem: false));
        }
        catch (Exception exception) when (TransactionRetry.IsUniqueViolation(exception))
        {
            // Reached when a concurrent create slipped past LabelTakenAsync and the database's
            // unique constraint fired. The caller gets the same 409 as the early check.
            tx.Rollback();
            return DuplicateLabel();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    // Hem erken tr-TR kontrolü hem de unique violation son çaresi aynı sonucu üretir.
    static async Task<bool> LabelTakenAsync(IDbConnection conn, IDbTransaction? tx, string tenantId,
        string label, string? exceptId, CancellationToken ct)
    {
        // Loads every non-deleted label of the tenant and compares them in memory with tr-TR
        // ignore-case rules, rather than comparing in SQL. Inactive reasons still count as taken.
        // A null exceptId excludes nothing; UpdateAsync passes the reason's own id so a reason
        // never clashes with itself.
        var labels = await conn.QueryAsync<(string id, string label)>(new CommandDefinition(
            "SELECT id, label FROM stock_waste_reasons WHERE tenant_id=@TenantId AND deleted_at IS NULL",
            new { TenantId = tenantId }, tx, cancellationToken: ct));
        return labels.Any(r => r.id != exceptId
            && string.Compare(r.label, label, TurkishCulture, System.Globalization.CompareOptions.IgnoreCase) == 0);
    }

    static IResult DuplicateLabel() =>
        Conflict("Bu adla bir zayi nedeni zaten var.", "WASTE_REASON_DUPLICATE");

    /// <summary>
    /// Only fields sent in the request change. Code and IsSystem are never touched here, and the
    /// response reports them from the stored row.
    /// </summary>
    static async Task<IResult> UpdateAsync(string id, UpdateStockWasteReasonRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // PATCH gibi kısmi güncelleme — verilmeyen alanlar mevcut değerde kalır.
        string? label = null;
        // A null label keeps the current one. An empty or whitespace label is not null, so it goes
        // through NormalizeLabel and is rejected with 400.
        if (request.Label is not null)
        {
            label = NormalizeLabel(request.Label, out var labelError);
            if (label is null) return labelError!;
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var current = await GetReasonAsync(conn, tx, dialect, scope.TenantId, id, ct);
            if (current is null)
                return Rollback(tx, Results.NotFound(new { error = "Zayi nedeni bulunamadı.", code = "WASTE_REASON_NOT_FOUND" }));

            // Etiket gerçekten değiştiyse başka bir nedenle çakışmamalı.
            if (label is not null && label != current.Label
                && await LabelTakenAsync(conn, tx, scope.TenantId, label, current.Id, ct))
                return Rollback(tx, DuplicateLabel());

            // The duplicate check runs only on an ordinal change. A case-only rename such as "çay"
            // to "Çay" still reaches LabelTakenAsync, but it passes because the reason's own id is
            // excluded.
            var normalized = label ?? current.Label;
            // Missing sort order and active flag fall back to the stored values; IsActive is
            // stored as 0/1, so it is converted back to bool first.
            var newSort = request.SortOrder ?? (int)current.SortOrder;
            var newActive = request.IsActive ?? current.IsActive != 0;
            // Bumps row_version on every update, even when the values sent equal the stored ones.
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE stock_waste_reasons
                   SET label=@Label, sort_order=@SortOrder, is_active=@IsActive, updated_at=@Now, row_version=row_version+1
                 WHERE id=@Id AND tenant_id=@TenantId
                """,
                new
                {
                    Id = id,
                    scope.TenantId,
                    Label = normalized,
                    SortOrder = newSort,
                    IsActive = newActive ? 1 : 0,
                    Now = now,
                }, tx, cancellationToken: ct));

            // The audit row holds both before and after values for the three editable fields, so
            // the change can be reconstructed.
            await AuditAsync(conn, tx, dialect, scope, "stock.waste_reason.update", "StockWasteReason", id,
                new Dictionary<string, object?>
                {
                    ["label"] = current.Label,
                    ["sortOrder"] = current.SortOrder,
                    ["isActive"] = current.IsActive != 0,
                },
                new Dictionary<string, object?>
                {
                    ["label"] = normalized,
                    ["sortOrder"] = newSort,
                    ["isActive"] = newActive,
                }, now, ct);
            await StockWasteReasonEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
                scope.UserId, id, now, ct);
            tx.Commit();
            return Results.Ok(new StockWasteReasonResponse(id, current.Code, normalized, newSort, newActive, current.IsSystem != 0));
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    // Reorder yalnız mevcut kayıtları numaralandırır; bilinmeyen id reddedilir.
    static async Task<IResult> ReorderAsync(ReorderStockWasteReasonsRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // Blank entries are dropped and the rest trimmed before the checks. Duplicates are
        // detected after trimming, so ["A", " A"] counts as a repeat and is rejected.
        var ids = (request.OrderedIds ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList() ?? new List<string>();
        if (ids.Count == 0 || ids.Distinct(StringComparer.Ordinal).Count() != ids.Count)
            return Invalid("Sıralama listesi boş ya da tekrarlı.", "WASTE_REASON_ORDER_INVALID");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Known ids include inactive reasons, so an inactive reason may be placed anywhere in
            // the order; only soft-deleted ids count as unknown.
            var knownIds = await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT id FROM stock_waste_reasons WHERE tenant_id=@TenantId AND deleted_at IS NULL",
                new { TenantId = scope.TenantId }, tx, cancellationToken: ct));
            var known = knownIds.ToHashSet(StringComparer.Ordinal);
            if (ids.Any(id => !known.Contains(id)))
                return Rollback(tx, Invalid("Sıralama listesinde bilinmeyen neden var.", "WASTE_REASON_ORDER_INVALID"));

            // Yalnız sort_order gerçekten değiştiyse dokunulur — event de
            // yalnız değişen için yayılır.
            var changed = new List<string>();
            // Position i in the request becomes sort_order i. The sort_order<>@SortOrder guard
            // turns an unchanged row into a no-op: affected is 0, row_version is not bumped and no
            // event is emitted for it.
            for (var i = 0; i < ids.Count; i++)
            {
                var affected = await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE stock_waste_reasons SET sort_order=@SortOrder, updated_at=@Now, row_version=row_version+1
                     WHERE id=@Id AND tenant_id=@TenantId AND sort_order<>@SortOrder
                    """,
                    new { Id = ids[i], TenantId = scope.TenantId, SortOrder = i, Now = now }, tx, cancellationToken: ct));
                if (affected > 0) changed.Add(ids[i]);
            }

            // Body'de adı geçmeyen aktif/pasif kayıtlar sona geçer (kaybolmasın) —
            // mevcut sort_order sırasına göre.
            var allSortedIds = (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT id FROM stock_waste_reasons WHERE tenant_id=@TenantId AND deleted_at IS NULL ORDER BY sort_order, label",
                new { TenantId = scope.TenantId }, tx, cancellationToken: ct))).ToList();
            // Reasons missing from the request are read after the first loop and keep their
            // relative order. Example with reasons A to E and a request of [C, A]: C gets 0, A
            // gets 1, and B, D, E get 2, 3, 4.
            var rest = allSortedIds.Where(x => !ids.Contains(x)).ToList();
            for (var i = 0; i < rest.Count; i++)
            {
                var affected = await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE stock_waste_reasons SET sort_order=@SortOrder, updated_at=@Now, row_version=row_version+1
                     WHERE id=@Id AND tenant_id=@TenantId AND sort_order<>@SortOrder
                    """,
                    new { Id = rest[i], TenantId = scope.TenantId, SortOrder = ids.Count + i, Now = now }, tx, cancellationToken: ct));
                if (affected > 0) changed.Add(rest[i]);
            }

            // The reorder affects the tenant's whole list, so the audit entity id is the tenant id
            // and the new value is the requested id list.
            await AuditAsync(conn, tx, dialect, scope, "stock.waste_reason.reorder", "StockWasteReason", scope.TenantId,
                null, new { ids }, now, ct);
            // One event per reason whose sort_order actually changed, covering both the requested
            // and the appended reasons.
            foreach (var id in changed)
                await StockWasteReasonEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
                    scope.UserId, id, now, ct);

            // The final list is read inside the transaction, so it already reflects this call's
            // updates when returned.
            var responses = await ListAllRowsAsync(conn, tx, dialect, scope.TenantId, ct);
            tx.Commit();
            return Results.Ok(responses);
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    // Silme yumuşaktır: kayıt is_active=0 + deleted_at alır. Sistem nedenleri
    // silinemez; önce pasifleştirin.
    static async Task<IResult> DeleteAsync(string id, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // After the soft delete, the row drops out of every query here that filters on deleted_at
        // IS NULL. Its label is then free again for LabelTakenAsync.
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var current = await GetReasonAsync(conn, tx, dialect, scope.TenantId, id, ct);
            if (current is null)
                return Rollback(tx, Results.NotFound(new { error = "Zayi nedeni bulunamadı.", code = "WASTE_REASON_NOT_FOUND" }));
            // System reasons give 409 instead of being deleted; they can still be deactivated
            // through UpdateAsync.
            if (current.IsSystem != 0)
                return Rollback(tx, Conflict("Sistem nedeni silinemez; kullanmak istemiyorsanız pasifleştirin.", "WASTE_REASON_SYSTEM_LOCKED"));

            // Clears is_active as well as setting deleted_at, so the row counts as inactive even
            // in queries that check only is_active.
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE stock_waste_reasons
                   SET is_active=0, deleted_at=@Now, updated_at=@Now, row_version=row_version+1
                 WHERE id=@Id AND tenant_id=@TenantId
                """, new { Id = id, scope.TenantId, Now = now }, tx, cancellationToken: ct));
            await AuditAsync(conn, tx, dialect, scope, "stock.waste_reason.delete", "StockWasteReason", id,
                new Dictionary<string, object?> { ["code"] = current.Code, ["label"] = current.Label }, null, now, ct);
            await StockWasteReasonEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
                scope.UserId, id, now, ct);
            tx.Commit();
            return Results.Ok(new { deleted = true });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    // Tenant + şube + ClientRequestId'den türetilen belge kimliği: aynı istek
    // tekrar gelirse aynı belgeyi gösterir.
    public static string DocumentIdFor(string tenantId, string branchId, string clientRequestId) =>
        Ulid.Derive("WASTEDOC", $"{tenantId}|{branchId}|{clientRequestId}");

    // Aynı istek kimliğiyle farklı içerik gelirse çakışma sayılır: neden, depo
    // ve sıralı ürün kümesi karşılaştırılır.
    private sealed record WasteFingerprint(string ReasonCode, string WarehouseId, IReadOnlyList<string> ProductIds)
    {
        /// <summary>
        /// Compares ordinally. The product list is the sorted, distinct set, so line order,
        /// quantities, variants and the note are not part of the match: a retry with the same
        /// products but other quantities replays the original document.
        /// </summary>
        public bool Matches(WasteFingerprint other) =>
            ReasonCode == other.ReasonCode
            && WarehouseId == other.WarehouseId
            && ProductIds.SequenceEqual(other.ProductIds, StringComparer.Ordinal);
    }

    /// <summary>
    /// All request-shape checks run before any connection is opened. Each failure returns 400, with
    /// lineIndex when a specific line is at fault.
    /// </summary>
    static async Task<IResult> CreateWasteAsync(StockWasteRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, TenantCapabilityCache capabilities, CancellationToken ct)
    {
        var clientRequestId = request.ClientRequestId?.Trim();
        if (string.IsNullOrEmpty(clientRequestId) || clientRequestId.Length > MaxClientRequestIdLength)
            return Invalid("Geçerli bir istek kimliği (clientRequestId) zorunludur.", "INVALID_CLIENT_REQUEST_ID");

        // A null result from StockWasteReasons.Normalize is reported as a missing reason. Whether
        // the reason exists and is active is checked later, in ExecuteWasteAsync.
        var reasonCode = StockWasteReasons.Normalize(request.ReasonCode);
        if (reasonCode is null) return Invalid("Zayi nedeni zorunludur.", "WASTE_REASON_REQUIRED");

        // A whitespace-only note is treated as no note at all.
        var note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim();
        if (note is not null && note.Length > MaxNoteLength)
            return Invalid($"Zayi notu {MaxNoteLength} karakteri geçemez.", "INVALID_NOTE");

        // A null Lines collection is handled like an empty one, so it fails with
        // WASTE_LINES_REQUIRED.
        var lines = request.Lines ?? Array.Empty<StockWasteLineRequest>();
        if (lines.Count == 0) return Invalid("En az bir zayi satırı gereklidir.", "WASTE_LINES_REQUIRED");
        if (lines.Count > MaxLines) return Invalid($"Bir zayi belgesinde en fazla {MaxLines} satır olabilir.", "WASTE_TOO_MANY_LINES");
        // Stops at the first bad line. lineIndex is zero-based, in request order.
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // A null line and an id that is not 26 ASCII letters or digits after trimming both
            // give the same INVALID_PRODUCT_ID error.
            if (line is null || !IsPersistedId(line.ProductId?.Trim()))
                return InvalidLine("Ürün kimliği geçersiz.", "INVALID_PRODUCT_ID", i);
            var variantId = line.VariantId?.Trim();
            // The variant is optional; only a non-empty value has to pass the id shape check.
            if (!string.IsNullOrEmpty(variantId) && !IsPersistedId(variantId))
                return InvalidLine("Varyant kimliği geçersiz.", "INVALID_VARIANT_ID", i);
            // Accepts 1 through MaxQuantityScaled. Zero, negatives and oversized quantities all
            // give INVALID_QUANTITY.
            if (line.Quantity <= 0 || line.Quantity > MaxQuantityScaled)
                return InvalidLine("Zayi miktarı sıfırdan büyük olmalıdır.", "INVALID_QUANTITY", i);
        }

        // Optional; when empty, the warehouse from the caller's authenticated scope is used.
        var requestedWarehouseId = request.WarehouseId?.Trim();
        if (!string.IsNullOrEmpty(requestedWarehouseId) && !IsPersistedId(requestedWarehouseId))
            return Invalid("Depo kimliği geçersiz.", "INVALID_WAREHOUSE_ID");

        var scope = AuthenticatedScope.From(user);
        var warehouseId = string.IsNullOrEmpty(requestedWarehouseId) ? scope.WarehouseId : requestedWarehouseId;
        // The same tenant, branch and request id always give the same document id, which lets a
        // retry find the earlier document's audit row.
        var documentId = DocumentIdFor(scope.TenantId, scope.BranchId, clientRequestId);
        // Built from trimmed, distinct, ordinally sorted product ids: lines for B, A and B give
        // [A, B]. ExecuteWasteAsync reuses this list when loading products.
        var fingerprint = new WasteFingerprint(reasonCode, warehouseId,
            lines.Select(l => l.ProductId.Trim()).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList());

        try
        {
            // The transaction lives entirely inside ExecuteWasteAsync, so by the time a unique
            // violation reaches the catch below, its connection and transaction are already gone.
            return await ExecuteWasteAsync(scope, clientRequestId, documentId, fingerprint, reasonCode, note,
                warehouseId, lines, factory, dialect, clock, capabilities, ct);
        }
        catch (Exception exception) when (TransactionRetry.IsUniqueViolation(exception))
        {
            // Aynı istek paralel geldiyse ilk yazılan belge döndürülür.
            using var recoveryConn = factory.Create();
            recoveryConn.Open();
            // Uses a fresh connection with no transaction. If the competing request already wrote
            // its audit row, that document is returned, or a 409 if the content differs. Otherwise
            // the violation had another cause and is rethrown.
            var recovered = await TryReadExistingAsync(recoveryConn, tx: null, dialect, scope, documentId, fingerprint, ct);
            if (recovered is not null) return recovered;
            throw;
        }
    }

    /// <summary>
    /// Runs the replay check, the validations and all movement writes in one transaction. Any
    /// rejection rolls back everything, including movements already written for earlier lines.
    /// </summary>
    static async Task<IResult> ExecuteWasteAsync(AuthenticatedScope scope, string clientRequestId,
        string documentId, WasteFingerprint fingerprint, string reasonCode, string? note, string warehouseId,
        IReadOnlyList<StockWasteLineRequest> lines, IDbConnectionFactory factory, SqlDialect dialect,
        TimeProvider clock, TenantCapabilityCache capabilities, CancellationToken ct)
    {
        var nowOffset = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // --- Idempotency: belge zaten yazıldıysa onu döndür ---
            var replay = await TryReadExistingAsync(conn, tx, dialect, scope, documentId, fingerprint, ct);
            // A replay commits the read-only transaction and returns the stored document. It may
            // instead be the 409 that TryReadExistingAsync produces when the content differs.
            if (replay is not null)
            {
                tx.Commit();
                return replay;
            }

            // --- Zayi nedeni: aktif olmalı ---
            if (!await StockWasteReasons.IsActiveAsync(conn, tx, scope.TenantId, reasonCode, ct))
                return Rollback(tx, Invalid("Zayi nedeni geçersiz ya da pasif.", "WASTE_REASON_INVALID"));

            // --- Warehouse: tenant + şubeye ait, aktif ---
            var warehouseExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition("""
                SELECT COUNT(*) FROM warehouses
                 WHERE id=@WarehouseId AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
                """,
                new { WarehouseId = warehouseId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
            // The warehouse must belong to the caller's tenant and branch; a warehouse of another
            // branch is reported as not found.
            if (warehouseExists == 0)
                return Rollback(tx, Results.NotFound(new { error = "Depo bulunamadı.", code = "WAREHOUSE_NOT_FOUND" }));

            // --- Ürünler ---
            var productIds = fingerprint.ProductIds.ToArray();
            // Loads stock info once for the distinct product ids. Each request line is then
            // checked against the result, so the 404 names the first missing line.
            var products = await RecipeService.LoadStockInfoAsync(conn, tx, scope.TenantId, productIds, ct);
            for (var i = 0; i < lines.Count; i++)
                if (!products.ContainsKey(lines[i].ProductId.Trim()))
                    return Rollback(tx, NotFoundLine("Ürün bulunamadı.", "PRODUCT_NOT_FOUND", i));

            // --- Reçete: yarı mamuller reçeteye açılmaz, kendi stoğundan düşer ---
            var recipeEnabled = await RestaurantGuard.IsRecipeModuleEnabledAsync(conn, scope.TenantId, tx, ct, capabilities);
            // Semi-finished products are never sent for recipe expansion; they fall through to the
            // own-stock branch below.
            var recipeCandidates = productIds.Where(p => !products[p].IsSemiFinished).ToArray();
            // When the recipe module is off, or every product is semi-finished, an empty context
            // is used instead of querying recipes.
            var recipeContext = recipeEnabled && recipeCandidates.Length != 0
                ? await RecipeService.BuildSaleContextAsync(conn, tx, scope.TenantId, recipeCandidates, ct)
                : SaleRecipeContext.Empty;
            // Indices of lines that reduce their own stock. Variant selection is checked only for
            // these; recipe lines pass no variant.
            var ownStockLines = Enumerable.Range(0, lines.Count)
                .Where(i => !recipeContext.HasRecipe(lines[i].ProductId.Trim()))
                .ToList();
            var violation = await VariantSelectionGuard.FindViolationAsync(conn, tx, scope.TenantId,
                ownStockLines.Select(i => (lines[i].ProductId.Trim(), NullIfEmpty(lines[i].VariantId?.Trim() ?? string.Empty))).ToList(),
                id => products.TryGetValue(id, out var info) ? info.Name : id,
                ct);
            if (violation is not null)
            {
                var lineIndex = ownStockLines[violation.LineIndex];
                return Rollback(tx, violation.Code == "VARIANT_NOT_FOUND"
                    ? NotFoundLine(violation.Message, violation.Code, lineIndex)
                    : InvalidLine(violation.Message, violation.Code, lineIndex));
            }

            // Şube negatif stok politikası: BLOCK ve MANAGER_PIN negatif bakiyeyi
            // reddeder, WARN yazar ve uyarıyı işaretler.
            var negativeStockMode = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT negative_stock_mode FROM branches WHERE id=@BranchId AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { scope.BranchId, scope.TenantId }, tx, cancellationToken: ct)) ?? "BLOCK";
            // The branch query falls back to BLOCK when the branch row or its value is missing, so
            // the strictest behaviour applies.
            var negativeStockWarning = false;

            // lineResults gets one entry per request line; written gets one entry per movement
            // actually stored.
            var lineResults = new List<StockWasteLineResult>(lines.Count);
            var written = new List<StockWasteMovementResponse>();
            // Shared by both write paths. It passes the quantity negated so the writer subtracts
            // it, and it checks the returned balance against the branch policy before recording
            // the movement.
            async Task WriteMovementAsync(int lineIndex, string sourceEventId, string productId, string variantId,
                string productName, string? sourceProductId, long qty, string unit, long unitCost, long totalCost,
                string? movementNote)
            {
                var result = await WasteMovementWriter.WriteAsync(conn, tx, dialect, scope, new WasteMovementWriter.Input(
                    warehouseId, sourceEventId, productId, variantId, productName, -qty, unit, unitCost, totalCost,
                    documentId, DocumentType, reasonCode, movementNote), nowOffset, ct);
                // A null result from the writer records nothing. The own-stock branch reports that
                // line as DUPLICATE because the movement count did not grow.
                if (result is null) return;
                var (movementId, balanceAfter) = result.Value;
                if (balanceAfter < 0)
                {
                    // BLOCK and MANAGER_PIN throw, which unwinds the loop and rolls back the whole
                    // document. WARN keeps the movement and sets the response flag. Any other mode
                    // keeps the movement without setting the flag.
                    if (negativeStockMode == "BLOCK" || negativeStockMode == "MANAGER_PIN")
                        throw new StockWasteEndpointRouteBuilderExtensions.WasteRejectedException(
                            Conflict($"'{productName}' için yeterli stok yok; şube ayarları negatif stoğa izin vermiyor.",
                                "NEGATIVE_STOCK_NOT_ALLOWED", lineIndex, productId));
                    if (negativeStockMode == "WARN")
                        negativeStockWarning = true;
                }
                written.Add(new StockWasteMovementResponse(movementId, productId, productName, sourceProductId, -qty, unit, unitCost, totalCost));
            }

            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                var productId = line.ProductId.Trim();
                var variantId = line.VariantId?.Trim() ?? string.Empty;
                var info = products[productId];
                // The movement count before this line is noted so the movements this line produced
                // can be isolated afterwards.
                int movementsBefore = written.Count;
                if (recipeContext.HasRecipe(productId))
                {
                    // Reçete satırı: kendi stoğu DÜŞMEZ; bileşenlere oranlanır.
                    // Sıfır miktarlı bileşenler atlanır.
                    var resolution = recipeContext.Resolve(productId, info.Unit, line.Quantity);
                    // Each component movement carries the parent product's name, plus the request
                    // note when one is given.
                    var componentNote = note is null ? $"{info.Name} zayisi" : $"{info.Name} zayisi — {note}";
                    var seq = 0;
                    foreach (var component in resolution.Components)
                    {
                        if (component.BaseQtyScaled <= 0) continue;
                        // ++seq runs only for components that are actually written, so skipped
                        // zero-quantity components leave no gaps: doc-0-C1, doc-0-C2. The parent
                        // product id goes in as sourceProductId.
                        await WriteMovementAsync(i, Ulid.Derive("SWASTE", $"{documentId}-{i}-C{++seq}"),
                            component.ComponentProductId, string.Empty, component.ComponentName,
                            productId, component.BaseQtyScaled, component.Unit,
                            component.UnitCostMinor, component.CostMinor, componentNote);
                    }
                    // The line's cost is the sum of its component movements. A recipe line that
                    // wrote nothing is reported as RECIPE_NO_COMPONENTS.
                    var recipeMovements = written.Skip(movementsBefore).ToList();
                    lineResults.Add(new StockWasteLineResult(
                        i, productId, null, info.Name, line.Quantity, info.Unit,
                        ExpandedFromRecipe: true,
                        StockMovementWritten: recipeMovements.Count > 0,
                        SkipReason: recipeMovements.Count > 0 ? null : "RECIPE_NO_COMPONENTS",
                        TotalCostMinor: recipeMovements.Sum(m => m.TotalCostMinor),
                        Warnings: resolution.Warnings));
                }
                else if (!info.TrackStock)
                {
                    // Stok takibi kapalı: atlanır — nedeni satır sonucuna yansır.
                    lineResults.Add(new StockWasteLineResult(
                        i, productId, NullIfEmpty(variantId), info.Name, line.Quantity, info.Unit,
                        ExpandedFromRecipe: false, StockMovementWritten: false, SkipReason: "STOCK_TRACKING_DISABLED",
                        TotalCostMinor: 0, Warnings: Array.Empty<string>()));
                }
                else
                {
                    // The cost is computed before the write, so an out-of-range cost rejects the
                    // whole document without writing this line.
                    if (TryCost(info.PurchasePrice, line.Quantity, out var totalCost) is false)
                        return Rollback(tx, InvalidLine("Zayi maliyeti desteklenen aralığın dışında.", "INVALID_STOCK_COST", i));

                    // This line's source event id is the document id plus the line index.
                    // Rewriting the same document therefore reuses the same id for each line.
                    await WriteMovementAsync(i, Ulid.Derive("SWASTE", $"{documentId}-{i}"),
                        productId, variantId, info.Name,
                        null, line.Quantity, info.Unit,
                        info.PurchasePrice, totalCost, note);
                    // TotalCostMinor reports the computed cost even when the line was skipped as
                    // DUPLICATE. The document total below, however, sums only written movements.
                    lineResults.Add(new StockWasteLineResult(
                        i, productId, NullIfEmpty(variantId), info.Name, line.Quantity, info.Unit,
                        ExpandedFromRecipe: false,
                        StockMovementWritten: written.Count > movementsBefore,
                        SkipReason: written.Count > movementsBefore ? null : "DUPLICATE",
                        TotalCostMinor: totalCost,
                        Warnings: Array.Empty<string>()));
                }
            }
            // Only written movements count, so skipped and non-tracked lines add nothing to the
            // document total.
            var total = written.Sum(m => m.TotalCostMinor);

            // This new_value is also the idempotency record. TryReadExistingAsync reads
            // reasonCode, warehouseId, productIds and movements[].movementId/sourceProductId back
            // from it, so renaming these properties would break replays of documents written
            // later.
            await AuditAsync(conn, tx, dialect, scope, "stock.waste.create", AuditEntityType, documentId,
                null, new
                {
                    documentId,
                    clientRequestId,
                    reasonCode,
                    note,
                    warehouseId,
                    totalCost = total,
                    productIds = fingerprint.ProductIds,
                    lines = lineResults.Select(l => new
                    {
                        l.ProductId,
                        l.VariantId,
                        l.Quantity,
                        l.StockMovementWritten,
                        l.SkipReason,
                    }),
                    movementIds = written.Select(m => m.MovementId),
                    movements = written.Select(m => new { movementId = m.MovementId, sourceProductId = m.SourceProductId }),
                }, nowOffset, ct);
            tx.Commit();
            return Results.Ok(new StockWasteResponse(documentId, Duplicate: false, reasonCode, warehouseId,
                total, negativeStockWarning, lineResults, written));
        }
        catch (StockWasteEndpointRouteBuilderExtensions.WasteRejectedException exception)
        {
            // This catch covers only the policy rejection thrown from WriteMovementAsync; it rolls
            // back and returns the carried result instead of rethrowing.
            tx.Rollback();
            return exception.Result;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Dapper target for reading a stored document's movements back during a replay.
    /// </summary>
    private sealed class ExistingMovementRow
    {
        public string Id { get; set; } = string.Empty;
        public string? ProductId { get; set; }
        public string? ProductName { get; set; }
        public long Quantity { get; set; }
        public string Unit { get; set; } = string.Empty;
        public long UnitCost { get; set; }
        public long TotalCost { get; set; }
    }

    /// <summary>
    /// Returns null when no create audit row exists, a 409 when the stored fingerprint differs from
    /// the request, and otherwise the stored document rebuilt from its movements. A rebuilt
    /// document has no line results and NegativeStockWarning set to false.
    /// </summary>
    static async Task<IResult?> TryReadExistingAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        AuthenticatedScope scope, string documentId, WasteFingerprint requested, CancellationToken ct)
    {
        // Belgenin parmak izi ve hareketlerin kaynak ürünleri create-audit new_value'dan okunur.
        var auditJson = await conn.ExecuteScalarAsync<string?>(new CommandDefinition($"""
            SELECT CAST(new_value AS TEXT) FROM audit_logs
             WHERE entity_type=@EntityType AND entity_id=@DocumentId AND action='stock.waste.create'
               AND tenant_id={dialect.UlidParam("@TenantId")}
            """, new { EntityType = AuditEntityType, DocumentId = documentId, TenantId = scope.TenantId }, tx, cancellationToken: ct));

        // No audit row means this request id has no committed document in this tenant, so the
        // caller goes on to write a new one.
        if (auditJson is null)
        {
            return null;
        }

        // Maps each movement id to the recipe product it came from, or null for own-stock
        // movements. The movement rows do not carry this link.
        var sourceProducts = new Dictionary<string, string?>(StringComparer.Ordinal);
        WasteFingerprint stored;
        using (var json = System.Text.Json.JsonDocument.Parse(auditJson))
        {
            var root = json.RootElement;
            // A missing productIds property yields an empty list, which matches only a request
            // that also has no products.
            stored = new WasteFingerprint(
                root.GetProperty("reasonCode").GetString() ?? string.Empty,
                root.GetProperty("warehouseId").GetString() ?? string.Empty,
                root.TryGetProperty("productIds", out var productIdsProperty)
                    ? productIdsProperty.EnumerateArray().Select(x => x.GetString() ?? string.Empty).ToList()
                    : new List<string>());
            // The movements array is parsed defensively: entries that are not objects, or that
            // have no string movementId, are skipped.
            if (root.TryGetProperty("movements", out var movementsProperty) && movementsProperty.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var movement in movementsProperty.EnumerateArray())
                {
                    if (movement.ValueKind == System.Text.Json.JsonValueKind.Object
                        && movement.TryGetProperty("movementId", out var movementId)
                        && movementId.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        var sourceProductId = movement.TryGetProperty("sourceProductId", out var sourceId) && sourceId.ValueKind == System.Text.Json.JsonValueKind.String
                            ? sourceId.GetString()?.Trim() : null;
                        // Keys are trimmed here and looked up with a trimmed id below, so padding
                        // differences between the audit JSON and the movement rows do not break
                        // the match.
                        sourceProducts[movementId.GetString()!.Trim()] = string.IsNullOrEmpty(sourceProductId) ? null : sourceProductId;
                    }
                }
            }
        }
        // Runs before any movement is read, so a mismatched request learns only the document id.
        if (!stored.Matches(requested))
        {
            return Results.Conflict(new
            {
                error = "Bu istek kimliği farklı içerikli bir zayi belgesi için kullanılmış.",
                code = "INVALID_IDEMPOTENCY_KEY",
                documentId,
            });
        }

        // Ordered by source_event_id, which follows the derived "-i" and "-i-Cn" ids rather than
        // insertion time.
        var movements = (await conn.QueryListSafeAsync<ExistingMovementRow>(new CommandDefinition($"""
            SELECT id AS "Id", product_id AS "ProductId", product_name AS "ProductName", quantity AS "Quantity",
                   unit AS "Unit", unit_cost AS "UnitCost", total_cost AS "TotalCost"
              FROM stock_movements
             WHERE document_id={dialect.UlidParam("@DocumentId")} AND tenant_id={dialect.UlidParam("@TenantId")}
               AND document_type=@DocumentType
             ORDER BY source_event_id
            """,
            new { TenantId = scope.TenantId, DocumentId = documentId, DocumentType }, tx, cancellationToken: ct))).Select(m => new StockWasteMovementResponse(
                m.Id, m.ProductId ?? string.Empty, m.ProductName, sourceProducts.TryGetValue(m.Id.Trim(), out var sourceProductId) ? sourceProductId : null, m.Quantity, m.Unit, m.UnitCost, m.TotalCost)).ToList();

        // The total is recomputed from the stored movements instead of being taken from the audit
        // JSON.
        return Results.Ok(new StockWasteResponse(
            documentId, Duplicate: true, stored.ReasonCode, stored.WarehouseId,
            movements.Sum(m => m.TotalCostMinor), NegativeStockWarning: false,
            Lines: Array.Empty<StockWasteLineResult>(), Movements: movements));
    }

    // Tutar: birim maliyet × ölçekli miktar / 1000, yarım değerler sıfırdan uzağa yuvarlanır.
    static bool TryCost(long unitCost, long quantityScaled, out long totalCost)
    {
        // Example: unit cost 250 and quantity 1500 give 375000 / 1000 = 375. Unit cost 3 and
        // quantity 1500 give 4.5, which rounds to 5. The multiplication happens in decimal, and
        // the result is checked against the long range.
        decimal cost = Math.Round((decimal)unitCost * quantityScaled / 1000m, 0, MidpointRounding.AwayFromZero);
        if (cost < long.MinValue || cost > long.MaxValue)
        {
            totalCost = 0;
            return false;
        }
        totalCost = (long)cost;
        return true;
    }

    /// <summary>
    /// Serializes the values to JSON with System.Text.Json. Postgres casts the parameter to jsonb;
    /// other dialects store the text as is. A null value stays SQL NULL.
    /// </summary>
    static async Task AuditAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string action, string entityType, string entityId,
        object? oldValue, object? newValue, DateTimeOffset now, CancellationToken ct)
    {
        var oldJson = oldValue is null ? null : System.Text.Json.JsonSerializer.Serialize(oldValue);
        var newJson = newValue is null ? null : System.Text.Json.JsonSerializer.Serialize(newValue);
        var oldParam = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var newParam = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";

        await conn.ExecuteAsync(new CommandDefinition($"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
              old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId,
              {oldParam}, {newParam}, @Now)
            """,
            new
            {
                Id = Ulid.NewUlid(now),
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId,
                scope.UserId,
                Action = action,
                EntityType = entityType,
                EntityId = entityId,
                OldValue = oldJson,
                NewValue = newJson,
                Now = now,
            }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Turns an empty variant id into null for responses and for the variant check.
    /// </summary>
    static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;
    /// <summary>
    /// Shape check only: 26 ASCII letters or digits, the length of a ULID string. Whether the row
    /// exists is checked separately.
    /// </summary>
    static bool IsPersistedId(string? value) => value is { Length: 26 } && value.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// The error helpers share the { error, code } body. The line variants add lineIndex, and the
    /// stock conflict adds productId.
    /// </summary>
    static IResult Invalid(string message, string code) =>
        Results.BadRequest(new { error = message, code });

    static IResult InvalidLine(string message, string code, int lineIndex) =>
        Results.BadRequest(new { error = message, code, lineIndex });

    static IResult NotFoundLine(string message, string code, int lineIndex) =>
        Results.NotFound(new { error = message, code, lineIndex });

    static IResult Conflict(string message, string code) =>
        Results.Conflict(new { error = message, code });

    static IResult Conflict(string message, string code, int lineIndex, string productId) =>
        Results.Conflict(new { error = message, code, lineIndex, productId });

    /// <summary>
    /// Lets early exits inside a try block roll back and return a result in one expression, without
    /// going through the catch blocks.
    /// </summary>
    static IResult Rollback(IDbTransaction tx, IResult result)
    {
        tx.Rollback();
        return result;
    }
}
