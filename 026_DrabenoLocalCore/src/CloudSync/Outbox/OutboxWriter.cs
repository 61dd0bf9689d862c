using System;
using System.Data;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.CloudSync.Outbox;

/// <summary>
/// Aggregate write transaction'ı içinde çağrılacak outbox yazıcı.
///
/// <para><b>Bu sınıf transaction açmaz / kapatmaz / commit etmez.</b> Yalnızca verilen
/// <paramref name="conn"/>+<paramref name="tx"/> üzerinde <c>INSERT INTO outbox_events</c> atar.
/// Çağıran taraf kendi iş kaydıyla aynı transaction'da çağırmalı ve <c>commit</c> etmelidir —
/// business write + outbox insert tek atomic işlem.</para>
///
/// <para><paramref name="tx"/> zorunlu — write servisleri <c>BeginTransactionAsync</c> ile aldıkları
/// tx'i buraya da verir. <paramref name="conn"/> tx'in sahibi olan bağlantı.</para>
/// </summary>
public sealed class OutboxWriter : IOutboxWriter
{
    /// <summary>
    /// Ctor ile enjekte edilen dialect; örnek çağrı
    /// <see cref="WriteAsync(IDbConnection, IDbTransaction, SqlDialect, OutboxEnvelope, CancellationToken)"/>
    /// üzerinden bu dialect ile yapılır.
    /// </summary>
    private readonly SqlDialect _dialect;

    public OutboxWriter(SqlDialect dialect) => _dialect = dialect;

    public Task WriteAsync(IDbConnection conn, IDbTransaction tx, OutboxEnvelope envelope, CancellationToken ct) =>
        WriteAsync(conn, tx, _dialect, envelope, ct);

    /// <summary>
    /// Envelope causation and correlation ids win, and the ambient OutboxCausation values only fill
    /// nulls. The wake signal is sent even when a duplicate was skipped.
    /// </summary>
    public static async Task WriteAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, OutboxEnvelope envelope, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(envelope.EventId)) throw new ArgumentException("EventId zorunlu.", nameof(envelope));
        if (string.IsNullOrWhiteSpace(envelope.EventType)) throw new ArgumentException("EventType zorunlu.", nameof(envelope));
        if (envelope.SchemaVersion < 1) throw new ArgumentException("SchemaVersion >= 1 olmalı.", nameof(envelope));

        // SQLite and PostgreSQL both accept this clause. With no target column it skips on any
        // unique conflict, and the affected-row count is ignored, so a skipped event looks like
        // success.
        var conflict = envelope.IgnoreDuplicate ? "ON CONFLICT DO NOTHING" : string.Empty;

        var occurred = envelope.OccurredAt.ToUniversalTime();
        // created_at gets the UTC event time, not the insert time.
        var created = occurred;

        // The sequence column and value fragments are spliced in without a following comma. Each
        // must either be empty or end with its own comma, and the two must match.
        await conn.ExecuteAsync(new CommandDefinition($@"INSERT INTO outbox_events
 (id, {dialect.OutboxSeqColumn} tenant_id, branch_id, terminal_id, aggregate_type, aggregate_id,
  event_type, schema_version, aggregate_version, payload_json, status, attempt_count,
  occurred_at, created_at, correlation_id, causation_id)
VALUES
 (@Id, {dialect.OutboxSeqValue} @TenantId, @BranchId, @TerminalId, @AggregateType, @AggregateId,
  @EventType, @SchemaVersion, @AggregateVersion, @Payload, 'Pending', 0,
  @OccurredAt, @CreatedAt, @CorrelationId, @CausationId)
{conflict}", new
        {
            Id = envelope.EventId,
            envelope.TenantId,
            envelope.BranchId,
            envelope.TerminalId,
            envelope.AggregateType,
            envelope.AggregateId,
            envelope.EventType,
            envelope.SchemaVersion,
            envelope.AggregateVersion,
            Payload = envelope.PayloadJson,
            OccurredAt = occurred,
            CreatedAt = created,
            CorrelationId = envelope.CorrelationId ?? OutboxCausation.CurrentCorrelationId,
            CausationId = envelope.CausationId ?? OutboxCausation.CurrentCausationId,
        }, tx, cancellationToken: ct));

        // Yayıncı döngüsünü uyandır; satır bu anda henüz commit edilmemiş olabilir, sinyal best-effort.
        OutboxWakeSignal.Current.Signal();
    }

    /// <summary>
    /// Uses PayloadJson, so property names are written in camelCase: OrderId becomes "orderId".
    /// </summary>
    public static string Serialize<T>(T payload) => JsonSerializer.Serialize(payload, PayloadJson);

    /// <summary>
    /// Repository çağıranlarının standart serileştirici seçimi — web varsayılanları: camelCase,
    /// büyük/küçük harf duyarsız okuma, string'den sayı okuma.
    /// </summary>
    public static readonly JsonSerializerOptions PayloadJson = new(JsonSerializerDefaults.Web);
}
