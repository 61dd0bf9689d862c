using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Treasury;

/// <summary>
/// Slice 78 — kasa & nakit modülü append-only ledger helper'ı (PLANLI-KASA-NAKIT).
/// Tek doğruluk kaynağı <c>kasa_hareket</c> — bakiye
/// <c>SUM(CASE yon WHEN 'GIRIS' THEN tutar_kurus ELSE -tutar_kurus END)</c>
/// (UPDATE/DELETE YOK — muhasebe bütünlüğü; sapan/iade reversal = ters kayıt).
///
/// * <see cref="TryInsertHareketAsync"/> — idempotent INSERT (+ OUTBOX + audit);
///   aynı tx içinde (CALLER connection+tx ile).
/// * <see cref="ResolveKasaHesapIdAsync"/> — per-ödeme-yöntemi otomatik kartlama
///   (terminal > şube > tenant spesifiklik önceliği).
/// * <see cref="LazyBindShiftKasaHesapAsync"/> — shift'e henüz kasa hesabı
///   bağlanmamışsa lazy bind.
///
/// **Idempotency KRİTİK:** retry'larda aynı hareket İKİ KEZ yansımasın diye
/// <c>hareketId</c> caller'dan gelir; aynı ID'li satır varsa INSERT atlanır.
/// </summary>
public static class TreasuryLedger
{
    /// <summary>
    /// Inserts one ledger row, its outbox event and its audit record on the caller's connection and
    /// transaction, so all three commit or roll back together. The caller must reuse the same
    /// hareketId on every retry. GetBakiyeKurusAsync counts tutarKurus as plus for GIRIS and minus
    /// for any other yon, so a 5000 GIRIS followed by a 2000 non-GIRIS row leaves a balance of 3000
    /// kuruş.
    /// </summary>
    public static async Task<bool> TryInsertHareketAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string hareketId,
        string kasaHesapId, string yon, long tutarKurus,
        string hareketTipi, string hareketRolu,
        string referenceType, string referenceId, string? shiftId,
        string? aciklama,
        string businessDate,
        DateTimeOffset now, CancellationToken ct,
        string? tersKayitHedefId = null)
    {
        // Idempotency — aynı hareket ID'li satır zaten var mı.
        var existingCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM kasa_hareket WHERE id=@Id",
            new { Id = hareketId },
            transaction: tx, cancellationToken: ct));
        // A row with this id already exists, so nothing more is written: no second row, outbox
        // event or audit record. A retry therefore cannot change the balance twice.
        if (existingCount != 0L)
        {
            // False means the call added nothing. It does not mean the call failed.
            return false;
        }

        // Append — kasa_hareket Type A (server-assigned actor/time). status YOK (append-only ledger).
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO kasa_hareket
 (id, tenant_id, kasa_hesap_id, yon, tutar_kurus, hareket_tipi, hareket_rolu,
  reference_type, reference_id, shift_id, ters_kayit_hedef_id, idempotency_key,
  aciklama, actor_user_id, business_date, created_at)
