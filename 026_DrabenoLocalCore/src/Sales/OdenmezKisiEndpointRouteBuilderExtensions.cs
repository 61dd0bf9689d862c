/*
 * Serves the tenant's "ödenmez" person list over HTTP: one read route for the payment side and
 * four backoffice routes for managing it. The list handlers read `odenmez_kisiler` rows for the
 * caller's tenant and attach each person's usage for the current month through `OdenmezLimit`.
 * Create, update and deactivate each open a transaction, read the tenant's rows inside it, check
 * for name clashes in memory using a normalized key, write the row and an `audit_logs` entry, and
 * then commit. If any step throws, the transaction is rolled back and the exception is rethrown.
 * `ResolveActiveAsync` lets callers look up an active person inside their own transaction.
 */
using System.Data;
using System.Globalization;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// "Ödenmez" listesindeki kişilerin uç noktaları. Kapanan kişi silinmez,
/// pasifleştirilir; her değişiklik denetim kaydına yazılır.
/// </summary>
public static class OdenmezKisiEndpointRouteBuilderExtensions
{
    /// <summary>Kişi adının en çok alacağı karakter.</summary>
    private const int MaxAdLength = 80;

    /// <summary><c>{0}</c> yerine lehçeye göre <c>aktif</c> sütununun tamsayı ifadesi gelir.</summary>
    private const string SelectColumns =
        "SELECT id AS Id, ad AS Ad, tur AS Tur, user_id AS UserId, cari_id AS CariId, "
        + "aylik_limit AS AylikLimit, {0} AS Aktif, sira AS Sira, "
        + "limit_davranisi AS LimitDavranisi "
        + "FROM odenmez_kisiler";

    /// <summary>Ad karşılaştırma anahtarında küçük harfe çevirmek için kullanılır.</summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Allowed person types. The comparison is ordinal and therefore case-sensitive, so the
    /// handlers upper-case the incoming type before `Validate` checks it against this set.
    /// </summary>
    public static readonly IReadOnlySet<string> Turler =
        new HashSet<string>(StringComparer.Ordinal) { "SAHIP", "ORTAK", "PERSONEL", "DIGER" };

