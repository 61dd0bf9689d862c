/*
 * Keeps one row per office document in office_documents, holding its state (APPLIED or VOIDED),
 * number and reason, and gives the command handlers shared reads and writes on it. Handlers call
 * StateAsync first so that a voided document is not applied again, call InsertAsync after a
 * successful apply, and call MarkVoidedAsync on cancellation. Every call runs on the caller's
 * connection and optional transaction, so the state change commits or rolls back together with the
 * handler's other writes.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Treasury;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// Ofis belge durumunun ortak okuma ve yazma işlemleri.
internal static class OfficeDocuments
{
    public const string Applied = "APPLIED";
    public const string Voided = "VOIDED";

    public static Task<string?> StateAsync(IDbConnection conn, IDbTransaction? tx,
        string tenantId, string documentId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT state FROM office_documents WHERE document_id=@Id AND tenant_id=@TenantId",
            new { Id = documentId, TenantId = tenantId }, tx, cancellationToken: ct));

    /// <summary>
    /// True only when the row exists and its state is APPLIED; a missing row and a VOIDED row both
    /// give false.
    /// </summary>
    public static async Task<bool> IsOfficeDocumentAsync(IDbConnection conn, IDbTransaction? tx,
        string tenantId, string hareketId, CancellationToken ct) =>
        (await StateAsync(conn, tx, tenantId, hareketId, ct)) == Applied;

    /// <summary>
    /// Insert-once: ON CONFLICT on document_id turns a repeat call into a no-op, so this never
    /// changes an existing state; the reason is cut to its first 500 characters.
    /// </summary>
    public static Task InsertAsync(IDbConnection conn, IDbTransaction? tx,
        string tenantId, string documentId, string? docNo, string state, string? reason,
        DateTimeOffset now, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO office_documents (document_id, tenant_id, doc_no, state, reason, created_at)
            VALUES (@Id, @TenantId, @DocNo, @State, @Reason, @Now)
            ON CONFLICT (document_id) DO NOTHING
            """,
            new { Id = documentId, TenantId = tenantId, DocNo = docNo, State = state, Reason = reason is { Length: > 500 } r ? r[..500] : reason, Now = now },
            tx, cancellationToken: ct));

    /// <summary>
    /// Runs an insert, then an update: the insert creates a VOIDED row when none exists, and the
    /// update turns an existing APPLIED row into VOIDED; COALESCE keeps the stored reason when the
    /// new one is null.
    /// </summary>
    public static async Task MarkVoidedAsync(IDbConnection conn, IDbTransaction? tx,
        string tenantId, string documentId, string? docNo, string? reason, DateTimeOffset now, CancellationToken ct)
    {
        await InsertAsync(conn, tx, tenantId, documentId, docNo, Voided, reason, now, ct);
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE office_documents SET state = @State, reason = COALESCE(@Reason, reason) WHERE document_id = @Id AND tenant_id = @TenantId",
            new { Id = documentId, TenantId = tenantId, State = Voided, Reason = reason is { Length: > 500 } r ? r[..500] : reason },
            tx, cancellationToken: ct));
    }
}
