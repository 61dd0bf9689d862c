/*
 * An immutable event envelope that OutboxWriter turns into one outbox_events row. The constructor
 * and Deconstruct both carry the same fourteen values in the same order. The optional last three
 * are filled in by the writer or by its defaults.
 */
using System;

namespace Drabeno.LocalCore.CloudSync.Outbox;

/// <summary>
/// Kalıcı outbox'a yazılacak olayın zarfı.
///
/// <para>Yayınlama durumu outbox tablosundaki <c>status</c> sütunundadır — zarfın kendisinde değil.</para>
///
/// <para><paramref name="IgnoreDuplicate"/> true ise insert <c>ON CONFLICT DO NOTHING</c> ile yapılır:
/// çakışan satır hata fırlatmak yerine sessizce atlanır.</para>
/// </summary>
public sealed record OutboxEnvelope
{
    /// <summary>
    /// Becomes the row id. The writer throws ArgumentException before any SQL runs if this is null
    /// or whitespace.
    /// </summary>
    public string EventId { get; init; }
    public string? TenantId { get; init; }
    public string? BranchId { get; init; }
    public string? TerminalId { get; init; }
    public string AggregateType { get; init; }
    public string AggregateId { get; init; }
    public string EventType { get; init; }
    /// <summary>
    /// Must be at least 1, so a value of 0 is rejected by the writer; EventType must also be
    /// non-blank.
    /// </summary>
    public int SchemaVersion { get; init; }
    public long? AggregateVersion { get; init; }
    /// <summary>
    /// Stored as given. OutboxWriter.Serialize produces it with web defaults, so property names are
    /// camelCase.
    /// </summary>
    public string PayloadJson { get; init; }
    /// <summary>
    /// Converted to UTC by the writer and written to both occurred_at and created_at.
    /// </summary>
    public DateTimeOffset OccurredAt { get; init; }
    /// <summary>
    /// When null, the writer falls back to OutboxCausation's current ambient values. A non-null
    /// value here always wins over the ambient one.
    /// </summary>
    public string? CorrelationId { get; init; }
    public string? CausationId { get; init; }
    /// <summary>
    /// When true, the writer appends ON CONFLICT DO NOTHING, so a clashing row is skipped instead
    /// of failing the transaction.
    /// </summary>
    public bool IgnoreDuplicate { get; init; } = false;

    public OutboxEnvelope(
        string EventId,
        string? TenantId,
        string? BranchId,
        string? TerminalId,
        string AggregateType,
        string AggregateId,
        string EventType,
        int SchemaVersion,
        long? AggregateVersion,
        string PayloadJson,
        DateTimeOffset OccurredAt,
        string? CorrelationId = null,
        string? CausationId = null,
        bool IgnoreDuplicate = false)
    {
        this.EventId = EventId;
        this.TenantId = TenantId;
        this.BranchId = BranchId;
        this.TerminalId = TerminalId;
        this.AggregateType = AggregateType;
        this.AggregateId = AggregateId;
        this.EventType = EventType;
        this.SchemaVersion = SchemaVersion;
        this.AggregateVersion = AggregateVersion;
        this.PayloadJson = PayloadJson;
        this.OccurredAt = OccurredAt;
        this.CorrelationId = CorrelationId;
        this.CausationId = CausationId;
        this.IgnoreDuplicate = IgnoreDuplicate;
    }

    /// <summary>
    /// Positional deconstruction needs all fourteen targets, including the three optional ones.
    /// </summary>
    public void Deconstruct(
        out string EventId,
        out string? TenantId,
        out string? BranchId,
        out string? TerminalId,
        out string AggregateType,
        out string AggregateId,
        out string EventType,
        out int SchemaVersion,
        out long? AggregateVersion,
        out string PayloadJson,
        out DateTimeOffset OccurredAt,
        out string? CorrelationId,
        out string? CausationId,
        out bool IgnoreDuplicate)
    {
        EventId = this.EventId;
        TenantId = this.TenantId;
        BranchId = this.BranchId;
        TerminalId = this.TerminalId;
        AggregateType = this.AggregateType;
        AggregateId = this.AggregateId;
        EventType = this.EventType;
        SchemaVersion = this.SchemaVersion;
        AggregateVersion = this.AggregateVersion;
        PayloadJson = this.PayloadJson;
        OccurredAt = this.OccurredAt;
        CorrelationId = this.CorrelationId;
        CausationId = this.CausationId;
        IgnoreDuplicate = this.IgnoreDuplicate;
    }
}
