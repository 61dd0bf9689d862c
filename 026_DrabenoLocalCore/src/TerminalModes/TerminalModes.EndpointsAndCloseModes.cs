/*
 * Serves terminal-mode settings over HTTP: a terminal reads its own resolved mode, and a branch
 * admin lists and changes the modes of the branch's active terminals. Listing and updating both
 * read the branch's terminals through one shared query and read the tenant's sector flags, then
 * map each stored kind to an effective kind for the response. An update runs in one transaction
 * that validates the request, writes the terminals row and an audit_logs row, commits, and only
 * then drops the cached mode for that terminal in TerminalModeService. OnlineCloseModes holds the
 * allowed online close-mode strings and folds unknown ones to NO_FISCAL.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Kiosk;
using Drabeno.LocalCore.Industry;

namespace Drabeno.LocalCore.TerminalModes;

public static class TerminalModeEndpoints
{
    public static IEndpointRouteBuilder MapTerminalModeEndpoints(this IEndpointRouteBuilder app)
    {
        // POS/WaiterApp: sadece kendi terminal modu. POS'un kendi role izni yok; WaiterApp client_credentials.
        app.MapGet("/pos/terminal-mode", GetOwnModeAsync).RequireAuthorization();

        app.MapGet("/technical/terminal-modes", ListAsync).RequireAuthorization("system.diagnostics.view");
        // Passing the policy is not enough to write: UpdateAsync also requires a daily_admin
        // session with the SUPER_ADMIN role and returns 403 otherwise.
        app.MapPut("/technical/terminal-modes/{terminalId}", UpdateAsync).RequireAuthorization("system.diagnostics.view");
        return app;
    }

    /// <summary>
    /// The terminal id comes from the caller's own claims, so a caller only ever sees its own
    /// terminal's mode. CanCollectPayment is computed by the TerminalMode record, not read from the
    /// database.
    /// </summary>
    private static async Task<IResult> GetOwnModeAsync(ClaimsPrincipal user, TerminalModeService modes, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var mode = await modes.GetAsync(scope.TerminalId, ct);
        return Results.Ok(new PosTerminalModeResponse(
            scope.TerminalId, mode.Kind, mode.WaiterCloseEnabled, mode.CanCollectPayment,
            mode.OnlineDeliveryEnabled, mode.OnlineCloseMode, mode.OnlineTabHidden));
    }

    /// <summary>
    /// Loads the active, non-deleted terminals of one branch, ordered by code then name. Passing tx
    /// lets UpdateAsync read inside its own transaction. Boolean columns go through
    /// dialect.BoolAsInt so each dialect yields an integer, which is why TerminalRow holds them as
    /// long and callers test them with != 0.
    /// </summary>
    private static async Task<IReadOnlyList<TerminalRow>> LoadBranchTerminalsAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, string branchId, CancellationToken ct)
    {
        // The placeholders {0} to {3} are filled by string.Format with dialect column expressions
        // only. Tenant and branch stay bound parameters.
        const string sql = """
            SELECT id AS "Id", code AS "Code", name AS "Name", terminal_kind AS "TerminalKind",
                   {0} AS "WaiterCloseEnabled", {1} AS "IsPrimary",
                   {2} AS "OnlineDeliveryEnabled", online_close_mode AS "OnlineCloseMode",
                   {3} AS "OnlineTabHidden"
              FROM terminals
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL AND is_active=1
             ORDER BY code, name
            """;
        var rows = await conn.QueryAsync<TerminalRow>(new CommandDefinition(
            string.Format(sql, dialect.BoolAsInt("waiter_close_enabled"), dialect.BoolAsInt("is_primary"),
                dialect.BoolAsInt("online_delivery_enabled"), dialect.BoolAsInt("online_tab_hidden")),
            new { TenantId = tenantId, BranchId = branchId }, tx, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// Each row's stored kind is turned into an effective kind for the tenant's sector. The current
    /// flag marks the caller's own terminal. IsUsageMode mirrors the check UpdateAsync uses to
    /// reject terminals that are managed from another screen.
    /// </summary>
    private static async Task<IResult> ListAsync(ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TenantCapabilityCache capabilities, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        var sector = await ReadSectorAsync(conn, null, scope.TenantId, ct, capabilities);
        var terminals = await LoadBranchTerminalsAsync(conn, null, dialect, scope.TenantId, scope.BranchId, ct);
        var items = terminals.Select(r =>
        {
            // A null or unrecognised stored kind is treated as POS before any sector adjustment.
            // For example, an empty terminal_kind is listed as if it were POS.
            var raw = TerminalKinds.IsValid(r.TerminalKind) ? r.TerminalKind! : TerminalKinds.Pos;
            var effective = TerminalKinds.EffectiveKind(raw, sector.isRestaurant, sector.isRetail);
            // Garson bilgisi yalnız garson modunda anlamlı; aksi halde her zaman false.
            var close = effective == TerminalKinds.Waiter && r.WaiterCloseEnabled != 0;
            return new TerminalModeItem(r.Id, r.Code, r.Name, effective, close, r.IsPrimary != 0,
                r.Id == scope.TerminalId, TerminalKinds.IsUsageMode(effective), r.OnlineDeliveryEnabled != 0,
                OnlineCloseModes.Normalize(r.OnlineCloseMode), r.OnlineTabHidden != 0);
        }).ToList();
        return Results.Ok(new TerminalModeListResponse(sector.isRestaurant, items, sector.isRetail));
    }

    /// <summary>
    /// Every request field is optional, and a null field keeps the stored value. A body carrying
    /// only Kind changes the kind and leaves the online settings as they were. Checks run in this
    /// order: session, request values, terminal lookup, management, sector, then the
    /// single-online-terminal rule. Any early return leaves the transaction uncommitted, so nothing
    /// is written.
    /// </summary>
    private static async Task<IResult> UpdateAsync(string terminalId, TerminalModeUpdateRequest request, ClaimsPrincipal user,
                                                   IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, TerminalModeService modes, ILoggerFactory loggers,
                                                   CancellationToken ct)
    {
        if (!IsDailySuperAdmin(user))
            return DailySuperAdminRequired();
        if (request.Kind is not null && !TerminalKinds.IsUsageMode(request.Kind))
            return Error(StatusCodes.Status400BadRequest, "TERMINAL_MODE_INVALID", "Geçersiz terminal modu.");
        if (request.OnlineCloseMode is not null && !OnlineCloseModes.IsValid(request.OnlineCloseMode))
            return Error(StatusCodes.Status400BadRequest, "TERMINAL_MODE_ONLINE_CLOSE_INVALID", "Geçersiz online adisyon kapanış şekli.");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // Reading the branch list inside the transaction both finds the target and supplies the
        // other terminals for the Online uniqueness check. A terminal from another branch, or an
        // inactive one, gives 404.
        var terminals = await LoadBranchTerminalsAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, ct);
        var target = terminals.FirstOrDefault(t => t.Id == terminalId);
        if (target is null)
            return Error(StatusCodes.Status404NotFound, "TERMINAL_MODE_TERMINAL_NOT_FOUND", "Terminal bu şubede bulunamadı ya da pasif.");

        var currentKind = TerminalKinds.IsValid(target.TerminalKind) ? target.TerminalKind! : TerminalKinds.Pos;
        if (!TerminalKinds.IsUsageMode(currentKind))
        {
            // Bu terminal terminal-modu üzerinden yönetilmiyor (kiosk PC / menü ekranı). Kendi
            // yönetim ekranında normal mod (POS) olarak kurulduktan ya da oradan kaldırıldıktan
            // sonra burada değiştirilebilir — iki yerden yazmak modları ezmesine yol açardı.
            return Error(StatusCodes.Status409Conflict, "TERMINAL_MODE_MANAGED_ELSEWHERE",
                currentKind == TerminalKinds.Kiosk
                    ? "Bu terminal kiosk olarak kurulu; modu Kiosk Ayarları'ndan normal kasaya döndürülerek değiştirilir."
                    : "Bu terminal menü ekranı olarak kurulu; modu Menü Ekranı ayarlarından normal kasaya döndürülerek değiştirilir.");
        }

        var newKind = request.Kind ?? currentKind;
        // Example: a request with WaiterCloseEnabled=true and Kind=POS ends with false, because
        // the next step clears the flag for any kind other than Waiter.
        var waiterClose = request.WaiterCloseEnabled ?? target.WaiterCloseEnabled != 0;
        if (newKind != TerminalKinds.Waiter) waiterClose = false; // garson kapatma yalnız garson modunda anlamlı
        var onlineDelivery = request.OnlineDeliveryEnabled ?? target.OnlineDeliveryEnabled != 0;
        // An unknown stored close mode is normalized to NO_FISCAL, so neither the audit old value
        // nor the default new value carries an invalid string.
        var currentCloseMode = OnlineCloseModes.Normalize(target.OnlineCloseMode);
        var onlineCloseMode = request.OnlineCloseMode ?? currentCloseMode;
        var onlineTabHidden = request.OnlineTabHidden ?? target.OnlineTabHidden != 0;

        // The sector rule applies only when the kind actually changes. A terminal already in a
        // mode its sector no longer allows can still have its other settings saved.
        var (isRestaurant, isRetail) = await ReadSectorAsync(conn, tx, scope.TenantId, ct);
        var kindChanged = newKind != currentKind;
        if (kindChanged && !TerminalKinds.IsAllowedInSector(newKind, isRestaurant, isRetail))
            return TerminalKinds.IsRestaurantOnly(newKind)
                ? Error(StatusCodes.Status409Conflict, "TERMINAL_MODE_REQUIRES_RESTAURANT", "Garson PC, Paket PC ve Online PC modları yalnız restoran sektöründe kullanılabilir.")
                : Error(StatusCodes.Status409Conflict, "TERMINAL_MODE_REQUIRES_RETAIL", "Fiyat Gör modu yalnız perakende sektöründe kullanılabilir.");

        if (newKind == TerminalKinds.Online)
        {
            // Sipariş al şubede bir kez açılır (fiş numarası şube anahtarlı). Kapatıp seçimini
            // değiştirmek için önce başka mod seçilmeli — kayıtta olanı silmek tüm siparişleri yetim bırakır.
            var existingOnline = terminals.FirstOrDefault(t => t.Id != terminalId && t.TerminalKind == TerminalKinds.Online);
            if (existingOnline is not null)
                return Error(StatusCodes.Status409Conflict, "TERMINAL_MODE_ONLINE_EXISTS",
                    $"Bu şubede Online PC zaten var: {existingOnline.Name}. Önce onu başka bir moda alın.");
        }

        // The WHERE clause filters by id and tenant, and branch membership was already enforced by
        // the earlier lookup. row_version is bumped on every successful update.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE terminals SET terminal_kind=@Kind, waiter_close_enabled=@WaiterClose,
                   online_delivery_enabled=@OnlineDelivery, online_close_mode=@OnlineCloseMode, online_tab_hidden=@OnlineTabHidden,
                   updated_at=@Now, row_version=row_version+1
             WHERE id=@Id AND tenant_id=@TenantId
            """,
            new
            {
                Kind = newKind,
                WaiterClose = waiterClose ? 1 : 0,
                OnlineDelivery = onlineDelivery ? 1 : 0,
                OnlineCloseMode = onlineCloseMode,
                OnlineTabHidden = onlineTabHidden ? 1 : 0,
                Now = now,
                Id = terminalId,
                scope.TenantId
            }, tx, cancellationToken: ct));

        // Before and after snapshots are serialized to JSON for the audit row. On Postgres the
        // parameters are cast to jsonb, and other dialects receive the text as is.
        var oldValue = System.Text.Json.JsonSerializer.Serialize(new { Kind = currentKind, WaiterCloseEnabled = target.WaiterCloseEnabled != 0, OnlineDeliveryEnabled = target.OnlineDeliveryEnabled != 0, OnlineCloseMode = currentCloseMode, OnlineTabHidden = target.OnlineTabHidden != 0 });
        var newValue = System.Text.Json.JsonSerializer.Serialize(new { Kind = newKind, WaiterCloseEnabled = waiterClose, OnlineDeliveryEnabled = onlineDelivery, OnlineCloseMode = onlineCloseMode, OnlineTabHidden = onlineTabHidden });
        var jsonCast = dialect == SqlDialect.Postgres ? "CAST({0} AS jsonb)" : "{0}";
        await conn.ExecuteAsync(new CommandDefinition(
            $"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, old_value, new_value, created_at)
            VALUES
             (@AuditId, @TenantId, @BranchId, @ActorTerminalId, @UserId, 'TERMINAL_MODE_CHANGED', 'terminal', @Id,
              {string.Format(jsonCast, "@OldValue")}, {string.Format(jsonCast, "@NewValue")}, @Now)
            """,
            new
            {
                AuditId = Ulid.NewUlid(now),
                scope.TenantId, scope.BranchId, ActorTerminalId = scope.TerminalId, scope.UserId,
                Id = terminalId,
                OldValue = oldValue,
                NewValue = newValue,
                Now = now
            }, tx, cancellationToken: ct));

        // The cached mode is dropped only after commit. If the commit throws, the cache keeps the
        // old value, which still matches the database.
        tx.Commit();
        modes.Invalidate(terminalId);
        loggers.CreateLogger("Drabeno.LocalCore.TerminalModes").LogInformation(
            "Terminal modu değişti: terminal={TerminalId} {OldKind}->{NewKind} waiterClose={WaiterClose} onlineDelivery={OnlineDelivery} onlineClose={OnlineCloseMode} onlineTabHidden={OnlineTabHidden} by={UserId}",
            terminalId, currentKind, newKind, waiterClose, onlineDelivery, onlineCloseMode, onlineTabHidden, scope.UserId);

        // The response carries the sector-adjusted effective kind and reports waiter close only
        // when that effective kind is Waiter. The usage-mode flag is sent as true because the
        // saved kind is either the request kind or the current kind, and both passed that check.
        var effective = TerminalKinds.EffectiveKind(newKind, isRestaurant, isRetail);
        return Results.Ok(new TerminalModeItem(target.Id, target.Code, target.Name, effective,
            effective == TerminalKinds.Waiter && waiterClose, target.IsPrimary != 0, terminalId == scope.TerminalId, true, onlineDelivery, onlineCloseMode, onlineTabHidden));
    }

    // Tam sektör: aktif + restoran/perakende/tümü. Yerel DB'deki sözleşme yeterli —
    // sektör ve terminal modu kararı merkez çevrimdışıyken de verilebilmeli. Cache verilirse
    // /pos/session ile aynı iki kaynaklı madde kuralı uygulanır.
    private static async Task<(bool isRestaurant, bool isRetail)> ReadSectorAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, CancellationToken ct,
        TenantCapabilityCache? cache = null)
    {
        // With a cache, the row comes through TenantCapabilityCache; otherwise it is read directly
        // from TenantCapabilities. UpdateAsync passes no cache, so its read runs inside its
        // transaction. A missing row means neither restaurant nor retail.
        var row = cache is not null
            ? await cache.GetRowAsync(conn, tx, tenantId, ct)
            : await TenantCapabilities.ReadRowAsync(conn, tx, tenantId, ct);
        return row is null ? (false, false) : (row.IsRestaurantOrSuper, row.IsRetailOrSuper);
    }

    // Terminal modu/online kanal ayarı bir kanal sözleşmesi: SUPER_ADMIN rolü
    // yetmez — karşı taraf günlük admin ile (kanal sözleşmesinin geri kalanı gibi) gerekir.
    private static bool IsDailySuperAdmin(ClaimsPrincipal user) =>
        user.FindFirstValue("amr") == "daily_admin" &&
        user.FindAll("role").Any(x => x.Value == "SUPER_ADMIN");

    private static IResult DailySuperAdminRequired() =>
        Error(StatusCodes.Status403Forbidden, "DAILY_SUPER_ADMIN_REQUIRED",
            "Bu işlem yalnızca günlük yönetici şifresiyle açılmış oturumda kullanılabilir. Lütfen günlük yönetici şifresiyle giriş yapın.");

    /// <summary>
    /// Every error uses the same JSON body of message and code, sent together with the given HTTP
    /// status.
    /// </summary>
    private static IResult Error(int status, string code, string message) => Results.Json(new { message, code }, statusCode: status);

    /// <summary>
    /// Dapper fills this by the quoted column aliases in the branch query. The boolean columns
    /// arrive as long because they pass through BoolAsInt.
    /// </summary>
    private sealed class TerminalRow
    {
        public string Id { get; set; } = "";
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? TerminalKind { get; set; }
        public long WaiterCloseEnabled { get; set; }
        public long IsPrimary { get; set; }
        public long OnlineDeliveryEnabled { get; set; }
        public string? OnlineCloseMode { get; set; }
        public long OnlineTabHidden { get; set; }
    }
}

/// <summary>
/// These are the allowed values for terminals.online_close_mode, and the update endpoint rejects
/// any request value outside this list.
/// </summary>
public static class OnlineCloseModes
{
    public const string NoFiscal = "NO_FISCAL";
    public const string Fiscal = "FISCAL";
    public const string Disabled = "DISABLED";

    public static readonly IReadOnlyList<string> All = [NoFiscal, Fiscal, Disabled];

    /// <summary>
    /// The match is exact and case-sensitive, and null is invalid.
    /// </summary>
    public static bool IsValid(string? mode) => mode is not null && Array.IndexOf(All.ToArray(), mode) >= 0;
    /// <summary>
    /// For example, "fiscal" in lower case or null becomes NO_FISCAL, while "FISCAL" is returned
    /// unchanged.
    /// </summary>
    public static string Normalize(string? mode) => IsValid(mode) ? mode! : NoFiscal;
}
