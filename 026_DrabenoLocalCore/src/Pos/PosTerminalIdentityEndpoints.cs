/*
 * Exposes two minimal-API endpoints that read and change the name and code of the POS terminal
 * identified by the caller's authenticated scope. Both handlers build an AuthenticatedScope from
 * the claims principal and filter on its terminal and tenant ids. The read returns the terminal's
 * name and code, plus whether any sale references it. The write first validates the input. It then
 * uses one transaction to load the row, check the code is unique within the branch when it
 * changes, update, add an audit row for a code change, and commit. Unique-constraint failures from
 * Postgres or SQLite become a 409 Conflict, detected by reflection on the provider exception.
 */
using System.Data;
using System.Data.Common;
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Drabeno.LocalCore.Pos;

/// <summary>
/// GET  /pos/terminal-identity  → { terminalId, name, code, hasSales }
/// PUT  /pos/terminal-identity  → { terminalId, name, code }
/// </summary>
public static class PosTerminalIdentityEndpointRouteBuilderExtensions
{
    /// <summary>
    /// The anchored pattern must match the whole string. For example "K01" passes, while "A" (too
    /// short) and "POS-1" (hyphen) fail. Lower-case input is upper-cased by the handler before
    /// matching.
    /// </summary>
    private static readonly Regex CodePattern = new("^[A-Z0-9]{2,10}$", RegexOptions.Compiled);

    /// <summary>
    /// Reading needs the "product.view" policy and writing needs "branch.manage". The same builder
    /// is returned for chaining.
    /// </summary>
    public static IEndpointRouteBuilder MapPosTerminalIdentityEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/pos/terminal-identity", GetIdentityAsync)
            .RequireAuthorization("product.view");

        app.MapPut("/pos/terminal-identity", SaveIdentityAsync)
            .RequireAuthorization("branch.manage");

