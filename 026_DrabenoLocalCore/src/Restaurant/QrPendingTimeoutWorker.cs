/*
 * Automatically rejects QR order lines that stay pending longer than each branch's configured
 * timeout. ExecuteAsync waits for startup readiness, then loops. On each pass it runs SweepAsync
 * when no leadership service is registered or this node is the leader, logs any failure and sleeps
 * for the configured interval. SweepAsync reads the branches whose timeout is positive and loads
 * the pending, unvoided QR lines on their open checks. It keeps the lines older than the cutoff,
 * groups them by check and rejects each group in its own serializable transaction with retry,
 * summing the rejected line counts.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Bekleyen QR siparişi zaman aşımına uğrarsa otomatik reddeder. Her tarama (varsayılan 60 sn),
/// pending_timeout_minutes &gt; 0 olan her şube için kendi açık adisyonlarında eşikten daha eski
/// Pending+QR satırlarını bulup RejectCoreAsync'i çağırır.
///
/// Çok düğümlü kurulumda taramayı yalnızca lider düğüm yapar (<see cref="SharedWorkerLeadership"/>).
/// </summary>
public sealed class QrPendingTimeoutWorker(IDbConnectionFactory factory, SqlDialect dialect,
    TimeProvider clock, IConfiguration config, ILogger<QrPendingTimeoutWorker> log,
    SharedWorkerLeadership? leadership = null, StartupState? startup = null) : BackgroundService
{
    /// <summary>
    /// The setting defaults to 60 seconds and is floored at 5, so a configured value of 2 gives a
    /// 5-second interval.
    /// </summary>
    private readonly TimeSpan _interval = TimeSpan.FromSeconds(
        Math.Max(5, config.GetValue<int?>("QrMenu:TimeoutSweepSeconds") ?? 60));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A false result from the readiness wait ends the worker without any sweep.
        if (!await StartupReadiness.WaitAsync(startup, null, log, "QR zaman aşımı taraması", stoppingToken)) return;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A null leadership service means every node runs the sweep.
                if (leadership == null || await leadership.IsLeaderAsync(stoppingToken)) await SweepAsync(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                // Tek bir turdaki (bozuk veri vb.) hata taramayı öldürmesin; sonraki tur yeniden dener.
                log.LogWarning(ex, "QR zaman aşımı taraması başarısız; sonraki turda yeniden denenecek.");
            }

            // Cancellation during the wait ends the loop quietly instead of surfacing an
            // exception.
            try { await Task.Delay(_interval, stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Bir tarama turu: timeout açık her şubeyi tek tarayıp süresi aşanları reddeder.
    /// Test edilebilir olması için ayrı açık metot (zaman enjekte TimeProvider).</summary>
    public async Task<int> SweepAsync(CancellationToken ct)
    {
        // Read once per sweep, so every branch's cutoff and every rejection timestamp in this pass
        // share the same instant.
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();

        var rows = await conn.QueryAsync<(string Branch, long Minutes)>(new CommandDefinition(
            "SELECT branch_id, pending_timeout_minutes FROM restaurant_qr_settings WHERE pending_timeout_minutes > 0",
            cancellationToken: ct));
        var branches = rows.ToList();
        // Returns 0 without querying any lines when no branch has a positive timeout.
        if (branches.Count == 0) return 0;

        var total = 0;
        foreach (var (branchId, minutes) in branches)
        {
            // With a 15-minute timeout and now at 12:00, the cutoff is 11:45, and lines added
            // before it count as stale.
            var cutoff = now.AddMinutes(-minutes);
            // added_at comes back as dialect-formatted text so it can be parsed and compared in
            // C#.
            var lines = (await conn.QueryAsync<(string LineId, string CheckId, string TenantId, string OpenedBy,
                string? Terminal, string AddedAt)>(new CommandDefinition(
                "SELECT l.id AS line_id, c.id AS check_id, c.tenant_id, c.opened_by_user_id, c.terminal_id, "
                + dialect.TimestampAsText("l.added_at") + @" AS added_at
  FROM restaurant_check_lines l JOIN restaurant_checks c ON c.id = l.check_id
 WHERE c.branch_id=@BranchId AND c.lifecycle_status='Open' AND l.line_source='QR' AND l.kitchen_status='Pending' AND NOT l.is_voided",
                new { BranchId = branchId }, cancellationToken: ct))).ToList();

            // Lines whose added_at is null or unparseable are skipped, and only times strictly
            // before the cutoff qualify. Grouping by check lets each check's stale lines go
            // through one reject call.
            foreach (var group in lines
                .Where(l => l.AddedAt != null && DateTimeOffset.TryParse(l.AddedAt, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var added) && added < cutoff)
                .GroupBy(l => l.CheckId, StringComparer.Ordinal)
                .ToList())
            {
                var first = group.First();
                // The scope uses the check's tenant, opener and terminal, and a missing terminal
                // becomes an empty string.
                var scope = new AuthenticatedScope(first.TenantId, branchId, first.Terminal ?? string.Empty, string.Empty, first.OpenedBy);
                var stale = group.Select(l => l.LineId).ToList();

                // On a serialization conflict the whole lambda runs again. The catch rolls back
                // before rethrowing, so each attempt starts a fresh transaction.
                var result = await TransactionRetry.ExecuteWithSerializationRetryAsync(
                    async () =>
                    {
                        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
                        try
                        {
                            var outcome = await RestaurantQrOrderInboxEndpoints.RejectCoreAsync(conn, tx, dialect,
                                scope, first.CheckId, stale, "Zaman aşımı: sipariş süresinde onaylanmadı", now, ct);
                            tx.Commit();
                            return outcome;
                        }
                        catch { TransactionRetry.SafeRollback(tx); throw; }
                    }, ct);

                // Accumulates across all branches and checks. This is the value the sweep returns.
                total += result.Rejected;
                log.LogInformation("QR zaman aşımı: adisyon {CheckId} {Count} satır otomatik reddedildi (eşik {Minutes} dk){Cancelled}.",
                    first.CheckId, result.Rejected, minutes, result.Cancelled ? ", adisyon iptal" : "");
            }
        }
        return total;
    }
}
