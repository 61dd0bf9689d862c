using System.Data;
using Dapper;

namespace Drabeno.LocalCore.Fiscal;

// Satış servisine bağlı olmayan yardımcılar; mali koordinatör ve paket servis ayarları da kullanır.
public static partial class FiscalSaleFlow
{
    /// <summary>
    /// Hata kodu yazıcının düşük pil/güç kodu mu?
    /// </summary>
    public static bool IsBatteryCode(string? errorCode) =>
        string.Equals(errorCode, "ERR_PRINTER_BATTERY_LOW_POWER", StringComparison.Ordinal);

    /// <summary>
    /// Şube ve kanal için etkin, silinmemiş en az bir Bulut bağlantılı mali cihaz profili var mı?
    /// </summary>
    public static async Task<bool> HasCloudDeviceForChannelAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId, string channel,
        CancellationToken ct)
    {
        // Profiles with a null branch_id apply to every branch of the tenant, so they match any
        // branchId passed in.
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT COUNT(*) FROM fiscal_device_profiles
 WHERE tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId)
   AND connection_type='Cloud' AND channel=@Channel
   AND enabled=1 AND deleted_at IS NULL",
            new { TenantId = tenantId, BranchId = branchId, Channel = channel },
            transaction: tx, cancellationToken: ct));
        return count > 0;
    }
}