        return app;
    }

    // -----------------------------------------------------------------------
    // GET handler
    // -----------------------------------------------------------------------
    private static async Task<IResult> GetIdentityAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        // EXISTS yields 1 or 0 without counting sales. The BIGINT cast gives an integer that maps
        // onto the long HasSales member.
        const string sql =
            """
            SELECT t.name AS "Name", t.code AS "Code",
                   CAST(CASE WHEN EXISTS(SELECT 1 FROM sales s WHERE s.terminal_id=t.id) THEN 1 ELSE 0 END AS BIGINT) AS "HasSales"
              FROM terminals t
             WHERE t.id=@TerminalId AND t.tenant_id=@TenantId
            """;

        var row = await conn.QuerySingleOrDefaultAsync<TerminalIdentityRow>(
            new CommandDefinition(sql,
                new { scope.TerminalId, TenantId = scope.TenantId },
                cancellationToken: ct));

        // The same 404 is returned whether the terminal id is absent or belongs to another tenant,
        // because the tenant filter hides it.
        if (row is null)
            return Results.NotFound(new { error = "Terminal bulunamadı.", code = "TERMINAL_NOT_FOUND" });

        // The 0/1 HasSales value is turned into a boolean for the response.
        return Results.Ok(new
        {
            terminalId = scope.TerminalId,
            name       = row.Name,
            code       = row.Code,
            hasSales   = row.HasSales != 0L
        });
    }

    // -----------------------------------------------------------------------
    // PUT handler
    // -----------------------------------------------------------------------
    private static async Task<IResult> SaveIdentityAsync(
        SaveTerminalIdentityRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // --- Validation ---
        // Code: 2-10 chars, uppercase A-Z + digits 0-9 only
        var rawCode = request.Code?.Trim().ToUpperInvariant() ?? "";
        // A null code becomes "" and fails the two-character minimum, so a missing code yields
        // 400. For example " k01 " becomes "K01" and passes.
        if (!CodePattern.IsMatch(rawCode))
            return Results.BadRequest(new
            {
                error = "Terminal kodu 2-10 karakter olmalı ve yalnızca büyük harf (A-Z) ile rakam (0-9) içermelidir. Örnek: POS, K01, PKT.",
                code = "INVALID_TERMINAL_CODE"
            });

        // Name: optional, but if provided must be 1-100 chars
        var newName = request.Name?.Trim();
        // A null name means "leave the stored name unchanged". Whitespace-only trims to empty and
        // is rejected, as is anything over 100 characters.
        if (newName is not null && (newName.Length is 0 || newName.Length > 100))
            return Results.BadRequest(new { error = "Terminal adı 1-100 karakter olmalıdır.", code = "INVALID_TERMINAL_NAME" });

        var scope = AuthenticatedScope.From(user);
        // The timestamp is read once, so updated_at, the audit created_at and the audit ULID all
        // share the same instant.
        var now   = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        // The select, uniqueness check, update and audit insert all run in this transaction, so
        // they commit or roll back together.
        using var tx = conn.BeginTransaction();

        try
        {
            // Load current terminal
            const string selectSql =
                """
                SELECT name AS "Name", code AS "Code", CAST(0 AS BIGINT) AS "HasSales"
                  FROM terminals WHERE id=@TerminalId AND tenant_id=@TenantId
                """;
            // HasSales is fixed at 0 here because only Name and Code are needed; the same row
            // record is reused.
            var current = await conn.QuerySingleOrDefaultAsync<TerminalIdentityRow>(
                new CommandDefinition(selectSql,
                    new { scope.TerminalId, TenantId = scope.TenantId },
                    transaction: tx, cancellationToken: ct));

            if (current is null)
            {
                tx.Rollback();
                return Results.NotFound(new { error = "Terminal bulunamadı.", code = "TERMINAL_NOT_FOUND" });
            }

            // Check code uniqueness within branch (only when code changes)
            var codeChanged = !string.Equals(current.Code, rawCode, StringComparison.Ordinal);
            // The ordinal comparison means resubmitting the stored code skips both the duplicate
            // query and the audit row. Uniqueness is scoped to the branch and excludes this
            // terminal itself.
            if (codeChanged)
            {
                const string uniqueSql =
                    "SELECT COUNT(*) FROM terminals WHERE branch_id=@BranchId AND code=@Code AND id<>@TerminalId";
                var dupCount = await conn.ExecuteScalarAsync<long>(
                    new CommandDefinition(uniqueSql,
                        new { scope.BranchId, Code = rawCode, scope.TerminalId },
                        transaction: tx, cancellationToken: ct));
                if (dupCount > 0)
                {
                    tx.Rollback();
                    return Results.Conflict(new
                    {
                        error = $"\"{rawCode}\" terminal kodu bu mağazada başka bir terminal tarafından kullanılıyor. Farklı bir terminal kodu girin.",
                        code = "TERMINAL_CODE_TAKEN"
                    });
                }
            }

            // Update — only write the name when the caller supplied one (non-null);
            // omit/null leaves the stored value untouched.
            try
            {
                // COALESCE keeps the stored name when @Name is null. row_version is bumped on
                // every save, even one that changes nothing.
                const string updateSql =
                    """
                    UPDATE terminals
                       SET code=@Code, name=COALESCE(@Name, name), updated_at=@Now, row_version=row_version + 1
                     WHERE id=@TerminalId AND tenant_id=@TenantId
                    """;
                await conn.ExecuteAsync(new CommandDefinition(updateSql,
                    new
                    {
                        Code = rawCode,
                        Name = newName,
                        Now  = now,
                        scope.TerminalId,
                        scope.TenantId
                    },
                    transaction: tx, cancellationToken: ct));
            }
            catch (Exception dbEx) when (IsUniqueViolation(dbEx))
            {
                // Reached when IsUniqueViolation recognises the failure. One example is another
                // save taking the code between the count query and this update. The answer is the
                // same 409 as the pre-check.
                tx.Rollback();
                return Results.Conflict(new
                {
                    error = $"\"{rawCode}\" terminal kodu bu mağazada başka bir terminal tarafından kullanılıyor. Farklı bir terminal kodu girin.",
                    code = "TERMINAL_CODE_TAKEN"
                });
            }

            // Audit: record identity overwrite
            if (codeChanged)
                await InsertAuditAsync(conn, tx, dialect, scope,
                    action: "terminal.code.update",
                    entityType: "Terminal",
                    entityId: scope.TerminalId,
                    oldValue: new { code = current.Code },
                    newValue: new { code = rawCode },
                    now, ct);

            // The commit comes after the audit insert, so a failed audit also undoes the update.
            // Name-only changes write no audit row.
            tx.Commit();

            // When the request omitted the name, the response falls back to the name loaded before
            // the update.
            return Results.Ok(new { terminalId = scope.TerminalId, name = newName ?? current.Name, code = rawCode });
        }
        catch
        {
            // Any other failure rolls the transaction back and rethrows the original exception
            // unchanged.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Properties are read by name through reflection, so neither database provider is referenced
    /// at compile time. Each exception along the InnerException chain is checked, and the first
    /// match returns true.
    /// </summary>
    private static bool IsUniqueViolation(Exception ex)
    {
        // Walk the full exception chain — the provider-specific exception
        // (Npgsql 23505 / SQLite extended 19) may be wrapped one level deep.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            // Postgres: Npgsql.PostgresException.SqlState == "23505"
            var sqlState = e.GetType().GetProperty("SqlState")?.GetValue(e) as string;
            if (sqlState == "23505") return true;

            // SQLite: SqliteErrorCode 19 (SQLITE_CONSTRAINT) — the property is
            // int; runtime check avoids taking an upward dependency on Data.Sqlite.
            var sqliteCode = e.GetType().GetProperty("SqliteErrorCode")?.GetValue(e);
            if (sqliteCode is int sqliteErrorCode && sqliteErrorCode == 19) return true;
        }
        return false;
    }

    /// <summary>
    /// Writes one audit row inside the caller's transaction and connection. The id is a ULID
    /// generated from the shared timestamp.
    /// </summary>
    private static Task InsertAuditAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope,
        string action, string entityType, string entityId,
        object? oldValue, object? newValue,
        DateTimeOffset now, CancellationToken ct)
    {
        // Old and new values are serialized to JSON text, for example new { code = "K01" } becomes
        // {"code":"K01"}. A null value stays null.
        var oldJson = oldValue is null ? null : JsonSerializer.Serialize(oldValue);
        var newJson = newValue is null ? null : JsonSerializer.Serialize(newValue);

        // On Postgres the JSON text parameters are cast to jsonb in SQL. Other dialects pass the
        // string as is.
        var jsonCast = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var jsonCast2 = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";

        // Only the two cast fragments chosen above are interpolated; every value is sent as a
        // parameter.
        var sql = $"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
              old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId,
              {jsonCast}, {jsonCast2}, @Now)
            """;

        return conn.ExecuteAsync(new CommandDefinition(sql,
            new
            {
                Id = Ulid.NewUlid(now),
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId,
                scope.UserId,
                Action = action,
                EntityType = entityType,
                EntityId = entityId,
                OldValue = oldJson,
                NewValue = newJson,
                Now = now
            },
            transaction: tx, cancellationToken: ct));
    }

    // -----------------------------------------------------------------------
    // DTOs
    // -----------------------------------------------------------------------
    private sealed record TerminalIdentityRow(string Name, string Code, long HasSales);
}

/// <summary>
/// The PUT handler still guards Code against null and trims both fields before validating them.
/// </summary>
public sealed record SaveTerminalIdentityRequest(string? Name, string Code);
