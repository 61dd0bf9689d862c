/*
 * Appends debit and credit movements to a customer account and derives the balance from them. Each
 * insert first counts rows with the given id and returns false, writing nothing, if one exists.
 * Otherwise it writes the movement row, then an outbox envelope for sync, then an audit entry. All
 * three go through the caller's connection and optional transaction, so they commit or roll back
 * together only when a transaction is passed. The balance query adds 'borc' amounts and subtracts
 * every other direction: borc 1500 and alacak 400 give 1100, and an account with no rows gives 0.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Cari;

// Carinin borç/alacak hareket defteri: bakiyeleri doğrudan tutmaz, hareketlerden
// türetilir.
//   yon: borc | alacak (kurus, pozitif)
// Hareket hard delete edilmez — ters yönlü bağlı kayıtla düzeltilir.
public static class CariLedger
{
    /// <summary>
    /// Tam-hareket insert'i — IdempotencyKey = hareketId. Aynı id'li hareket
    /// zaten varsa hiçbir şey yazılmaz ve false döner.
    /// </summary>
    public static async Task<bool> TryInsertHareketAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        AuthenticatedScope scope,
        string hareketId, string cariId, DateTimeOffset tarih, string yon, long tutarKurus,
        string kaynak, string? kaynakId, string aciklama, DateTimeOffset now, CancellationToken ct,
        string? odemeTuru = null)
    {
        // This duplicate check by id means a repeated call with the same movement id returns false
        // before any outbox or audit row is written, so a retry does not publish the event twice.
        var existing = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM cari_hareket WHERE id=@Id",
            new { Id = hareketId }, transaction: tx, cancellationToken: ct));
        if (existing != 0) return false;

        // The idempotency key is the movement id itself. Tenant, branch, terminal and user all
        // come from the authenticated scope, not from the arguments.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO cari_hareket
             (id, tenant_id, branch_id, terminal_id, user_id, cari_id, tarih, yon, tutar_kurus,
              kaynak, kaynak_id, aciklama, odeme_turu, idempotency_key, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @CariId, @Tarih, @Yon, @TutarKurus,
              @Kaynak, @KaynakId, @Aciklama, @OdemeTuru, @IdempotencyKey, @Now)
            """,
            new
            {
                Id = hareketId,
                scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId,
                CariId = cariId, Tarih = tarih, Yon = yon, TutarKurus = tutarKurus,
                Kaynak = kaynak, KaynakId = kaynakId, Aciklama = aciklama,
                OdemeTuru = odemeTuru,
                IdempotencyKey = hareketId,
                Now = now
            }, transaction: tx, cancellationToken: ct));

        // The outbox payload repeats the movement fields plus terminal and user. Tenant and branch
        // travel on the envelope instead.
        string payload = JsonSerializer.Serialize(new
        {
            HareketId = hareketId, CariId = cariId, Yon = yon, TutarKurus = tutarKurus,
            Kaynak = kaynak, KaynakId = kaynakId, OdemeTuru = odemeTuru, Tarih = tarih,
            scope.TerminalId, scope.UserId
        });
        // The event id comes from Ulid.Derive over a fixed prefix and the movement id. The
        // aggregate is the customer, so events are keyed by cari id.
        await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
            EventId: Ulid.Derive("CARIHAREKET", hareketId),
            TenantId: scope.TenantId, BranchId: scope.BranchId, TerminalId: scope.TerminalId,
            AggregateType: "Customer", AggregateId: cariId,
            EventType: "CariHareketCreated", SchemaVersion: 1, AggregateVersion: null,
            PayloadJson: payload, OccurredAt: now), ct);

        // The old value is null because this is a creation. The new value records the movement
        // fields but leaves out the payment type and date.
        await InsertAuditAsync(conn, tx, dialect, scope, "cari.hareket.create", "CariHareket",
            hareketId, null, new { cariId, yon, tutarKurus, kaynak, kaynakId, aciklama }, now, ct);
        return true;
    }

    /// <summary>
    /// Ters yönlü bağlı düzeltme kaydı. Orijinal hareket hard delete edilmez;
    /// aynı tutarda ters yönlü bağlı kayıt eklenir.
    /// </summary>
    public static async Task<bool> TryInsertStornoAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        AuthenticatedScope scope,
        string stornoId, string cariId, DateTimeOffset tarih, string yon, long tutarKurus,
        string kaynakId, string tersKayitHedefId, string aciklama, DateTimeOffset now, CancellationToken ct)
    {
        // Same duplicate check as the plain insert, keyed on the storno id.
        var existing = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM cari_hareket WHERE id=@Id",
            new { Id = stornoId }, transaction: tx, cancellationToken: ct));
        if (existing != 0) return false;

        // The source is fixed to 'duzeltme', and ters_kayit_hedef_id links to the corrected
        // movement. Direction and amount are stored as passed, so the caller must supply the
        // opposite direction and the original amount, because nothing here reads the target row.
        // odeme_turu is not written.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO cari_hareket
             (id, tenant_id, branch_id, terminal_id, user_id, cari_id, tarih, yon, tutar_kurus,
              kaynak, kaynak_id, aciklama, ters_kayit_hedef_id, idempotency_key, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @CariId, @Tarih, @Yon, @TutarKurus,
              'duzeltme', @KaynakId, @Aciklama, @TersKayitHedefId, @IdempotencyKey, @Now)
            """,
            new
            {
                Id = stornoId,
                scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId,
                CariId = cariId, Tarih = tarih, Yon = yon, TutarKurus = tutarKurus,
                KaynakId = kaynakId, Aciklama = aciklama, TersKayitHedefId = tersKayitHedefId,
                IdempotencyKey = stornoId,
                Now = now
            }, transaction: tx, cancellationToken: ct));

        string payload = JsonSerializer.Serialize(new
        {
            HareketId = stornoId, CariId = cariId, Yon = yon, TutarKurus = tutarKurus,
            Kaynak = "duzeltme", KaynakId = kaynakId, TersKayitHedefId = tersKayitHedefId, Tarih = tarih,
            scope.TerminalId, scope.UserId
        });
        // Corrections go out with the same prefix, aggregate and CariHareketCreated event type as
        // ordinary movements. Only kaynak and the target id in the payload tell them apart.
        await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
            EventId: Ulid.Derive("CARIHAREKET", stornoId),
            TenantId: scope.TenantId, BranchId: scope.BranchId, TerminalId: scope.TerminalId,
            AggregateType: "Customer", AggregateId: cariId,
            EventType: "CariHareketCreated", SchemaVersion: 1, AggregateVersion: null,
            PayloadJson: payload, OccurredAt: now), ct);

        // A separate audit action marks storno entries. Its new value carries the target id in
        // place of the source fields.
        await InsertAuditAsync(conn, tx, dialect, scope, "cari.hareket.storno", "CariHareket",
            stornoId, null, new { cariId, yon, tutarKurus, tersKayitHedefId, aciklama }, now, ct);
        return true;
    }

    // ── Bakiye (türetilen) ───────────────────────────────────────────────────
    public static Task<long> GetBakiyeKurusAsync(
        IDbConnection conn, IDbTransaction? tx, string cariId, CancellationToken ct)
        => conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            SELECT COALESCE(SUM(CASE WHEN yon='borc' THEN tutar_kurus ELSE -tutar_kurus END), 0)
              FROM cari_hareket WHERE cari_id=@CariId
            """,
            new { CariId = cariId }, transaction: tx, cancellationToken: ct));

    // Append-only denetim izi.
    internal static Task InsertAuditAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        AuthenticatedScope scope,
        string action, string entityType, string? entityId,
        object? oldValue, object? newValue, DateTimeOffset now, CancellationToken ct)
    {
        // A null old or new value is stored as SQL null; anything else is serialised to JSON text.
        string? oldJson = oldValue is null ? null : JsonSerializer.Serialize(oldValue);
        string? newJson = newValue is null ? null : JsonSerializer.Serialize(newValue);
        // On Postgres the JSON text is cast to jsonb in SQL; other dialects receive the plain text
        // parameter.
        string cast = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        string castNew = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        // Only the cast fragments are interpolated into the SQL, and the values stay as
        // parameters. Each call inserts a new row whose id is built from now.
        return conn.ExecuteAsync(new CommandDefinition(
            $"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
              old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId,
              {cast}, {castNew}, @Now)
            """,
            new
            {
                Id = Ulid.NewUlid(now),
                scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId,
                Action = action, EntityType = entityType, EntityId = entityId,
                OldValue = oldJson, NewValue = newJson, Now = now
            }, transaction: tx, cancellationToken: ct));
    }
}
