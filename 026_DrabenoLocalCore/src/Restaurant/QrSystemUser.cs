using System.Data;
using Dapper;
using Isopoh.Cryptography.Argon2;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// QR ile acilan adisyonlar icin tenant basina tek, gizli sistem kullanicisi.
///
/// - is_active=0 (FALSE) ile eklenir: normal giris bu hesapla yapilamaz.
/// - Tek yetkisi restaurant.check.manage.
/// - password_hash = 24 random byte'in Argon2'si: hesap parolasiz birakilmaz.
/// - Ilk ihtiyacta bir kez olusturulur, sonraki cagrilarda ayni kayit doner.
/// </summary>
public static class QrSystemUser
{
    /// <summary>
    /// The username is the lookup and conflict key, so changing it would create a second system
    /// user per tenant.
    /// </summary>
    public const string SystemUsername = "__qr_system__";
    public const string FullName = "QR Menü (Sistem)";

    public static readonly IReadOnlyList<string> Permissions =
        new[] { "restaurant.check.manage" };

    /// <summary>
    /// Tenant'in QR sistem kullanicisinin id'sini dondurur; yoksa ayni conn/tx
    /// uzerinden olusturur.
    /// </summary>
    public static async Task<string> GetOrCreateAsync(IDbConnection conn, IDbTransaction? tx,
        string tenantId, DateTimeOffset now, CancellationToken ct)
    {
        var existing = await FindAsync(conn, tx, tenantId, now, ct);
        if (existing != null) return existing; // kayit olustur: AYNI conn/tx uzerinden

        // Argon2 maliyeti yalniz kullanici bulunamamissa odenir.
        var hash = Argon2.Hash(Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)));
        // ON CONFLICT needs a unique constraint on (tenant_id, username).
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO users (id, tenant_id, username, full_name, password_hash, is_active, created_at, updated_at)
VALUES (@Id, @TenantId, @Username, @FullName, @Hash, FALSE, @Now, @Now)
ON CONFLICT (tenant_id, username) DO NOTHING",
            new { Id = Ulid.NewUlid(now).ToString(), TenantId = tenantId, Username = SystemUsername, FullName = FullName, Hash = hash, Now = now }, tx, cancellationToken: ct));

        // Es zamanli bir cagri DO NOTHING'le kaybettirdiyse de satir artik var:
        // tekrar bulup id'yi dondur.
        var found = await FindAsync(conn, tx, tenantId, now, ct);
        return found ?? throw new InvalidOperationException($"{SystemUsername} kullanıcısı oluşturulamadı.");
    }

    // Tenant bazli kalici tek kullanici: daha once silinmis olsa bile ayni
    // satir bulunur ve silinmemis hale getirilir.
    private static async Task<string?> FindAsync(IDbConnection conn, IDbTransaction? tx,
        string tenantId, DateTimeOffset now, CancellationToken ct)
    {
        // This lookup ignores deleted_at, so a soft-deleted system user is found and reused rather
        // than duplicated.
        var id = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM users WHERE tenant_id=@TenantId AND username=@Username",
            new { TenantId = tenantId, Username = SystemUsername }, tx, cancellationToken: ct));
        if (id is null) return null;
        // The deleted_at condition skips live rows, so updated_at changes only when a row is
        // restored.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE users SET deleted_at=NULL, updated_at=@Now WHERE id=@Id AND deleted_at IS NOT NULL",
            new { Id = id, Now = now }, tx, cancellationToken: ct));
        return id;
    }

    /// <summary>
    /// QR token'inin tenant'i icin sistem kullanicisini kendi ayri baglantisinda
    /// olusturur. Bilinmeyen token'da veya konfigurasyonda zaten bir servis
    /// kullanicisi tanimliysa hicbir sey yapmaz.
    /// </summary>
    public static async Task EnsureForTokenAsync(IDbConnectionFactory factory,
        string token, DateTimeOffset now, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(token)) return;
        using var conn = factory.Create();
        // There is no transaction here (tx is null), so the insert is not tied to any caller's
        // transaction.
        conn.Open();
        // With no matching row, both tuple fields are null and the tenant_id check returns early.
        var row = await conn.QuerySingleOrDefaultAsync<(string? tenant_id, string? service_user_id)>(new CommandDefinition(
            @"SELECT tenant_id, service_user_id FROM restaurant_qr_configs WHERE token=@Token AND deleted_at IS NULL",
            new { Token = token }, cancellationToken: ct));
        if (row.tenant_id is null || row.service_user_id is not null) return; // bilinmeyen token / zaten baglanmis
        await GetOrCreateAsync(conn, null, row.tenant_id, now, ct);
    }
}
