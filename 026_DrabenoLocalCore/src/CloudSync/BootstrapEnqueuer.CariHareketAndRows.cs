/*
 * Copies existing local records into the sync outbox during first-time setup, a chunk at a time.
 * The cari_hareket method reads up to chunkSize rows after an id cursor inside the caller's
 * transaction and writes one CariHareketCreated envelope per row. It returns the new cursor, so
 * repeated calls walk the whole table. The other nested types carry the columns Dapper maps for
 * other record kinds, and a per-table spec pairs a table with its aggregate type, event type and
 * payload builder.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Pos;
using Drabeno.Sync.Contracts.Wire;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// İlk-kurulum read-model bootstrap. Kayıtları yerel tablolardan okuyup
/// <see cref="OutboxWriter"/> ile outbox'a yazar.
/// </summary>
public sealed partial class BootstrapEnqueuer {
    /// <summary>
    /// Build gets the connection, transaction, two strings and a token, and returns the payload
    /// with its aggregate version, or null when there is nothing to send for that input.
    /// </summary>
    private sealed record MasterSectionSpec(string Table, string AggregateType, string EventType, Func<System.Data.IDbConnection, System.Data.IDbTransaction, string, string, CancellationToken, Task<(object Payload, long AggregateVersion)?>> Build);

    /// <summary>
    /// cari_hareket satırlarını id imlecine göre parça parça outbox'a yazar;
    /// okunan satır sayısını ve yeni imleci döner.
    /// </summary>
    private async Task<(int Count, string Cursor)> BootstrapCariHareketChunkAsync(IDbConnection conn, IDbTransaction tx, string cursor, int chunkSize, DateTimeOffset now, CancellationToken ct) {
        // Keyset paging: ORDER BY id with LIMIT makes the last row's id the next cursor, and id >
        // @Cursor skips rows already sent. tarih is read as dialect-formatted text so it can be
        // parsed below.
        var rows = (await conn.QueryAsync<CariHareketRow>(new CommandDefinition(
            @"SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId, terminal_id AS TerminalId, user_id AS UserId,
       cari_id AS CariId, yon AS Yon, tutar_kurus AS TutarKurus, kaynak AS Kaynak, kaynak_id AS KaynakId,
       ters_kayit_hedef_id AS TersKayitHedefId, " + _dialect.TimestampAsText("tarih") + @" AS Tarih
FROM cari_hareket WHERE id > @Cursor ORDER BY id LIMIT @Chunk",
            new { Cursor = cursor, Chunk = chunkSize }, tx, cancellationToken: ct))).ToList();

        foreach (var row in rows) {
            // The caller's now is passed as the default, so a row whose Tarih is missing or
            // unreadable is stamped with the bootstrap time instead.
            var occurredAt = ParseOrDefault(row.Tarih, now);
            // Bootstrap = true lets consumers tell these replayed movements apart from live ones.
            var payload = JsonSerializer.Serialize(new {
                Id = row.Id,
                CariId = row.CariId,
                Yon = row.Yon,
                TutarKurus = row.TutarKurus,
                Kaynak = row.Kaynak,
                KaynakId = row.KaynakId,
                TersKayitHedefId = row.TersKayitHedefId,
                Tarih = occurredAt,
                TerminalId = row.TerminalId,
                UserId = row.UserId,
                Bootstrap = true,
            }, Json);
            // The event is keyed to the customer aggregate by CariId, not to the movement itself.
            // Its envelope id is derived from the row id with a fixed prefix.
            await OutboxWriter.WriteAsync(conn, tx, _dialect, new OutboxEnvelope(
                Ulid.Derive("CARIHAREKET", row.Id),
                row.TenantId,
                row.BranchId,
                row.TerminalId,
                "Customer",
                row.CariId,
                "CariHareketCreated",
                1,
                null,
                payload,
                occurredAt,
                null,
                null,
                true), ct);
        }

        // For example, with rows a, b and c this returns (3, "c"). An empty chunk returns (0,
        // cursor) unchanged, which the caller can treat as the end of the table.
        return (rows.Count, rows.Count > 0 ? rows[rows.Count - 1].Id : cursor);
    }

    /// <summary>
    /// IsActive is a long because it maps an integer database column rather than a bool.
    /// </summary>
    private sealed class ExpenseIdRow {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string? BranchId { get; set; }
        public long IsActive { get; set; }
    }

    /// <summary>
    /// Amount is a long, matching the integer money columns used elsewhere. CreatedAt stays text,
    /// like Tarih above.
    /// </summary>
    private sealed class QuickRefundRow {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string TerminalId { get; set; } = "";
        public string? UserId { get; set; }
        public string DocumentId { get; set; } = "";
        public string? SaleId { get; set; }
        public long Amount { get; set; }
        public string Method { get; set; } = "";
        public string? CreatedAt { get; set; }
        public string? ShiftId { get; set; }
        public string? Note { get; set; }
    }

    private sealed class QuickRefundLineRow {
        public string SaleLineId { get; set; } = "";
        public string ProductId { get; set; } = "";
        public string? VariantId { get; set; }
        public long Quantity { get; set; }
        public long UnitPrice { get; set; }
        public long AmountMinor { get; set; }
    }

    /// <summary>
    /// OldPrice is nullable, while NewPrice is required.
    /// </summary>
    private sealed class PriceHistoryRow {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string ProductId { get; set; } = "";
        public string VariantId { get; set; } = "";
        public string? BranchId { get; set; }
        public long? OldPrice { get; set; }
        public long NewPrice { get; set; }
        public string PriceKind { get; set; } = "";
        public string? ChangedBy { get; set; }
        public string? CommandId { get; set; }
        public long? RowVersion { get; set; }
        public string? EffectiveAt { get; set; }
        public string Source { get; set; } = "";
        public long OverrideRemoved { get; set; }
    }
}
