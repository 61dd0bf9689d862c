/*
 * Holds the shared create and update logic for cari_hesap rows, always filtered by tenant and run
 * on the caller's connection and transaction. Create is idempotent by id, and update is guarded by
 * row_version. Both reject a kod already used by another account of the tenant, ignoring case.
 * Both also write an audit entry and emit a customer upsert inside the same transaction. Business
 * failures come back as CariCoreOutcome codes, and neither method calls ValidateCariForCommand
 * itself.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Customers;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Tenancy;

namespace Drabeno.LocalCore.Cari;

// Cari açma/güncelleme çekirdeği: tablo içe aktarımı ve bulut komutları aynı kuralları
// çağıranın işlemi (tx) içinde kullanır.
public static partial class CariEndpointRouteBuilderExtensions
{
    /// <summary>Code is "OK" on success; Version is the stored row_version (also on a conflict).
    /// Duplicate: a create found the same id already stored and wrote nothing.</summary>
    public sealed record CariCoreOutcome(bool Success, string Code, string? Message, long? Version, bool Duplicate = false)
    {
        /// <summary>
        /// Ok never carries a message, while Fail may carry the stored version, as a row-version
        /// conflict does.
        /// </summary>
        internal static CariCoreOutcome Ok(long version, bool duplicate = false) => new(true, "OK", null, version, duplicate);
        internal static CariCoreOutcome Fail(string code, string message, long? version = null) => new(false, code, message, version);
    }

    /// <summary>Returns (code, message) for the first invalid field, or null.</summary>
    public static (string Code, string Message)? ValidateCariForCommand(string? unvan, string? tip, string? vergiNo,
        string? tckn, string? telefon, string? eposta, string? adres, long acilisBakiyeKurus, long? creditLimitKurus)
    {
        // Checks run in a fixed order and only the first failure is reported.
        if (string.IsNullOrWhiteSpace(unvan)) return ("UNVAN_REQUIRED", "Ünvan zorunludur.");
        // Length is measured after trimming, so surrounding spaces do not count.
        if (unvan.Trim().Length > 200) return ("UNVAN_TOO_LONG", "Ünvan 200 karakteri geçemez.");
        // Tip must be one of three exact lowercase values, and null fails.
        if (tip is not ("musteri" or "tedarikci" or "her_ikisi"))
            return ("INVALID_TIP", "Tip musteri, tedarikci veya her_ikisi olmalıdır.");
        // Tax numbers are optional, and a non-blank value is trimmed before it is validated.
        if (!string.IsNullOrWhiteSpace(vergiNo) && !TaxIdentifierValidation.IsValidVkn(vergiNo.Trim()))
            return ("INVALID_VERGI_NO", "Geçersiz vergi numarası (VKN).");
        if (!string.IsNullOrWhiteSpace(tckn) && !TaxIdentifierValidation.IsValidTckn(tckn.Trim()))
            return ("INVALID_TCKN", "Geçersiz TCKN.");
        // Phone and address lengths are measured untrimmed, and null passes.
        if (telefon is { Length: > 30 }) return ("TELEFON_TOO_LONG", "Telefon 30 karakteri geçemez.");
        // Email is optional, but a non-blank value needs an '@' and at most 200 characters.
        if (!string.IsNullOrWhiteSpace(eposta) && (eposta.Length > 200 || !eposta.Contains('@')))
            return ("INVALID_EPOSTA", "Geçersiz e-posta adresi.");
        if (adres is { Length: > 500 }) return ("ADRES_TOO_LONG", "Adres 500 karakteri geçemez.");
        // A null credit limit passes, because a lifted comparison with null is false.
        if (creditLimitKurus < 0) return ("INVALID_CREDIT_LIMIT", "Kredi limiti negatif olamaz.");
        return null;
    }

    /// <summary>Opens the account with the given id. A blank code becomes the internal code; a
    /// non-zero opening balance is written as an 'acilis' movement (plus = borç).</summary>
    public static async Task<CariCoreOutcome> CreateCariCoreAsync(this IDbConnection conn, IDbTransaction tx,
        SqlDialect dialect, AuthenticatedScope scope, string cariId, CreateCariRequest req, DateTimeOffset now,
        CancellationToken ct)
    {
        // A repeated create with the same id writes nothing and returns the stored version with
        // Duplicate set, even when its fields differ.
        var stored = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT row_version FROM cari_hesap WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = cariId, scope.TenantId }, tx, cancellationToken: ct));
        if (stored is { } version) return CariCoreOutcome.Ok(version, duplicate: true);

        // A blank code falls back to one built from the id, and a given code is trimmed.
        var kod = string.IsNullOrWhiteSpace(req.Kod) ? BuildInternalKod(cariId) : req.Kod.Trim();
        // Code uniqueness ignores case within the tenant and excludes this id.
        if (await KodTakenAsync(conn, tx, scope.TenantId, kod, cariId, ct))
            return CariCoreOutcome.Fail("KOD_TAKEN", $"'{kod}' kodlu başka bir cari var.");

        // A new row starts active with row_version 1, which matches the Ok(1) returned below.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO cari_hesap
             (id, tenant_id, kod, unvan, tip, vergi_no, tckn, telefon, eposta, adres, normalized_phone,
              acilis_bakiye_kurus, credit_limit_kurus, is_active, created_at, updated_at, row_version)
            VALUES
             (@Id, @TenantId, @Kod, @Unvan, @Tip, @VergiNo, @Tckn, @Telefon, @Eposta, @Adres, @NormalizedPhone,
              @Acilis, @CreditLimit, 1, @Now, @Now, 1)
            """,
            new
            {
                Id = cariId, scope.TenantId, Kod = kod, Unvan = req.Unvan.Trim(), req.Tip,
                VergiNo = Blank(req.VergiNo), Tckn = Blank(req.Tckn), Telefon = Blank(req.Telefon),
                Eposta = Blank(req.Eposta), Adres = Blank(req.Adres),
                NormalizedPhone = PhoneNormalization.Normalize(req.Telefon),
                Acilis = req.AcilisBakiyeKurus, CreditLimit = req.CreditLimitKurus, Now = now
            }, tx, cancellationToken: ct));

        // A zero opening balance writes no movement; a positive one is booked as borc and a
        // negative one as alacak with its absolute value, so -5000 becomes alacak 5000.
        if (req.AcilisBakiyeKurus != 0)
            await CariLedger.TryInsertHareketAsync(conn, tx, dialect, scope, Ulid.Derive("CARIACILIS", cariId), cariId,
                now, req.AcilisBakiyeKurus > 0 ? "borc" : "alacak", Math.Abs(req.AcilisBakiyeKurus),
                "acilis", cariId, "Açılış bakiyesi", now, ct);
        // The audit records the code actually stored, so a blank code is logged as the generated
        // one.
        await CariLedger.InsertAuditAsync(conn, tx, dialect, scope, "cari.create", "CariHesap", cariId, null,
            req with { Kod = kod }, now, ct);
        // This runs last, so the emitted customer reflects the row just inserted in the same tx.
        await CustomerCariBridge.EmitCustomerUpsertedAsync(conn, tx, dialect, scope, cariId, now, ct);
        return CariCoreOutcome.Ok(1);
    }

    /// <summary>Overwrites the account when req.RowVersion matches the stored version; the
    /// opening balance never changes here.</summary>
    public static async Task<CariCoreOutcome> UpdateCariCoreAsync(this IDbConnection conn, IDbTransaction tx,
        SqlDialect dialect, AuthenticatedScope scope, string cariId, UpdateCariRequest req, DateTimeOffset now,
        CancellationToken ct)
    {
        // The full current row serves both for the version check and as the before image for the
        // audit.
        var current = await conn.QuerySingleOrDefaultAsync<CariUpdateRow>(new CommandDefinition(
            """
            SELECT id AS "Id", kod AS "Kod", unvan AS "Unvan", tip AS "Tip", vergi_no AS "VergiNo", tckn AS "Tckn",
                   telefon AS "Telefon", eposta AS "Eposta", adres AS "Adres", credit_limit_kurus AS "CreditLimitKurus",
                   is_active AS "IsActive", row_version AS "RowVersion"
              FROM cari_hesap WHERE id=@Id AND tenant_id=@TenantId
            """, new { Id = cariId, scope.TenantId }, tx, cancellationToken: ct));
        if (current is null) return CariCoreOutcome.Fail("CARI_NOT_FOUND", "Cari bulunamadı.");
        // A stale version is rejected before any write, and the stored version is returned so the
        // caller can re-read.
        if (current.RowVersion != req.RowVersion)
            return CariCoreOutcome.Fail("ROW_VERSION_CONFLICT", "Cari başka bir işlemle değişti; yeniden okuyun.", current.RowVersion);

        // A blank code keeps the stored code rather than generating a new one.
        var kod = string.IsNullOrWhiteSpace(req.Kod) ? current.Kod : req.Kod.Trim();
        if (await KodTakenAsync(conn, tx, scope.TenantId, kod, cariId, ct))
            return CariCoreOutcome.Fail("KOD_TAKEN", $"'{kod}' kodlu başka bir cari var.");

        // The row_version condition guards against a writer that changed the row after the read,
        // and acilis_bakiye_kurus is left out of SET.
        var changed = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE cari_hesap
               SET kod=@Kod, unvan=@Unvan, tip=@Tip, vergi_no=@VergiNo, tckn=@Tckn, telefon=@Telefon,
                   eposta=@Eposta, adres=@Adres, normalized_phone=@NormalizedPhone, is_active=@IsActive,
                   credit_limit_kurus=@CreditLimit, updated_at=@Now, row_version=row_version+1
             WHERE id=@Id AND tenant_id=@TenantId AND row_version=@RowVersion
            """,
            new
            {
                Id = cariId, scope.TenantId, Kod = kod, Unvan = req.Unvan.Trim(), req.Tip,
                VergiNo = Blank(req.VergiNo), Tckn = Blank(req.Tckn), Telefon = Blank(req.Telefon),
                Eposta = Blank(req.Eposta), Adres = Blank(req.Adres),
                NormalizedPhone = PhoneNormalization.Normalize(req.Telefon),
                IsActive = req.IsActive ? 1 : 0, CreditLimit = req.CreditLimitKurus, Now = now, req.RowVersion
            }, tx, cancellationToken: ct));
        // Zero rows changed means that race was lost, so it is reported as a conflict carrying the
        // version seen at read time.
        if (changed == 0)
            return CariCoreOutcome.Fail("ROW_VERSION_CONFLICT", "Cari başka bir işlemle değişti; yeniden okuyun.", current.RowVersion);

        await CariLedger.InsertAuditAsync(conn, tx, dialect, scope, "cari.update", "CariHesap", cariId, current,
            req with { Kod = kod }, now, ct);
        await CustomerCariBridge.EmitCustomerUpsertedAsync(conn, tx, dialect, scope, cariId, now, ct);
        // The new version is the requested one plus one, so a request with version 3 stores and
        // returns 4.
        return CariCoreOutcome.Ok(req.RowVersion + 1);
    }

    /// <summary>
    /// The own-id exclusion lets an account keep its current code on update.
    /// </summary>
    private static async Task<bool> KodTakenAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string kod,
        string cariId, CancellationToken ct)
        => await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM cari_hesap WHERE tenant_id=@TenantId AND UPPER(kod)=UPPER(@Kod) AND id<>@Id",
            new { TenantId = tenantId, Kod = kod, Id = cariId }, tx, cancellationToken: ct)) > 0;

    /// <summary>
    /// Null or whitespace-only values become NULL in the optional columns, and other values are
    /// trimmed.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
