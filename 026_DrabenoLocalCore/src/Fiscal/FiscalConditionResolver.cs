/*
 * Turns a stored fiscal result code into a FiscalCondition using the adapter of the device profile
 * that produced it. With a profile id, the profile row is read through the caller's connection and
 * transaction, its API key is decrypted when present, and the factory builds the device. Without
 * an id, the injected default adapter classifies the code.
 */
using System.Data;
using Dapper;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Saklanan bir mali sonuç kodunu, kodu üreten cihaz profilinin adaptörüyle sınıflandırır; profil verilmezse varsayılan cihaz kullanılır.
/// </summary>
public sealed class FiscalConditionResolver : IFiscalConditionResolver
{
    /// <summary>Profilsiz çağrılarda kullanılan cihaz adaptörü.</summary>
    private readonly IFiscalDevice _legacyDevice;
    private readonly IFiscalDeviceFactory _deviceFactory;
    private readonly IFiscalSecretProtector _secretProtector;
    private readonly SqlDialect _dialect;

    public FiscalConditionResolver(
        IFiscalDevice legacyDevice,
        IFiscalDeviceFactory deviceFactory,
        IFiscalSecretProtector secretProtector,
        SqlDialect dialect)
    {
        _legacyDevice = legacyDevice;
        _deviceFactory = deviceFactory;
        _secretProtector = secretProtector;
        _dialect = dialect;
    }

    public async Task<FiscalCondition> ClassifyStoredCodeAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string? deviceProfileId,
        string? code,
        CancellationToken ct)
    {
        // A blank or missing code is a failure, and no device is consulted.
        if (string.IsNullOrWhiteSpace(code))
        {
            return FiscalCondition.Failure;
        }

        IFiscalDevice device = _legacyDevice;
        if (!string.IsNullOrWhiteSpace(deviceProfileId))
        {
            // The id filter is appended to the dialect's base select; QuerySingleOrDefault returns
            // null for no row and throws on more than one.
            var row = await conn.QuerySingleOrDefaultAsync<FiscalDeviceProfileRow>(
                new CommandDefinition(FiscalDeviceProfileSql.SelectSql(_dialect) + " WHERE id=@Id", new { Id = deviceProfileId }, tx, cancellationToken: ct));
            if (row is null)
            {
                // An id that matches no profile also yields failure instead of falling back to the
                // default device.
                return FiscalCondition.Failure;
            }

            var secret = row.ApiKeyEncrypted is null ? null : _secretProtector.Unprotect(row.ApiKeyEncrypted);
            device = _deviceFactory.Create(row, secret);
        }

        return device.ClassifyStoredCode(code);
    }
}
