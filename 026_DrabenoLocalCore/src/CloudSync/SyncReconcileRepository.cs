/*
 * Reads the outbox_events and branches tables to answer reconcile requests. MaxSeqAsync gives the
 * top seq, and ComputeAsync walks a seq range in order, folding non-dead event ids into a
 * RollingHash while counting pending and dead rows. The default branch is the earliest-created row
 * of branches. Each method opens and disposes its own connection.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Drabeno.LocalCore.Data;
using Microsoft.Data.Sqlite;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Uzlaştırma okurları — outbox üzerinde anlık, salt okunur sayım ve sağlama toplamı hesabı.
/// </summary>
public sealed class SyncReconcileRepository
{
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;

    public SyncReconcileRepository(IDbConnectionFactory factory, SqlDialect dialect)
    {
        _factory = factory;
        _dialect = dialect;
    }

    /// <summary>Outbox'taki en yüksek local seq (boşken 0) — to_seq tavanı için.</summary>
    public async Task<long> MaxSeqAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var value = await conn.ExecuteScalarAsync<long?>(
            new CommandDefinition("SELECT MAX(seq) FROM outbox_events", cancellationToken: ct));
        // MAX over an empty table is NULL, which is read as null and returned as 0.
        return value ?? 0;
    }

    public async Task<ReconcileResult> ComputeAsync(long fromSeq, long toSeq, CancellationToken ct)
    {
        var branchId = await ResolveDefaultBranchAsync(ct);
        // The default branch is resolved before the range check, so even inverted ranges report a
        // branch.
        if (fromSeq > toSeq)
        {
            // Boş/ters aralık: hash tohumu ve sıfır sayımlar.
            return new ReconcileResult(branchId, fromSeq, toSeq, Count: 0, RollingHash.Seed, 0, 0);
        }

        using var conn = _factory.Create();
        conn.Open();

        var hash = RollingHash.Seed;
        var count = 0L;
        var pending = 0L;
        var dead = 0L;
        string? firstBranch = null;
        var uniformBranch = true;

        await using var reader = await ((DbConnection)conn).ExecuteReaderAsync(new CommandDefinition(@"SELECT id, branch_id, status
  FROM outbox_events
 WHERE seq >= @From AND seq <= @To
 ORDER BY seq", new { From = fromSeq, To = toSeq }, cancellationToken: ct));
        while (await reader.ReadAsync(ct))
        {
            var id = reader.GetString(0);
            var rowBranch = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            var status = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
            // Dead rows are skipped before branch tracking, so they affect neither the hash and
            // count nor the branch decision.
            if (string.Equals(status, "Dead", StringComparison.Ordinal))
            {
                // Dead-letter olaylar hash zincirine ve sayıma girmez; ayrı sayılır.
                dead++;
                continue;
            }
            // Any status other than Sent counts as pending, including a null status read as an
            // empty string.
            if (!string.Equals(status, "Sent", StringComparison.Ordinal))
            {
                pending++;
            }
            // Tracks whether every non-dead row shares the first row's branch; one differing row
            // sets uniformBranch to false for the rest of the loop.
            if (firstBranch is null)
            {
                firstBranch = rowBranch;
            }
            else if (uniformBranch && !string.Equals(firstBranch, rowBranch, StringComparison.Ordinal))
            {
                uniformBranch = false;
            }
            // Ids fold in seq order, so rows x then y give Next(Next("", x), y).
            hash = RollingHash.Next(hash, id);
            count++;
        }

        // Aralık tek şubeliyse o şube döner; karma şubelerde varsayılan şubeye düşülür.
        var branch = uniformBranch && !string.IsNullOrEmpty(firstBranch) ? firstBranch : branchId;

        // For example, rows on branches A, A give A, while rows on A, B, an empty first branch, or
        // no rows at all give the default branch.
        return new ReconcileResult(branch, fromSeq, toSeq, count, hash, pending, dead);
    }

    /// <summary>Varsayılan şube kimliğini çözer.</summary>
    public Task<string> ResolveBranchAsync(CancellationToken ct) => ResolveDefaultBranchAsync(ct);

    private async Task<string> ResolveDefaultBranchAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Stabil seçim: created_at + id
        var id = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM branches ORDER BY created_at, id LIMIT 1", cancellationToken: ct));
        // With no branches, the default branch is an empty string.
        return id ?? string.Empty;
    }

    internal SqlDialect Dialect => _dialect;
}
