/*
 * Serves tenant-scoped note presets over HTTP. It has two list routes that seed defaults before
 * reading, and three backoffice routes that create, update and soft-delete presets. Every SQL
 * statement filters on the tenant id taken from the caller's claims, and all routes except the
 * seeding count skip rows whose deleted_at is set. Validate guards create and update, and
 * LoadAsync shapes the rows for both lists. SeedDefaultsIfEmptyAsync and DefaultsFor fill a tenant
 * that has no preset rows at all the first time either list is read.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Industry;
using Drabeno.LocalCore.Sales;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Security.Claims;

namespace Drabeno.LocalCore.Pos;

/// <summary>
/// Önceden tanımlı sipariş/satır açıklamaları. POS'tan salt-okunur katalog
/// olarak tüketilir; backoffice'ten yönetilir.
/// Kapsam: ORDER (sipariş notu) | LINE (satır notu) | BOTH.
///
/// Tohumlama: hiç preset yoksa endüstri satırındaki `industry_type`a göre
/// varsayılanlar idempotent tohumlanır. Restoran dışındaki her tip (NULL dahil)
/// genel perakende kümesini alır.
/// </summary>
public static class NotePresetEndpointRouteBuilderExtensions
{
    /// <summary>Tek bir açıklamanın uzunluğu üst sınırı.</summary>
    public const int MaxTextLength = 60;

    /// <summary>
    /// Registers the five routes on the given builder and returns the same builder so calls can be
    /// chained.
    /// </summary>
    public static IEndpointRouteBuilder MapNotePresetEndpoints(this IEndpointRouteBuilder app)
    {
        // The POS read needs only an authenticated user, while every backoffice route needs the
        // "tenant.manage" policy.
        app.MapGet("/pos/note-presets", ListActiveAsync)
            .RequireAuthorization();
        // Backoffice listing: inactive presets shown too — POS list filters them out.
        app.MapGet("/backoffice/note-presets", ListAllAsync)
            .RequireAuthorization("tenant.manage");
        app.MapPost("/backoffice/note-presets", CreateAsync)
            .RequireAuthorization("tenant.manage");
        app.MapPut("/backoffice/note-presets/{id}", UpdateAsync)
            .RequireAuthorization("tenant.manage");
        // Soft-delete: row stays for history/auditing.
        app.MapDelete("/backoffice/note-presets/{id}", DeleteAsync)
            .RequireAuthorization("tenant.manage");
        return app;
    }

    /// <summary>
    /// The POS list shows only active, non-deleted presets, after seeding defaults if the tenant
    /// has none.
    /// </summary>
    private static async Task<IResult> ListActiveAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        TenantCapabilityCache capabilities, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Seeding runs before the read on the same open connection, so the very first list call
        // already returns the defaults.
        await SeedDefaultsIfEmptyAsync(conn, scope.TenantId, clock.GetUtcNow(), capabilities, ct);
        IReadOnlyList<NotePresetResponse> rows = await LoadAsync(conn, dialect, scope.TenantId, activeOnly: true, ct);
        return Results.Ok(new NotePresetListResponse(rows));
    }

    /// <summary>
    /// Same flow as ListActiveAsync, but with activeOnly false, so inactive presets are included.
    /// </summary>
    private static async Task<IResult> ListAllAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        TenantCapabilityCache capabilities, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        await SeedDefaultsIfEmptyAsync(conn, scope.TenantId, clock.GetUtcNow(), capabilities, ct);
        IReadOnlyList<NotePresetResponse> rows = await LoadAsync(conn, dialect, scope.TenantId, activeOnly: false, ct);
        return Results.Ok(new NotePresetListResponse(rows));
    }

    /// <summary>
    /// Creation does not seed. If a tenant creates a preset before ever listing, its row count is
    /// no longer zero and the defaults are never added.
    /// </summary>
    private static async Task<IResult> CreateAsync(
        SaveNotePresetRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        (string? text, string? presetScope, IResult? error) = Validate(request);
        // On a validation error nothing touches the database; the 400 result from Validate is
        // returned as is.
        if (error is not null)
        {
            return error;
        }

        AuthenticatedScope scope = AuthenticatedScope.From(user);
        DateTimeOffset now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();

        // Sort order default'u append-end: tenant'ın mevcut maksimumu + 1
        // (yoksa 0).
        int sortOrder = request.SortOrder ?? (int)await conn.ExecuteScalarAsync<long>(
            new CommandDefinition(
                @"SELECT COALESCE(MAX(sort_order),-1)+1 FROM note_presets WHERE tenant_id=@TenantId AND deleted_at IS NULL",
                new { TenantId = scope.TenantId }, cancellationToken: ct));

        // The ULID is generated from the request's clock time, so ids created later sort after
        // earlier ones.
        string id = Ulid.NewUlid(now).ToString();
        bool isActive = request.IsActive ?? true;
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO note_presets (id, tenant_id, text, scope, sort_order, is_active, created_at, updated_at)
VALUES (@Id, @TenantId, @Text, @Scope, @SortOrder, @IsActive, @Now, @Now)",
            new { Id = id, TenantId = scope.TenantId, Text = text, Scope = presetScope, SortOrder = sortOrder, IsActive = isActive ? 1 : 0, Now = now },
            cancellationToken: ct));

        // The null-forgiving operators hold because Validate returns non-null text and scope
        // whenever it returns no error.
        return Results.Ok(new NotePresetResponse(id, text!, presetScope!, sortOrder, isActive));
    }

    /// <summary>
    /// The update replaces every field. An omitted SortOrder becomes 0 and an omitted IsActive
    /// becomes true, rather than keeping the stored values.
    /// </summary>
    private static async Task<IResult> UpdateAsync(
        string id, SaveNotePresetRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        (string? text, string? presetScope, IResult? error) = Validate(request);
        if (error is not null)
        {
            return error;
        }

        AuthenticatedScope scope = AuthenticatedScope.From(user);
        int sortOrder = request.SortOrder ?? 0;
        bool isActive = request.IsActive ?? true;
        using var conn = factory.Create();
        conn.Open();

        // Tenant predicate is non-negotiable — a caller can never edit another
        // tenant's preset even with a known id.
        int updated = await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE note_presets SET text=@Text, scope=@Scope, sort_order=@SortOrder, is_active=@IsActive, updated_at=@Now
 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = id, TenantId = scope.TenantId, Text = text, Scope = presetScope, SortOrder = sortOrder, IsActive = isActive ? 1 : 0, Now = clock.GetUtcNow() },
            cancellationToken: ct));
        // Zero affected rows covers an unknown id, another tenant's id and an already soft-deleted
        // preset; all of these give 404.
        return updated == 0 ? Results.NotFound() : Results.Ok(new NotePresetResponse(id, text!, presetScope!, sortOrder, isActive));
    }

    /// <summary>
    /// Delete has no request body and needs no validation; it only stamps the row for the caller's
    /// tenant.
    /// </summary>
    private static async Task<IResult> DeleteAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        DateTimeOffset now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();

        // Soft-delete: row remains (deleted_at set) for history; also forced inactive.
        int updated = await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE note_presets SET is_active=0, deleted_at=@Now, updated_at=@Now WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = id, TenantId = scope.TenantId, Now = now }, cancellationToken: ct));
        // Because the WHERE clause excludes already-deleted rows, deleting the same id twice gives
        // 204 and then 404.
        return updated == 0 ? Results.NotFound() : Results.NoContent();
    }

    /// <summary>
    /// Returns either the cleaned text and scope with a null error, or nulls with a 400 result that
    /// carries a message and a machine-readable code.
    /// </summary>
    private static (string? Text, string? Scope, IResult? Error) Validate(SaveNotePresetRequest request)
    {
        string? text = OrderNotes.Normalize(request.Text);
        // A null result from OrderNotes.Normalize, or cleaned text longer than 60 characters, is
        // rejected with NOTE_PRESET_INVALID_TEXT.
        if (text is null || text.Length > MaxTextLength)
        {
            return (null, null, Results.BadRequest(new { message = $"Açıklama metni 1-{MaxTextLength} karakter olmalıdır.", code = "NOTE_PRESET_INVALID_TEXT" }));
        }

        // A missing scope defaults to BOTH, and the input is trimmed and upper-cased first. For
        // example, " line " becomes "LINE" and passes the check.
        string presetScope = (request.Scope ?? "BOTH").Trim().ToUpperInvariant();
        if (!Scopes.Contains(presetScope))
        {
            return (null, null, Results.BadRequest(new { message = "Kapsam ORDER (sipariş), LINE (satır) ya da BOTH (ikisi) olmalıdır.", code = "NOTE_PRESET_INVALID_SCOPE" }));
        }

        return (text, presetScope, null);
    }

    /// <summary>
    /// Shared by both list routes; activeOnly adds the is_active=1 filter to the SQL text.
    /// </summary>
    private static async Task<IReadOnlyList<NotePresetResponse>> LoadAsync(
        System.Data.IDbConnection conn, SqlDialect dialect, string tenantId, bool activeOnly, CancellationToken ct)
    {
        IEnumerable<Row> rows = await SafeListQuery.QueryListSafeAsync<Row>(conn, new CommandDefinition(
            $@"SELECT id AS Id, text AS Text, scope AS Scope, sort_order AS SortOrder, {dialect.BoolAsInt("is_active")} AS IsActive
  FROM note_presets
 WHERE tenant_id=@TenantId AND deleted_at IS NULL {(activeOnly ? "AND is_active=1" : "")}
 ORDER BY sort_order, text",
            new { TenantId = tenantId }, cancellationToken: ct));
        // Rows come back ordered by sort_order and then text. The integer flag becomes a bool (any
        // non-zero value means active), and sort order is narrowed from long to int.
        return rows.Select(r => new NotePresetResponse(r.Id, r.Text, r.Scope, (int)r.SortOrder, r.IsActive != 0)).ToList();
    }

    // ---------------------------------------------------------------------
    // Tohumlama (seeding)
    // ---------------------------------------------------------------------

    /// <summary>Kiracının hiç preset satırı yoksa (silinmişler dahil) endüstri tipine göre
    /// varsayılan paketi yazar; mevcut satırlara dokunmaz.</summary>
    private static async Task SeedDefaultsIfEmptyAsync(
        System.Data.IDbConnection conn, string tenantId, DateTimeOffset now,
        TenantCapabilityCache capabilities, CancellationToken ct)
    {
        // The count ignores deleted_at, so once a tenant has had any preset, even one since
        // soft-deleted, seeding never runs again.
        long count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM note_presets WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, cancellationToken: ct));
        if (count > 0)
        {
            return;
        }

        // A missing industry row gives a null industry type, which DefaultsFor maps to the general
        // set.
        TenantIndustryRow? row = await capabilities.GetRowAsync(conn, null, tenantId, ct);
        string? industryType = row?.IndustryType;
        IReadOnlyList<(string Text, string Scope)> defaults = DefaultsFor(industryType);
        // Each default's list index becomes its sort_order, so the defaults appear in their
        // declared order.
        for (int i = 0; i < defaults.Count; i++)
        {
            // Ids are built from the tenant and the index, for example np-T1-00 and np-T1-01 for
            // tenant T1. Two concurrent first reads therefore hit ON CONFLICT and skip the insert
            // rather than adding duplicates.
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO note_presets (id, tenant_id, text, scope, sort_order, is_active, created_at, updated_at)
VALUES (@Id, @TenantId, @Text, @Scope, @SortOrder, 1, @Now, @Now)
ON CONFLICT (id) DO NOTHING",
                new
                {
                    Id = $"np-{tenantId}-{i:D2}",
                    TenantId = tenantId,
                    Text = defaults[i].Text,
                    Scope = defaults[i].Scope,
                    SortOrder = i,
                    Now = now,
                },
                cancellationToken: ct));
        }
    }

    /// <summary>Endüstri-bazlı varsayılan preset kümesi.</summary>
    internal static IReadOnlyList<(string Text, string Scope)> DefaultsFor(string? industryType) => industryType switch
    {
        "restaurant" => new[]
        {
            ("Soğansız", "LINE"),
            ("Acısız", "LINE"),
            ("Az pişmiş", "LINE"),
            ("İyi pişmiş", "LINE"),
            ("Buzsuz", "LINE"),
            ("Sos ayrı", "LINE"),
            ("Zile basmayın", "ORDER"),
            ("Çatal-bıçak istemiyor", "ORDER"),
            ("Acele", "BOTH"),
            ("Paket olsun", "ORDER"),
        },
        // Restoran dışındaki tüm tipler (NULL dahil) için genel küme.
        _ => new[]
        {
            ("Hediye paketi", "BOTH"),
            ("Poşet istemiyor", "ORDER"),
            ("Zile basmayın", "ORDER"),
        },
    };

    /// <summary>
    /// These are the only scope values accepted on create and update. The comparison is ordinal and
    /// runs after upper-casing.
    /// </summary>
    private static readonly HashSet<string> Scopes = new(new[] { "ORDER", "LINE", "BOTH" }, StringComparer.Ordinal);

    /// <summary>
    /// Numeric columns are read as long and narrowed when mapped to NotePresetResponse.
    /// </summary>
    private sealed record Row(string Id, string Text, string Scope, long SortOrder, long IsActive);
}
