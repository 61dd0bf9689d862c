/*
 * Wraps an Npgsql connection, its commands and their readers in ADO.NET base types so that integer
 * columns come back widened and query activity is measured. The connection hands out commands
 * bound to itself. Each command forwards work to the inner Npgsql command, times it and reports
 * text, elapsed milliseconds, row count and an error flag to the optional PgQueryTelemetry.
 * Readers widen 16- and 32-bit integer values to long and report their row count when first closed
 * or disposed. Connection opens and closes are counted in pairs through the telemetry's open
 * statistics.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using Npgsql;

namespace Drabeno.LocalCore.Data;

/// <summary>
/// The _counted flag is true only between a recorded open and its matching close. So a Close
/// followed by Dispose records a single close, and an open made while open statistics were disabled
/// records no close.
/// </summary>
internal sealed class PostgresListExpansionConnection : DbConnection
{
    private readonly NpgsqlConnection _inner;
    private readonly PgQueryTelemetry? _telemetry;
    private bool _counted;

    public PostgresListExpansionConnection(NpgsqlConnection inner, PgQueryTelemetry? telemetry = null)
    {
        _inner = inner;
        _telemetry = telemetry;
    }

    /// <summary>
    /// Lets the command unwrap this wrapper when its Connection is reassigned.
    /// </summary>
    internal NpgsqlConnection Inner => _inner;

    public override string ConnectionString
    {
        get => _inner.ConnectionString;
        set => _inner.ConnectionString = value;
    }

    public override string Database => _inner.Database;
    public override string DataSource => _inner.DataSource;
    public override string ServerVersion => _inner.ServerVersion;
    public override ConnectionState State => _inner.State;

    public override void ChangeDatabase(string databaseName) => _inner.ChangeDatabase(databaseName);

    public override void Open()
    {
        // Timing runs only when telemetry is present and its open statistics are enabled;
        // otherwise the open passes straight through and _counted stays false.
        var opens = _telemetry?.Opens;
        if (opens is null || !opens.Enabled)
        {
            _inner.Open();
            return;
        }
        var sw = Stopwatch.GetTimestamp();
        try
        {
            _inner.Open();
        }
        catch (Exception ex)
        {
            // A failed open is recorded with its elapsed time and the exception, then rethrown
            // unchanged, and _counted is not set.
            opens.RecordOpenFailed(Stopwatch.GetElapsedTime(sw).TotalMilliseconds, ex, async: false);
            throw;
        }
        MarkOpened(opens, Stopwatch.GetElapsedTime(sw).TotalMilliseconds, async: false);
    }

    public override async Task OpenAsync(CancellationToken cancellationToken)
    {
        var opens = _telemetry?.Opens;
        if (opens is null || !opens.Enabled)
        {
            await _inner.OpenAsync(cancellationToken).ConfigureAwait(false);
            return;
        }
        var sw = Stopwatch.GetTimestamp();
        try
        {
            await _inner.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            opens.RecordOpenFailed(Stopwatch.GetElapsedTime(sw).TotalMilliseconds, ex, async: true);
            throw;
        }
        MarkOpened(opens, Stopwatch.GetElapsedTime(sw).TotalMilliseconds, async: true);
    }

    /// <summary>
    /// Records the open once, with the server process id Npgsql reports for the connection; a
    /// repeated open without a close in between is not counted again.
    /// </summary>
    private void MarkOpened(PgConnectionOpenStats opens, double elapsedMs, bool async)
    {
        if (_counted) return;
        _counted = true;
        opens.RecordOpened(elapsedMs, _inner.ProcessID, async);
    }

    /// <summary>
    /// Clears _counted before recording, so only the first of several close or dispose calls
    /// reports a close.
    /// </summary>
    private void MarkClosed()
    {
        if (!_counted) return;
        _counted = false;
        _telemetry?.Opens.RecordClosed();
    }

    public override void Close()
    {
        _inner.Close();
        MarkClosed();
    }

    public override async Task CloseAsync()
    {
        await _inner.CloseAsync().ConfigureAwait(false);
        MarkClosed();
    }

    /// <summary>
    /// Returns the inner Npgsql transaction itself, which the command's Transaction setter can cast
    /// back to NpgsqlTransaction.
    /// </summary>
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
        _inner.BeginTransaction(isolationLevel);

    /// <summary>
    /// Passes this wrapper as the command's connection, so Connection on the command reports the
    /// wrapper and not the inner Npgsql connection.
    /// </summary>
    protected override DbCommand CreateDbCommand() =>
        new PostgresListExpansionCommand(_inner.CreateCommand(), this, _telemetry);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposal counts as a close when an open was recorded and not yet closed.
            _inner.Dispose();
            MarkClosed();
        }
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await _inner.DisposeAsync().ConfigureAwait(false);
        MarkClosed();
    }
}

/// <summary>
/// Command wrapper: settings pass through to the inner NpgsqlCommand, while each execute path is
/// timed and reported to telemetry when one was supplied.
/// </summary>
internal sealed class PostgresListExpansionCommand : DbCommand
{
    private readonly NpgsqlCommand _inner;
    private readonly PgQueryTelemetry? _telemetry;
    /// <summary>
    /// Holds the connection as the caller sees it, wrapper or raw, which may differ in type from
    /// the raw Npgsql connection set on the inner command.
    /// </summary>
    private DbConnection? _connection;

    public PostgresListExpansionCommand(NpgsqlCommand inner, DbConnection connection, PgQueryTelemetry? telemetry = null)
    {
        _inner = inner;
        _connection = connection;
        _telemetry = telemetry;
    }

    public override string CommandText
    {
        get => _inner.CommandText;
        set => _inner.CommandText = value;
    }

    public override int CommandTimeout
    {
        get => _inner.CommandTimeout;
        set => _inner.CommandTimeout = value;
    }

    public override CommandType CommandType
    {
        get => _inner.CommandType;
        set => _inner.CommandType = value;
    }

    public override bool DesignTimeVisible
    {
        get => _inner.DesignTimeVisible;
        set => _inner.DesignTimeVisible = value;
    }

    public override UpdateRowSource UpdatedRowSource
    {
        get => _inner.UpdatedRowSource;
        set => _inner.UpdatedRowSource = value;
    }

    protected override DbConnection? DbConnection
    {
        get => _connection;
        set
        {
            _connection = value;
            // Unwraps a wrapper to its inner Npgsql connection. Any other connection type throws
            // InvalidOperationException, and null detaches the inner command.
            _inner.Connection = value switch
            {
                PostgresListExpansionConnection wrapped => wrapped.Inner,
                NpgsqlConnection raw => raw,
                null => null,
                _ => throw new InvalidOperationException($"Beklenmeyen bağlantı tipi: {value.GetType()}")
            };
        }
    }

    protected override DbParameterCollection DbParameterCollection => _inner.Parameters;

    protected override DbTransaction? DbTransaction
    {
        get => _inner.Transaction;
        // The cast accepts null or an NpgsqlTransaction, such as the one BeginDbTransaction
        // returns; any other transaction type throws InvalidCastException.
        set => _inner.Transaction = (NpgsqlTransaction?)value;
    }

    public override void Cancel() => _inner.Cancel();
    public override void Prepare() => _inner.Prepare();

    protected override DbParameter CreateDbParameter() => _inner.CreateParameter();

    public override int ExecuteNonQuery()
    {
        // Without telemetry the call goes straight to the driver. With it, the elapsed time and
        // affected-row count are recorded on success, and on failure zero rows with the error flag
        // are recorded before rethrowing.
        if (_telemetry is null) return _inner.ExecuteNonQuery();
        var sw = Stopwatch.GetTimestamp();
        try
        {
            var rows = _inner.ExecuteNonQuery();
            _telemetry.Record(_inner.CommandText, Stopwatch.GetElapsedTime(sw).TotalMilliseconds, rows, false);
            return rows;
        }
        catch
        {
            _telemetry.Record(_inner.CommandText, Stopwatch.GetElapsedTime(sw).TotalMilliseconds, 0, true);
            throw;
        }
    }

    public override object? ExecuteScalar()
    {
        // A scalar counts as one row when it is a real value and zero when null or DBNull; for
        // example, a COUNT query returning 0 still records one row.
        if (_telemetry is null) return _inner.ExecuteScalar();
        var sw = Stopwatch.GetTimestamp();
        try
        {
            var result = _inner.ExecuteScalar();
            _telemetry.Record(_inner.CommandText, Stopwatch.GetElapsedTime(sw).TotalMilliseconds,
                result is null or DBNull ? 0 : 1, false);
            return result;
        }
        catch
        {
            _telemetry.Record(_inner.CommandText, Stopwatch.GetElapsedTime(sw).TotalMilliseconds, 0, true);
            throw;
        }
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
        // The reader is wrapped on this path too, so widening applies with or without telemetry.
        if (_telemetry is null) return new PostgresWideningDataReader(_inner.ExecuteReader(behavior));
        var sw = Stopwatch.GetTimestamp();
        try
        {
            var inner = _inner.ExecuteReader(behavior);
            // The timestamp taken before execution is read only when the reader completes. The
            // recorded time therefore covers both the query and the reading of rows, and the row
            // count comes from the reader's Read calls.
            return new PostgresWideningDataReader(inner, (rows, err) =>
                _telemetry.Record(_inner.CommandText, Stopwatch.GetElapsedTime(sw).TotalMilliseconds, rows, err));
        }
        catch
        {
            // Only a failure of ExecuteReader itself lands here; errors raised while reading rows
            // are not seen by this catch.
            _telemetry.Record(_inner.CommandText, Stopwatch.GetElapsedTime(sw).TotalMilliseconds, 0, true);
            throw;
        }
    }

    public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
    {
        // Returns the driver's task untouched when untimed; the local async function is entered
        // only when there is telemetry to record.
        if (_telemetry is null) return _inner.ExecuteNonQueryAsync(cancellationToken);
        return TimedAsync();

        async Task<int> TimedAsync()
        {
            var sw = Stopwatch.GetTimestamp();
            try
            {
                var rows = await _inner.ExecuteNonQueryAsync(cancellationToken);
                _telemetry.Record(_inner.CommandText, Stopwatch.GetElapsedTime(sw).TotalMilliseconds, rows, false);
                return rows;
            }
            catch
            {
                _telemetry.Record(_inner.CommandText, Stopwatch.GetElapsedTime(sw).TotalMilliseconds, 0, true);
                throw;
            }
        }
    }

    public override Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken)
    {
        if (_telemetry is null) return _inner.ExecuteScalarAsync(cancellationToken);
        return TimedAsync();

        async Task<object?> TimedAsync()
        {
            var sw = Stopwatch.GetTimestamp();
            try
            {
                var result = await _inner.ExecuteScalarAsync(cancellationToken);
                _telemetry.Record(_inner.CommandText, Stopwatch.GetElapsedTime(sw).TotalMilliseconds,
                    result is null or DBNull ? 0 : 1, false);
                return result;
            }
            catch
            {
                _telemetry.Record(_inner.CommandText, Stopwatch.GetElapsedTime(sw).TotalMilliseconds, 0, true);
                throw;
            }
        }
    }

    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(
        CommandBehavior behavior, CancellationToken cancellationToken)
    {
        if (_telemetry is null)
        {
            var inner = await _inner.ExecuteReaderAsync(behavior, cancellationToken);
            return new PostgresWideningDataReader(inner);
        }
        var sw = Stopwatch.GetTimestamp();
        try
        {
            var inner = await _inner.ExecuteReaderAsync(behavior, cancellationToken);
            return new PostgresWideningDataReader(inner, (rows, err) =>
                _telemetry.Record(_inner.CommandText, Stopwatch.GetElapsedTime(sw).TotalMilliseconds, rows, err));
        }
        catch
        {
            _telemetry.Record(_inner.CommandText, Stopwatch.GetElapsedTime(sw).TotalMilliseconds, 0, true);
            throw;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _inner.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// Reader wrapper that presents 16- and 32-bit integer columns as long through field types, values
/// and typed getters. It also counts rows read for a one-time completion callback; other types pass
/// through unchanged.
/// </summary>
internal sealed class PostgresWideningDataReader : DbDataReader
{
    private readonly DbDataReader _inner;
    /// <summary>
    /// Receives the row count and an error flag; it is null when the command has no telemetry.
    /// </summary>
    private readonly Action<long, bool>? _onCompleted;
    /// <summary>
    /// Counts successful Read and ReadAsync calls across every result set, since NextResult does
    /// not reset it.
    /// </summary>
    private long _rowCount;
    private bool _completed;

    public PostgresWideningDataReader(DbDataReader inner, Action<long, bool>? onCompleted = null)
    {
        _inner = inner;
        _onCompleted = onCompleted;
    }

    /// <summary>
    /// The _completed guard makes the callback fire at most once, so Close followed by Dispose
    /// reports one completion. Every caller in this class passes false.
    /// </summary>
    private void Complete(bool error)
    {
        if (_completed) return;
        _completed = true;
        _onCompleted?.Invoke(_rowCount, error);
    }

    /// <summary>
    /// Only short and int widen; byte and other numeric types keep their own type.
    /// </summary>
    private static bool IsNarrowInt(Type t) => t == typeof(short) || t == typeof(int);

    public override Type GetFieldType(int ordinal)
    {
        var t = _inner.GetFieldType(ordinal);
        // Reporting long here keeps the declared field type consistent with the long values
        // GetValue returns.
        return IsNarrowInt(t) ? typeof(long) : t;
    }

    public override object GetValue(int ordinal)
    {
        var v = _inner.GetValue(ordinal);
        // Example: an int column holding 42 comes back boxed as 42L, while DBNull and non-integer
        // values are returned as they are.
        return v switch
        {
            short s => (long)s,
            int i => (long)i,
            _ => v
        };
    }

    /// <summary>
    /// Reads narrow and long columns through their matching typed getter. Any other type goes
    /// through GetValue and Convert.ToInt64, and DBNull becomes InvalidCastException.
    /// </summary>
    public override long GetInt64(int ordinal)
    {
        var t = _inner.GetFieldType(ordinal);
        if (t == typeof(int)) return _inner.GetInt32(ordinal);
        if (t == typeof(short)) return _inner.GetInt16(ordinal);
        if (t == typeof(long)) return _inner.GetInt64(ordinal);
        var v = _inner.GetValue(ordinal);
        if (v is DBNull) throw new InvalidCastException();
        return Convert.ToInt64(v);
    }

    public override T GetFieldValue<T>(int ordinal)
    {
        // Only a long request on a short or int column is widened; every other pairing, including
        // GetFieldValue<int> on an int column, goes to the inner reader.
        if (typeof(T) == typeof(long))
        {
            var t = _inner.GetFieldType(ordinal);
            if (t == typeof(int)) return (T)(object)(long)_inner.GetInt32(ordinal);
            if (t == typeof(short)) return (T)(object)(long)_inner.GetInt16(ordinal);
        }
        return _inner.GetFieldValue<T>(ordinal);
    }

    public override Task<T> GetFieldValueAsync<T>(int ordinal, CancellationToken cancellationToken)
    {
        // A widened value is read synchronously and returned as a completed task.
        if (typeof(T) == typeof(long) && IsNarrowInt(_inner.GetFieldType(ordinal)))
            return Task.FromResult((T)(object)GetInt64(ordinal));
        return _inner.GetFieldValueAsync<T>(ordinal, cancellationToken);
    }

    public override int GetValues(object[] values)
    {
        var n = _inner.GetValues(values);
        // Widens in place only the n slots the inner reader filled; any extra array slots are left
        // untouched.
        for (int i = 0; i < n; i++)
            values[i] = values[i] switch
            {
                short s => (long)s,
                int x => (long)x,
                var o => o
            };
        return n;
    }

    public override object this[int ordinal] => GetValue(ordinal);
    public override object this[string name] => GetValue(GetOrdinal(name));

    public override int Depth => _inner.Depth;
    public override int FieldCount => _inner.FieldCount;
    public override bool HasRows => _inner.HasRows;
    public override bool IsClosed => _inner.IsClosed;
    public override int RecordsAffected => _inner.RecordsAffected;

    public override bool GetBoolean(int ordinal) => _inner.GetBoolean(ordinal);
    public override byte GetByte(int ordinal) => _inner.GetByte(ordinal);

    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) =>
        _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);

    public override char GetChar(int ordinal) => _inner.GetChar(ordinal);

    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) =>
        _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);

    public override string GetDataTypeName(int ordinal) => _inner.GetDataTypeName(ordinal);
    public override DateTime GetDateTime(int ordinal) => _inner.GetDateTime(ordinal);
    public override decimal GetDecimal(int ordinal) => _inner.GetDecimal(ordinal);
    public override double GetDouble(int ordinal) => _inner.GetDouble(ordinal);
    public override float GetFloat(int ordinal) => _inner.GetFloat(ordinal);
    public override Guid GetGuid(int ordinal) => _inner.GetGuid(ordinal);
    public override short GetInt16(int ordinal) => _inner.GetInt16(ordinal);
    public override int GetInt32(int ordinal) => _inner.GetInt32(ordinal);
    public override string GetName(int ordinal) => _inner.GetName(ordinal);
    public override int GetOrdinal(string name) => _inner.GetOrdinal(name);
    public override string GetString(int ordinal) => _inner.GetString(ordinal);
    public override bool IsDBNull(int ordinal) => _inner.IsDBNull(ordinal);
    public override Task<bool> IsDBNullAsync(int ordinal, CancellationToken cancellationToken) =>
        _inner.IsDBNullAsync(ordinal, cancellationToken);

    public override bool NextResult() => _inner.NextResult();
    public override Task<bool> NextResultAsync(CancellationToken cancellationToken) =>
        _inner.NextResultAsync(cancellationToken);

    /// <summary>
    /// Only a true result counts as a row, so the final false from Read adds nothing.
    /// </summary>
    public override bool Read()
    {
        var r = _inner.Read();
        if (r) _rowCount++;
        return r;
    }

    public override async Task<bool> ReadAsync(CancellationToken cancellationToken)
    {
        var r = await _inner.ReadAsync(cancellationToken);
        if (r) _rowCount++;
        return r;
    }

    public override System.Collections.IEnumerator GetEnumerator() => _inner.GetEnumerator();
    public override void Close()
    {
        // Completion is reported before the inner reader closes, so the callback runs even if
        // closing throws.
        Complete(false);
        _inner.Close();
    }
    public override async Task CloseAsync()
    {
        Complete(false);
        await _inner.CloseAsync();
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Complete(false);
            _inner.Dispose();
        }
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        Complete(false);
        await _inner.DisposeAsync();
    }
}
