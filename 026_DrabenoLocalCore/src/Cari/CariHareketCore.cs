using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Cari;

// Elle cari hareketi ve stornosu: bulut ofis belgesi komutları bunları çağıranın işlemi (tx) içinde kullanır.
public static partial class CariEndpointRouteBuilderExtensions
{
    /// <summary>Inserted is false when the document id was already posted (nothing written).</summary>
    public sealed record ManualHareketOutcome(bool Success, bool Inserted, string Code, string? Message, long BakiyeKurus);

    /// <summary>Code: OK, ALREADY_STORNOED, HAREKET_NOT_FOUND.</summary>
    public sealed record StornoOutcome(string Code, string? StornoId, string? CariId, long BakiyeKurus, string? Message);

    /// <summary>Posts one borc/alacak movement on the account under the document id (the id is its
    /// idempotency key). Amount must be positive and the account active.</summary>
    public static async Task<ManualHareketOutcome> ManualHareketCoreAsync(IDbConnection conn, IDbTransaction tx,
        SqlDialect dialect, AuthenticatedScope scope, string hareketId, string cariId, string yon, string kaynak,
        long tutarKurus, string? aciklama, string? odemeTuru, string? kasaHesapId, DateTimeOffset tarih,
        string? kaynakId, DateTimeOffset now, CancellationToken ct, bool nonCashOrigin = false)
    {
        if (yon is not ("borc" or "alacak")) return new(false, false, "INVALID_YON", "Yön borc veya alacak olmalıdır.", 0);
        if (tutarKurus <= 0) return new(false, false, "INVALID_AMOUNT", "Tutar sıfırdan büyük olmalıdır.", 0);
        var active = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT is_active FROM cari_hesap WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = cariId, scope.TenantId }, tx, cancellationToken: ct));
        if (active is null) return new(false, false, "CARI_NOT_FOUND", "Cari hesap bulunamadı.", 0);
        if (active == 0) return new(false, false, "CARI_INACTIVE", "Cari hesap pasif.", 0);

        var inserted = await CariLedger.TryInsertHareketAsync(conn, tx, dialect, scope, hareketId, cariId, tarih, yon,
            tutarKurus, kaynak, kaynakId ?? hareketId, aciklama ?? string.Empty, now, ct, odemeTuru);
        return new(true, inserted, "OK", null, await CariLedger.GetBakiyeKurusAsync(conn, tx, cariId, ct));
    }

    /// <summary>Reverses the movement posted under hareketId with an opposite-direction correction.</summary>
    public static async Task<StornoOutcome> StornoCoreAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string hareketId, string? aciklama, DateTimeOffset now, CancellationToken ct,
        bool officeDocument = false)
    {
        var target = await conn.QueryFirstOrDefaultAsync<(string CariId, string Yon, long TutarKurus)?>(new CommandDefinition(
            "SELECT cari_id, yon, tutar_kurus FROM cari_hareket WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = hareketId, scope.TenantId }, tx, cancellationToken: ct));
        if (target is not { } t) return new("HAREKET_NOT_FOUND", null, null, 0, "Hareket bulunamadı.");
        var stornoId = Ulid.Derive("STORNO", hareketId);
        var inserted = await CariLedger.TryInsertStornoAsync(conn, tx, dialect, scope, stornoId, t.CariId, now,
            t.Yon == "borc" ? "alacak" : "borc", t.TutarKurus, hareketId, hareketId, aciklama ?? string.Empty, now, ct);
        return new(inserted ? "OK" : "ALREADY_STORNOED", stornoId, t.CariId,
            await CariLedger.GetBakiyeKurusAsync(conn, tx, t.CariId, ct), null);
    }
}
