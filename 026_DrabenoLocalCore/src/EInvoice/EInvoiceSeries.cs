using System.Data;
using System.Globalization;
using Dapper;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// e-Belge numara serileri (<c>einvoice_series</c>): kiracı + uygulama tipi + önek + yıl başına yerel sayaç.
/// Numara = önek + yıl + 9 haneli sıra (ör. MPA2026000000001).
/// </summary>
public sealed class EInvoiceSeries
{
    public static string SeriesKey(string prefix, int year) =>
        prefix + year.ToString("D4", CultureInfo.InvariantCulture);

    public static string FormatSequence(long sequence) =>
        sequence.ToString("D9", CultureInfo.InvariantCulture);

    /// <summary>
    /// Çağıranın transaction'ında sıradaki numarayı ayırır. Seri devralma onayı bekliyor ya da çakışmalıysa
    /// numara verilmez (null).
    /// </summary>
    public static async Task<string?> AllocateAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, int appType, string prefix, int year, CancellationToken ct)
    {
        var key = new { TenantId = tenantId, AppType = appType, Prefix = prefix, Year = year };
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO einvoice_series (tenant_id, app_type, prefix, year, last_seq)\n" +
            "VALUES (@TenantId, @AppType, @Prefix, @Year, 0)\n" +
            "ON CONFLICT (tenant_id, app_type, prefix, year) DO NOTHING",
            key, tx, cancellationToken: ct)).ConfigureAwait(false);
        var row = await conn.QuerySingleAsync<EInvoiceSeriesRow>(new CommandDefinition(
            "SELECT last_seq AS LastSeq, vendor_last AS VendorLast, conflict_at AS ConflictAt\n" +
            "  FROM einvoice_series WHERE tenant_id=@TenantId AND app_type=@AppType AND prefix=@Prefix AND year=@Year",
            key, tx, cancellationToken: ct)).ConfigureAwait(false);
        if (row.NeedsAdoption || row.HasConflict) return null;
        var next = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "UPDATE einvoice_series SET last_seq=last_seq+1\n" +
            " WHERE tenant_id=@TenantId AND app_type=@AppType AND prefix=@Prefix AND year=@Year\n" +
            "RETURNING last_seq",
            key, tx, cancellationToken: ct)).ConfigureAwait(false);
        return SeriesKey(prefix, year) + FormatSequence(next);
    }
}
