/*
 * Exposes the backoffice HTTP endpoints for treasury accounts (kasa_hesap), their movements
 * (kasa_hareket), transfers between accounts and payment-method-to-account mappings. Each handler
 * validates route, query, body and header input first, reads the tenant, branch and terminal from
 * AuthenticatedScope, and opens its own connection. Multi-step writes run in one transaction that
 * ends either in Commit or in the Rollback helper, so a failed check leaves nothing behind. The
 * Idempotency-Key header, a 26-character ULID, becomes the new row's id, and transfer legs and
 * reversals get ids derived from it, so a repeated request finds the row it already wrote.
 * Balances are the signed sum of movements, GIRIS counting plus and CIKIS minus, and account
 * changes also write an audit row and a master-data event inside the same transaction.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Commands;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace Drabeno.LocalCore.Treasury;

/// <summary>
/// Kasa hesabı uçları: hesap listeleme ve yönetimi, bakiye ve hareket sorguları, açılış bakiyesi,
/// manuel hareket, transfer, ters kayıt ve ödeme yöntemi–kasa hesabı eşleştirmeleri.
/// Bakiye okumaları ve hareket yazmaları <see cref="TreasuryLedger"/> üzerinden yapılır.
/// </summary>
public static class TreasuryEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Row cap for the account and transfer lists; CreateManuelHareketAsync also reuses it as the
    /// 500-character limit on the description.
    /// </summary>
    private const int MaxListSize = 500;
    /// <summary>
    /// Upper bound for the movement-list limit query parameter, applied through Math.Clamp in
    /// GetKasaHareketlerAsync.
    /// </summary>
    private const int MaxHareketList = 1000;
    /// <summary>
    /// Amounts are long minor units, and requests above this bound are rejected. At 100 kuruş per
    /// lira, the bound is one trillion lira.
    /// </summary>
    private const long MaxMoneyMinor = 100_000_000_000_000; // 100 trilyon kuruş.

    /// <summary>
    /// Account types accepted by the list filter and by ValidateKasaHesapFields. The comparison is
    /// ordinal, so the callers must pass uppercase values: the create and update paths uppercase
    /// first, while the list filter does not.
    /// </summary>
    private static readonly HashSet<string> Tipler = new(["NAKIT_KASA", "BANKA", "POS_HESABI"], StringComparer.Ordinal);
    /// <summary>
    /// Movement directions. CreateManuelHareketAsync trims and uppercases the request value before
    /// the lookup, so "giris" is accepted as GIRIS.
    /// </summary>
    private static readonly HashSet<string> Yonler = new(["GIRIS", "CIKIS"], StringComparer.Ordinal);

    /// <summary>
    /// Payment-method names a mapping may use. Both uppercase codes and lowercase Turkish codes are
    /// listed, and the match is ordinal with no case folding, so "Nakit" is rejected while "nakit"
    /// and "CASH" pass.
    /// </summary>
    private static readonly HashSet<string> OdemeYontemleri = new(
        ["CASH", "CARD", "GIFT", "MEAL_CARD", "nakit", "kart", "havale", "diger"], StringComparer.Ordinal);

    /// <summary>
    /// Registers every route with its permission policy: reads need kasa.view, account and transfer
    /// writes need kasa.manage, and the manual movement route alone needs kasa.hareket.create.
    /// Handler parameters are bound by the minimal-API binder from the route, query, body and
    /// services.
    /// </summary>
    public static IEndpointRouteBuilder MapTreasuryEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/kasa-hesap", GetKasaHesapListAsync).RequireAuthorization("kasa.view");
        app.MapGet("/backoffice/kasa-hesap/{id}", GetKasaHesapByIdAsync).RequireAuthorization("kasa.view");
        app.MapGet("/backoffice/kasa-hesap/{id}/bakiye", GetKasaBakiyeAsync).RequireAuthorization("kasa.view");
        app.MapGet("/backoffice/kasa-hesap/{id}/hareketler", GetKasaHareketlerAsync).RequireAuthorization("kasa.view");
        app.MapPost("/backoffice/kasa-hesap", CreateKasaHesapAsync).RequireAuthorization("kasa.manage");
        app.MapPut("/backoffice/kasa-hesap/{id}", UpdateKasaHesapAsync).RequireAuthorization("kasa.manage");
        app.MapPost("/backoffice/kasa-hesap/{id}/deactivate", DeactivateKasaHesapAsync).RequireAuthorization("kasa.manage");
        app.MapPost("/backoffice/kasa-hesap/{id}/reactivate", ReactivateKasaHesapAsync).RequireAuthorization("kasa.manage");
        app.MapPost("/backoffice/kasa-hesap/{id}/acilis-bakiyesi", CreateAcilisBakiyeAsync).RequireAuthorization("kasa.manage");
        app.MapPost("/backoffice/kasa-hesap/{id}/hareket", CreateManuelHareketAsync).RequireAuthorization("kasa.hareket.create");
        app.MapPost("/backoffice/kasa-hesap/{id}/hareketler/{hareketId}/ters-kayit", CreateHareketTersKayitAsync).RequireAuthorization("kasa.manage");
        app.MapGet("/backoffice/kasa-transfer", GetKasaTransferListAsync).RequireAuthorization("kasa.view");
        app.MapPost("/backoffice/kasa-transfer", CreateKasaTransferAsync).RequireAuthorization("kasa.manage");
        app.MapPost("/backoffice/kasa-transfer/{id}/ters-kayit", CreateTransferTersKayitAsync).RequireAuthorization("kasa.manage");
        app.MapGet("/backoffice/kasa-eslesme", GetKasaEslesmeListAsync).RequireAuthorization("kasa.view");
        app.MapPost("/backoffice/kasa-eslesme", CreateKasaEslesmeAsync).RequireAuthorization("kasa.manage");
        app.MapDelete("/backoffice/kasa-eslesme/{id}", DeleteKasaEslesmeAsync).RequireAuthorization("kasa.manage");
        return app;
    }

    /// <summary>
    /// Lists the tenant's accounts with each one's live balance, sorted by name and capped at
    /// MaxListSize. Inactive accounts are hidden unless includeInactive is true, and tip, branchId
    /// and q narrow the result further.
    /// </summary>
    private static async Task<IResult> GetKasaHesapListAsync(
        string? q, string? tip, string? branchId, bool? includeInactive,
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        // The tip filter is compared as sent, without trimming or uppercasing, so "banka" gets
        // INVALID_KASA_TIP here.
        if (tip is not null && !Tipler.Contains(tip)) return Invalid("Geçersiz kasa hesap tipi.", "INVALID_KASA_TIP");
        var scope = AuthenticatedScope.From(user);
        // A blank q becomes null, which turns off the search clause. Otherwise the term is folded
        // by SqlDialect.FoldSearchTerm so it can match the columns folded by dialect.SearchFold in
        // the SQL.
        var search = NormalizeOptional(q) is { } search0 ? SqlDialect.FoldSearchTerm(search0) : null;
        using var conn = factory.Create();
        conn.Open();
        // Only the dialect's fold expression is interpolated into the SQL; every value stays a
        // parameter. The balance is a correlated subquery: GIRIS rows add and all other rows
        // subtract, and COALESCE gives 0 to an account without movements. For example, GIRIS 1000
        // and CIKIS 300 give 700.
        var rows = (await conn.QueryAsync<KasaHesapRow>(new CommandDefinition(
            $"""
            SELECT k.id AS "Id",
                   k.kod AS "Kod",
                   k.ad AS "Ad",
                   k.tip AS "Tip",
                   k.branch_id AS "BranchId",
                   k.para_birimi AS "ParaBirimi",
                   k.banka_adi AS "BankaAdi",
                   k.hesap_no AS "HesapNo",
                   k.iban AS "Iban",
                   k.is_active AS "IsActive",
                   COALESCE((SELECT SUM(CASE WHEN h.yon='GIRIS' THEN h.tutar_kurus ELSE -h.tutar_kurus END)
                               FROM kasa_hareket h WHERE h.kasa_hesap_id=k.id), 0) AS "BakiyeKurus",
                   k.row_version AS "RowVersion"
              FROM kasa_hesap k
             WHERE k.tenant_id=@TenantId
               AND (@IncludeInactive OR k.is_active)
               AND (@Tip IS NULL OR k.tip=@Tip)
               AND (@BranchId IS NULL OR k.branch_id=@BranchId)
               AND (@Search IS NULL
                    OR {dialect.SearchFold("k.ad")} LIKE '%' || @Search || '%'
                    OR {dialect.SearchFold("k.kod")} LIKE '%' || @Search || '%')
             ORDER BY k.ad
             LIMIT @Limit
            """,
            new { scope.TenantId, IncludeInactive = includeInactive ?? false, Tip = tip, BranchId = branchId, Search = search, Limit = MaxListSize },
            cancellationToken: ct))).AsList();
        // The summary covers only the returned rows, so with more than 500 matching accounts the
        // count and the total describe the first 500 by name.
        var summary = new { Count = rows.Count, TotalBakiyeKurus = rows.Sum(r => r.BakiyeKurus) };
        return Results.Ok(new { Summary = summary, Items = rows });
    }

    /// <summary>
    /// Returns one account with its inline-computed balance, or 404 when the id is not in the
    /// caller's tenant.
    /// </summary>
    private static async Task<IResult> GetKasaHesapByIdAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        // A route value that is not exactly 26 ASCII letters or digits is rejected before any
        // database work.
        var kasaId = id?.Trim();
        if (!IsPersistedId(kasaId)) return Invalid("Kasa hesabı kimliği geçersiz.", "INVALID_KASA_ID");
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var row = await conn.QuerySingleOrDefaultAsync<KasaHesapRow>(new CommandDefinition(
            """
            SELECT k.id AS "Id", k.kod AS "Kod", k.ad AS "Ad", k.tip AS "Tip",
                   k.branch_id AS "BranchId", k.para_birimi AS "ParaBirimi",
                   k.banka_adi AS "BankaAdi", k.hesap_no AS "HesapNo", k.iban AS "Iban",
                   k.is_active AS "IsActive",
                   COALESCE((SELECT SUM(CASE WHEN h.yon='GIRIS' THEN h.tutar_kurus ELSE -h.tutar_kurus END)
                               FROM kasa_hareket h WHERE h.kasa_hesap_id=k.id), 0) AS "BakiyeKurus",
                   k.row_version AS "RowVersion"
              FROM kasa_hesap k
             WHERE k.id=@KasaId AND k.tenant_id=@TenantId
            """,
            new { KasaId = kasaId, scope.TenantId },
            cancellationToken: ct));
        // The same balance subquery as the list is used here, whereas the bakiye endpoint asks
        // TreasuryLedger for the figure.
        return row is null ? Results.NotFound(new { Message = "Kasa hesabı bulunamadı.", Code = "KASA_HESAP_NOT_FOUND" }) : Results.Ok(row);
    }

    /// <summary>
    /// Returns only the balance, read through TreasuryLedger without a transaction.
    /// </summary>
    private static async Task<IResult> GetKasaBakiyeAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var kasaId = id?.Trim();
        if (!IsPersistedId(kasaId)) return Invalid("Kasa hesabı kimliği geçersiz.", "INVALID_KASA_ID");
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // TreasuryLedger.GetBakiyeKurusAsync takes just the account id, so this tenant-scoped
        // count is what keeps the endpoint from answering for another tenant's account.
        var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM kasa_hesap WHERE id=@KasaId AND tenant_id=@TenantId",
            new { KasaId = kasaId, scope.TenantId },
            cancellationToken: ct));
        if (exists == 0) return Results.NotFound(new { Message = "Kasa hesabı bulunamadı.", Code = "KASA_HESAP_NOT_FOUND" });
        var bakiye = await TreasuryLedger.GetBakiyeKurusAsync(conn, null, kasaId, ct);
        return Results.Ok(new { KasaId = kasaId, BakiyeKurus = bakiye });
    }

    /// <summary>
    /// Returns an account's movements with the acting user's name, after the same tenant-scoped
    /// existence check as the balance endpoint.
    /// </summary>
    private static async Task<IResult> GetKasaHareketlerAsync(
        string id, int? limit, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var kasaId = id?.Trim();
        if (!IsPersistedId(kasaId)) return Invalid("Kasa hesabı kimliği geçersiz.", "INVALID_KASA_ID");
        var scope = AuthenticatedScope.From(user);
        // A missing limit means 200, and the value is kept within 1..MaxHareketList: 0 becomes 1
        // and 5000 becomes 1000.
        var effectiveLimit = Math.Clamp(limit ?? 200, 1, MaxHareketList);
        using var conn = factory.Create();
        conn.Open();
        var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM kasa_hesap WHERE id=@KasaId AND tenant_id=@TenantId",
            new { KasaId = kasaId, scope.TenantId },
            cancellationToken: ct));
        if (exists == 0) return Results.NotFound(new { Message = "Kasa hesabı bulunamadı.", Code = "KASA_HESAP_NOT_FOUND" });
        // Rows are ordered by business date ascending, so the limit keeps the earliest movements.
        // The LEFT JOIN leaves UserName null when no user row matches, and the dates are cast to
        // TEXT so both databases return strings.
        var rows = (await conn.QueryAsync<KasaHareketRow>(new CommandDefinition(
            """
            SELECT h.id AS "Id",
                   CAST(h.business_date AS TEXT) AS "BusinessDate",
                   h.yon AS "Yon",
                   h.tutar_kurus AS "TutarKurus",
                   h.hareket_tipi AS "HareketTipi",
                   h.hareket_rolu AS "HareketRolu",
                   h.reference_type AS "ReferenceType",
                   h.reference_id AS "ReferenceId",
                   h.aciklama AS "Aciklama",
                   u.full_name AS "UserName",
                   CAST(h.created_at AS TEXT) AS "CreatedAt"
              FROM kasa_hareket h
              LEFT JOIN users u ON u.id=h.actor_user_id AND u.tenant_id=h.tenant_id
             WHERE h.kasa_hesap_id=@KasaId AND h.tenant_id=@TenantId
             ORDER BY h.business_date, h.id
             LIMIT @Limit
            """,
            new { KasaId = kasaId, scope.TenantId, Limit = effectiveLimit },
            cancellationToken: ct))).AsList();
        return Results.Ok(new { Items = rows });
    }

    /// <summary>
    /// Creates an account whose id is the Idempotency-Key. It validates fields, branch and code
    /// uniqueness, then writes the row, the audit entry and the KasaHesapUpserted event in one
    /// transaction.
    /// </summary>
    private static async Task<IResult> CreateKasaHesapAsync(
        CreateKasaHesapRequest request, HttpContext http, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var idempotencyKey = http.Request.Headers["Idempotency-Key"].ToString();
        // A missing header reads as an empty string, which fails the ULID check.
        if (!Ulid.IsValid(idempotencyKey)) return Invalid("Idempotency-Key başlığı geçerli bir ULID(26) olmalıdır.", "INVALID_IDEMPOTENCY_KEY");
        var branchId = NormalizeOptional(request.BranchId);
        // Field validation runs before the idempotency lookup, so a repeated request must still
        // carry a valid body to reach the Existed:true answer.
        var guardsResult = ValidateKasaHesapFields(request.Kod, request.Ad, request.Tip, request.ParaBirimi, request.BankaAdi, request.HesapNo, request.Iban);
        if (guardsResult is not null) return guardsResult;
        var scope = AuthenticatedScope.From(http.User);
        var now = clock.GetUtcNow();
        // Reusing the key as the primary key is what lets the lookup below recognise a repeat.
        var kasaId = idempotencyKey;
        var kod = request.Kod.Trim().ToUpperInvariant();
        var ad = request.Ad.Trim();
        var tip = request.Tip.Trim().ToUpperInvariant();
        // A blank currency defaults to TRY; " usd " is stored as "USD".
        var paraBirimi = NormalizeOptional(request.ParaBirimi)?.ToUpperInvariant() ?? "TRY";
        var bankaAdi = NormalizeOptional(request.BankaAdi);
        var hesapNo = NormalizeOptional(request.HesapNo);
        var iban = NormalizeOptional(request.Iban);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // İdempotensi: aynı Idempotency-Key tekrarı → 200 {Existed:true}, yeniden oluşturma yok.
            var existsById = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM kasa_hesap WHERE id=@KasaId AND tenant_id=@TenantId",
                new { KasaId = kasaId, scope.TenantId }, tx, cancellationToken: ct));
            // The stored row is not compared with the new body, so a repeat with different fields
            // still returns the first account unchanged. The transaction is committed because
            // nothing was written.
            if (existsById > 0) { tx.Commit(); return Results.Ok(new { Id = kasaId, Existed = true }); }
            // The branch must belong to the tenant and must not be soft-deleted. A null branchId
            // skips the check and stores an account with no branch.
            if (branchId is not null && await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM branches WHERE id=@BranchId AND tenant_id=@TenantId AND deleted_at IS NULL",
                    new { BranchId = branchId, scope.TenantId }, tx, cancellationToken: ct)) == 0)
                return Rollback(tx, Invalid("Belirtilen şube bulunamadı.", "BRANCH_NOT_FOUND"));
            // Kod tenant içinde büyük/küçük harf duyarsız tekildir → 409.
            var existingKod = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM kasa_hesap WHERE tenant_id=@TenantId AND LOWER(kod)=LOWER(@Kod)",
                new { scope.TenantId, Kod = kod }, tx, cancellationToken: ct));
            // The code was uppercased above, and LOWER on both sides keeps the comparison
            // case-insensitive even for rows stored in another case.
            if (existingKod > 0) return Rollback(tx, Conflict("Bu kasa hesap kodu zaten kullanılıyor.", "KASA_KOD_ALREADY_EXISTS"));
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO kasa_hesap
                 (id, tenant_id, kod, ad, tip, branch_id, para_birimi, banka_adi, hesap_no, iban,
                  is_active, created_at, updated_at)
                VALUES
                 (@Id, @TenantId, @Kod, @Ad, @Tip, @BranchId, @ParaBirimi, @BankaAdi, @HesapNo, @Iban,
                  1, @Now, @Now)
                """,
                new { Id = kasaId, scope.TenantId, Kod = kod, Ad = ad, Tip = tip, BranchId = branchId,
                    ParaBirimi = paraBirimi, BankaAdi = bankaAdi, HesapNo = hesapNo, Iban = iban, Now = now },
                tx, cancellationToken: ct));
            // The audit entry has no "before" state for a create, and the "after" state holds the
            // normalised values as inserted.
            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope, "kasa.hesap.create", "KasaHesap", kasaId,
                null, new { Id = kasaId, Kod = kod, Ad = ad, Tip = tip, BranchId = branchId, ParaBirimi = paraBirimi,
                    BankaAdi = bankaAdi, HesapNo = hesapNo, Iban = iban }, now, ct);
            // The event is emitted inside the transaction, so a rollback also discards it.
            await EmitKasaHesapUpsertedAsync(conn, tx, dialect, scope, kasaId, now, ct);
            tx.Commit();
            // The first create answers 201 with a Location header, while a repeat answers 200 (see
            // above).
            return Results.Created("/backoffice/kasa-hesap/" + kasaId, new { Id = kasaId, Existed = false });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Replaces every editable field of an account under optimistic concurrency. The client sends
    /// the RowVersion it last saw and gets back the incremented one.
    /// </summary>
    private static async Task<IResult> UpdateKasaHesapAsync(
        string id, UpdateKasaHesapRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var kasaId = id?.Trim();
        if (!IsPersistedId(kasaId)) return Invalid("Kasa hesabı kimliği geçersiz.", "INVALID_KASA_ID");
        // Versions start at 1 here, so zero or a negative version is rejected without a database
        // call.
        if (request.RowVersion < 1) return Invalid("Kasa hesabı sürümü geçersiz.", "INVALID_ROW_VERSION");
        var branchId = NormalizeOptional(request.BranchId);
        var guardsResult = ValidateKasaHesapFields(request.Kod, request.Ad, request.Tip, request.ParaBirimi, request.BankaAdi, request.HesapNo, request.Iban);
        if (guardsResult is not null) return guardsResult;
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        var kod = request.Kod.Trim().ToUpperInvariant();
        var ad = request.Ad.Trim();
        var tip = request.Tip.Trim().ToUpperInvariant();
        var paraBirimi = NormalizeOptional(request.ParaBirimi)?.ToUpperInvariant() ?? "TRY";
        var bankaAdi = NormalizeOptional(request.BankaAdi);
        var hesapNo = NormalizeOptional(request.HesapNo);
        var iban = NormalizeOptional(request.Iban);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The current row is read first, both for the early version check and for the "before"
            // half of the audit entry.
            var current = await conn.QuerySingleOrDefaultAsync<KasaHesapUpdateRow>(new CommandDefinition(
                """
                SELECT id AS "Id", kod AS "Kod", ad AS "Ad", tip AS "Tip", branch_id AS "BranchId",
                       para_birimi AS "ParaBirimi", banka_adi AS "BankaAdi", hesap_no AS "HesapNo",
                       iban AS "Iban", is_active AS "IsActive", row_version AS "RowVersion"
                  FROM kasa_hesap WHERE id=@KasaId AND tenant_id=@TenantId
                """,
                new { KasaId = kasaId, scope.TenantId }, tx, cancellationToken: ct));
            if (current is null) return Rollback(tx, Results.NotFound(new { Message = "Kasa hesabı bulunamadı.", Code = "KASA_HESAP_NOT_FOUND" }));
            // This gives a quick 409 when the client's copy is already stale, before the branch
            // and code queries run.
            if (current.RowVersion != request.RowVersion) return Rollback(tx, Conflict("Kasa hesabı başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyip tekrar deneyin.", "ROW_VERSION_CONFLICT"));
            if (branchId is not null && await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM branches WHERE id=@BranchId AND tenant_id=@TenantId AND deleted_at IS NULL",
                    new { BranchId = branchId, scope.TenantId }, tx, cancellationToken: ct)) == 0)
                return Rollback(tx, Invalid("Belirtilen şube bulunamadı.", "BRANCH_NOT_FOUND"));
            // The id<>@KasaId clause lets an account keep its own code while excluding every other
            // account of the tenant.
            var existingKod = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                SELECT COUNT(*) FROM kasa_hesap
                 WHERE tenant_id=@TenantId AND id<>@KasaId AND LOWER(kod)=LOWER(@Kod)
                """,
                new { scope.TenantId, KasaId = kasaId, Kod = kod }, tx, cancellationToken: ct));
            if (existingKod > 0) return Rollback(tx, Conflict("Bu kasa hesap kodu zaten kullanılıyor.", "KASA_KOD_ALREADY_EXISTS"));
            // The row_version in the WHERE clause repeats the concurrency check atomically, which
            // covers a change made between the read above and this statement. IsActive from the
            // body can also switch the account on or off here.
            var updated = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE kasa_hesap
                   SET kod=@Kod, ad=@Ad, tip=@Tip, branch_id=@BranchId, para_birimi=@ParaBirimi,
                       banka_adi=@BankaAdi, hesap_no=@HesapNo, iban=@Iban, is_active=@IsActive,
                       updated_at=@Now, row_version=row_version + 1
                 WHERE id=@KasaId AND tenant_id=@TenantId AND row_version=@RowVersion
                """,
                new { Kod = kod, Ad = ad, Tip = tip, BranchId = branchId, ParaBirimi = paraBirimi,
                    BankaAdi = bankaAdi, HesapNo = hesapNo, Iban = iban, IsActive = request.IsActive,
                    Now = now, KasaId = kasaId, scope.TenantId, request.RowVersion },
                tx, cancellationToken: ct));
            // Zero affected rows means the version moved on in between. The result is the same 409
            // as the early check.
            if (updated != 1) return Rollback(tx, Conflict("Kasa hesabı başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyip tekrar deneyin.", "ROW_VERSION_CONFLICT"));
            // The audit entry records the version after the update. For example, a client sending
            // 3 sees RowVersion 4 in both the audit entry and the response.
            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope, "kasa.hesap.update", "KasaHesap", kasaId,
                new { current.Kod, current.Ad, current.Tip, current.BranchId, current.ParaBirimi,
                    current.BankaAdi, current.HesapNo, current.Iban, current.IsActive, current.RowVersion },
                new { Kod = kod, Ad = ad, Tip = tip, BranchId = branchId, ParaBirimi = paraBirimi,
                    BankaAdi = bankaAdi, HesapNo = hesapNo, Iban = iban, IsActive = request.IsActive,
                    RowVersion = request.RowVersion + 1 }, now, ct);
            await EmitKasaHesapUpsertedAsync(conn, tx, dialect, scope, kasaId, now, ct);
            tx.Commit();
            return Results.Ok(new { Id = kasaId, RowVersion = request.RowVersion + 1 });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Thin wrapper that sets is_active to false and records the kasa.hesap.deactivate audit
    /// action.
    /// </summary>
    private static Task<IResult> DeactivateKasaHesapAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
        => SetKasaHesapActiveAsync(id, false, "kasa.hesap.deactivate", user, factory, dialect, clock, ct);

    /// <summary>
    /// Thin wrapper that sets is_active to true and records the kasa.hesap.reactivate audit action.
    /// </summary>
    private static Task<IResult> ReactivateKasaHesapAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
        => SetKasaHesapActiveAsync(id, true, "kasa.hesap.reactivate", user, factory, dialect, clock, ct);

    /// <summary>
    /// Shared body of the deactivate and reactivate endpoints: one UPDATE, an audit entry and an
    /// event, all in one transaction. No RowVersion is required from the client.
    /// </summary>
    private static async Task<IResult> SetKasaHesapActiveAsync(
        string id, bool isActive, string auditAction, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var kasaId = id?.Trim();
        if (!IsPersistedId(kasaId)) return Invalid("Kasa hesabı kimliği geçersiz.", "INVALID_KASA_ID");
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The version is bumped even when the flag already had the requested value, so a
            // client holding the old version gets ROW_VERSION_CONFLICT on its next update.
            var updated = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE kasa_hesap
                   SET is_active=@IsActive, updated_at=@Now, row_version=row_version + 1
                 WHERE id=@KasaId AND tenant_id=@TenantId
                """,
                new { IsActive = isActive, Now = now, KasaId = kasaId, scope.TenantId },
                tx, cancellationToken: ct));
            // Zero rows means the id is absent from this tenant; the flag's current value plays no
            // part.
            if (updated == 0) return Rollback(tx, Results.NotFound(new { Message = "Kasa hesabı bulunamadı.", Code = "KASA_HESAP_NOT_FOUND" }));
            // Only the new flag is audited, with a null "before" state.
            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope, auditAction, "KasaHesap", kasaId,
                null, new { Id = kasaId, IsActive = isActive }, now, ct);
            await EmitKasaHesapUpsertedAsync(conn, tx, dialect, scope, kasaId, now, ct);
            tx.Commit();
            return Results.Ok(new { Id = kasaId, IsActive = isActive });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Builds the account's master-data payload within the caller's transaction and records a
    /// KasaHesapUpserted event for it, tagged with the caller's branch and terminal. It is called
    /// after every account write so the event matches the committed row.
    /// </summary>
    private static async Task EmitKasaHesapUpsertedAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string kasaId, DateTimeOffset now, CancellationToken ct)
    {
        // A null payload means there is nothing to publish, and the method returns without
        // emitting an event.
        var payload = await MasterDataPayloads.KasaHesapAsync(conn, tx, dialect, scope.TenantId, kasaId, ct);
        if (payload is null) return;
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
            "KasaHesap", kasaId, "KasaHesapUpserted", payload.Value.Version, payload.Value.Payload, now, ct);
    }

    // -------------------------------------------------------------------------
    // Kasa hareketi yazan uçlar: açılış bakiyesi / manuel hareket / transfer / ters kayıt.
    // -------------------------------------------------------------------------

    private static async Task<IResult> CreateAcilisBakiyeAsync(
        string id, CreateAcilisBakiyeRequest request, HttpContext http,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // The opening balance is a single signed amount. Its sign picks the direction of one
        // ACILIS_BAKIYESI movement whose id is the Idempotency-Key.
        var kasaId = id?.Trim();
        if (!IsPersistedId(kasaId)) return Invalid("Kasa hesabı kimliği geçersiz.", "INVALID_KASA_ID");
        // Zero is refused, and the bound applies to the absolute value, so -5000 is accepted as an
        // opening debit.
        if (request.TutarKurus == 0 || Math.Abs(request.TutarKurus) > MaxMoneyMinor) return Invalid("Açılış bakiyesi sıfır olamaz ve desteklenen aralığın dışında olamaz.", "INVALID_ACILIS_BAKIYE");
        var idempotencyKey = http.Request.Headers["Idempotency-Key"].ToString();
        if (!Ulid.IsValid(idempotencyKey)) return Invalid("Idempotency-Key başlığı geçerli bir ULID(26) olmalıdır.", "INVALID_IDEMPOTENCY_KEY");
        var scope = AuthenticatedScope.From(http.User);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var kasa = await conn.QuerySingleOrDefaultAsync<KasaHesapActiveRow>(new CommandDefinition(
                "SELECT id AS \"Id\", tip AS \"Tip\", is_active AS \"IsActive\" FROM kasa_hesap WHERE id=@KasaId AND tenant_id=@TenantId",
                new { KasaId = kasaId, scope.TenantId }, tx, cancellationToken: ct));
            if (kasa is null) return Rollback(tx, Results.NotFound(new { Message = "Kasa hesabı bulunamadı.", Code = "KASA_HESAP_NOT_FOUND" }));
            // Inactive accounts cannot take an opening balance, and the inactive check comes after
            // the tenant-scoped lookup so an unknown id still gets 404.
            if (!kasa.IsActive) return Rollback(tx, Invalid("Pasif kasa hesabına açılış bakiyesi girilemez.", "KASA_HESAP_INACTIVE"));
            // An account has at most one opening movement. A second one, including one sent again
            // under the same key, stops here with 409, and corrections go through the reversal
            // endpoint.
            var alreadyAcilis = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM kasa_hareket WHERE kasa_hesap_id=@KasaId AND hareket_tipi='ACILIS_BAKIYESI'",
                new { KasaId = kasaId }, tx, cancellationToken: ct));
            if (alreadyAcilis > 0) return Rollback(tx, Conflict("Bu kasa hesabı için açılış bakiyesi zaten girilmiş. Düzeltme için ters kayıt kullanılmalıdır.", "ACILIS_BAKIYE_ALREADY_EXISTS"));
            // A negative amount becomes a CIKIS of its absolute value: -5000 is stored as CIKIS
            // with tutar 5000.
            var yon = request.TutarKurus > 0 ? "GIRIS" : "CIKIS";
            var tutar = Math.Abs(request.TutarKurus);
            // The business date comes from the caller's branch rather than from the account's
            // branch.
            var businessDate = await BusinessDay.ForBranchAsync(conn, tx, scope.BranchId, now, ct);
            // The Idempotency-Key is passed as the movement id, and a false result is reported to
            // the client as Existed:true.
            var inserted = await TreasuryLedger.TryInsertHareketAsync(conn, tx, dialect, scope, idempotencyKey, kasaId,
                yon, tutar, "ACILIS_BAKIYESI", "TEK", null, null, null, "Açılış bakiyesi", businessDate, now, ct);
            // The balance is read inside the transaction so it includes the movement just written.
            var newBakiye = await TreasuryLedger.GetBakiyeKurusAsync(conn, tx, kasaId, ct);
            tx.Commit();
            // The warning is computed only for cash boxes and does not block the write: a balance
            // of 1000 followed by a CIKIS of 1500 leaves -500 and NegativeWarning true.
            var negativeWarning = kasa.Tip == "NAKIT_KASA" && newBakiye < 0;
            return Results.Ok(new { IdempotencyKey = idempotencyKey, KasaId = kasaId, NewBakiyeKurus = newBakiye, Existed = !inserted, NegativeWarning = negativeWarning });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Adds one MANUEL movement in the given direction to an active account. The Idempotency-Key is
    /// the movement id, and the movement is linked to the caller's open shift when there is one.
    /// </summary>
    private static async Task<IResult> CreateManuelHareketAsync(
        string id, CreateKasaHareketRequest request, HttpContext http,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var kasaId = id?.Trim();
        if (!IsPersistedId(kasaId)) return Invalid("Kasa hesabı kimliği geçersiz.", "INVALID_KASA_ID");
        // The amount is unsigned here, and the direction comes from Yon instead: 0, negatives and
        // values above MaxMoneyMinor are rejected.
        if (request.TutarKurus is <= 0 or > MaxMoneyMinor) return Invalid("Hareket tutarı geçersiz.", "INVALID_TUTAR");
        var yon = request.Yon?.Trim().ToUpperInvariant();
        if (yon is null || !Yonler.Contains(yon)) return Invalid("Yön 'GIRIS' veya 'CIKIS' olmalıdır.", "INVALID_YON");
        var aciklama = NormalizeOptional(request.Aciklama);
        // The description limit is 500 characters, measured after trimming.
        if (aciklama?.Length > MaxListSize) return Invalid("Açıklama 500 karakteri geçemez.", "INVALID_ACIKLAMA");
        var idempotencyKey = http.Request.Headers["Idempotency-Key"].ToString();
        if (!Ulid.IsValid(idempotencyKey)) return Invalid("Idempotency-Key başlığı geçerli bir ULID(26) olmalıdır.", "INVALID_IDEMPOTENCY_KEY");
        var scope = AuthenticatedScope.From(http.User);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var kasa = await conn.QuerySingleOrDefaultAsync<KasaHesapActiveRow>(new CommandDefinition(
                "SELECT id AS \"Id\", tip AS \"Tip\", is_active AS \"IsActive\" FROM kasa_hesap WHERE id=@KasaId AND tenant_id=@TenantId",
                new { KasaId = kasaId, scope.TenantId }, tx, cancellationToken: ct));
            if (kasa is null) return Rollback(tx, Results.NotFound(new { Message = "Kasa hesabı bulunamadı.", Code = "KASA_HESAP_NOT_FOUND" }));
            if (!kasa.IsActive) return Rollback(tx, Invalid("Pasif kasa hesabına hareket eklenemez.", "KASA_HESAP_INACTIVE"));
            var businessDate = await BusinessDay.ForBranchAsync(conn, tx, scope.BranchId, now, ct);
            // Picks the most recently opened Open shift of the caller's terminal. The value is
            // null when none is open, and the movement is then stored without a shift.
            var cashierShiftId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                """
                SELECT id FROM shifts
                 WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND status='Open'
                 ORDER BY opened_at DESC LIMIT 1
                """,
                new { scope.TenantId, scope.TerminalId }, tx, cancellationToken: ct));
            // Like the opening balance, the new balance and the cash-box NegativeWarning are
            // returned, and a repeated key is reported as Existed:true.
            var inserted = await TreasuryLedger.TryInsertHareketAsync(conn, tx, dialect, scope, idempotencyKey, kasaId,
                yon, request.TutarKurus, "MANUEL", "TEK", null, null, cashierShiftId, aciklama, businessDate, now, ct);
            var newBakiye = await TreasuryLedger.GetBakiyeKurusAsync(conn, tx, kasaId, ct);
            tx.Commit();
            var negativeWarning = kasa.Tip == "NAKIT_KASA" && newBakiye < 0;
            return Results.Ok(new { IdempotencyKey = idempotencyKey, KasaId = kasaId, NewBakiyeKurus = newBakiye, Existed = !inserted, NegativeWarning = negativeWarning });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Reverses one movement of an account with an opposite DUZELTME movement whose id is the
    /// Idempotency-Key. Movements that came from Backoffice documents are refused.
    /// </summary>
    private static async Task<IResult> CreateHareketTersKayitAsync(
        string id, string hareketId, CreateTersKayitRequest request, HttpContext http,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var kasaId = id?.Trim();
        var targetId = hareketId?.Trim();
        // Both the account id and the movement id must pass IsPersistedId, and either failure gets
        // the same INVALID_ID code.
        if (!IsPersistedId(kasaId) || !IsPersistedId(targetId)) return Invalid("Kimlik geçersiz.", "INVALID_ID");
        var idempotencyKey = http.Request.Headers["Idempotency-Key"].ToString();
        if (!Ulid.IsValid(idempotencyKey)) return Invalid("Idempotency-Key başlığı geçerli bir ULID(26) olmalıdır.", "INVALID_IDEMPOTENCY_KEY");
        var scope = AuthenticatedScope.From(http.User);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Backoffice'te işlenmiş banka hareketleri burada ters kaydedilemez.
            var refInfo = await conn.QuerySingleOrDefaultAsync<(string Type, string Id)?>(new CommandDefinition(
                "SELECT reference_type AS Type, reference_id AS Id FROM kasa_hareket WHERE id=@Id AND kasa_hesap_id=@K AND tenant_id=@TenantId",
                new { Id = targetId, K = kasaId, scope.TenantId }, tx, cancellationToken: ct));
            // A movement that does not exist gives a null refInfo and passes both document checks.
            // TryReverseHareketAsync then turns it into the 404 below.
            if (refInfo?.Type == "OfficeBankMovement")
                return Rollback(tx, Conflict("Bu banka hareketi Backoffice'ten işlendi; iptali Backoffice'ten yapılır.", "OFFICE_DOCUMENT"));
            // Cari hareketten gelen kayıt Backoffice belgesine aitse ters kayıt reddedilir.
            var cariHareketId = refInfo?.Type == "CariHareket" ? refInfo?.Id : null;
            // Only CariHareket references are looked up in OfficeDocuments; any other reference
            // type goes straight to the reversal.
            if (cariHareketId is not null && await OfficeDocuments.IsOfficeDocumentAsync(conn, tx, scope.TenantId, cariHareketId, ct))
                return Rollback(tx, Conflict("Bu hareket Backoffice'teki bir belgeden geldi; iptali Backoffice'ten yapılır.", "OFFICE_DOCUMENT"));
            // TryReverseHareketAsync reports its outcome as a nullable tuple, and the checks below
            // map that tuple to HTTP answers.
            var result = await TryReverseHareketAsync(conn, tx, dialect, scope, kasaId, targetId, idempotencyKey,
                NormalizeOptional(request.Aciklama), now, ct);
            // A null result means the movement is not on this account in this tenant.
            if (result is null) return Rollback(tx, Results.NotFound(new { Message = "Kasa hareketi bulunamadı.", Code = "KASA_HAREKET_NOT_FOUND" }));
            // A repeat of this same request finds its own earlier reversal at this point, so it
            // ends here with 409.
            if (result.Value.AlreadyReversed) return Rollback(tx, Conflict("Bu hareket zaten ters kaydedilmiş.", "HAREKET_ALREADY_REVERSED"));
            // A reversal row itself cannot be reversed, which keeps each chain to one original and
            // one reversal.
            if (result.Value.IsAlreadyReversal) return Rollback(tx, Invalid("Bir ters kayıt tekrar ters kaydedilemez.", "CANNOT_REVERSE_A_REVERSAL"));
            // The balance is read in the transaction, after the reversing movement was added.
            var newBakiye = await TreasuryLedger.GetBakiyeKurusAsync(conn, tx, kasaId, ct);
            tx.Commit();
            return Results.Ok(new { IdempotencyKey = idempotencyKey, KasaId = kasaId, NewBakiyeKurus = newBakiye, Existed = !result.Value.Created });
        }
        catch { tx.Rollback(); throw; }
    }

    // Ortak ters kayıt çekirdeği. `tersKayitId` yeni hareketin kimliğidir ve deterministik olmalıdır.
    private static async Task<(bool Created, bool AlreadyReversed, bool IsAlreadyReversal)?> TryReverseHareketAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, AuthenticatedScope scope,
        string kasaHesapId, string hareketId, string tersKayitId, string? aciklama, DateTimeOffset now, CancellationToken ct)
    {
        // Loads the movement to reverse, limited to the given account and tenant. The result is
        // null when it is missing, and the outcome flags are mutually exclusive.
        var original = await conn.QuerySingleOrDefaultAsync<TersKayitKaynakRow>(new CommandDefinition(
            """
            SELECT id AS "Id", yon AS "Yon", tutar_kurus AS "TutarKurus",
                   ters_kayit_hedef_id AS "TersKayitHedefId"
              FROM kasa_hareket WHERE id=@HareketId AND kasa_hesap_id=@KasaHesapId AND tenant_id=@TenantId
            """,
            new { HareketId = hareketId, KasaHesapId = kasaHesapId, scope.TenantId },
            tx, cancellationToken: ct));
        // This null becomes 404 in CreateHareketTersKayitAsync and CreateTransferTersKayitAsync.
        if (original is null) return null;
        // A non-null ters_kayit_hedef_id marks the row as a reversal of another movement, so it is
        // reported as IsAlreadyReversal.
        if (original.TersKayitHedefId is not null) return (false, false, true);
        // Any movement already pointing at this one as its target means it was reversed before.
        var alreadyReversed = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM kasa_hareket WHERE ters_kayit_hedef_id=@HareketId",
            new { HareketId = hareketId }, tx, cancellationToken: ct));
        // This check runs before the insert, so a second reversal attempt never writes a row.
        if (alreadyReversed > 0) return (false, true, false);
        var businessDate = await BusinessDay.ForBranchAsync(conn, tx, scope.BranchId, now, ct);
        // The direction is flipped while the amount is kept: a GIRIS of 2500 is answered with a
        // CIKIS of 2500, which brings the net effect on the balance to zero.
        var ters = original.Yon == "GIRIS" ? "CIKIS" : "GIRIS";
        // The new movement references the original as KasaHareket, and the final argument stores
        // the original's id as ters_kayit_hedef_id, which the two checks above read. Without a
        // description, the text becomes "Ters kayıt: " followed by the original id.
        var inserted = await TreasuryLedger.TryInsertHareketAsync(conn, tx, dialect, scope, tersKayitId, kasaHesapId,
            ters, original.TutarKurus, "DUZELTME", "TEK", "KasaHareket", original.Id,
            null, aciklama ?? ("Ters kayıt: " + original.Id), businessDate, now, ct, original.Id);
        return (inserted, false, false);
    }

    /// <summary>
    /// Lists the tenant's transfers, newest first, capped at MaxListSize.
    /// </summary>
    private static async Task<IResult> GetKasaTransferListAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Sorting by date and then id descending gives a stable order for transfers with the same
        // date.
        var rows = (await conn.QueryAsync<KasaTransferRow>(new CommandDefinition(
            """
            SELECT id AS "Id", kaynak_hesap_id AS "KaynakHesapId", hedef_hesap_id AS "HedefHesapId",
                   tutar_kurus AS "TutarKurus", CAST(tarih AS TEXT) AS "Tarih", aciklama AS "Aciklama",
                   durum AS "Durum", CAST(created_at AS TEXT) AS "CreatedAt"
              FROM kasa_transfer
             WHERE tenant_id=@TenantId
             ORDER BY tarih DESC, id DESC
             LIMIT @Limit
            """,
            new { scope.TenantId, Limit = MaxListSize }, cancellationToken: ct))).AsList();
        return Results.Ok(new { Items = rows });
    }

    /// <summary>
    /// Moves an amount between two accounts of the same currency. It writes one kasa_transfer row
    /// plus a CIKIS leg on the source and a GIRIS leg on the target, all in one transaction, and
    /// returns the source balance.
    /// </summary>
    private static async Task<IResult> CreateKasaTransferAsync(
        CreateKasaTransferRequest request, HttpContext http, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var kaynakId = request.KaynakHesapId?.Trim();
        var hedefId = request.HedefHesapId?.Trim();
        if (!IsPersistedId(kaynakId) || !IsPersistedId(hedefId)) return Invalid("Kaynak ve hedef kasa hesabı kimlikleri geçersiz.", "INVALID_KASA_ID");
        // The ids are compared after trimming, so the same account sent with extra spaces is still
        // refused.
        if (kaynakId == hedefId) return Invalid("Kaynak ve hedef hesap aynı olamaz.", "SAME_ACCOUNT_TRANSFER");
        if (request.TutarKurus is <= 0 or > MaxMoneyMinor) return Invalid("Transfer tutarı geçersiz.", "INVALID_TUTAR");
        var aciklama = NormalizeOptional(request.Aciklama);
        var idempotencyKey = http.Request.Headers["Idempotency-Key"].ToString();
        if (!Ulid.IsValid(idempotencyKey)) return Invalid("Idempotency-Key başlığı geçerli bir ULID(26) olmalıdır.", "INVALID_IDEMPOTENCY_KEY");
        var scope = AuthenticatedScope.From(http.User);
        var now = clock.GetUtcNow();
        var transferId = idempotencyKey; // Idempotency-Key aynı zamanda transfer kimliğidir.
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // A transfer with this id already in the tenant means the request is a repeat; its
            // body is not compared with the stored transfer.
            var existsTransferById = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM kasa_transfer WHERE id=@TransferId AND tenant_id=@TenantId",
                new { TransferId = transferId, scope.TenantId }, tx, cancellationToken: ct));
            // Replay path: the transaction is committed first, and the balance is then read
            // without it, using the stored transfer's source id.
            if (existsTransferById > 0)
            {
                // The balance on a repeat is that of the stored transfer's source, which can
                // differ from the KaynakHesapId in this body.
                var kayitliKaynakId = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                    "SELECT kaynak_hesap_id FROM kasa_transfer WHERE id=@TransferId AND tenant_id=@TenantId",
                    new { TransferId = transferId, scope.TenantId }, tx, cancellationToken: ct));
                tx.Commit();
                var bakiye0 = await TreasuryLedger.GetBakiyeKurusAsync(conn, null, kayitliKaynakId, ct);
                return Results.Ok(new { TransferId = transferId, Existed = true, KaynakBakiyeKurus = bakiye0 });
            }
            // Both accounts are read before any check, so one 404 covers either account missing
            // from the tenant.
            var kaynak = await conn.QuerySingleOrDefaultAsync<KasaHesapActiveRow>(new CommandDefinition(
                "SELECT id AS \"Id\", tip AS \"Tip\", para_birimi AS \"ParaBirimi\", is_active AS \"IsActive\" FROM kasa_hesap WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = kaynakId, scope.TenantId }, tx, cancellationToken: ct));
            var hedef = await conn.QuerySingleOrDefaultAsync<KasaHesapActiveRow>(new CommandDefinition(
                "SELECT id AS \"Id\", tip AS \"Tip\", para_birimi AS \"ParaBirimi\", is_active AS \"IsActive\" FROM kasa_hesap WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = hedefId, scope.TenantId }, tx, cancellationToken: ct));
            if (kaynak is null || hedef is null) return Rollback(tx, Results.NotFound(new { Message = "Kaynak veya hedef kasa hesabı bulunamadı.", Code = "KASA_HESAP_NOT_FOUND" }));
            if (!kaynak.IsActive || !hedef.IsActive) return Rollback(tx, Invalid("Pasif kasa hesabına/hesabından transfer yapılamaz.", "KASA_HESAP_INACTIVE"));
            // Currencies are compared as stored strings, which create and update both save
            // uppercased.
            if (kaynak.ParaBirimi != hedef.ParaBirimi) return Rollback(tx, Invalid("Farklı para birimli hesaplar arası transfer bu modülde desteklenmez.", "CURRENCY_MISMATCH"));
            // The transfer row is stored as TAMAMLANDI, and this state is what
            // CreateTransferTersKayitAsync later changes to TERS_KAYIT.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO kasa_transfer
                 (id, tenant_id, kaynak_hesap_id, hedef_hesap_id, tutar_kurus, tarih, aciklama,
                  durum, idempotency_key, actor_user_id, created_at)
                VALUES
                 (@Id, @TenantId, @KaynakHesapId, @HedefHesapId, @TutarKurus, @Now, @Aciklama,
                  'TAMAMLANDI', @IdempotencyKey, @ActorUserId, @Now)
                """,
                new { Id = transferId, scope.TenantId, KaynakHesapId = kaynakId, HedefHesapId = hedefId,
                    TutarKurus = request.TutarKurus, Aciklama = aciklama, IdempotencyKey = transferId,
                    ActorUserId = scope.UserId, Now = now },
                tx, cancellationToken: ct));
            // Both legs share the business date of the caller's branch.
            var businessDate = await BusinessDay.ForBranchAsync(conn, tx, scope.BranchId, now, ct);
            // Transfer çifti: kaynaktan CIKIS_BACAK, hedefe GIRIS_BACAK; hareket kimlikleri transfer
            // kimliğinden deterministik türetilir.
            await TreasuryLedger.TryInsertHareketAsync(conn, tx, dialect, scope,
                DeterministicTransferHareketId(transferId, "CIKIS"), kaynakId,
                "CIKIS", request.TutarKurus, "TRANSFER_CIKIS", "CIKIS_BACAK", "KasaTransfer", transferId,
                null, aciklama, businessDate, now, ct);
            // If this second insert throws, the catch below rolls back the transfer row and the
            // first leg with it.
            await TreasuryLedger.TryInsertHareketAsync(conn, tx, dialect, scope,
                DeterministicTransferHareketId(transferId, "GIRIS"), hedefId,
                "GIRIS", request.TutarKurus, "TRANSFER_GIRIS", "GIRIS_BACAK", "KasaTransfer", transferId,
                null, aciklama, businessDate, now, ct);
            // Only the source balance is returned, read inside the transaction so it includes the
            // CIKIS leg.
            var newKaynakBakiye = await TreasuryLedger.GetBakiyeKurusAsync(conn, tx, kaynakId, ct);
            tx.Commit();
            return Results.Ok(new { TransferId = transferId, Existed = false, KaynakBakiyeKurus = newKaynakBakiye });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Reverses both legs of a transfer and marks the transfer TERS_KAYIT. Either every step
    /// succeeds or the transaction is rolled back.
    /// </summary>
    private static async Task<IResult> CreateTransferTersKayitAsync(
        string id, CreateTersKayitRequest request, HttpContext http,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var transferId = id?.Trim();
        if (!IsPersistedId(transferId)) return Invalid("Transfer kimliği geçersiz.", "INVALID_TRANSFER_ID");
        var idempotencyKey = http.Request.Headers["Idempotency-Key"].ToString();
        if (!Ulid.IsValid(idempotencyKey)) return Invalid("Idempotency-Key başlığı geçerli bir ULID(26) olmalıdır.", "INVALID_IDEMPOTENCY_KEY");
        var scope = AuthenticatedScope.From(http.User);
        var now = clock.GetUtcNow();
        var aciklama = NormalizeOptional(request.Aciklama);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Reads the stored transfer for its account ids and state; the amount is taken from
            // the leg rows by TryReverseHareketAsync.
            var transfer = await conn.QuerySingleOrDefaultAsync<KasaTransferRow>(new CommandDefinition(
                """
                SELECT id AS "Id", kaynak_hesap_id AS "KaynakHesapId", hedef_hesap_id AS "HedefHesapId",
                       tutar_kurus AS "TutarKurus", CAST(tarih AS TEXT) AS "Tarih", aciklama AS "Aciklama",
                       durum AS "Durum", CAST(created_at AS TEXT) AS "CreatedAt"
                  FROM kasa_transfer WHERE id=@TransferId AND tenant_id=@TenantId
                """,
                new { TransferId = transferId, scope.TenantId }, tx, cancellationToken: ct));
            if (transfer is null) return Rollback(tx, Results.NotFound(new { Message = "Transfer bulunamadı.", Code = "KASA_TRANSFER_NOT_FOUND" }));
            // A transfer already marked as reversed is refused before any leg is touched.
            if (transfer.Durum == "TERS_KAYIT") return Rollback(tx, Conflict("Bu transfer zaten ters kaydedilmiş.", "TRANSFER_ALREADY_REVERSED"));
            // Her bacağın ters kayıt kimliği: idempotencyKey'in ilk 21 karakteri + "TRC01"/"TRG01" (26 karakter).
            var cikisResult = await TryReverseHareketAsync(conn, tx, dialect, scope, transfer.KaynakHesapId, DeterministicTransferHareketId(transferId, "CIKIS"),
                idempotencyKey[..21] + "TRC01", aciklama, now, ct);
            // The leg ids are rebuilt with the same derivation CreateKasaTransferAsync used, so no
            // lookup by transfer reference is needed.
            var girisResult = await TryReverseHareketAsync(conn, tx, dialect, scope, transfer.HedefHesapId, DeterministicTransferHareketId(transferId, "GIRIS"),
                idempotencyKey[..21] + "TRG01", aciklama, now, ct);
            // If one leg was reversed and the other not found, the rollback also undoes the
            // reversal already written.
            if (cikisResult is null || girisResult is null) return Rollback(tx, Results.NotFound(new { Message = "Transfer bacakları bulunamadı.", Code = "KASA_HAREKET_NOT_FOUND" }));
            // This also catches a leg reversed earlier through the single-movement endpoint, even
            // when the transfer is still marked TAMAMLANDI.
            if (cikisResult.Value.AlreadyReversed || girisResult.Value.AlreadyReversed) return Rollback(tx, Conflict("Bu transfer zaten ters kaydedilmiş.", "TRANSFER_ALREADY_REVERSED"));
            // The state changes only after both reversing movements exist, inside the same
            // transaction.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE kasa_transfer SET durum='TERS_KAYIT' WHERE id=@TransferId AND tenant_id=@TenantId",
                new { TransferId = transferId, scope.TenantId }, tx, cancellationToken: ct));
            tx.Commit();
            return Results.Ok(new { TransferId = transferId, Durum = "TERS_KAYIT" });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Keeps the first 21 characters of the 26-character transfer id and appends a 5-character
    /// suffix, giving a 26-character id that passes IsPersistedId. Any value other than "CIKIS"
    /// yields the GIRIS suffix.
    /// </summary>
    private static string DeterministicTransferHareketId(string transferId, string bacak)
        => bacak == "CIKIS" ? transferId[..21] + "TRCIK" : transferId[..21] + "TRGIR";

    /// <summary>
    /// Lists the tenant's payment-method mappings together with the target account's name.
    /// </summary>
    private static async Task<IResult> GetKasaEslesmeListAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // The inner JOIN drops a mapping whose account row no longer exists. The order groups rows
        // by payment method, then by terminal and branch.
        var rows = (await conn.QueryAsync<KasaEslesmeRow>(new CommandDefinition(
            """
            SELECT e.id AS "Id", e.terminal_id AS "TerminalId", e.branch_id AS "BranchId",
                   e.odeme_yontemi AS "OdemeYontemi", e.kasa_hesap_id AS "KasaHesapId",
                   k.ad AS "KasaHesapAd"
              FROM kasa_odeme_yontemi_eslesme e
              JOIN kasa_hesap k ON k.id = e.kasa_hesap_id
             WHERE e.tenant_id=@TenantId
             ORDER BY e.odeme_yontemi, e.terminal_id, e.branch_id
            """,
            new { scope.TenantId }, cancellationToken: ct))).AsList();
        return Results.Ok(new { Items = rows });
    }

    /// <summary>
    /// Creates one mapping from a payment method to an active account, at terminal, branch or
    /// tenant-wide level.
    /// </summary>
    private static async Task<IResult> CreateKasaEslesmeAsync(
        CreateKasaEslesmeRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        TimeProvider clock, CancellationToken ct)
    {
        var odemeYontemi = request.OdemeYontemi?.Trim();
        // The method is trimmed but not case-folded before the ordinal lookup.
        if (string.IsNullOrWhiteSpace(odemeYontemi) || !OdemeYontemleri.Contains(odemeYontemi)) return Invalid("Ödeme yöntemi geçersiz.", "INVALID_ODEME_YONTEMI");
        var kasaHesapId = request.KasaHesapId?.Trim();
        if (!IsPersistedId(kasaHesapId)) return Invalid("Kasa hesabı kimliği geçersiz.", "INVALID_KASA_ID");
        // Blank terminal or branch values become null, and the level rule below relies on that.
        var terminalId = NormalizeOptional(request.TerminalId);
        var branchId = NormalizeOptional(request.BranchId);
        // Terminal ve şube birlikte verilemez; ikisi de boşsa eşleşme tenant genelinde geçerlidir.
        if (terminalId is not null && branchId is not null) return Invalid("Terminal ve şube aynı anda belirtilemez — biri boş bırakılmalı.", "INVALID_ESLESME_KADEME");
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Kasa hesabı tenant içinde var olmalı ve aktif olmalıdır.
            var kasaBulundu = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM kasa_hesap WHERE id=@KasaId AND tenant_id=@TenantId AND is_active",
                new { KasaId = kasaHesapId, scope.TenantId }, tx, cancellationToken: ct));
            // One answer covers both an unknown account and an inactive one.
            if (kasaBulundu == 0) return Rollback(tx, Invalid("Kasa hesabı bulunamadı veya pasif.", "KASA_HESAP_NOT_FOUND"));
            // Mapping ids are fresh ULIDs built from the request time, so repeating this request
            // is not idempotent.
            var id = Ulid.NewUlid(now);
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO kasa_odeme_yontemi_eslesme
                 (id, tenant_id, terminal_id, branch_id, odeme_yontemi, kasa_hesap_id, created_at, updated_at)
                VALUES
                 (@Id, @TenantId, @TerminalId, @BranchId, @OdemeYontemi, @KasaHesapId, @Now, @Now)
                """,
                new { Id = id, scope.TenantId, TerminalId = terminalId, BranchId = branchId,
                    OdemeYontemi = odemeYontemi, KasaHesapId = kasaHesapId, Now = now },
                tx, cancellationToken: ct));
            tx.Commit();
            return Results.Created("/backoffice/kasa-eslesme/" + id, new { Id = id });
        }
        catch (Exception ex) when (IsUniqueViolation(ex))
        {
            // The insert is the only write in the transaction, so rolling back leaves nothing.
            tx.Rollback();
            // The duplicate is detected by the database constraint on insert rather than by an
            // earlier query.
            return Conflict("Bu kademe (terminal/şube/tenant) için bu ödeme yönteminde zaten bir eşleşme var.", "ESLESME_ALREADY_EXISTS");
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Deletes one mapping of the tenant with a single statement and no transaction.
    /// </summary>
    private static async Task<IResult> DeleteKasaEslesmeAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var eslesmeId = id?.Trim();
        if (!IsPersistedId(eslesmeId)) return Invalid("Eşleşme kimliği geçersiz.", "INVALID_ESLESME_ID");
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Zero affected rows covers both an unknown id and one belonging to another tenant, and
        // either way the answer is 404.
        var deleted = await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM kasa_odeme_yontemi_eslesme WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = eslesmeId, scope.TenantId }, cancellationToken: ct));
        return deleted == 0 ? Results.NotFound(new { Message = "Eşleşme bulunamadı.", Code = "ESLESME_NOT_FOUND" }) : Results.Ok(new { Id = eslesmeId });
    }

    /// <summary>
    /// Maps a provider exception to "constraint conflict": SQLite reports constraint failures with
    /// result code 19, and PostgreSQL uses SQLSTATE 23505 for unique violations. Any other
    /// exception returns false, so it is rethrown.
    /// </summary>
    private static bool IsUniqueViolation(Exception ex) => ex switch
    {
        SqliteException s => s.SqliteErrorCode == 19,
        PostgresException p => p.SqlState == "23505",
        _ => false,
    };

    /// <summary>
    /// Returns the first failing rule as a 400 result, or null when every field passes. Callers
    /// stop on a non-null result and normalise the values themselves.
    /// </summary>
    private static IResult? ValidateKasaHesapFields(string? kod, string? ad, string? tip, string? paraBirimi, string? bankaAdi, string? hesapNo, string? iban)
    {
        // The length is measured after trimming, so "  KASA01  " counts as 6 characters.
        if (string.IsNullOrWhiteSpace(kod) || kod.Trim().Length > 50) return Invalid("Kasa hesap kodu zorunludur ve 50 karakteri geçemez.", "INVALID_KASA_KOD");
        if (string.IsNullOrWhiteSpace(ad) || ad.Trim().Length > 200) return Invalid("Kasa hesap adı zorunludur ve 200 karakteri geçemez.", "INVALID_KASA_AD");
        if (string.IsNullOrWhiteSpace(tip) || !Tipler.Contains(tip.Trim().ToUpperInvariant())) return Invalid("Kasa hesap tipi 'NAKIT_KASA', 'BANKA' veya 'POS_HESABI' olmalıdır.", "INVALID_KASA_TIP");
        // A blank or null currency passes here and is defaulted to TRY by the callers.
        if (paraBirimi?.Trim().Length > 3) return Invalid("Para birimi 3 karakteri geçemez.", "INVALID_PARA_BIRIMI");
        // These three lengths are measured untrimmed, while the callers store the trimmed values.
        if (bankaAdi?.Length > 200 || hesapNo?.Length > 50 || iban?.Length > 34) return Invalid("Banka alanlarından biri izin verilen uzunluğu aşıyor.", "INVALID_BANKA_FIELD_LENGTH");
        return null;
    }

    /// <summary>
    /// Turns null, empty and whitespace-only input into null, and otherwise trims: "  ab " becomes
    /// "ab".
    /// </summary>
    private static string? NormalizeOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Accepts exactly 26 ASCII letters or digits and rejects null, so a ULID passes while a
    /// 25-character value or one containing "-" fails.
    /// </summary>
    private static bool IsPersistedId(string? value)
        => value is not null && value.Length == 26 && value.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// Shared shape for 400 answers: a Turkish message plus a machine-readable code.
    /// </summary>
    private static IResult Invalid(string message, string code) => Results.BadRequest(new { Message = message, Code = code });

    /// <summary>
    /// Shared shape for 409 answers, with the same Message and Code fields as Invalid.
    /// </summary>
    private static IResult Conflict(string message, string code) => Results.Conflict(new { Message = message, Code = code });

    /// <summary>
    /// Rolls back and hands the given result back, so a failed check inside a try block can roll
    /// back and return in one expression without reaching the catch.
    /// </summary>
    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        tx.Rollback();
        return result;
    }

    /// <summary>
    /// Dapper target for the movement read in TryReverseHareketAsync; the SQL column aliases match
    /// these property names.
    /// </summary>
    private sealed class TersKayitKaynakRow
    {
        /// <summary>
        /// Id of the movement being reversed; it becomes both the reference id and
        /// ters_kayit_hedef_id of the new row.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// Direction of the original movement, which TryReverseHareketAsync flips.
        /// </summary>
        public string Yon { get; set; } = string.Empty;
        /// <summary>
        /// Amount of the original movement, copied unchanged to the reversing row.
        /// </summary>
        public long TutarKurus { get; set; }
        /// <summary>
        /// Null for an ordinary movement. A value means this row is itself a reversal.
        /// </summary>
        public string? TersKayitHedefId { get; set; }
    }
}
