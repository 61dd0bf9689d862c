/*
 * Retries an async unit of work on transient PostgreSQL or SQLite conflicts with capped, jittered
 * backoff, and classifies provider exceptions by walking their InnerException chain. Error codes
 * are read by reflection from properties named SqlState, SqliteErrorCode and
 * SqliteExtendedErrorCode.
 */
using System.Data;
using Npgsql;

namespace Drabeno.LocalCore.Data;

public static class TransactionRetry
{
    public const int DefaultMaxAttempts = 20;

    public static async Task<T> ExecuteWithSerializationRetryAsync<T>(
        Func<Task<T>> action,
        CancellationToken ct,
        Action<Exception, int, double>? onRetry = null,
        int maxAttempts = DefaultMaxAttempts)
    {
        // The action runs at most maxAttempts times. The failure on the last attempt, or any
        // non-transient failure, propagates unchanged.
        var attempt = 1;
        while (true)
        {
            try
            {
                return await action();
            }
            catch (Exception ex) when (attempt < maxAttempts && IsTransientSerializationFailure(ex))
            {
                // The backoff doubles from 5 ms up to a 100 ms cap, then keeps half plus a random
                // part: attempt 1 waits 2 to 4 ms, attempt 3 waits 10 to 20 ms, and attempt 6 and
                // later wait 50 to 100 ms.
                var delayMs = Math.Min(5 * (1 << Math.Min(attempt - 1, 6)), 100);
                var jittered = delayMs / 2 + Random.Shared.Next(0, delayMs / 2 + 1);
                onRetry?.Invoke(ex, attempt, jittered);
                await Task.Delay(jittered, ct);
            }
            attempt++;
        }
    }

    public static void SafeRollback(IDbTransaction tx)
    {
        try { tx.Rollback(); }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Fits the onRetry shape once the telemetry is captured in a lambda, and does nothing without
    /// telemetry.
    /// </summary>
    public static void RecordRetryTelemetry(PgQueryTelemetry? telemetry, Exception ex, int attempt, double delayMs)
    {
        if (telemetry is null) return;
        var (sqlState, sqliteErrorCode) = FailureCodes(ex);
        telemetry.RecordSerializationRetry(attempt, sqlState, sqliteErrorCode, delayMs);
    }

    public static (string? SqlState, int? SqliteErrorCode) FailureCodes(Exception ex)
    {
        string? sqlState = null;
        int? sqliteCode = null;
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            // The outermost exception carrying each property wins.
            sqlState ??= e.GetType().GetProperty("SqlState")?.GetValue(e) as string;
            sqliteCode ??= e.GetType().GetProperty("SqliteErrorCode")?.GetValue(e) is int c ? c : null;
        }
        return (sqlState, sqliteCode);
    }

    public static bool IsTransientSerializationFailure(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            var sqlState = e.GetType().GetProperty("SqlState")?.GetValue(e) as string;
            // SQLSTATE 40001 is serialization_failure and 40P01 is deadlock_detected; SQLite codes
            // 5 and 6 are BUSY and LOCKED.
            if (sqlState is "40001" or "40P01")
                return true;

            var sqliteCode = e.GetType().GetProperty("SqliteErrorCode")?.GetValue(e);
            if (sqliteCode is int code && (code == 5 || code == 6))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Matches PostgreSQL unique_violation or SQLite's primary constraint code 19, which also
    /// covers other constraint kinds such as NOT NULL.
    /// </summary>
    public static bool IsUniqueViolation(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            var sqlState = e.GetType().GetProperty("SqlState")?.GetValue(e) as string;
            if (sqlState is "23505")
                return true;

            var sqliteCode = e.GetType().GetProperty("SqliteErrorCode")?.GetValue(e);
            if (sqliteCode is int code && code == 19)
                return true;
        }
        return false;
    }

    /// <summary>
    /// On SQLite this is narrower: it reads the extended code and accepts only the unique (2067)
    /// and primary key (1555) variants.
    /// </summary>
    public static bool IsUniqueKeyViolation(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            var sqlState = e.GetType().GetProperty("SqlState")?.GetValue(e) as string;
            if (sqlState is "23505")
                return true;

            var sqliteCode = e.GetType().GetProperty("SqliteExtendedErrorCode")?.GetValue(e);
            if (sqliteCode is int code && (code == 2067 || code == 1555))
                return true;
        }
        return false;
    }
}
