using System.Data;
using Drabeno.DeviceSdk.Fiscal;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Saklanan mali sonuç kodunu, kodu üreten cihaz profilinin adaptörüyle sınıflandırır.
/// </summary>
public interface IFiscalConditionResolver
{
    Task<FiscalCondition> ClassifyStoredCodeAsync(
        IDbConnection conn, IDbTransaction? tx, string? deviceProfileId, string? code, CancellationToken ct);
}