    /// <summary>
    /// The public `/odenmez-kisiler` route needs only the `payment.ikram` policy and returns active
    /// people only. Every `/backoffice` route needs `odenmez.kisi.manage`. The builder is returned
    /// so the call can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapOdenmezKisiEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/odenmez-kisiler", ListActiveAsync).RequireAuthorization("payment.ikram");
        app.MapGet("/backoffice/odenmez-kisiler", ListAllAsync)
            .RequireAuthorization("odenmez.kisi.manage");
        app.MapPost("/backoffice/odenmez-kisiler", CreateAsync)
            .RequireAuthorization("odenmez.kisi.manage");
        app.MapPut("/backoffice/odenmez-kisiler/{id}", UpdateAsync)
            .RequireAuthorization("odenmez.kisi.manage");
        app.MapDelete("/backoffice/odenmez-kisiler/{id}", DeactivateAsync)
            .RequireAuthorization("odenmez.kisi.manage");
        return app;
    }

    /// <summary>
    /// Verilen id'ye ait etkin kişinin id ve adını döner; id boşsa ya da kişi
    /// etkin değilse ya da yoksa <c>null</c> döner. <paramref name="tx"/>
    /// verilirse sorgu o işlem içinde çalışır.
    /// </summary>
    public static async Task<(string Id, string Ad)?> ResolveActiveAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, string? kisiId, CancellationToken ct)
    {
        // A null or blank id returns null straight away, without querying the database.
        if (string.IsNullOrWhiteSpace(kisiId))
            return null;

        // `Aktif` is written as a literal 1 because the WHERE clause already requires `aktif=1`,
        // so no dialect-specific boolean expression is needed. The id is trimmed before matching.
        // Passing `tx` lets the lookup see rows written earlier in the caller's uncommitted
        // transaction.
        var row = await conn.QuerySingleOrDefaultAsync<KisiRow>(new CommandDefinition(
            "SELECT id AS Id, ad AS Ad, tur AS Tur, user_id AS UserId, cari_id AS CariId, "
            + "aylik_limit AS AylikLimit, 1 AS Aktif, sira AS Sira, "
            + "limit_davranisi AS LimitDavranisi "
            + "FROM odenmez_kisiler WHERE id=@Id AND tenant_id=@TenantId AND aktif=1",
            new { Id = kisiId.Trim(), TenantId = tenantId }, tx, cancellationToken: ct));
        return row is null ? null : (row.Id, row.Ad);
    }

    /// <summary>
    /// Converts a database row into the response shape. Any nonzero `Aktif` becomes true, `Sira` is
    /// narrowed from long to int, and the limit behaviour is normalized so that stored values map
    /// to one of the known forms.
    /// </summary>
    private static OdenmezKisiResponse Map(KisiRow r) => new(
        r.Id, r.Ad, r.Tur, r.UserId, r.CariId, r.AylikLimit, r.Aktif != 0, (int)r.Sira,
        OdenmezLimit.NormalizeDavranis(r.LimitDavranisi));

    /// <summary>Listeye her kişinin bu ayki ödenmez kullanımını ekler.</summary>
    private static async Task<IEnumerable<OdenmezKisiResponse>> WithUsageAsync(
        IDbConnection conn, SqlDialect dialect, AuthenticatedScope scope, TimeProvider clock,
        IEnumerable<KisiRow> rows, CancellationToken ct)
    {
        // The month start is computed for the caller's tenant and branch from the current clock.
        // Usage is then loaded once for the whole tenant from that point onward, rather than once
        // per person.
        var monthStart = await OdenmezLimit.MonthStartUtcAsync(
            conn, null, scope.TenantId, scope.BranchId, clock.GetUtcNow(), ct);
        var usage = await OdenmezLimit.GetMonthUsageAsync(
            conn, null, dialect, scope.TenantId, monthStart, null, ct);
        // A person with no usage entry gets the default value from `GetValueOrDefault`. The `with`
        // expression copies the mapped response and fills in only `BuAyKullanim`.
        return rows.Select(r => Map(r) with { BuAyKullanim = usage.GetValueOrDefault(r.Id) });
    }

    private static async Task<IResult> ListActiveAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect,
        TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // `{0}` in `SelectColumns` is replaced with the dialect's integer expression for `aktif`.
        // Only active rows are returned, ordered by `sira` and then by name.
        var rows = await conn.QueryListSafeAsync<KisiRow>(new CommandDefinition(
            string.Format(SelectColumns, dialect.BoolAsInt("aktif"))
            + " WHERE tenant_id=@TenantId AND aktif=1 ORDER BY sira, ad",
            new { scope.TenantId }, cancellationToken: ct));
        return Results.Ok(await WithUsageAsync(conn, dialect, scope, clock, rows, ct));
    }

    private static async Task<IResult> ListAllAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect,
        TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var rows = await ListTenantAsync(conn, null, dialect, scope.TenantId, ct);
        return Results.Ok(await WithUsageAsync(conn, dialect, scope, clock, rows, ct));
    }

    private static async Task<List<KisiRow>> ListTenantAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, CancellationToken ct)
    {
        // Returns every row for the tenant, active and inactive. Active rows come first because of
        // `aktif DESC`. The write handlers use this as the snapshot for their in-transaction
        // duplicate checks, so it takes the optional transaction.
        var rows = await conn.QueryListSafeAsync<KisiRow>(new CommandDefinition(
            string.Format(SelectColumns, dialect.BoolAsInt("aktif"))
            + " WHERE tenant_id=@TenantId ORDER BY aktif DESC, sira, ad",
            new { TenantId = tenantId }, tx, cancellationToken: ct));
        // The result is materialized into a list because the write handlers scan it several times
        // and also read its `Count` and `Max`.
        return rows.ToList();
    }

    internal static string NameKey(string ad) =>
        string.Join(' ', ad.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
            .ToLower(Turkish);

    /// <summary>
    /// Collapses whitespace in the same way as `NameKey` but keeps the original casing. A null name
    /// becomes an empty string, which `Validate` then rejects.
    /// </summary>
    private static string CleanName(string? ad) =>
        string.Join(' ', (ad ?? string.Empty).Split(
            default(char[]), StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Returns the first failing check as a 400 response with code `ODENMEZ_KISI_INVALID`, or null
    /// when every check passes. The limit behaviour is checked first. The length limit applies to
    /// the already cleaned name. A null monthly limit passes, because only negative values are
    /// rejected.
    /// </summary>
    private static IResult? Validate(
        string ad, string tur, long? aylikLimit, string? limitDavranisi)
    {
        if (!OdenmezLimit.Davranislar.Contains(limitDavranisi!))
            return Results.Json(new { Error = "Limit davranışı geçersiz (ENGEL/UYARI).",
                Code = "ODENMEZ_KISI_INVALID" }, statusCode: 400);
        if (ad.Length == 0)
            return Results.Json(new { Error = "Kişi adı zorunludur.", Code = "ODENMEZ_KISI_INVALID" },
                statusCode: 400);
        if (ad.Length > MaxAdLength)
            return Results.Json(new { Error = $"Kişi adı en fazla {MaxAdLength} karakter olabilir.",
                Code = "ODENMEZ_KISI_INVALID" }, statusCode: 400);
        if (!Turler.Contains(tur))
            return Results.Json(new { Error = "Kişi türü geçersiz (SAHIP/ORTAK/PERSONEL/DIGER).",
                Code = "ODENMEZ_KISI_INVALID" }, statusCode: 400);
        if (aylikLimit is < 0)
            return Results.Json(new { Error = "Aylık limit negatif olamaz.", Code = "ODENMEZ_KISI_INVALID" },
                statusCode: 400);
        return null;
    }

    /// <summary>
    /// The 409 response includes the conflicting row in response form, so the client can see which
    /// existing person has that name.
    /// </summary>
    private static IResult Duplicate(KisiRow existing) => Results.Json(
        new
        {
            Error = $"\"{existing.Ad}\" adıyla kayıtlı bir ödenmez kişi zaten var.",
            Code = "ODENMEZ_KISI_DUPLICATE",
            Existing = Map(existing)
        },
        statusCode: 409);

    private static async Task<IResult> CreateAsync(
        CreateOdenmezKisiRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var ad = CleanName(request.Ad);
        // A blank type defaults to `DIGER`. Otherwise it is trimmed and upper-cased invariantly,
        // so "personel" is accepted as "PERSONEL".
        var tur = string.IsNullOrWhiteSpace(request.Tur) ? "DIGER" : request.Tur.Trim().ToUpperInvariant();
        var davranis = OdenmezLimit.NormalizeDavranis(request.LimitDavranisi);
        // Validation runs before a connection is opened, so invalid input never touches the
        // database.
        if (Validate(ad, tur, request.AylikLimit, davranis) is { } invalid) return invalid;

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        var userId = NormalizeOptional(request.UserId);
        var cariId = NormalizeOptional(request.CariId);

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The duplicate checks below depend on this snapshot, which is read inside the same
            // transaction as the write.
            var current = await ListTenantAsync(conn, tx, dialect, scope.TenantId, ct);
            var key = NameKey(ad);
            // An active person whose normalized name matches ends the request with a 409. For
            // example, "ali  kaya" clashes with an active "Ali Kaya".
            var active = current
                .Where(r => NameKey(r.Ad) == key)
                .FirstOrDefault(r => r.Aktif != 0);
            if (active is not null)
            {
                tx.Rollback();
                return Duplicate(active);
            }

            // Aynı adla pasif bir kayıt varsa yeni kayıt açılmaz, eskisi yeniden etkinleştirilir.
            var passive = current.FirstOrDefault(r => NameKey(r.Ad) == key);
            // Active matches were already ruled out, so any match found here is inactive. Because
            // of the list order, the first match by `sira` and then name is the one chosen.
            if (passive is not null)
            {
                // The old row's order position is kept unless the request supplies one.
                var sira = request.Sira ?? (int)passive.Sira;
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE odenmez_kisiler\r\n"
                    + "   SET ad=@Ad, tur=@Tur, user_id=@UserId, cari_id=@CariId, "
                    + "aylik_limit=@AylikLimit, limit_davranisi=@Davranis, sira=@Sira, aktif=1, updated_at=@Now\r\n"
                    + " WHERE id=@Id AND tenant_id=@TenantId",
                    new
                    {
                        passive.Id,
                        scope.TenantId,
                        Ad = ad,
                        Tur = tur,
                        UserId = userId,
                        CariId = cariId,
                        request.AylikLimit,
                        Davranis = davranis,
                        Sira = sira,
                        Now = now
                    },
                    tx,
                    cancellationToken: ct));

                var reactivated = new OdenmezKisiResponse(passive.Id, ad, tur, userId, cariId,
                    request.AylikLimit, true, sira, davranis);
                // The audit entry records the row as it was before reactivation as the old value,
                // and the response is returned with the same id as the revived row.
                await InsertAuditAsync(conn, tx, dialect, scope,
                    "odenmez_kisi.reactivate", passive.Id, Map(passive), reactivated, now, ct);
                tx.Commit();
                return Results.Ok(reactivated);
            }

            // The new id is a ULID generated from the request timestamp.
            var id = Ulid.NewUlid(now).ToString();
            // When no position is given, the new row is placed after every existing row, inactive
            // rows included. For example, positions 0, 2 and 5 give 6, and an empty tenant list
            // gives 0.
            var nextSira = request.Sira ?? (current.Count == 0 ? 0 : (int)current.Max(r => r.Sira) + 1);
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO odenmez_kisiler (id, tenant_id, ad, tur, user_id, cari_id, aylik_limit, "
                + "limit_davranisi, aktif, sira, created_at, updated_at)\r\n"
                + "VALUES (@Id, @TenantId, @Ad, @Tur, @UserId, @CariId, @AylikLimit, @Davranis, 1, @Sira, @Now, @Now)",
                new
                {
                    Id = id,
                    scope.TenantId,
                    Ad = ad,
                    Tur = tur,
                    UserId = userId,
                    CariId = cariId,
                    request.AylikLimit,
                    Davranis = davranis,
                    Sira = nextSira,
                    Now = now
                },
                tx,
                cancellationToken: ct));

            var created = new OdenmezKisiResponse(id, ad, tur, userId, cariId, request.AylikLimit, true, nextSira, davranis);
            // A creation has no previous state, so the old value in the audit entry is null.
            await InsertAuditAsync(conn, tx, dialect, scope, "odenmez_kisi.create", id, null, created, now, ct);
            tx.Commit();
            return Results.Ok(created);
        }
        catch
        {
            // Any failure, including a failure while writing the audit entry, undoes the row
            // change before the exception propagates.
            tx.Rollback();
            throw;
        }
    }

    private static async Task<IResult> UpdateAsync(
        string id,
        UpdateOdenmezKisiRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var ad = CleanName(request.Ad);
        // Types are normalized the same way as in `CreateAsync`.
        var tur = string.IsNullOrWhiteSpace(request.Tur) ? "DIGER" : request.Tur.Trim().ToUpperInvariant();
        // null: kaydın mevcut limit davranışı korunur.
        var requestedDavranis = request.LimitDavranisi is null
            ? null : OdenmezLimit.NormalizeDavranis(request.LimitDavranisi);
        // When no behaviour is sent, "ENGEL" is passed only so that check passes. The value
        // actually stored is taken from the existing row below.
        if (Validate(ad, tur, request.AylikLimit, requestedDavranis ?? "ENGEL") is { } invalid)
            return invalid;

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        var userId = NormalizeOptional(request.UserId);
        var cariId = NormalizeOptional(request.CariId);

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var current = await ListTenantAsync(conn, tx, dialect, scope.TenantId, ct);
            // An id that does not belong to the caller's tenant is not in the snapshot, so it gets
            // the same 404 as an id that does not exist.
            var row = current.FirstOrDefault(r => r.Id == id);
            if (row is null)
            {
                tx.Rollback();
                return Results.NotFound();
            }

            // When the request sends no behaviour, the row's stored behaviour is kept, in
            // normalized form.
            var davranis = requestedDavranis ?? OdenmezLimit.NormalizeDavranis(row.LimitDavranisi);
            var key = NameKey(ad);
            // Name clashes are checked only when the row will end up active. Saving a row as
            // inactive is allowed even if an active row shares its name, so several inactive rows
            // can share one key.
            if (request.Aktif)
            {
                var otherActive = current.FirstOrDefault(r =>
                    r.Id != id && r.Aktif != 0 && NameKey(r.Ad) == key);
                if (otherActive is not null)
                {
                    tx.Rollback();
                    return Duplicate(otherActive);
                }
            }

            // Every editable column is overwritten from the request. A null user, account or limit
            // therefore clears the stored value rather than keeping it.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE odenmez_kisiler\r\n"
                + "   SET ad=@Ad, tur=@Tur, user_id=@UserId, cari_id=@CariId, aylik_limit=@AylikLimit, "
                + "limit_davranisi=@Davranis, sira=@Sira, aktif=@Aktif, updated_at=@Now\r\n"
                + " WHERE id=@Id AND tenant_id=@TenantId",
                new
                {
                    Id = id,
                    scope.TenantId,
                    Ad = ad,
                    Tur = tur,
                    UserId = userId,
                    CariId = cariId,
                    request.AylikLimit,
                    Davranis = davranis,
                    request.Sira,
                    Aktif = request.Aktif ? 1 : 0,
                    Now = now
                },
                tx,
                cancellationToken: ct));

            var updated = new OdenmezKisiResponse(id, ad, tur, userId, cariId, request.AylikLimit,
                request.Aktif, request.Sira, davranis);
            // The audit entry stores the row as it was read before the update as the old value and
            // the request-built response as the new value.
            await InsertAuditAsync(conn, tx, dialect, scope,
                "odenmez_kisi.update", id, Map(row), updated, now, ct);
            tx.Commit();
            return Results.Ok(updated);
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Soft delete: the row is kept and only its `aktif` flag is cleared.
    /// </summary>
    private static async Task<IResult> DeactivateAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The affected-row count is 0 only when no row with this id exists for the tenant. An
            // already inactive row still matches, so it gets a 200 and another audit entry.
            var count = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE odenmez_kisiler SET aktif=0, updated_at=@Now WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = id, scope.TenantId, Now = now },
                tx,
                cancellationToken: ct));
            if (count == 0)
            {
                tx.Rollback();
                return Results.NotFound();
            }

            // The new value logged here is just the id and the cleared flag, not the full row.
            await InsertAuditAsync(conn, tx, dialect, scope,
                "odenmez_kisi.deactivate", id, null, new { Id = id, Aktif = false }, now, ct);
            tx.Commit();
            return Results.Ok();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Null or whitespace becomes null, and anything else is trimmed. For example, " 42 " becomes
    /// "42".
    /// </summary>
    private static string? NormalizeOptional(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        return value.Trim();
    }

    /// <summary>
    /// Returns the command's task without awaiting it. Because it runs on the caller's transaction,
    /// the audit row commits or rolls back together with the change it describes.
    /// </summary>
    private static Task InsertAuditAsync(
        IDbConnection conn,
        IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string action,
        string entityId,
        object? oldValue,
        object? newValue,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // On Postgres the serialized JSON text is cast to `jsonb` for the column; other dialects
        // bind it as a plain parameter.
        var oldExpr = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var newExpr = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        // The entity type is fixed to `OdenmezKisi`. The old and new values are serialized with
        // default `System.Text.Json` settings, so property names keep their C# casing.
        return conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO audit_logs\r\n"
            + " (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,\r\n"
            + "  old_value, new_value, created_at)\r\n"
            + "VALUES\r\n"
            + $" (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, 'OdenmezKisi', @EntityId,\r\n"
            + $"  {oldExpr}, {newExpr}, @Now)",
            new
            {
                Id = Ulid.NewUlid(now),
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId,
                scope.UserId,
                Action = action,
                EntityId = entityId,
                OldValue = oldValue is null ? null : System.Text.Json.JsonSerializer.Serialize(oldValue),
                NewValue = newValue is null ? null : System.Text.Json.JsonSerializer.Serialize(newValue),
                Now = now
            },
            tx,
            cancellationToken: ct));
    }

    /// <summary>
    /// Row shape read by Dapper. `Aktif` and `Sira` are read as long and converted in `Map`.
    /// </summary>
    private sealed record KisiRow(
        string Id,
        string Ad,
        string Tur,
        string? UserId,
        string? CariId,
        long? AylikLimit,
        long Aktif,
        long Sira,
        string? LimitDavranisi);
}
