/*
 * Pages through cash movements, modifier groups or options, online marketplace orders and patron
 * users by id, and queues one cloud sync event per row in the caller's transaction. Each method
 * reads up to chunkSize rows whose id sorts after the cursor, in id order. It returns the row
 * count and the last id read, or the incoming cursor when the page is empty. A zero count
 * therefore ends the paging, and the returned cursor is passed into the next call.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Online;
using Drabeno.LocalCore.Patron;
using Drabeno.LocalCore.Restaurant;

namespace Drabeno.LocalCore.CloudSync;

public sealed partial class BootstrapEnqueuer
{
    // KasaHareket backfill: her satır, kendi `created_at`'ı olay zamanı olarak "KasaHareketCreated" envelope'uyla kuyruklanır.
    private async Task<(int, string)> QueryPageKasaHareket(IDbConnection conn, IDbTransaction? tx, string cursor, int chunkSize, DateTimeOffset now, CancellationToken ct)
    {
        // The LEFT JOIN turns a movement with no matching kasa_hesap row into an empty BranchId.
        // Dates come back as dialect-formatted text and are parsed per row.
        var rows = (await conn.QueryAsync<KasaHareketRow>(new CommandDefinition(
            $"SELECT k.id AS Id, k.tenant_id AS TenantId, COALESCE(h.branch_id, '') AS BranchId, k.kasa_hesap_id AS KasaHesapId,\r\n" +
            $"       k.yon AS Yon, k.tutar_kurus AS TutarKurus, k.hareket_tipi AS HareketTipi, k.hareket_rolu AS HareketRolu,\r\n" +
            $"       k.reference_type AS ReferenceType, k.reference_id AS ReferenceId, k.shift_id AS ShiftId,\r\n" +
            $"       {_dialect.TimestampAsText("k.business_date")} AS BusinessDate, k.actor_user_id AS ActorUserId,\r\n" +
            $"       {_dialect.TimestampAsText("k.created_at")} AS CreatedAt\r\n" +
            "FROM kasa_hareket k LEFT JOIN kasa_hesap h ON h.id = k.kasa_hesap_id\r\n" +
            "WHERE k.id > @Cursor ORDER BY k.id LIMIT @Chunk", new { Cursor = cursor, Chunk = chunkSize }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct)));
        var list = rows.ToList();
        foreach (var r in list)
        {
            // The created_at text is parsed, and now is passed as the default for the event time.
            var occurredAt = ParseOrDefault(r.CreatedAt, now);
            var payload = JsonSerializer.Serialize(new
            {
                id = r.Id,
                kasaHesapId = r.KasaHesapId,
                yon = r.Yon,
                tutarKurus = r.TutarKurus,
                hareketTipi = r.HareketTipi,
                hareketRolu = r.HareketRolu,
                referenceType = r.ReferenceType,
                referenceId = r.ReferenceId,
                shiftId = r.ShiftId,
                businessDate = r.BusinessDate,
                actorUserId = r.ActorUserId,
                isDelete = false
            }, Json);
            // The event id is built from a fixed prefix and the row id, not from now, and
            // IgnoreDuplicate is set for the case where the same movement is queued again.
            await OutboxWriter.WriteAsync(conn, tx, _dialect, new OutboxEnvelope(
                EventId: Ulid.Derive("KASAHAREKET", r.Id),
                TenantId: r.TenantId, BranchId: r.BranchId,
                TerminalId: null, AggregateType: "KasaHesap", AggregateId: r.KasaHesapId,
                EventType: "KasaHareketCreated",
                SchemaVersion: 1, AggregateVersion: null, PayloadJson: payload,
                OccurredAt: occurredAt, CorrelationId: null, CausationId: null, IgnoreDuplicate: true), ct);
        }
        // With a full page of 3 rows with ids a, b and c, this returns (3, "c"), and the next
        // query starts after c.
        return (list.Count, list.Count == 0 ? cursor : list[^1].Id);
    }

    // Modifier satırları branch taşımaz; scope, kiracının varsayılan şubesiyle kurulur.
    private async Task<(int, string)> QueryPageModifier(IDbConnection conn, IDbTransaction? tx, string table, bool isGroup, string cursor, int chunkSize, DateTimeOffset now, CancellationToken ct)
    {
        // The table name comes from the caller and is placed straight into the SQL text. BranchId
        // is selected as NULL because these tables have no branch column.
        var rows = await conn.QueryAsync<IdRow>(new CommandDefinition(
            $"SELECT id AS Id, tenant_id AS TenantId, NULL AS BranchId FROM {table} WHERE id > @Cursor ORDER BY id LIMIT @Chunk", new { Cursor = cursor, Chunk = chunkSize }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        var list = rows.ToList();
        // The cache lives for one page only, so the next page looks up its tenants again.
        var branchByTenant = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var r in list)
        {
            // The default branch is looked up on the first row of each tenant and reused for the
            // following rows of that tenant.
            var defaultBranchId = await DefaultBranchIdAsync(conn, tx, r.TenantId, branchByTenant, ct);
            // Only the tenant and its default branch are filled in, and the three remaining scope
            // values are empty strings.
            var scope = new AuthenticatedScope(r.TenantId, defaultBranchId, string.Empty, string.Empty, string.Empty);
            // The same page loop serves both tables, and isGroup picks which event is emitted for
            // each row.
            if (isGroup)
                await ModifierCommandCore.EmitGroupEventAsync(conn, tx, _dialect, scope, r.Id, now, ct);
            else
                await ModifierCommandCore.EmitOptionEventAsync(conn, tx, _dialect, scope, r.Id, now, ct);
        }
        return (list.Count, list.Count == 0 ? cursor : list[^1].Id);
    }

    private async Task<(int, string)> QueryPageOnline(IDbConnection conn, IDbTransaction? tx, string cursor, int chunkSize, DateTimeOffset now, CancellationToken ct)
    {
        // Yalnız son 90 günün siparişleri yeniden yayınlanır: alt sınır, ULID zaman önekinden türetilen cursor'dur.
        var replayFrameCursor = string.Concat(Ulid.NewUlid(now.AddDays(-90)).Substring(0, 10), "0000000000000000");
        // An empty or older cursor is raised to the 90-day floor, and a later cursor is kept as
        // is. On an empty page the caller's original cursor is returned, not this one.
        var effectiveCursor = string.CompareOrdinal(cursor, replayFrameCursor) > 0 ? cursor : replayFrameCursor;
        var rows = await conn.QueryAsync<IdRow>(new CommandDefinition(
            "SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId FROM online_marketplace_orders WHERE id > @Cursor ORDER BY id LIMIT @Chunk",
            new { Cursor = effectiveCursor, Chunk = chunkSize }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        var list = rows.ToList();
        foreach (var r in list)
            await OnlineOrderEvents.EmitForOrderAsync(conn, tx, _dialect, r.TenantId, null, r.Id, now, ct);
        return (list.Count, list.Count == 0 ? cursor : list[^1].Id);
    }

    private async Task<(int, string)> QueryPagePatron(IDbConnection conn, IDbTransaction? tx, string cursor, int chunkSize, CancellationToken ct)
    {
        // Only the id column is read, so each row maps straight to a string.
        var rows = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT id FROM patron_users WHERE id > @Cursor ORDER BY id LIMIT @Chunk", new { Cursor = cursor, Chunk = chunkSize }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        var list = rows.ToList();
        // Each patron user is emitted one at a time in id order within the same transaction.
        foreach (var id in list) await PatronUserEvents.EmitAsync(conn, tx, _dialect, id, null, ct, false);
        return (list.Count, list.Count == 0 ? cursor : list[^1]);
    }
}
