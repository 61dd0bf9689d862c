/*
 * Maps three HTTP endpoints for document print settings, two back-office routes under the
 * "tenant.manage" policy and one point-of-sale route that any authenticated user can call. Every
 * query is scoped to the caller's tenant and branch. The update route checks every requested code
 * against DocumentPrintCatalog before it opens a connection. It then loads the previous disabled
 * set, saves the new values and writes an audit row in one transaction. Both back-office routes
 * answer with the full catalog list that BuildAsync builds from the stored disabled set.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Dapper;

namespace Drabeno.LocalCore.Printing;

public sealed record DocumentPrintSettingsResponse(IReadOnlyList<DocumentPrintSettingDto> Items);

public sealed record DisabledDocumentPrintsResponse(IReadOnlyList<string> Disabled);

/// <summary>
/// Ticari belge çıktı ayarları.
/// </summary>
public static class DocumentPrintSettingsEndpointRouteBuilderExtensions
{
    public static IEndpointRouteBuilder MapDocumentPrintSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/document-print-settings", GetAsync).RequireAuthorization("tenant.manage");
        app.MapPut("/backoffice/document-print-settings", UpdateAsync).RequireAuthorization("tenant.manage");

        // Yalnızca KAPALI anahtarları döner.
        app.MapGet("/pos/document-print-settings/disabled", GetDisabledAsync).RequireAuthorization();

        return app;
    }

    private static async Task<IResult> GetAsync(System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        return Results.Ok(await BuildAsync(conn, scope, ct));
    }

    private static async Task<IResult> GetDisabledAsync(System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory, CancellationToken ct)
    {
        // The POS route gets only the disabled codes for the caller's branch, and codes that are
        // not listed count as enabled.
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var disabled = await DocumentPrintSettings.LoadDisabledAsync(
            conn, scope.TenantId, scope.BranchId, ct);
        // Ordinal sorting keeps the order stable across cultures and calls.
        return Results.Ok(new DisabledDocumentPrintsResponse(
            disabled.Order(StringComparer.Ordinal).ToList()));
    }

    private static async Task<IResult> UpdateAsync(UpdateDocumentPrintSettingsRequest request,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // A missing body or a null Items list is treated as empty and rejected with
        // DOCUMENT_PRINT_EMPTY.
        var items = request?.Items ?? Array.Empty<DocumentPrintSettingItem>();
        if (items.Count == 0)
            return Results.BadRequest(new { message = "Değiştirilecek belge yok.", code = "DOCUMENT_PRINT_EMPTY" });

        // Tüm kodları ÖNCE doğrula: kilitli ya da bilinmeyen belge varsa hiçbir şey değişmez.
        var values = new Dictionary<string, bool>(StringComparer.Ordinal);
        // If a code appears twice, the dictionary indexer keeps the last Enabled value. For
        // example, [A:true, A:false] saves A as false.
        foreach (var item in items)
        {
            // A null code becomes an empty string, so it fails the catalog lookup as unknown
            // instead of throwing.
            var code = item.Code?.Trim() ?? string.Empty;
            var definition = DocumentPrintCatalog.Find(code);
            if (definition is null)
                return Results.BadRequest(new { message = $"Bilinmeyen belge: '{code}'.", code = "DOCUMENT_PRINT_UNKNOWN" });
            if (definition.Locked)
                return Results.BadRequest(new
                {
                    message = $"{definition.Label} kapatılamaz (yasal zorunluluk).",
                    code = "DOCUMENT_PRINT_LOCKED"
                });
            values[code] = item.Enabled;
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // The transaction makes the saved settings and their audit row commit or roll back
        // together.
        using var tx = conn.BeginTransaction();
        try
        {
            // Denetim günlüğü için ÖNCEKİ durum.
            var before = await DocumentPrintSettings.LoadDisabledAsync(
                conn, scope.TenantId, scope.BranchId, ct, tx);

            await DocumentPrintSettings.SaveAsync(
                conn, tx, scope.TenantId, scope.BranchId, values, scope.UserId, now, ct);
            await WriteAuditAsync(conn, tx, dialect, scope, before, values, now, ct);
            tx.Commit();
        }
        catch
        {
            // After rolling back, the original exception is rethrown unchanged.
            tx.Rollback();
            throw;
        }

        // The response is read again after commit, outside the transaction, so it shows what was
        // stored.
        return Results.Ok(await BuildAsync(conn, scope, ct));
    }

    /// <summary>
    /// Katalogdaki TÜM belgeler, etkin durumlarıyla. Etkin belgeler kapalı listesinde
    /// OLMAYANLARDIR; kilitli belgeler her zaman etkindir.
    /// </summary>
    private static async Task<DocumentPrintSettingsResponse> BuildAsync(
        System.Data.IDbConnection conn, AuthenticatedScope scope, CancellationToken ct)
    {
        var disabled = await DocumentPrintSettings.LoadDisabledAsync(
            conn, scope.TenantId, scope.BranchId, ct);
        var items = DocumentPrintCatalog.All
            .Select(d => new DocumentPrintSettingDto(
                Code: d.Code,
                Group: d.Group,
                Label: d.Label,
                Enabled: d.Locked || !disabled.Contains(d.Code),
                Locked: d.Locked))
            .ToList();
        return new DocumentPrintSettingsResponse(items);
    }

    /// <summary>
    /// Denetim kaydı: değiştirilen belgelerin önceki ve yeni etkin durumu.
    /// </summary>
    private static Task WriteAuditAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx,
        SqlDialect dialect, AuthenticatedScope scope,
        IReadOnlySet<string> disabledBefore, IReadOnlyDictionary<string, bool> values,
        DateTimeOffset now, CancellationToken ct)
    {
        // The old state is rebuilt only for the submitted codes, from membership in the disabled
        // set before the save. For example, values {A:false} with an empty disabledBefore gives
        // old {"A":true} and new {"A":false}.
        var oldByCode = values.Keys.ToDictionary(k => k, k => !disabledBefore.Contains(k));
        var oldValue = System.Text.Json.JsonSerializer.Serialize(oldByCode);
        var newValue = System.Text.Json.JsonSerializer.Serialize(values);
        // On Postgres the JSON strings are cast to jsonb in SQL. Other dialects bind them as plain
        // parameters.
        var jsonCast = dialect == SqlDialect.Postgres;

        // The audit row uses the branch id as its entity id, and its ULID is generated from the
        // same timestamp as created_at.
        return conn.ExecuteAsync(new CommandDefinition(
            $"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, 'printing.document_settings.update', 'DocumentPrintSettings', @BranchId,
              {(jsonCast ? "CAST(@OldValue AS jsonb)" : "@OldValue")}, {(jsonCast ? "CAST(@NewValue AS jsonb)" : "@NewValue")}, @Now)
            """,
            new
            {
                Id = Ulid.NewUlid(now),
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId,
                scope.UserId,
                OldValue = oldValue,
                NewValue = newValue,
                Now = now
            },
            tx, cancellationToken: ct));
    }
}
