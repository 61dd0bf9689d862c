namespace Drabeno.LocalCore.Fiscal;

public sealed partial class FiscalCoordinator
{
    /// <summary>
    /// Cihaza gitmeden satışı mali fişsiz (NotRequired) işaretler; nedeni SaleFiscalized olayına yazılır.
    /// </summary>
    public async Task MarkSaleFiscalNotRequiredAsync(string saleId, string reason, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        await SetSaleFiscalStatusAsync(conn, saleId, "NotRequired", ct, notRequiredReason: reason);
    }
}
