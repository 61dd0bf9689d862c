using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Courier;

/// <summary>
/// Courier "wallet" helpers: the door-collection sums the "门店代收"
/// header aggregates from CARD_COLLECTED dispatch events. Product-agnostic: works for RetailPackage and future WarehouseTransfer.
/// </summary>
public static class CourierDoorCollection
{
    public const string CourierAppVia = "courier-app";

    /// <summary>
    /// Sum of the "amount" (collection fen) recorded in CARD_COLLECTED event metadata.
    /// Events declared by the courier app itself (via == "courier-app") are not counted; blank, malformed
    /// or non-object payloads are skipped. Only rows whose metadata_json has an integer amount count.
    /// </summary>
    public static async Task<long> SumCardAsync(IDbConnection conn, string dispatchId, CancellationToken ct)
    {
        var metas = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT metadata_json FROM courier_dispatch_events WHERE dispatch_id=@Id AND event_type='CARD_COLLECTED'",
            new { Id = dispatchId }, cancellationToken: ct));
        return SumCardPayloads(metas, includeCourierDeclared: false);
    }

    internal static long SumCardPayloads(IEnumerable<string> payloads, bool includeCourierDeclared)
    {
        long sum = 0;
        foreach (var meta in payloads)
        {
            // Checked before parsing because JsonDocument.Parse throws on blank input.
            if (string.IsNullOrWhiteSpace(meta)) continue;
            try
            {
                using var doc = JsonDocument.Parse(meta);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) continue;
                // Only a string "via" equal to CourierAppVia (case-sensitive) drops the row; a
                // missing or non-string "via" is still counted.
                if (!includeCourierDeclared && doc.RootElement.TryGetProperty("via", out var via) && via.ValueKind == JsonValueKind.String && via.GetString() == CourierAppVia) continue;
                // Non-number amounts are skipped and TryGetInt64 rejects fractions and values beyond long range, so
                // an amount of 12.5 or "1200" adds nothing.
                if (doc.RootElement.TryGetProperty("amount", out var a) && a.ValueKind == JsonValueKind.Number && a.TryGetInt64(out var amt))
                    sum += amt;
            }
            catch (JsonException) { /* malformed payload row --> skip, not a hard aggregate failure */ }
        }
        return sum;
    }

    /// <summary>
    /// The "门店代收" cash and card totals, both sourced from the latest Delivered courier dispatch of a
    /// package. Null when no Delivered dispatch exists yet.
    /// </summary>
    public static async Task<(long cash, long card)?> ForRetailPackageAsync(
        IDbConnection conn, SqlDialect dialect, string tenantId, string packageOrderId, CancellationToken ct)
    {
        // Only the most recent Delivered dispatch is summed; earlier Delivered dispatches of the
        // same package are ignored.
        var dispatchId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            $@"SELECT id FROM courier_dispatches
 WHERE tenant_id=@TenantId AND source_type=@SourceType AND source_id=@SourceId AND delivery_status=@Delivered
 ORDER BY dispatched_at DESC LIMIT 1",
            new { TenantId = tenantId, SourceType = "RetailPackage", SourceId = packageOrderId, Delivered = "Delivered" },
            cancellationToken: ct));
        // Null means no Delivered dispatch, unlike (0, 0), which means nothing was collected.
        if (dispatchId == null) return null;
        // Cash is the sum of the CASH_COLLECTED debit entries in the ledger for this dispatch.
        var cash = await CourierLedger.SumForDispatchAsync(conn, null, dialect, dispatchId, "CASH_COLLECTED", "DEBIT", ct);
        var card = await SumCardAsync(conn, dispatchId, ct);
        return (cash, card);
    }
}
