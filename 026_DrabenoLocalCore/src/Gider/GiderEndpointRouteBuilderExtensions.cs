/*
 * Exposes backoffice HTTP endpoints for gider categories and gider records. Each request opens its
 * own connection, and each write runs in its own transaction, in which validation, the main row
 * change, ledger postings, an audit entry and an outbox event either all commit or all roll back.
 * Creating a gider posts a supplier debt through CariLedger when a supplier is given, and a
 * cash-out through TreasuryLedger when a kasa account resolves for the payment method. Later edits
 * and activation toggles never rewrite those postings; the two Sync helpers add reversal rows and
 * fresh postings when the active flag or payment method changes. Row versions guard concurrent
 * edits, and every query is filtered by the tenant taken from the caller's claims.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Treasury;
using Drabeno.Primitives;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Gider;

/// <summary>
/// Registered by calling MapGiderEndpoints on the app's route builder. Handlers receive route
/// values, query values, the request body, the user and injected services through minimal-API
/// parameter binding.
/// </summary>
public static class GiderEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Accepted payment methods. The comparison is ordinal and case-sensitive, so input must
    /// already be lowercase. Create and update lowercase it first, but the list filter does not, so
    /// a filter value of Nakit is rejected there.
    /// </summary>
    private static readonly HashSet<string> OdemeYontemleri = new(["nakit", "kart", "havale", "diger"], StringComparer.Ordinal);
    /// <summary>
    /// Row cap for the gider list; the list summary is computed from at most this many rows.
    /// </summary>
    private const int MaxListSize = 1000;
    /// <summary>
    /// Inclusive upper bound for a gider amount in minor units, checked in ValidateGiderFields.
    /// With at most MaxListSize rows of amounts that passed this check, a list summary stays at or
    /// below 1000 × 10^14 = 10^17, well inside long.
    /// </summary>
    private const long MaxMoneyMinor = 100_000_000_000_000;

    /// <summary>
    /// Reads require gider.view and writes require gider.manage. The literal
    /// /backoffice/gider/report route takes precedence over /backoffice/gider/{id} in endpoint
    /// routing, so "report" never reaches GetGiderByIdAsync; IsPersistedId would reject it anyway.
    /// </summary>
    public static IEndpointRouteBuilder MapGiderEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/gider-kategori", GetGiderKategoriListAsync)
            .RequireAuthorization("gider.view");

        app.MapPost("/backoffice/gider-kategori", CreateGiderKategoriAsync)
            .RequireAuthorization("gider.manage");

        app.MapPut("/backoffice/gider-kategori/{id}", UpdateGiderKategoriAsync)
            .RequireAuthorization("gider.manage");

        app.MapPost("/backoffice/gider-kategori/{id}/deactivate", DeactivateGiderKategoriAsync)
            .RequireAuthorization("gider.manage");

        app.MapPost("/backoffice/gider-kategori/{id}/reactivate", ReactivateGiderKategoriAsync)
            .RequireAuthorization("gider.manage");

        app.MapGet("/backoffice/gider", GetGiderListAsync)
            .RequireAuthorization("gider.view");

        app.MapGet("/backoffice/gider/report", GetGiderReportAsync)
            .RequireAuthorization("gider.view");

        app.MapGet("/backoffice/gider/{id}", GetGiderByIdAsync)
            .RequireAuthorization("gider.view");

        app.MapPost("/backoffice/gider", CreateGiderAsync)
            .RequireAuthorization("gider.manage");

        app.MapPut("/backoffice/gider/{id}", UpdateGiderAsync)
            .RequireAuthorization("gider.manage");

        app.MapPost("/backoffice/gider/{id}/deactivate", DeactivateGiderAsync)
            .RequireAuthorization("gider.manage");

        app.MapPost("/backoffice/gider/{id}/reactivate", ReactivateGiderAsync)
            .RequireAuthorization("gider.manage");

        return app;
    }

    /// <summary>
    /// Lists the tenant's categories ordered by name. Inactive ones are included only when
    /// includeInactive is true; null counts as false. GiderSayisi comes from a correlated subquery
    /// and counts only active gider, so deactivated gider are left out of it.
    /// </summary>
    private static async Task<IResult> GetGiderKategoriListAsync(
        bool? includeInactive,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        // Reads run without a transaction; only the write handlers open one.
        conn.Open();

        var rows = await conn.QueryListSafeAsync<GiderKategoriRow>(new CommandDefinition(
            """
            SELECT k.id AS "Id",
                   k.ad AS "Ad",
                   k.is_active AS "IsActive",
                   (SELECT COUNT(*) FROM gider g WHERE g.kategori_id=k.id AND g.is_active) AS "GiderSayisi",
                   k.row_version AS "RowVersion"
              FROM gider_kategori k
             WHERE k.tenant_id=@TenantId
               AND (@IncludeInactive OR k.is_active)
             ORDER BY k.ad
            """,
            new { scope.TenantId, IncludeInactive = includeInactive == true },
            cancellationToken: ct));

        return Results.Ok(new { items = rows });
    }

    private static async Task<IResult> CreateGiderKategoriAsync(
        CreateGiderKategoriRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // The name is trimmed before the length check, so surrounding spaces neither count toward
        // the 160-character limit nor get stored.
        var ad = request.Ad?.Trim();
        if (string.IsNullOrWhiteSpace(ad) || ad.Length > 160)
            return Invalid("Kategori adı zorunludur ve 160 karakteri geçemez.", "INVALID_GIDER_KATEGORI_AD");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // The id is a fresh ULID from the injected clock. A retried request therefore gets a new
        // id and is stopped only by the name check below.
        var kategoriId = Ulid.NewUlid(now);

        using var conn = factory.Create();
        conn.Open();
        // Every return path after this ends in Commit or in the Rollback helper; exceptions go to
        // the catch, which rolls back and rethrows.
        using var tx = conn.BeginTransaction();
        try
        {
            // The duplicate check is case-insensitive through LOWER on both sides, and it also
            // matches deactivated categories. An old name therefore comes back through
            // reactivation rather than re-creation.
            var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition("""
                SELECT COUNT(*) FROM gider_kategori WHERE tenant_id=@TenantId AND LOWER(ad)=LOWER(@Ad)
                """, new { scope.TenantId, Ad = ad }, tx, cancellationToken: ct));
            if (exists != 0)
                return Rollback(tx, Conflict("Bu gider kategorisi zaten var.", "GIDER_KATEGORI_ALREADY_EXISTS"));

            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO gider_kategori (id, tenant_id, ad, is_active, created_at, updated_at)
                VALUES (@Id, @TenantId, @Ad, 1, @Now, @Now)
                """, new { Id = kategoriId, scope.TenantId, Ad = ad, Now = now }, tx, cancellationToken: ct));

            // The audit row is written in the same transaction, so a failing audit insert also
            // undoes the category insert.
            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope,
                "gider_kategori.create", "GiderKategori", kategoriId, null,
                new { Id = kategoriId, Ad = ad }, now, ct);

            tx.Commit();
            return Results.Created($"/backoffice/gider-kategori/{kategoriId}", new { id = kategoriId });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Renames a category and sets its active flag under optimistic concurrency. The client sends
    /// the RowVersion it read, and the response returns the incremented value to send next time.
    /// </summary>
    private static async Task<IResult> UpdateGiderKategoriAsync(
        string id,
        UpdateGiderKategoriRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var kategoriId = id?.Trim();
        // Ids are trimmed before the shape check, so surrounding spaces in the route value are
        // tolerated.
        if (!IsPersistedId(kategoriId))
            return Invalid("Kategori kimliği geçersiz.", "INVALID_GIDER_KATEGORI_ID");

        var ad = request.Ad?.Trim();
        if (string.IsNullOrWhiteSpace(ad) || ad.Length > 160)
            return Invalid("Kategori adı zorunludur ve 160 karakteri geçemez.", "INVALID_GIDER_KATEGORI_AD");
        // A RowVersion below 1 is rejected before any database work.
        if (request.RowVersion < 1)
            return Invalid("Kategori sürümü geçersiz.", "INVALID_ROW_VERSION");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // GiderSayisi is filled with 0 only so the row matches the GiderKategoriRow shape; it
            // is not used here. The version comparison that follows gives an early conflict, and
            // the UPDATE's own row_version condition still catches a change committed between this
            // read and the write.
            var current = await conn.QuerySingleOrDefaultAsync<GiderKategoriRow>(new CommandDefinition("""
                SELECT id AS "Id", ad AS "Ad", is_active AS "IsActive", 0 AS "GiderSayisi", row_version AS "RowVersion"
                  FROM gider_kategori WHERE id=@Id AND tenant_id=@TenantId
                """, new { Id = kategoriId, scope.TenantId }, tx, cancellationToken: ct));
            if (current is null)
                return Rollback(tx, Results.NotFound(new { message = "Kategori bulunamadı.", code = "GIDER_KATEGORI_NOT_FOUND" }));
            if (current.RowVersion != request.RowVersion)
                return Rollback(tx, Conflict("Kategori başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyip tekrar deneyin.", "ROW_VERSION_CONFLICT"));

            // The category's own id is excluded, so keeping the same name, or changing only its
            // letter case, is not a duplicate.
            var duplicate = await conn.ExecuteScalarAsync<long>(new CommandDefinition("""
                SELECT COUNT(*) FROM gider_kategori
                 WHERE tenant_id=@TenantId AND id<>@Id AND LOWER(ad)=LOWER(@Ad)
                """, new { scope.TenantId, Id = kategoriId, Ad = ad }, tx, cancellationToken: ct));
            if (duplicate != 0)
                return Rollback(tx, Conflict("Bu gider kategorisi zaten var.", "GIDER_KATEGORI_ALREADY_EXISTS"));

            var affected = await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE gider_kategori
                   SET ad=@Ad, is_active=@IsActive, updated_at=@Now, row_version=row_version + 1
                 WHERE id=@Id AND tenant_id=@TenantId AND row_version=@RowVersion
                """, new
                {
                    Ad = ad,
                    request.IsActive,
                    Now = now,
                    Id = kategoriId,
                    scope.TenantId,
                    request.RowVersion
                }, tx, cancellationToken: ct));
            // Zero rows means the version moved after the read above. Example: the client sends 3,
            // another user commits 3→4 in between, WHERE row_version=3 matches nothing, affected
            // is 0, and a conflict is returned.
            if (affected != 1)
                return Rollback(tx, Conflict("Kategori başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyip tekrar deneyin.", "ROW_VERSION_CONFLICT"));

            // Old and new values are both audited. The new RowVersion is request + 1, which equals
            // the stored value because the UPDATE matched exactly the requested version and
            // incremented it.
            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope,
                "gider_kategori.update", "GiderKategori", kategoriId,
                new { current.Ad, current.IsActive, current.RowVersion },
                new { Ad = ad, request.IsActive, RowVersion = request.RowVersion + 1 }, now, ct);
            tx.Commit();
            return Results.Ok(new { id = kategoriId, rowVersion = request.RowVersion + 1 });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    private static Task<IResult> DeactivateGiderKategoriAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
        => SetGiderKategoriActiveAsync(id, false, "gider_kategori.deactivate", user, factory, dialect, clock, ct);

    private static Task<IResult> ReactivateGiderKategoriAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
        => SetGiderKategoriActiveAsync(id, true, "gider_kategori.reactivate", user, factory, dialect, clock, ct);

    /// <summary>
    /// Shared body of deactivate and reactivate. Unlike the update handler it checks no row
    /// version, yet it still increments row_version, so a client holding the older version gets a
    /// conflict on its next update. Only the category row changes; gider in it keep their own
    /// flags. Setting the flag to the value it already has still succeeds, bumps the version and
    /// writes an audit row.
    /// </summary>
    private static async Task<IResult> SetGiderKategoriActiveAsync(
        string id,
        bool isActive,
        string auditAction,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var kategoriId = id?.Trim();
        if (!IsPersistedId(kategoriId))
            return Invalid("Kategori kimliği geçersiz.", "INVALID_GIDER_KATEGORI_ID");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var affected = await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE gider_kategori
                   SET is_active=@IsActive, updated_at=@Now, row_version=row_version + 1
                 WHERE id=@Id AND tenant_id=@TenantId
                """, new { IsActive = isActive, Now = now, Id = kategoriId, scope.TenantId }, tx, cancellationToken: ct));
            // affected is 0 only when the tenant has no category with this id.
            if (affected == 0)
                return Rollback(tx, Results.NotFound(new { message = "Kategori bulunamadı.", code = "GIDER_KATEGORI_NOT_FOUND" }));

            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope, auditAction, "GiderKategori", kategoriId,
                null, new { Id = kategoriId, IsActive = isActive }, now, ct);
            tx.Commit();
            return Results.Ok(new { id = kategoriId, isActive });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    private static async Task<IResult> GetGiderListAsync(
        string? from,
        string? to,
        string? kategoriId,
        string? odemeYontemi,
        bool? includeInactive,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        // The value is checked against the set as sent, without trimming or lowercasing. It is
        // only ever bound as a parameter.
        if (odemeYontemi is not null && !OdemeYontemleri.Contains(odemeYontemi))
            return Invalid("Geçersiz ödeme yöntemi.", "INVALID_ODEME_YONTEMI");

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        // The interpolated parts are SQL fragments that dialect.TimestampFromText builds around
        // parameter names, so request values still travel only as bound parameters. Both date
        // bounds are inclusive. The inner JOIN drops any gider whose category row is missing for
        // the tenant, while the LEFT JOIN keeps gider without a supplier and gives them a null
        // TedarikciUnvan.
        var rows = await conn.QueryListSafeAsync<GiderRow>(new CommandDefinition($"""
            SELECT g.id AS "Id",
                   g.kategori_id AS "KategoriId",
                   k.ad AS "KategoriAd",
                   CAST(g.tarih AS TEXT) AS "Tarih",
                   g.tutar_kurus AS "TutarKurus",
                   g.kdv_orani AS "KdvOraniBp",
                   g.kdv_tutari_kurus AS "KdvTutariKurus",
                   g.matrah_kurus AS "MatrahKurus",
                   g.odeme_yontemi AS "OdemeYontemi",
                   g.tedarikci_cari_id AS "TedarikciCariId",
                   c.unvan AS "TedarikciUnvan",
                   g.belge_no AS "BelgeNo",
                   g.aciklama AS "Aciklama",
                   g.is_active AS "IsActive",
                   g.row_version AS "RowVersion"
              FROM gider g
              JOIN gider_kategori k ON k.id=g.kategori_id AND k.tenant_id=g.tenant_id
              LEFT JOIN cari_hesap c ON c.id=g.tedarikci_cari_id AND c.tenant_id=g.tenant_id
             WHERE g.tenant_id=@TenantId
               AND (@IncludeInactive OR g.is_active)
               AND (@KategoriId IS NULL OR g.kategori_id=@KategoriId)
               AND (@OdemeYontemi IS NULL OR g.odeme_yontemi=@OdemeYontemi)
               AND (@From IS NULL OR g.tarih >= {dialect.TimestampFromText("@From")})
               AND (@To IS NULL OR g.tarih <= {dialect.TimestampFromText("@To")})
             ORDER BY g.tarih DESC, g.id DESC
             LIMIT @Limit
            """, new
            {
                scope.TenantId,
                IncludeInactive = includeInactive == true,
                KategoriId = NormalizeOptional(kategoriId),
                OdemeYontemi = odemeYontemi,
                From = NormalizeOptional(from),
                To = NormalizeOptional(to),
                Limit = MaxListSize
            },
            cancellationToken: ct));

        // The summary totals only the returned rows. When more than MaxListSize gider match, the
        // totals and kayitSayisi describe the newest 1000, not the whole filter.
        var items = rows.ToList();
        return Results.Ok(new
        {
            summary = new
            {
                toplamTutarKurus = items.Sum(r => r.TutarKurus),
                toplamKdvKurus = items.Sum(r => r.KdvTutariKurus),
                kayitSayisi = items.Count
            },
            items
        });
    }

    /// <summary>
    /// Returns one row per category of the tenant, inactive categories included, ordered by name.
    /// The gider conditions (active only, date range) sit in the LEFT JOIN's ON clause rather than
    /// in WHERE. That way a category with no matching gider still appears with zero sums from
    /// COALESCE and a GiderSayisi of 0 from COUNT(g.id); moving them to WHERE would drop such
    /// categories.
    /// </summary>
    private static async Task<IResult> GetGiderReportAsync(
        string? from,
        string? to,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        var rows = await conn.QueryListSafeAsync<GiderKategoriReportRow>(new CommandDefinition($"""
            SELECT k.id AS "KategoriId",
                   k.ad AS "KategoriAd",
                   COALESCE(SUM(g.tutar_kurus), 0) AS "ToplamTutarKurus",
                   COALESCE(SUM(g.kdv_tutari_kurus), 0) AS "ToplamKdvKurus",
                   COALESCE(SUM(g.matrah_kurus), 0) AS "ToplamMatrahKurus",
                   COUNT(g.id) AS "GiderSayisi"
              FROM gider_kategori k
              LEFT JOIN gider g
                ON g.kategori_id=k.id
               AND g.tenant_id=k.tenant_id
               AND g.is_active
               AND (@From IS NULL OR g.tarih >= {dialect.TimestampFromText("@From")})
               AND (@To IS NULL OR g.tarih <= {dialect.TimestampFromText("@To")})
             WHERE k.tenant_id=@TenantId
             GROUP BY k.id, k.ad
             ORDER BY k.ad
            """, new { scope.TenantId, From = NormalizeOptional(from), To = NormalizeOptional(to) },
            cancellationToken: ct));

        return Results.Ok(new { items = rows });
    }

    /// <summary>
    /// Returns the gider whatever its active flag. A malformed id gives 400, and an id the tenant
    /// does not have gives 404.
    /// </summary>
    private static async Task<IResult> GetGiderByIdAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var giderId = id?.Trim();
        if (!IsPersistedId(giderId))
            return Invalid("Gider kimliği geçersiz.", "INVALID_GIDER_ID");

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        var row = await conn.QuerySingleOrDefaultAsync<GiderRow>(new CommandDefinition("""
            SELECT g.id AS "Id", g.kategori_id AS "KategoriId", k.ad AS "KategoriAd",
                   CAST(g.tarih AS TEXT) AS "Tarih", g.tutar_kurus AS "TutarKurus",
                   g.kdv_orani AS "KdvOraniBp", g.kdv_tutari_kurus AS "KdvTutariKurus",
                   g.matrah_kurus AS "MatrahKurus", g.odeme_yontemi AS "OdemeYontemi",
                   g.tedarikci_cari_id AS "TedarikciCariId", c.unvan AS "TedarikciUnvan",
                   g.belge_no AS "BelgeNo", g.aciklama AS "Aciklama", g.is_active AS "IsActive",
                   g.row_version AS "RowVersion"
              FROM gider g
              JOIN gider_kategori k ON k.id=g.kategori_id AND k.tenant_id=g.tenant_id
              LEFT JOIN cari_hesap c ON c.id=g.tedarikci_cari_id AND c.tenant_id=g.tenant_id
             WHERE g.id=@GiderId AND g.tenant_id=@TenantId
            """, new { GiderId = giderId, scope.TenantId }, cancellationToken: ct));

        return row is null
            ? Results.NotFound(new { message = "Gider bulunamadı.", code = "GIDER_NOT_FOUND" })
            : Results.Ok(row);
    }

    /// <summary>
    /// Creates a gider whose id is the Idempotency-Key header. A client retry with the same key
    /// finds the earlier row and gets 200 with replay true, instead of creating a second gider with
    /// a second set of postings.
    /// </summary>
    private static async Task<IResult> CreateGiderAsync(
        CreateGiderRequest request,
        HttpContext http,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // A missing header yields an empty string, which fails Ulid.IsValid and returns 400.
        var giderId = http.Request.Headers["Idempotency-Key"].ToString();
        if (!Ulid.IsValid(giderId))
            return Invalid("Idempotency-Key başlığı geçerli bir ULID(26) olmalıdır.", "INVALID_IDEMPOTENCY_KEY");

        var kategoriId = request.KategoriId?.Trim();
        var tedarikciCariId = NormalizeOptional(request.TedarikciCariId);
        var belgeNo = NormalizeOptional(request.BelgeNo);
        var aciklama = NormalizeOptional(request.Aciklama);
        // The payment method is trimmed and lowercased before validation, so "Nakit " is accepted
        // as "nakit".
        var odemeYontemi = request.OdemeYontemi?.Trim().ToLowerInvariant();
        var validation = ValidateGiderFields(kategoriId, request.TutarKurus, request.KdvOraniBp, odemeYontemi,
            tedarikciCariId, belgeNo, aciklama);
        if (validation is not null)
            return validation;

        var scope = AuthenticatedScope.From(http.User);
        var now = clock.GetUtcNow();
        // KDV is extracted from the gross amount with half-even rounding, and matrah is the
        // remainder. KdvTutari + Matrah therefore equals TutarKurus exactly in minor units.
        var kdvTutari = MoneyMath.ExtractVatFromGross(
            new MoneyMinor(request.TutarKurus),
            new VatRateBp(request.KdvOraniBp),
            RoundingMode.HalfEven);
        var matrah = new MoneyMinor(request.TutarKurus) - kdvTutari;

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Idempotency replay
            var existing = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM gider WHERE id=@GiderId AND tenant_id=@TenantId",
                new { GiderId = giderId, scope.TenantId }, tx, cancellationToken: ct));
            // On replay only the id and tenant are compared; the request body is not checked
            // against the stored gider. The transaction has done only reads at this point, so
            // committing it changes nothing.
            if (existing > 0)
            {
                tx.Commit();
                return Results.Ok(new { id = giderId, replay = true });
            }

            // The category only has to exist for the tenant; an inactive category is accepted.
            var hasKategori = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM gider_kategori WHERE id=@KategoriId AND tenant_id=@TenantId",
                new { KategoriId = kategoriId, scope.TenantId }, tx, cancellationToken: ct));
            if (hasKategori == 0)
                return Rollback(tx, Results.NotFound(new { message = "Gider kategorisi bulunamadı.", code = "GIDER_KATEGORI_NOT_FOUND" }));

            if (tedarikciCariId is not null)
            {
                // is_active is read as a nullable long: null means there is no such supplier for
                // the tenant, and 0 means the supplier is inactive. Both cases are rejected before
                // any insert.
                var isActive = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                    "SELECT is_active FROM cari_hesap WHERE id=@CariId AND tenant_id=@TenantId",
                    new { CariId = tedarikciCariId, scope.TenantId }, tx, cancellationToken: ct));
                if (isActive is null)
                    return Rollback(tx, Results.NotFound(new { message = "Tedarikçi cari bulunamadı.", code = "CARI_NOT_FOUND" }));
                if (isActive == 0)
                    return Rollback(tx, Invalid("Tedarikçi cari pasif.", "CARI_INACTIVE"));
            }

            // Branch, terminal and user come from the caller's scope, and idempotency_key repeats
            // the id. Tarih is bound from the request as given, with no check in this method.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO gider
                 (id, tenant_id, branch_id, terminal_id, user_id, kategori_id, tarih, tutar_kurus,
                  kdv_orani, kdv_tutari_kurus, matrah_kurus, odeme_yontemi, tedarikci_cari_id,
                  belge_no, aciklama, is_active, idempotency_key, created_at, updated_at)
                VALUES
                 (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @KategoriId, @Tarih, @TutarKurus,
                  @KdvOraniBp, @KdvTutari, @Matrah, @OdemeYontemi, @TedarikciCariId,
                  @BelgeNo, @Aciklama, 1, @IdempotencyKey, @Now, @Now)
                """, new
            {
                Id = giderId,
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId,
                scope.UserId,
                KategoriId = kategoriId,
                Tarih = request.Tarih,
                TutarKurus = request.TutarKurus,
                KdvOraniBp = request.KdvOraniBp,
                KdvTutari = kdvTutari.Minor,
                Matrah = matrah.Minor,
                OdemeYontemi = odemeYontemi,
                TedarikciCariId = tedarikciCariId,
                BelgeNo = belgeNo,
                Aciklama = aciklama,
                IdempotencyKey = giderId,
                Now = now
            },
                tx, cancellationToken: ct));

            // Tedarikçi cariye borç hareketi
            if (tedarikciCariId is not null)
            {
                // The debt row id is the first 21 characters of the gider id followed by a fixed
                // 5-character suffix, 26 characters in all, so the same gider always yields the
                // same id. The debt posted is the full gross TutarKurus, not the matrah.
                await CariLedger.TryInsertHareketAsync(conn, tx, dialect, scope,
                    DeterministicGiderHareketId(giderId),
                    tedarikciCariId, now, "borc", request.TutarKurus, "odeme", giderId,
                    belgeNo is null ? "Gider ödemesi" : $"Gider ödemesi ({belgeNo})", now, ct);
            }

            // Kasa çıkış hareketi
            var kasaHesapId = await TreasuryLedger.ResolveKasaHesapIdAsync(
                conn, tx, scope.TenantId, scope.TerminalId, scope.BranchId, odemeYontemi, ct);
            // ResolveKasaHesapIdAsync chooses the kasa account from the payment method and the
            // caller's terminal and branch. When it returns null, no cash movement is written, but
            // the gider is still created.
            if (kasaHesapId is not null)
            {
                // The cash-out id is derived the same way as the debt id, with a different suffix.
                // Its business date is the first 10 characters of request.Tarih, or the branch
                // business day when Tarih is shorter or null. Later reversals find this row
                // through reference_type 'Gider' and the gider id.
                await TreasuryLedger.TryInsertHareketAsync(conn, tx, dialect, scope,
                    DeterministicKasaHareketId(giderId), kasaHesapId,
                    "CIKIS", request.TutarKurus, "GIDER", "TEK", "Gider", giderId,
                    aciklama: belgeNo is null ? "Gider ödemesi" : $"Gider ödemesi ({belgeNo})",
                    shiftId: null, businessDate: await ToBusinessDateAsync(conn, tx, scope, request.Tarih, now, ct),
                    now: now, ct: ct);
            }

            // Audit
            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope,
                "gider.create", "Gider", giderId, null,
                new { Id = giderId, KategoriId = kategoriId, request.Tarih, request.TutarKurus,
                      request.KdvOraniBp, KdvKurus = kdvTutari.Minor, MatrahKurus = matrah.Minor,
                      OdemeYontemi = odemeYontemi, TedarikciCariId = tedarikciCariId,
                      BelgeNo = belgeNo, Aciklama = aciklama }, now, ct);

            // The event id is derived from the fixed category name and the gider id, so every
            // gider has one stable create-event id. The payload is read inside this transaction,
            // so it sees the rows inserted above.
            await EmitExpenseEventAsync(conn, tx, dialect, scope, giderId,
                "ExpenseRecorded", Ulid.Derive("ExpenseRecorded", giderId), now, ct);

            tx.Commit();
            return Results.Created($"/backoffice/gider/{giderId}", new { id = giderId, replay = false });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Edits category, date, payment method, document number, description and active flag under a
    /// row-version check. Amount, KDV rate and supplier are not editable, so the ledger resyncs
    /// reuse the stored amount and supplier.
    /// </summary>
    private static async Task<IResult> UpdateGiderAsync(
        string id,
        UpdateGiderRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var giderId = id?.Trim();
        if (!IsPersistedId(giderId))
            return Invalid("Gider kimliği geçersiz.", "INVALID_GIDER_ID");
        // These checks mirror ValidateGiderFields, minus the amount, rate and supplier checks,
        // because those fields are not updated here.
        if (request.RowVersion < 1)
            return Invalid("Gider sürümü geçersiz.", "INVALID_ROW_VERSION");

        var kategoriId = request.KategoriId?.Trim();
        if (!IsPersistedId(kategoriId))
            return Invalid("Gider kategorisi geçersiz.", "INVALID_GIDER_KATEGORI_ID");

        var odemeYontemi = request.OdemeYontemi?.Trim().ToLowerInvariant();
        if (odemeYontemi is null || !OdemeYontemleri.Contains(odemeYontemi))
            return Invalid("Geçersiz ödeme yöntemi.", "INVALID_ODEME_YONTEMI");

        var belgeNo = NormalizeOptional(request.BelgeNo);
        var aciklama = NormalizeOptional(request.Aciklama);
        if (belgeNo?.Length > 100 || aciklama?.Length > 500)
            return Invalid("Belge no veya açıklama izin verilen uzunluğu aşıyor.", "INVALID_GIDER_FIELD_LENGTH");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // current keeps the pre-update values. The sync helpers and the audit need the old
            // active flag and payment method, which the UPDATE overwrites.
            var current = await conn.QuerySingleOrDefaultAsync<GiderUpdateRow>(new CommandDefinition("""
                SELECT id AS "Id", kategori_id AS "KategoriId", CAST(tarih AS TEXT) AS "Tarih",
                       tutar_kurus AS "TutarKurus", odeme_yontemi AS "OdemeYontemi", belge_no AS "BelgeNo",
                       aciklama AS "Aciklama", is_active AS "IsActive", row_version AS "RowVersion"
                  FROM gider WHERE id=@GiderId AND tenant_id=@TenantId
                """, new { GiderId = giderId, scope.TenantId }, tx, cancellationToken: ct));
            if (current is null)
                return Rollback(tx, Results.NotFound(new { message = "Gider bulunamadı.", code = "GIDER_NOT_FOUND" }));
            if (current.RowVersion != request.RowVersion)
                return Rollback(tx, Conflict("Gider başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyip tekrar deneyin.", "ROW_VERSION_CONFLICT"));

            var hasKategori = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM gider_kategori WHERE id=@KategoriId AND tenant_id=@TenantId",
                new { KategoriId = kategoriId, scope.TenantId }, tx, cancellationToken: ct));
            if (hasKategori == 0)
                return Rollback(tx, Results.NotFound(new { message = "Gider kategorisi bulunamadı.", code = "GIDER_KATEGORI_NOT_FOUND" }));

            // As in the category update, the row_version condition catches a change committed
            // between the read above and this write.
            var affected = await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE gider
                   SET kategori_id=@KategoriId, tarih=@Tarih, odeme_yontemi=@OdemeYontemi,
                       belge_no=@BelgeNo, aciklama=@Aciklama, is_active=@IsActive,
                       updated_at=@Now, row_version=row_version + 1
                 WHERE id=@GiderId AND tenant_id=@TenantId AND row_version=@RowVersion
                """, new
            {
                KategoriId = kategoriId,
                Tarih = request.Tarih,
                OdemeYontemi = odemeYontemi,
                BelgeNo = belgeNo,
                Aciklama = aciklama,
                IsActive = request.IsActive,
                Now = now,
                GiderId = giderId,
                scope.TenantId,
                request.RowVersion
            },
                tx, cancellationToken: ct));
            if (affected != 1)
                return Rollback(tx, Conflict("Gider başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyip tekrar deneyin.", "ROW_VERSION_CONFLICT"));

            // The amount cannot be changed by this update, so the stored tutar is what gets
            // reposted. The supplier debt is resynced below when the active flag changes.
            await SyncGiderKasaHareketAsync(conn, tx, dialect, scope,
                giderId,
                wasActive: current.IsActive,
                isActiveNow: request.IsActive,
                oldOdemeYontemi: current.OdemeYontemi,
                newOdemeYontemi: odemeYontemi,
                tutarKurus: current.TutarKurus,
                tarih: request.Tarih,
                belgeNo: belgeNo,
                now: now,
                ct: ct);

            // The UPDATE never touches tedarikci_cari_id, so reading it after the write returns
            // the value set at creation.
            var tedarikciCariId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT tedarikci_cari_id FROM gider WHERE id=@GiderId AND tenant_id=@TenantId",
                new { GiderId = giderId, scope.TenantId }, tx, cancellationToken: ct));
            await SyncGiderCariHareketAsync(conn, tx, dialect, scope,
                giderId, tedarikciCariId,
                wasActive: current.IsActive,
                isActiveNow: request.IsActive,
                tutarKurus: current.TutarKurus,
                belgeNo: belgeNo,
                now: now,
                ct: ct);

            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope,
                "gider.update", "Gider", giderId,
                new { current.KategoriId, current.Tarih, current.OdemeYontemi, current.BelgeNo, current.Aciklama, current.IsActive, current.RowVersion },
                new { KategoriId = kategoriId, Tarih = request.Tarih, OdemeYontemi = odemeYontemi, BelgeNo = belgeNo, Aciklama = aciklama, request.IsActive, RowVersion = request.RowVersion + 1 },
                now, ct);
            // ExpenseCancelled is emitted only for an active-to-inactive change. Every other edit,
            // including one on a gider that stays inactive, emits ExpenseRecorded. The event id
            // includes the new row version (request + 1), so each version gets its own id.
            var category = current.IsActive && !request.IsActive ? "ExpenseCancelled" : "ExpenseRecorded";
            await EmitExpenseEventAsync(conn, tx, dialect, scope, giderId, category,
                Ulid.Derive($"{category}:{request.RowVersion + 1}", giderId), now, ct);
            tx.Commit();
            return Results.Ok(new { id = giderId, rowVersion = request.RowVersion + 1 });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    private static Task<IResult> DeactivateGiderAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
        => SetGiderActiveAsync(id, false, "gider.deactivate", user, factory, dialect, clock, ct);

    private static Task<IResult> ReactivateGiderAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
        => SetGiderActiveAsync(id, true, "gider.reactivate", user, factory, dialect, clock, ct);

    /// <summary>
    /// Toggles the active flag without a row-version check and brings both ledgers in line with the
    /// new state. The row is read first because the sync helpers need the old flag, amount, date,
    /// document number, supplier and payment method. Passing the same method as both old and new
    /// means only the flag change can trigger postings. Setting the flag to its current value
    /// writes no ledger rows but still bumps the version, audits and emits an event.
    /// </summary>
    private static async Task<IResult> SetGiderActiveAsync(
        string id,
        bool isActive,
        string auditAction,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var giderId = id?.Trim();
        if (!IsPersistedId(giderId))
            return Invalid("Gider kimliği geçersiz.", "INVALID_GIDER_ID");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var current = await conn.QuerySingleOrDefaultAsync<GiderActiveSyncRow>(new CommandDefinition("""
                SELECT is_active AS "IsActive", odeme_yontemi AS "OdemeYontemi", tutar_kurus AS "TutarKurus",
                       CAST(tarih AS TEXT) AS "Tarih", belge_no AS "BelgeNo", tedarikci_cari_id AS "TedarikciCariId"
                  FROM gider WHERE id=@GiderId AND tenant_id=@TenantId
                """, new { GiderId = giderId, scope.TenantId }, tx, cancellationToken: ct));
            if (current is null)
                return Rollback(tx, Results.NotFound(new { message = "Gider bulunamadı.", code = "GIDER_NOT_FOUND" }));

            var affected = await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE gider
                   SET is_active=@IsActive, updated_at=@Now, row_version=row_version + 1
                 WHERE id=@GiderId AND tenant_id=@TenantId
                """, new { IsActive = isActive, Now = now, GiderId = giderId, scope.TenantId }, tx, cancellationToken: ct));
            // The row was read earlier in this transaction, so this branch is reached only if it
            // vanished between that read and the update.
            if (affected == 0)
                return Rollback(tx, Results.NotFound(new { message = "Gider bulunamadı.", code = "GIDER_NOT_FOUND" }));

            await SyncGiderKasaHareketAsync(conn, tx, dialect, scope,
                giderId,
                wasActive: current.IsActive,
                isActiveNow: isActive,
                oldOdemeYontemi: current.OdemeYontemi,
                newOdemeYontemi: current.OdemeYontemi,
                tutarKurus: current.TutarKurus,
                tarih: current.Tarih,
                belgeNo: current.BelgeNo,
                now: now,
                ct: ct);

            await SyncGiderCariHareketAsync(conn, tx, dialect, scope,
                giderId, current.TedarikciCariId,
                wasActive: current.IsActive,
                isActiveNow: isActive,
                tutarKurus: current.TutarKurus,
                belgeNo: current.BelgeNo,
                now: now,
                ct: ct);

            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope,
                auditAction, "Gider", giderId, null, new { Id = giderId, IsActive = isActive }, now, ct);
            // This handler has no client row version to add 1 to, so the new value is read back to
            // build a distinct event id for each version.
            var newRowVersion = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT row_version FROM gider WHERE id=@GiderId AND tenant_id=@TenantId",
                new { GiderId = giderId, scope.TenantId }, tx, cancellationToken: ct));
            var category = isActive ? "ExpenseRecorded" : "ExpenseCancelled";
            await EmitExpenseEventAsync(conn, tx, dialect, scope, giderId, category,
                Ulid.Derive($"{category}:{newRowVersion}", giderId), now, ct);
            tx.Commit();
            return Results.Ok(new { id = giderId, isActive });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Writes one outbox envelope for the gider inside the caller's transaction, so the event
    /// commits or rolls back together with the change. When MasterDataPayloads.ExpenseAsync returns
    /// null, no envelope is written and the method simply returns.
    /// </summary>
    private static async Task EmitExpenseEventAsync(
        IDbConnection conn,
        IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string giderId,
        string eventType,
        string eventId,
        DateTimeOffset now,
        CancellationToken ct)
    {
        var payload = await MasterDataPayloads.ExpenseAsync(conn, tx, dialect, scope.TenantId, giderId, ct);
        if (payload is null)
            return;
        await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
            eventId, scope.TenantId, scope.BranchId, scope.TerminalId,
            "Expense", giderId, eventType, 1, null, OutboxWriter.Serialize(payload), now), ct);
    }

    /// <summary>
    /// Returns the first failing check as a 400 result, or null when all pass. The order is
    /// category id, amount in 1..MaxMoneyMinor, KDV rate in 0..10000, payment method, supplier id
    /// when one is given, then text lengths, so a request with several bad fields reports only the
    /// first. The caller must lowercase the payment method beforehand.
    /// </summary>
    private static IResult? ValidateGiderFields(
        string? kategoriId,
        long tutarKurus,
        int kdvOraniBp,
        string? odemeYontemi,
        string? tedarikciCariId,
        string? belgeNo,
        string? aciklama)
    {
        if (!IsPersistedId(kategoriId))
            return Invalid("Gider kategorisi geçersiz.", "INVALID_GIDER_KATEGORI_ID");
        if (tutarKurus <= 0 || tutarKurus > MaxMoneyMinor)
            return Invalid("Gider tutarı pozitif olmalı ve desteklenen aralığı aşmamalıdır.", "INVALID_TUTAR");
        if (kdvOraniBp is < 0 or > 10000)
            return Invalid("KDV oranı 0-10000 basis point aralığında olmalıdır.", "INVALID_KDV_ORANI");
        if (odemeYontemi is null || !OdemeYontemleri.Contains(odemeYontemi))
            return Invalid("Ödeme yöntemi 'nakit', 'kart', 'havale' veya 'diger' olmalıdır.", "INVALID_ODEME_YONTEMI");
        if (tedarikciCariId is not null && !IsPersistedId(tedarikciCariId))
            return Invalid("Tedarikçi cari kimliği geçersiz.", "INVALID_CARI_ID");
        // Lengths are measured on values already trimmed by NormalizeOptional. A null field
        // passes, because a null-conditional comparison with null is false.
        if (belgeNo?.Length > 100 || aciklama?.Length > 500)
            return Invalid("Belge no veya açıklama izin verilen uzunluğu aşıyor.", "INVALID_GIDER_FIELD_LENGTH");
        return null;
    }

    /// <summary>
    /// Maps null, empty or whitespace-only input to null and trims anything else, so optional
    /// filters and stored fields never hold blank strings.
    /// </summary>
    private static string? NormalizeOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Gider için deterministik cari_hareket ID.</summary>
    private static string DeterministicGiderHareketId(string giderId)
        => string.Concat(giderId.AsSpan(0, 21), "GEXP0");

    /// <summary>Gider için deterministik kasa_hareket ID.</summary>
    private static string DeterministicKasaHareketId(string giderId)
        => string.Concat(giderId.AsSpan(0, 21), "GKSA0");

    /// <summary>yyyy-MM-dd string'den iç is_date üretir; boşsa şube iş gününü kullanır.</summary>
    private static async Task<string> ToBusinessDateAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string? tarih, DateTimeOffset now, CancellationToken ct)
    {
        // Any tarih of 10 or more characters is cut to its first 10 characters with no format
        // check, so a full timestamp text keeps only its leading date part. Shorter or null input
        // falls back to the branch business day computed from now.
        if (tarih is { Length: >= 10 })
            return tarih[..10];
        return await Domain.BusinessDay.ForBranchAsync(conn, tx, scope.BranchId, now, ct);
    }

    // ── Kasa hareketi senkronizasyonu ──────────────────────────────────────

    private static async Task SyncGiderKasaHareketAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string giderId,
        bool wasActive, bool isActiveNow,
        string oldOdemeYontemi, string? newOdemeYontemi,
        long tutarKurus, string? tarih, string? belgeNo,
        DateTimeOffset now, CancellationToken ct)
    {
        // Decides which cash postings to add. Active→active with nakit→kart reverses the live row,
        // then posts a new CIKIS on the kart account. Active→inactive only reverses, and
        // inactive→active only posts. Inactive→inactive, or active→active with the same method,
        // does nothing; a method change on an inactive gider takes effect when it is next
        // reactivated.
        bool methodChanged = wasActive && isActiveNow &&
                             !string.Equals(oldOdemeYontemi, newOdemeYontemi, StringComparison.Ordinal);
        bool becameInactive = wasActive && !isActiveNow;
        bool becameActive = !wasActive && isActiveNow;

        if (!methodChanged && !becameInactive && !becameActive)
            return;

        // Aktif gider hareketi ters kaydı (method değişimi veya pasifleşme)
        if (methodChanged || becameInactive)
        {
            // The live row is the newest non-correction cash row for this gider that no other row
            // reverses. If none exists, for example because no kasa account resolved at creation,
            // no reversal is written.
            var activeHareket = await FindActiveGiderKasaHareketAsync(conn, tx, scope.TenantId, giderId, ct);
            if (activeHareket is not null)
            {
                var revId = Ulid.NewUlid(now);
                // The reversal takes the opposite direction with the same amount and names the
                // original through tersKayitHedefId. That link is what later excludes the original
                // from FindActiveGiderKasaHareketAsync.
                var revYon = activeHareket.Yon == "GIRIS" ? "CIKIS" : "GIRIS";
                // Reversals are dated on the branch business day for now, while new postings take
                // their date from the gider's tarih.
                var isDate = await Domain.BusinessDay.ForBranchAsync(conn, tx, scope.BranchId, now, ct);
                await TreasuryLedger.TryInsertHareketAsync(conn, tx, dialect, scope,
                    revId, activeHareket.KasaHesapId, revYon, activeHareket.TutarKurus,
                    "DUZELTME", $"TEK-REV-{revId[..8]}", "Gider", giderId,
                    aciklama: becameInactive ? "Gider pasifleştirildi: kasa hareketi ters kaydı" : "Gider ödeme yöntemi değişti: eski kasa hareketi ters kaydı",
                    shiftId: null, businessDate: isDate, now: now, ct: ct,
                    tersKayitHedefId: activeHareket.Id);
            }
        }

        // Yeni yöntemin kasa hareketi (method değişimi veya aktifleşme)
        if (methodChanged || becameActive)
        {
            // The account is resolved again for the new method. A null result leaves the gider
            // with no live cash row until a later change posts one.
            var yeniKasaHesapId = await TreasuryLedger.ResolveKasaHesapIdAsync(
                conn, tx, scope.TenantId, scope.TerminalId, scope.BranchId, newOdemeYontemi, ct);
            if (yeniKasaHesapId is not null)
            {
                // These ids are fresh ULIDs, not the derived creation ids, and the reference
                // number uses the id's first 8 characters.
                var yeniId = Ulid.NewUlid(now);
                var isDate = await ToBusinessDateAsync(conn, tx, scope, tarih, now, ct);
                await TreasuryLedger.TryInsertHareketAsync(conn, tx, dialect, scope,
                    yeniId, yeniKasaHesapId, "CIKIS", tutarKurus,
                    "GIDER", $"TEK-{yeniId[..8]}", "Gider", giderId,
                    aciklama: belgeNo is null ? "Gider ödemesi" : $"Gider ödemesi ({belgeNo})",
                    shiftId: null, businessDate: isDate, now: now, ct: ct);
            }
        }
    }

    /// <summary>
    /// Picks the live cash row: reference_type 'Gider' with this gider id, hareket_tipi other than
    /// DUZELTME, and not the target of any ters_kayit_hedef_id. Because of the DUZELTME filter,
    /// reversal rows themselves are never picked. When several rows match, the newest by
    /// created_at, then id, wins.
    /// </summary>
    private static Task<ActiveKasaHareketRow?> FindActiveGiderKasaHareketAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string giderId, CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<ActiveKasaHareketRow>(new CommandDefinition("""
            SELECT kh.id AS "Id", kh.kasa_hesap_id AS "KasaHesapId", kh.yon AS "Yon", kh.tutar_kurus AS "TutarKurus"
              FROM kasa_hareket kh
             WHERE kh.tenant_id=@TenantId AND kh.reference_type='Gider' AND kh.reference_id=@GiderId
               AND kh.hareket_tipi <> 'DUZELTME'
               AND kh.id NOT IN (SELECT ters_kayit_hedef_id FROM kasa_hareket WHERE ters_kayit_hedef_id IS NOT NULL)
             ORDER BY kh.created_at DESC, kh.id DESC
             LIMIT 1
            """, new { TenantId = tenantId, GiderId = giderId }, tx, cancellationToken: ct));

    // ── Cari borç senkronizasyonu ──────────────────────────────────────────

    private static async Task SyncGiderCariHareketAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string giderId, string? tedarikciCariId,
        bool wasActive, bool isActiveNow,
        long tutarKurus, string? belgeNo,
        DateTimeOffset now, CancellationToken ct)
    {
        // Without a supplier there is no debt to sync. Only changes of the active flag matter
        // here, because supplier and amount never change after creation.
        if (tedarikciCariId is null)
            return;

        bool becameInactive = wasActive && !isActiveNow;
        bool becameActive = !wasActive && isActiveNow;
        if (!becameInactive && !becameActive)
            return;

        if (becameInactive)
        {
            // Aktif gider borç hareketi varsa storno oluştur
            var activeHareket = await FindActiveGiderCariHareketAsync(conn, tx, scope.TenantId, giderId, ct);
            if (activeHareket is not null)
            {
                // The storno flips the direction (borc to alacak and back) and names the original
                // row, after which FindActiveGiderCariHareketAsync no longer returns it.
                var revYon = activeHareket.Yon == "borc" ? "alacak" : "borc";
                await CariLedger.TryInsertStornoAsync(conn, tx, dialect, scope,
                    Ulid.NewUlid(now), activeHareket.CariId, now,
                    revYon, activeHareket.TutarKurus, giderId, activeHareket.Id,
                    "Gider pasifleştirildi: cari ters kaydı",
                    now, ct);
            }
        }
        else
        {
            // Reactivation posts a fresh borc for the stored amount under a new ULID rather than
            // the derived creation id, so it does not reuse the id of the reversed original.
            await CariLedger.TryInsertHareketAsync(conn, tx, dialect, scope,
                Ulid.NewUlid(now), tedarikciCariId, now, "borc", tutarKurus, "odeme", giderId,
                belgeNo is null ? "Gider ödemesi" : $"Gider ödemesi ({belgeNo})", now, ct);
        }
    }

    /// <summary>
    /// Picks the live supplier debt for a gider: kaynak 'odeme' with the gider id and not targeted
    /// by any ters_kayit_hedef_id, newest first. Unlike the cash query, it applies no movement-type
    /// filter.
    /// </summary>
    private static Task<ActiveCariHareketRow?> FindActiveGiderCariHareketAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string giderId, CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<ActiveCariHareketRow>(new CommandDefinition("""
            SELECT ch.id AS "Id", ch.cari_id AS "CariId", ch.yon AS "Yon", ch.tutar_kurus AS "TutarKurus"
              FROM cari_hareket ch
             WHERE ch.tenant_id=@TenantId AND ch.kaynak='odeme' AND ch.kaynak_id=@GiderId
               AND ch.id NOT IN (SELECT ters_kayit_hedef_id FROM cari_hareket WHERE ters_kayit_hedef_id IS NOT NULL)
             ORDER BY ch.created_at DESC, ch.id DESC
             LIMIT 1
            """, new { TenantId = tenantId, GiderId = giderId }, tx, cancellationToken: ct));

    // ── İç record tipleri ──────────────────────────────────────────────────
    private sealed record ActiveKasaHareketRow(string Id, string KasaHesapId, string Yon, long TutarKurus);
    /// <summary>
    /// Minimal projections of a live ledger row. Id is what a reversal stores as its target, and
    /// Yon and TutarKurus are mirrored into that reversal.
    /// </summary>
    private sealed record ActiveCariHareketRow(string Id, string CariId, string Yon, long TutarKurus);

    /// <summary>
    /// Shape check only: exactly 26 ASCII letters or digits, after the callers have trimmed. It
    /// does not look the id up; each handler checks existence in SQL.
    /// </summary>
    private static bool IsPersistedId(string? value)
        => value is { Length: 26 } && value.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// Every error body has the same shape, with a message and a code.
    /// </summary>
    private static IResult Invalid(string message, string code)
        => Results.BadRequest(new { message, code });

    private static IResult Conflict(string message, string code)
        => Results.Conflict(new { message, code });

    /// <summary>
    /// Rolls back and returns the given result, so early exits fit in one expression. The catch
    /// blocks handle only exceptions and roll back on their own before rethrowing.
    /// </summary>
    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        tx.Rollback();
        return result;
    }
}
