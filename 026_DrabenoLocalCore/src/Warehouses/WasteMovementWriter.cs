using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using System.Data;

namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// Sokme/fire icin depo hareketi YAZICISI, yineleme-bilincli cekirdek.
/// <para>
/// Is sadece: <c>source_event_id</c> ile mukerrer kontrolu, <c>stock_movements</c> INSERT,
/// outbox emit (<see cref="StockMovementEvents"/>) ve <c>stock_movements</c> -&gt;
/// <c>stock_snapshots</c> upsert.
/// </para>
/// <para>
/// Bu yazici yalnizca TEK satiri YAZAR — maliyet HESAPLAMAZ, totali TOPLAMAZ (cagiran verir);
/// negatif-stok hard-stop CAGIRANIN sorumlulugu. Bu yazici sadece INSERT + emit + upsert
/// yapar.
/// </para>
/// </summary>
internal static class WasteMovementWriter
{
    /// <param name="SignedQuantity">Isaretli (negatif) urun-birimi delta; <c>stock_movements.quantity</c>
    /// ve <c>stock_snapshots</c> deltasina BIREBIR yazilir.</param>
    /// <param name="UnitCostMinor">Birim maliyet (minor birim); bu yazici yalnizca YAZAR, hesaplamaz.</param>
    /// <param name="TotalCostMinor">Satir toplam maliyeti (minor birim); yalnizca yazilir.</param>
    public sealed record Input(
        string WarehouseId,
        string SourceEventId,
        string ProductId,
        string VariantId,
        string? ProductName,
        long SignedQuantity,
        string Unit,
        long UnitCostMinor,
        long TotalCostMinor,
        string? DocumentId,
        string? DocumentType,
        string? ReasonCode,
        string? Note);

    /// <param name="conn">Acik baglanti (cagiran acar; hareket + outbox + upsert TEK transaction'da)</param>
    /// <param name="tx">Ust-seviye transaction (caller yonetir)</param>
    /// <param name="dialect">SQL dialekti (snapshot upsert icin)</param>
    /// <param name="scope">Auth scope (tenant/branch)</param>
    /// <param name="m">Sokme satiri (<see cref="Input"/>)</param>
    /// <param name="nowOffset">Su anki ofset (snapshot <c>updated_at</c> icin)</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Yeni hareket ID'si, snapshot <c>quantity</c> sonrası; mukerrer ise null</returns>
    public static async Task<(string movementId, long quantityAfter)?> WriteAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, Input m, DateTimeOffset nowOffset, CancellationToken ct)
    {
        // Duplicate-guard: bu SourceEventId icin zaten bir hareket varsa (ayni re-fire =
        // mukerrer-islem, ya bir retry ya da upstream'in tekrar denemesi), bu cagri NO-OP
        // doner — outbox emit + stok upsert YOK.
        if (await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT id FROM stock_movements WHERE source_event_id=@Sid",
                new { Sid = m.SourceEventId }, tx, cancellationToken: ct)) is not null)
            return null;

        // This single UTC instant is stored as occurred_at, created_at and the snapshot's
        // updated_at. The outbox still receives the original nowOffset.
        var now = nowOffset.ToUniversalTime();
        // One ULID ties the movement row, its outbox event and the snapshot's last movement id
        // together. Using a different id in any of the three would break that link.
        var movementId = Ulid.NewUlid();

        // 1. stock_movements INSERT — miktar isaretli (negatif) yazilir.
        await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO stock_movements
 (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, product_name, movement_type, quantity, unit,
  unit_cost, total_cost, document_id, document_type, user_id, terminal_id, source_event_id, reason_code, note,
  occurred_at, created_at)
VALUES
 (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, @ProductName, 'WASTE', @Quantity, @Unit,
  @UnitCost, @TotalCost, @DocumentId, @DocumentType, @UserId, @TerminalId, @Sid, @Reason, @Note,
  @Now, @Now)", new
        {
            Id = movementId, scope.TenantId, scope.BranchId, m.WarehouseId, m.ProductId, m.VariantId,
            m.ProductName, Quantity = m.SignedQuantity, m.Unit,
            UnitCost = m.UnitCostMinor, TotalCost = m.TotalCostMinor,
            m.DocumentId, m.DocumentType, UserId = scope.UserId, scope.TerminalId, Sid = m.SourceEventId,
            Reason = m.ReasonCode, m.Note, Now = now
        }, tx, cancellationToken: ct));

        // 2. Outbox emit (ayni transaction'da).
        await StockMovementEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId,
            scope.TerminalId, new StockMovementEvents.Movement(
                movementId, m.WarehouseId, m.ProductId, m.VariantId, m.ProductName,
                "WASTE", m.SignedQuantity, m.Unit,
                m.UnitCostMinor, m.TotalCostMinor,
                m.DocumentId, m.DocumentType, SourceEventId: m.SourceEventId,
                ReasonCode: m.ReasonCode, Note: m.Note, UserId: scope.UserId),
            nowOffset, ct);

        // 3. Snapshot upsert — isaretli delta ile.
        await conn.ExecuteAsync(new CommandDefinition(dialect.UpsertStockSnapshot,
            new
            {
                TenantId = scope.TenantId, BranchId = scope.BranchId,
                WarehouseId = m.WarehouseId, ProductId = m.ProductId, VariantId = m.VariantId,
                Delta = m.SignedQuantity, MovementId = movementId, Now = now
            }, tx, cancellationToken: ct));

        // Read back inside the same transaction, after the upsert, so the value already includes
        // this delta: a snapshot at 12 with SignedQuantity -3 returns 9. The upsert has just
        // created or updated this row, so the read finds it; if it found none, Dapper would return
        // 0 for a long.
        var quantityAfter = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $@"SELECT quantity FROM stock_snapshots
 WHERE tenant_id={dialect.UlidParam("@TenantId")} AND branch_id={dialect.UlidParam("@BranchId")}
   AND warehouse_id={dialect.UlidParam("@WarehouseId")} AND product_id={dialect.UlidParam("@ProductId")}
   AND variant_id=@VariantId",
            new
            {
                TenantId = scope.TenantId, BranchId = scope.BranchId,
                WarehouseId = m.WarehouseId, ProductId = m.ProductId,
                VariantId = m.VariantId
            }, tx, cancellationToken: ct));

        // A non-null result means a new movement was written. A repeated SourceEventId returns
        // null before any insert, emit or upsert.
        return (movementId, quantityAfter);
    }
}

/// <summary>
/// Flat row shape with settable properties, so Dapper can fill it by column name. Non-nullable
/// strings default to empty rather than null.
/// </summary>
internal sealed class CostMovementRow
{
    public string ProductId { get; set; } = string.Empty;
    /// <summary>
    /// May be null here, unlike Input.VariantId.
    /// </summary>
    public string? VariantId { get; set; }
    public string MovementType { get; set; } = string.Empty;
    /// <summary>
    /// Signed value as stored in stock_movements.quantity, so write-off rows are negative.
    /// </summary>
    public long Quantity { get; set; }
    /// <summary>
    /// Minor-unit cost, the same unit WriteAsync stores in unit_cost.
    /// </summary>
    public long UnitCost { get; set; }
}