VALUES
 (@Id, @TenantId, @KasaHesapId, @Yon, @TutarKurus, @HareketTipi, @HareketRolu,
  @ReferenceType, @ReferenceId, @ShiftId, @TersKayitHedefId, @IdempotencyKey,
  @Aciklama, @ActorUserId, @BusinessDate, @Now)",
            new
            {
                Id = hareketId, scope.TenantId,
                KasaHesapId = kasaHesapId, Yon = yon,
                TutarKurus = tutarKurus,
                HareketTipi = hareketTipi, HareketRolu = hareketRolu,
                ReferenceType = referenceType, ReferenceId = referenceId,
                ShiftId = shiftId,
                TersKayitHedefId = tersKayitHedefId,
                IdempotencyKey = hareketId, // = id (UNIQUE) — caller-supplied görünür flow
                Aciklama = aciklama,
                ActorUserId = scope.UserId,
                BusinessDate = businessDate, Now = now,
            },
            transaction: tx, cancellationToken: ct));

        // OUTBOX — envelope CANONICAL alanları.
        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            id = hareketId,
            kasaHesapId, yon, tutarKurus, hareketTipi, hareketRolu,
            referenceType, referenceId, shiftId,
            businessDate,
            actorUserId = scope.UserId,
            terminalId = scope.TerminalId,
        });
        // The envelope id is derived from hareketId rather than newly generated, so each ledger
        // row maps to one envelope id.
        await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
            EventId: Ulid.Derive("KASAHAREKET", hareketId), TenantId: scope.TenantId,
            BranchId: scope.BranchId, TerminalId: scope.TerminalId,
            AggregateType: "KasaHesap", AggregateId: kasaHesapId, EventType: "KasaHareketCreated",
            SchemaVersion: 1, AggregateVersion: null, PayloadJson: payload,
            OccurredAt: now, CorrelationId: null, CausationId: null, false), ct);

        // The audit record is written in the same transaction, so a rolled-back movement leaves no
        // audit trace.
        await CariLedger.InsertAuditAsync(conn, tx, dialect, scope,
            "kasa.hareket.create", "KasaHareket", hareketId, null,
            new { kasaHesapId, yon, tutarKurus, hareketTipi, hareketRolu, referenceType, referenceId, aciklama },
            now, ct);

        // True only when the ledger row, outbox event and audit record have all been written in
        // this transaction.
        return true;
    }

    /// <summary>
    /// Otomatik kartlama — ödeme yöntemi + actor scope'undan hangi kasa_hesap'a
    /// yansımalı (spesifiklik önceliği: terminal > şube > tenant). <c>null</c> =
    /// eşleşme yok.
    /// </summary>
    public static async Task<string?> ResolveKasaHesapIdAsync(
        IDbConnection conn, IDbTransaction tx,
        string tenantId, string? terminalId, string? branchId,
        string odemeYontemi, CancellationToken ct)
    {
        // 1) terminal — en spesifik
        if (terminalId is not null)
        {
            // This exact terminal match is checked first, so a terminal-level mapping overrides
            // branch and tenant mappings for the same payment method.
            var byTerminal = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                @"SELECT kasa_hesap_id FROM kasa_odeme_yontemi_eslesme
 WHERE tenant_id=@TenantId AND odeme_yontemi=@OdemeYontemi AND terminal_id=@TerminalId",
                new { TenantId = tenantId, OdemeYontemi = odemeYontemi, TerminalId = terminalId },
                transaction: tx, cancellationToken: ct));
            // Falls through to the branch level only when this terminal has no mapping.
            if (byTerminal is not null) return byTerminal;
        }
        // 2) şube
        if (branchId is not null)
        {
            // The terminal_id IS NULL condition keeps another terminal's own mapping in the same
            // branch from being used as this branch's default.
            var byBranch = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                @"SELECT kasa_hesap_id FROM kasa_odeme_yontemi_eslesme
 WHERE tenant_id=@TenantId AND odeme_yontemi=@OdemeYontemi AND branch_id=@BranchId
   AND terminal_id IS NULL",
                new { TenantId = tenantId, OdemeYontemi = odemeYontemi, BranchId = branchId },
                transaction: tx, cancellationToken: ct));
            // Falls through to the tenant level only when no branch-wide mapping exists. Null from
            // all three levels means the payment method has no cash account.
            if (byBranch is not null) return byBranch;
        }
        // 3) tenant default
        return await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            @"SELECT kasa_hesap_id FROM kasa_odeme_yontemi_eslesme
 WHERE tenant_id=@TenantId AND odeme_yontemi=@OdemeYontemi
   AND terminal_id IS NULL AND branch_id IS NULL",
            new { TenantId = tenantId, OdemeYontemi = odemeYontemi },
            transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Verilen kasa_hesap_id'yi <c>shifts.kasa_hesap_id</c>'ye yaz (lazy bind);
    /// shift zaten bir kasa hesabına bağlıysa no-op.
    /// </summary>
    public static Task LazyBindShiftKasaHesapAsync(
        IDbConnection conn, IDbTransaction tx,
        string shiftId, string kasaHesapId, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE shifts SET kasa_hesap_id=@KasaHesapId WHERE id=@ShiftId AND kasa_hesap_id IS NULL",
            new { KasaHesapId = kasaHesapId, ShiftId = shiftId },
            transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Bakiyeyi hesapla (tek doğruluk kaynağı) — append-only ledger'den her seferinde.
    /// </summary>
    public static Task<long> GetBakiyeKurusAsync(IDbConnection conn, IDbTransaction tx,
        string kasaHesapId, CancellationToken ct)
        => conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT COALESCE(SUM(CASE WHEN yon='GIRIS' THEN tutar_kurus ELSE -tutar_kurus END), 0)
  FROM kasa_hareket WHERE kasa_hesap_id=@KasaHesapId",
            new { KasaHesapId = kasaHesapId }, transaction: tx, cancellationToken: ct));
}
