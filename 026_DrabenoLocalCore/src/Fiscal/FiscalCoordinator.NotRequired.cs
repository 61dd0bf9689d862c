namespace Drabeno.LocalCore.Fiscal;

public sealed partial class FiscalCoordinator
{
    /// <summary>Satışı mali fiş gerektirmez olarak işaretler (kanal/çalışma şekli gereği).</summary>
    public async Task MarkSaleFiscalNotRequiredAsync(string saleId, string reason, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        await SetSaleFiscalStatusAsync(conn, saleId, "NotRequired", ct, notRequiredReason: reason);
    }
}
