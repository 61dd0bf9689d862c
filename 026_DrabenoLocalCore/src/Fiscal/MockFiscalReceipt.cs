using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Mock ("Test / Mock Devices") mali yazar tespiti. Sürücü anahtarı <see cref="DriverKey"/> ise ya da
/// <c>fiscal_transactions.device_model</c> değeri "mock" içeriyorsa mali belge mock sayılır.
/// </summary>
public static class MockFiscalReceipt
{
    public const string DriverKey = "mock-fiscal";

    /// <summary>
    /// Comparison ignores case, so "MOCK-FISCAL" also counts; a null key is never mock.
    /// </summary>
    public static bool IsMockDriverKey(string driverKey) =>
        string.Equals(driverKey, DriverKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Substring match in any case, so any model name containing "mock" counts; null, empty or
    /// whitespace is never mock.
    /// </summary>
    public static bool IsMockDeviceModel(string deviceModel) =>
        !string.IsNullOrWhiteSpace(deviceModel) && deviceModel.Contains("mock", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Bu satışın mali belgesi mock mu — <c>sale_id</c> üzerinden <c>device_model</c> okunur. Aynı
    /// <c>sale_id</c> için birden fazla mali işlem satırı olabilir; yalnız en son başlatılmış
    /// <c>FiscalCompleted</c> satırına bakılır.
    /// </summary>
    public static async Task<bool> IsSaleMockAsync(IDbConnection conn, IDbTransaction? tx, string saleId,
        CancellationToken ct)
    {
        // The status literal must match the FiscalStatus value checked in IsMockReceiptAsync.
        const string sql = """
            SELECT device_model FROM fiscal_transactions
             WHERE sale_id = @SaleId AND status = 'FiscalCompleted'
             ORDER BY started_at DESC
             LIMIT 1
            """;
        // When no completed row exists the result is null, which IsMockDeviceModel reports as not
        // mock.
        var deviceModel = await conn.QueryFirstOrDefaultAsync<string?>(
            new CommandDefinition(sql, new { SaleId = saleId }, tx, cancellationToken: ct));
        return IsMockDeviceModel(deviceModel!);
    }

    /// <summary>
    /// Sonuç <c>FiscalCompleted</c> değilse false döner. Tamamlanmış sonuç <c>IsMockReceipt</c>'i zaten
    /// taşıyorsa DB'ye gitmeden onu döndürür; taşımıyorsa satışın mali işlem satırı sorgulanır.
    /// </summary>
    public static async Task<bool> IsMockReceiptAsync(
        FiscalOutcome outcome, IDbConnectionFactory factory, string saleId, ILogger log, CancellationToken ct)
    {
        // Checked before the stored flag, so an outcome that is not completed is never mock even
        // if IsMockReceipt is set.
        if (outcome.FiscalStatus != "FiscalCompleted")
            return false;
        if (outcome.IsMockReceipt is { } known)
            return known;
        return await IsSaleMockAsync(factory, saleId, log, ct);
    }

    /// <summary>
    /// Kendi <see cref="IDbConnection"/>'ını açan overload. Okuma hatası loglanır ve false döner.
    /// </summary>
    public static async Task<bool> IsSaleMockAsync(IDbConnectionFactory factory, string saleId,
        ILogger log, CancellationToken ct)
    {
        try
        {
            // The connection is disposed when the method exits, whether the read succeeds or
            // fails.
            using var conn = factory.Create();
            conn.Open();
            return await IsSaleMockAsync(conn, null, saleId, ct);
        }
        catch (Exception ex)
        {
            // The result only affects display, so any error, cancellation included, is reported as
            // not mock instead of propagating.
            log.LogWarning(ex, "Mali işlemin mock olup olmadığı okunamadı (yalnız gösterim, fiscalIsMock=false). saleId={SaleId}", saleId);
            return false;
        }
    }
}
