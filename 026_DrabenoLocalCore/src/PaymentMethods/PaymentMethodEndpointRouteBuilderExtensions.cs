/*
 * Maps back-office HTTP endpoints that list, read, create, update, reorder, deactivate and
 * reactivate rows of odeme_yontemleri, always filtered by the tenant taken from the caller's
 * AuthenticatedScope. The read endpoints query directly, while each write opens one connection and
 * transaction, validates, changes the row, calls EmitPaymentMethodUpsertedAsync and, except for
 * reorder, writes an audit_logs row, all inside that transaction. Rejections found after the
 * transaction starts go through Rollback before the error result is returned, and unexpected
 * exceptions roll back and rethrow. Every write increments row_version, which UpdateAsync uses for
 * optimistic concurrency.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Drabeno.LocalCore.PaymentMethods;

public static class PaymentMethodEndpointRouteBuilderExtensions
{
    /// <summary>
    /// GET routes need the payment_method.view policy and every write route needs
    /// payment_method.manage; the method returns the same builder so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapPaymentMethodEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/odeme-yontemleri", GetListAsync)
            .RequireAuthorization("payment_method.view");
        app.MapGet("/backoffice/odeme-yontemleri/{id}", GetByIdAsync)
            .RequireAuthorization("payment_method.view");

        app.MapPost("/backoffice/odeme-yontemleri", CreateAsync)
            .RequireAuthorization("payment_method.manage");
        // Under ASP.NET Core route precedence the literal "sira" segment outranks the {id}
        // parameter, so PUT .../sira reaches ReorderAsync rather than UpdateAsync with id "sira".
        app.MapPut("/backoffice/odeme-yontemleri/sira", ReorderAsync)
            .RequireAuthorization("payment_method.manage");
        app.MapPut("/backoffice/odeme-yontemleri/{id}", UpdateAsync)
            .RequireAuthorization("payment_method.manage");
        app.MapPost("/backoffice/odeme-yontemleri/{id}/pasife-al", DeactivateAsync)
            .RequireAuthorization("payment_method.manage");
        app.MapPost("/backoffice/odeme-yontemleri/{id}/yeniden-aktiflestir", ReactivateAsync)
            .RequireAuthorization("payment_method.manage");

        return app;
    }

    /// <summary>
    /// A missing includeInactive query value is treated as false, so by default only active rows
    /// come back, ordered by sira.
    /// </summary>
    private static async Task<IResult> GetListAsync(
        bool? includeInactive,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        // The column aliases match the PaymentMethodRow property names so Dapper can map them;
        // when @IncludeInactive is true the OR makes the aktif filter pass for every row.
        const string sql = """
            SELECT id AS "Id", kod AS "Kod", ad AS "Ad", sistem_tanimli AS "SistemTanimli",
                   davranis_sinifi AS "DavranisSinifi", aktif AS "Aktif", sira AS "Sira",
                   pos_visible AS "PosVisible", iade_visible AS "IadeVisible",
                   gider_visible AS "GiderVisible", cari_visible AS "CariVisible",
                   okc_disi AS "OkcDisi", row_version AS "RowVersion"
              FROM odeme_yontemleri
             WHERE tenant_id=@TenantId AND (@IncludeInactive OR aktif)
             ORDER BY sira
            """;

        var rows = await conn.QueryAsync<PaymentMethodRow>(new CommandDefinition(sql,
            new { scope.TenantId, IncludeInactive = includeInactive ?? false },
            cancellationToken: ct));

        return Results.Ok(rows.Select(ToResponse));
    }

    /// <summary>
    /// The id is trimmed and shape-checked before any database work; a row belonging to another
    /// tenant is not found here, so it yields the same 404 as a missing id.
    /// </summary>
    private static async Task<IResult> GetByIdAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var methodId = id.Trim();
        if (!IsPersistedId(methodId))
            return Invalid("Ödeme yöntemi kimliği geçersiz.", "INVALID_PAYMENT_METHOD_ID");

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        const string sql = """
            SELECT id AS "Id", kod AS "Kod", ad AS "Ad", sistem_tanimli AS "SistemTanimli",
                   davranis_sinifi AS "DavranisSinifi", aktif AS "Aktif", sira AS "Sira",
                   pos_visible AS "PosVisible", iade_visible AS "IadeVisible",
                   gider_visible AS "GiderVisible", cari_visible AS "CariVisible",
                   okc_disi AS "OkcDisi", row_version AS "RowVersion"
              FROM odeme_yontemleri WHERE id=@Id AND tenant_id=@TenantId
            """;

        var row = await conn.QuerySingleOrDefaultAsync<PaymentMethodRow>(new CommandDefinition(sql,
            new { Id = methodId, scope.TenantId }, cancellationToken: ct));

        return row is null
            ? Results.NotFound(new { message = "Ödeme yöntemi bulunamadı.", code = "PAYMENT_METHOD_NOT_FOUND" })
            : Results.Ok(ToResponse(row));
    }

    /// <summary>
    /// The Idempotency-Key header doubles as the new row id, so retrying with the same key finds
    /// the row already created and returns 200 with replay=true instead of inserting again. Request
    /// fields are validated before the database is touched; tenant-level checks (the ÖKC parameter,
    /// unique kod) run inside the transaction. A replay does not compare the new request body with
    /// the stored row.
    /// </summary>
    private static async Task<IResult> CreateAsync(
        CreatePaymentMethodRequest request,
        HttpContext http,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var idempotencyKey = http.Request.Headers["Idempotency-Key"].ToString();
        if (!Ulid.IsValid(idempotencyKey))
            return Invalid("Idempotency-Key başlığı geçerli bir ULID(26) olmalıdır.", "INVALID_IDEMPOTENCY_KEY");

        // The code is upper-cased before the pattern check, so " cash_2 " becomes "CASH_2" and
        // passes, while "CASH-2" fails on the hyphen; more than 40 characters is rejected.
        var kod = request.Kod?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(kod) || kod.Length > 40 || !KodPattern.IsMatch(kod))
            return Invalid("Ödeme yöntemi kodu yalnızca büyük harf, rakam ve alt çizgi içerebilir.", "INVALID_PAYMENT_METHOD_KOD");

        // Null, empty or whitespace-only names become null through NormalizeOptional and are
        // rejected; the length limit applies to the trimmed value.
        var ad = NormalizeOptional(request.Ad);
        if (ad is null || ad.Length > 100)
            return Invalid("Ödeme yöntemi adı zorunludur ve 100 karakteri geçemez.", "INVALID_PAYMENT_METHOD_AD");

        // Upper-casing first lets "card" match the ordinal set entry "CARD".
        var davranisSinifi = request.DavranisSinifi?.Trim().ToUpperInvariant();
        if (davranisSinifi is null || !DavranisSiniflari.Contains(davranisSinifi))
            return Invalid("Davranış sınıfı CASH, CARD, CREDIT, GIFT, MEAL_CARD veya IKRAM olmalıdır.", "INVALID_BEHAVIOR_CLASS");

        // Only the behavior class is checked here; whether the tenant has the ÖKC-dışı parameter
        // enabled needs the database and is checked later inside the transaction.
        if (request.OkcDisi && !OkcDisiPolicy.IsAllowedClass(davranisSinifi))
            return Invalid("Yalnız nakit benzeri ya da kart benzeri ödeme yöntemi ÖKC dışı olabilir.", "OKC_DISI_INVALID_CLASS");

        var scope = AuthenticatedScope.From(http.User);
        var now = clock.GetUtcNow();
        var methodId = idempotencyKey;

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            const string byIdSql = "SELECT COUNT(*) FROM odeme_yontemleri WHERE id=@Id AND tenant_id=@TenantId";
            var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(byIdSql,
                new { Id = methodId, TenantId = scope.TenantId }, tx, cancellationToken: ct));
            // The transaction is committed rather than rolled back because it only read data; the
            // existing row is left as it is.
            if (exists > 0)
            {
                tx.Commit();
                return Results.Ok(new { id = methodId, replay = true });
            }

            // This check comes after the replay check, so a replay still succeeds if the parameter
            // was switched off after the first call.
            if (request.OkcDisi && !await OkcDisiPolicy.IsEnabledAsync(conn, tx, scope.TenantId, ct))
                return Rollback(tx, OkcDisiParameterOff());

            const string codeSql = "SELECT COUNT(*) FROM odeme_yontemleri WHERE tenant_id=@TenantId AND kod=@Kod";
            var codeExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(codeSql,
                new { scope.TenantId, Kod = kod }, tx, cancellationToken: ct));
            // Codes must be unique per tenant; the comparison uses the already upper-cased value.
            if (codeExists > 0)
                return Rollback(tx, Conflict("Bu ödeme yöntemi kodu zaten kullanılıyor.", "PAYMENT_METHOD_KOD_ALREADY_EXISTS"));

            // The new method goes to the end of the order: if the tenant's highest sira is 5 it
            // gets 6, and the first method of a tenant gets 1 because COALESCE turns the empty MAX
            // into 0.
            const string maxSiraSql = "SELECT COALESCE(MAX(sira), 0) + 1 FROM odeme_yontemleri WHERE tenant_id=@TenantId";
            var sira = await conn.ExecuteScalarAsync<int>(new CommandDefinition(maxSiraSql,
                new { scope.TenantId }, tx, cancellationToken: ct));

            // New rows are always user-defined (sistem_tanimli 0) and active (aktif 1); created_at
            // and updated_at share the same timestamp.
            const string insertSql = """
                INSERT INTO odeme_yontemleri
                 (id, tenant_id, kod, ad, sistem_tanimli, davranis_sinifi, aktif, sira,
                  pos_visible, iade_visible, gider_visible, cari_visible, okc_disi, created_at, updated_at)
                VALUES
                 (@Id, @TenantId, @Kod, @Ad, 0, @DavranisSinifi, 1, @Sira,
                  @PosVisible, @IadeVisible, @GiderVisible, @CariVisible, @OkcDisi, @Now, @Now)
                """;

            await conn.ExecuteAsync(new CommandDefinition(insertSql, new
            {
                Id = methodId,
                scope.TenantId,
                Kod = kod,
                Ad = ad,
                DavranisSinifi = davranisSinifi,
                Sira = sira,
                PosVisible = request.PosVisible,
                IadeVisible = request.IadeVisible,
                GiderVisible = request.GiderVisible,
                CariVisible = request.CariVisible,
                OkcDisi = request.OkcDisi ? 1 : 0,
                Now = now
            }, tx, cancellationToken: ct));

            // The audit row and the outbox event are written in the same transaction as the
            // insert, so they commit or roll back together with it.
            await InsertAuditAsync(conn, tx, dialect, scope, "payment_method.create", "PaymentMethod", methodId,
                null, new { id = methodId, kod, ad, davranisSinifi, request.OkcDisi }, now, ct);
            await EmitPaymentMethodUpsertedAsync(conn, tx, dialect, scope, methodId, now, ct);

            tx.Commit();
            return Results.Created($"/backoffice/odeme-yontemleri/{methodId}", new { id = methodId, replay = false });
        }
        catch
        {
            // Any exception, including cancellation, undoes the insert, audit and event before
            // being rethrown.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Only the name, the four visibility flags and okc_disi can change here; kod, davranis_sinifi,
    /// sira and aktif are left untouched. The caller must send the RowVersion it last read, and the
    /// ÖKC-dışı and last-POS-method rules are enforced before writing.
    /// </summary>
    private static async Task<IResult> UpdateAsync(
        string id,
        UpdatePaymentMethodRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var methodId = id.Trim();
        if (!IsPersistedId(methodId))
            return Invalid("Ödeme yöntemi kimliği geçersiz.", "INVALID_PAYMENT_METHOD_ID");

        var ad = NormalizeOptional(request.Ad);
        if (ad is null || ad.Length > 100)
            return Invalid("Ödeme yöntemi adı zorunludur ve 100 karakteri geçemez.", "INVALID_PAYMENT_METHOD_AD");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            const string currentSql = """
                SELECT id AS "Id", kod AS "Kod", ad AS "Ad", sistem_tanimli AS "SistemTanimli",
                       davranis_sinifi AS "DavranisSinifi", aktif AS "Aktif", sira AS "Sira",
                       pos_visible AS "PosVisible", iade_visible AS "IadeVisible",
                       gider_visible AS "GiderVisible", cari_visible AS "CariVisible",
                       okc_disi AS "OkcDisi", row_version AS "RowVersion"
                  FROM odeme_yontemleri WHERE id=@Id AND tenant_id=@TenantId
                """;

            var current = await conn.QuerySingleOrDefaultAsync<PaymentMethodRow>(new CommandDefinition(currentSql,
                new { Id = methodId, scope.TenantId }, tx, cancellationToken: ct));
            if (current is null)
                return Rollback(tx, Results.NotFound(new { message = "Ödeme yöntemi bulunamadı.", code = "PAYMENT_METHOD_NOT_FOUND" }));

            // Failing early avoids the extra checks when the client's copy is already stale; the
            // row_version condition in the UPDATE still covers a change made after this read.
            if (current.RowVersion != request.RowVersion)
                return Rollback(tx, Conflict("Ödeme yöntemi başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyip tekrar deneyin.", "ROW_VERSION_CONFLICT"));

            // A null OkcDisi keeps the stored value; only a false-to-true change is validated, so
            // switching it off or leaving it on needs no checks. Example: stored false, request
            // true, on a system-defined row gives OKC_DISI_SYSTEM_METHOD.
            var okcDisi = request.OkcDisi ?? current.OkcDisi;
            if (okcDisi && !current.OkcDisi)
            {
                if (current.SistemTanimli)
                    return Rollback(tx, Invalid("Sistem tanımlı ödeme yöntemi ÖKC dışı yapılamaz; özel bir yöntem ekleyin.", "OKC_DISI_SYSTEM_METHOD"));

                if (!OkcDisiPolicy.IsAllowedClass(current.DavranisSinifi))
                    return Rollback(tx, Invalid("Yalnız nakit benzeri ya da kart benzeri ödeme yöntemi ÖKC dışı olabilir.", "OKC_DISI_INVALID_CLASS"));

                if (!await OkcDisiPolicy.IsEnabledAsync(conn, tx, scope.TenantId, ct))
                    return Rollback(tx, OkcDisiParameterOff());
            }

            // Hiding an active method from POS is refused when no other active POS-visible method
            // would remain, the same rule that deactivation applies.
            if (current.Aktif && current.PosVisible && request.PosVisible is false)
            {
                // A count of zero means this method is the tenant's last active POS-visible one.
                if (await OtherActivePosMethodCountAsync(conn, tx, scope.TenantId, methodId, ct) == 0)
                    return Rollback(tx, Conflict("En az bir POS'ta görünür aktif ödeme yöntemi kalmalıdır.", "PAYMENT_METHOD_LAST_ACTIVE_POS"));
            }

            // The row_version condition makes the UPDATE affect no row if another write
            // incremented the version after the read above.
            const string updateSql = """
                UPDATE odeme_yontemleri
                   SET ad=@Ad, pos_visible=@PosVisible, iade_visible=@IadeVisible,
                       gider_visible=@GiderVisible, cari_visible=@CariVisible, okc_disi=@OkcDisi,
                       updated_at=@Now, row_version=row_version + 1
                 WHERE id=@Id AND tenant_id=@TenantId AND row_version=@RowVersion
                """;

            var updated = await conn.ExecuteAsync(new CommandDefinition(updateSql, new
            {
                Id = methodId,
                scope.TenantId,
                Ad = ad,
                request.PosVisible,
                request.IadeVisible,
                request.GiderVisible,
                request.CariVisible,
                OkcDisi = okcDisi ? 1 : 0,
                Now = now,
                request.RowVersion
            }, tx, cancellationToken: ct));

            // Zero affected rows here means a concurrent write won the race between the read and
            // the update.
            if (updated != 1)
                return Rollback(tx, Conflict("Ödeme yöntemi başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyip tekrar deneyin.", "ROW_VERSION_CONFLICT"));

            // The audit keeps the stored values before the change and the requested values after
            // it, including the resolved okcDisi.
            await InsertAuditAsync(conn, tx, dialect, scope, "payment_method.update", "PaymentMethod", methodId,
                new
                {
                    oldAd = current.Ad,
                    oldPosVisible = current.PosVisible,
                    oldIadeVisible = current.IadeVisible,
                    oldGiderVisible = current.GiderVisible,
                    oldCariVisible = current.CariVisible,
                    oldOkcDisi = current.OkcDisi
                },
                new
                {
                    newAd = ad,
                    request.PosVisible,
                    request.IadeVisible,
                    request.GiderVisible,
                    request.CariVisible,
                    okcDisi
                }, now, ct);
            await EmitPaymentMethodUpsertedAsync(conn, tx, dialect, scope, methodId, now, ct);

            tx.Commit();
            // The returned version matches the increment in the UPDATE, so the client can send its
            // next update without reloading. Example: sent 4, stored now 5, response says 5.
            return Results.Ok(new { id = methodId, rowVersion = request.RowVersion + 1 });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Shares SetActiveAsync with reactivation, passing false.
    /// </summary>
    private static Task<IResult> DeactivateAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
        => SetActiveAsync(id, false, user, factory, dialect, clock, ct);

    /// <summary>
    /// Shares SetActiveAsync with deactivation, passing true.
    /// </summary>
    private static Task<IResult> ReactivateAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
        => SetActiveAsync(id, true, user, factory, dialect, clock, ct);

    /// <summary>
    /// Sets aktif without any row_version check, so the last writer wins, but the increment makes a
    /// pending UpdateAsync carrying the older version fail with ROW_VERSION_CONFLICT. Deactivating
    /// a POS-visible method is refused when no other active POS-visible method would remain;
    /// reactivation has no such guard.
    /// </summary>
    private static async Task<IResult> SetActiveAsync(
        string id,
        bool isActive,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var methodId = id.Trim();
        if (!IsPersistedId(methodId))
            return Invalid("Ödeme yöntemi kimliği geçersiz.", "INVALID_PAYMENT_METHOD_ID");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            const string currentSql = """
                SELECT id AS "Id", kod AS "Kod", ad AS "Ad", sistem_tanimli AS "SistemTanimli",
                       davranis_sinifi AS "DavranisSinifi", aktif AS "Aktif", sira AS "Sira",
                       pos_visible AS "PosVisible", iade_visible AS "IadeVisible",
                       gider_visible AS "GiderVisible", cari_visible AS "CariVisible",
                       okc_disi AS "OkcDisi", row_version AS "RowVersion"
                  FROM odeme_yontemleri WHERE id=@Id AND tenant_id=@TenantId
                """;

            var current = await conn.QuerySingleOrDefaultAsync<PaymentMethodRow>(new CommandDefinition(currentSql,
                new { Id = methodId, scope.TenantId }, tx, cancellationToken: ct));
            if (current is null)
                return Rollback(tx, Results.NotFound(new { message = "Ödeme yöntemi bulunamadı.", code = "PAYMENT_METHOD_NOT_FOUND" }));

            if (!isActive && current.PosVisible)
            {
                if (await OtherActivePosMethodCountAsync(conn, tx, scope.TenantId, methodId, ct) == 0)
                    return Rollback(tx, Conflict("En az bir POS'ta görünür aktif ödeme yöntemi kalmalıdır.", "PAYMENT_METHOD_LAST_ACTIVE_POS"));
            }

            // The statement runs whether or not aktif already had the requested value, so
            // repeating a call still bumps row_version and writes another audit row and event.
            const string updateSql = "UPDATE odeme_yontemleri SET aktif=@IsActive, updated_at=@Now, row_version=row_version + 1 WHERE id=@Id AND tenant_id=@TenantId";
            await conn.ExecuteAsync(new CommandDefinition(updateSql,
                new { IsActive = isActive, Now = now, Id = methodId, scope.TenantId }, tx, cancellationToken: ct));

            // No old value is recorded for activation changes; the new value holds only the id and
            // the requested flag.
            await InsertAuditAsync(conn, tx, dialect, scope,
                isActive ? "payment_method.reactivate" : "payment_method.deactivate",
                "PaymentMethod", methodId, null, new { id = methodId, isActive }, now, ct);
            await EmitPaymentMethodUpsertedAsync(conn, tx, dialect, scope, methodId, now, ct);

            tx.Commit();
            return Results.Ok(new { id = methodId, isActive });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Assigns a new sira to each listed method in one transaction. Sira values only have to be
    /// distinct within the request; rows not listed keep their current sira. One outbox event is
    /// emitted per item and no audit row is written.
    /// </summary>
    private static async Task<IResult> ReorderAsync(
        ReorderPaymentMethodsRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        if (request.Items.Count == 0)
            return Invalid("Sıralama listesi boş olamaz.", "INVALID_REORDER_LIST");

        var siralar = request.Items.Select(i => i.Sira).ToList();
        // Example: sira values [1, 2, 2] give 2 distinct values against 3 items and are rejected
        // before the database is opened.
        if (siralar.Distinct().Count() != siralar.Count)
            return Invalid("Sıralama listesinde tekrarlanan sıra değeri olamaz.", "DUPLICATE_SIRA");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Items are checked and updated one at a time, so a bad or unknown id later in the
            // list rolls back the updates already made for earlier items. Example: A to 1
            // succeeds, B is not found, the response is 404 and A keeps its old sira.
            foreach (var item in request.Items)
            {
                if (!IsPersistedId(item.Id))
                    return Rollback(tx, Invalid("Ödeme yöntemi kimliği geçersiz.", "INVALID_PAYMENT_METHOD_ID"));

                const string sql = "UPDATE odeme_yontemleri SET sira=@Sira, updated_at=@Now, row_version=row_version + 1 WHERE id=@Id AND tenant_id=@TenantId";
                var changed = await conn.ExecuteAsync(new CommandDefinition(sql,
                    new { item.Sira, Now = now, item.Id, scope.TenantId }, tx, cancellationToken: ct));

                if (changed != 1)
                    return Rollback(tx, Results.NotFound(new { message = "Ödeme yöntemi bulunamadı.", code = "PAYMENT_METHOD_NOT_FOUND" }));

                await EmitPaymentMethodUpsertedAsync(conn, tx, dialect, scope, item.Id, now, ct);
            }

            tx.Commit();
            return Results.Ok(new { updated = request.Items.Count });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Reads the payload through the same connection and transaction, so it sees the uncommitted
    /// change just made; when the loader returns null no event is written. The event carries the
    /// tenant, branch and terminal from the caller's scope plus the version and payload the loader
    /// returned.
    /// </summary>
    private static async Task EmitPaymentMethodUpsertedAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string methodId,
        DateTimeOffset now,
        CancellationToken ct)
    {
        var loaded = await MasterDataPayloads.PaymentMethodAsync(conn, tx, dialect, scope.TenantId, methodId, ct);
        if (loaded is null) return;
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
            "PaymentMethod", methodId, "PaymentMethodUpserted", loaded.Value.Version,
            loaded.Value.Payload, now, ct);
    }

    /// <summary>
    /// The constructor arguments are positional, so their order must match PaymentMethodResponse;
    /// RowVersion comes before OkcDisi here.
    /// </summary>
    private static PaymentMethodResponse ToResponse(PaymentMethodRow row) =>
        new(row.Id, row.Kod, row.Ad, row.SistemTanimli, row.DavranisSinifi, row.Aktif, row.Sira,
            row.PosVisible, row.IadeVisible, row.GiderVisible, row.CariVisible, row.RowVersion, row.OkcDisi);

    /// <summary>
    /// Returns null for null, empty or whitespace-only input, otherwise the trimmed text.
    /// </summary>
    private static string? NormalizeOptional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Checks only the shape: exactly 26 ASCII letters or digits. Example: a 26-character
    /// alphanumeric value passes even if it is not a real ULID, and one with a hyphen fails.
    /// </summary>
    private static bool IsPersistedId(string? value) => value is { Length: 26 } && value.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// Both error helpers return a body of the form { message, code }, with 400 and 409
    /// respectively.
    /// </summary>
    private static IResult Invalid(string message, string code) => Results.BadRequest(new { message, code });

    private static IResult Conflict(string message, string code) => Results.Conflict(new { message, code });

    /// <summary>Active POS-visible methods of the tenant other than <paramref name="methodId"/>.</summary>
    private static Task<long> OtherActivePosMethodCountAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, string tenantId, string methodId, CancellationToken ct)
    {
        // aktif and pos_visible are used directly as boolean conditions, and excluding @Id lets
        // callers ask whether anything else would remain.
        const string otherVisibleSql = """
            SELECT COUNT(*) FROM odeme_yontemleri
             WHERE tenant_id=@TenantId AND aktif AND pos_visible AND id<>@Id
            """;

        return conn.ExecuteScalarAsync<long>(new CommandDefinition(otherVisibleSql,
            new { TenantId = tenantId, Id = methodId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Returned as 409 when the method wants ÖKC dışı but the tenant parameter checked by
    /// OkcDisiPolicy.IsEnabledAsync is off.
    /// </summary>
    private static IResult OkcDisiParameterOff() => Conflict(
        "ÖKC dışı ödeme yöntemi parametresi kapalı. Teknik Servis › Mali Cihaz bölümünden açılmalıdır.",
        "OKC_DISI_PARAMETER_OFF");

    /// <summary>
    /// Lets an early return inside a try block undo the transaction before handing back its error
    /// result; the using declaration then disposes the already rolled-back transaction.
    /// </summary>
    private static IResult Rollback(System.Data.IDbTransaction tx, IResult result)
    {
        tx.Rollback();
        return result;
    }

    /// <summary>
    /// Serializes the old and new values to JSON, keeping null as null. On Postgres the parameters
    /// are cast to jsonb, while other dialects bind the JSON text as is. Only these fixed cast
    /// fragments are interpolated into the SQL and every value is a parameter. The audit id is a
    /// new ULID built from the same timestamp used for the change.
    /// </summary>
    private static Task InsertAuditAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string action,
        string entityType,
        string entityId,
        object? oldValue,
        object? newValue,
        DateTimeOffset now,
        CancellationToken ct)
    {
        var oldJson = oldValue is null ? null : JsonSerializer.Serialize(oldValue);
        var newJson = newValue is null ? null : JsonSerializer.Serialize(newValue);
        var jsonCast = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var newJsonCast = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";

        var sql = $"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
              old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId,
              {jsonCast}, {newJsonCast}, @Now)
            """;

        return conn.ExecuteAsync(new CommandDefinition(sql,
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
                Now = now
            }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, which works because callers upper-case the input
    /// before checking.
    /// </summary>
    private static readonly HashSet<string> DavranisSiniflari = new(
        ["CASH", "CARD", "CREDIT", "GIFT", "MEAL_CARD", "IKRAM"], StringComparer.Ordinal);

    /// <summary>
    /// The pattern also rejects an empty string; the 40-character limit is checked separately in
    /// CreateAsync.
    /// </summary>
    private static readonly Regex KodPattern = new("^[A-Z0-9_]+$", RegexOptions.Compiled);

    /// <summary>
    /// Dapper maps query rows into this class by property name, which is why every SELECT aliases
    /// its columns to these names; the strings default to empty rather than null.
    /// </summary>
    private sealed class PaymentMethodRow
    {
        public string Id { get; set; } = string.Empty;
        public string Kod { get; set; } = string.Empty;
        public string Ad { get; set; } = string.Empty;
        public bool SistemTanimli { get; set; }
        public string DavranisSinifi { get; set; } = string.Empty;
        public bool Aktif { get; set; }
        public int Sira { get; set; }
        public bool PosVisible { get; set; }
        public bool IadeVisible { get; set; }
        public bool GiderVisible { get; set; }
        public bool CariVisible { get; set; }
        public bool OkcDisi { get; set; }
        /// <summary>
        /// Compared against the client's value in UpdateAsync and incremented by every write in
        /// this class.
        /// </summary>
        public long RowVersion { get; set; }
    }
}
