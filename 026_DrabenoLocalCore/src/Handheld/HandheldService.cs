using System.Data;
using Dapper;

namespace Drabeno.LocalCore.Handheld;

/// <summary>El terminali sorguları.</summary>
public sealed class HandheldService
{
    /// <summary>El terminalinin bağlı olduğu terminalde etkin bir mali cihaz profili var mı?</summary>
    public static async Task<bool> HasOwnFiscalDeviceAsync(IDbConnection conn, IDbTransaction? tx, string tenantId,
        string terminalId, CancellationToken ct)
        => await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM fiscal_device_profiles WHERE tenant_id=@TenantId AND terminal_id=@TerminalId " +
            "AND enabled=1 AND deleted_at IS NULL",
            new { TenantId = tenantId, TerminalId = terminalId }, tx, cancellationToken: ct)) > 0;
}
