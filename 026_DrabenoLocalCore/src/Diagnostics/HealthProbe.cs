/*
 * One SQL query returns three health columns. They are the count of recorded 0001_initial
 * migrations, the count of active, undeleted matching terminals joined to an undeleted default
 * warehouse in their branch, and the terminal's kind.
 */
namespace Drabeno.LocalCore.Diagnostics;

/// <summary>
/// <c>/health</c> local schema, terminal ve default warehouse envanterini kontrol eder.
/// </summary>
internal static class HealthProbe
{
    /// <summary>
    /// TerminalKind ignores is_active and the warehouse join, so it can be set while
    /// TerminalConfigured is 0. With no matching terminal, it is NULL.
    /// </summary>
    internal const string Sql = """
        SELECT
          (SELECT COUNT(*) FROM schema_migrations WHERE version='0001_initial') AS SchemaApplied,
          (SELECT COUNT(*)
             FROM terminals t
             JOIN warehouses w
               ON w.tenant_id=t.tenant_id
              AND w.branch_id=t.branch_id
              AND w.is_default
              AND w.deleted_at IS NULL
            WHERE t.id=@TerminalId
              AND t.tenant_id=@TenantId
              AND t.is_active
              AND t.deleted_at IS NULL) AS TerminalConfigured,
          (SELECT terminal_kind FROM terminals
            WHERE id=@TerminalId AND tenant_id=@TenantId AND deleted_at IS NULL) AS TerminalKind
        """;
}
