using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Customers;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Satış + Kasa hareketi + Cari hareketi + Stok hareketi + Fiş basımı tek transaction.
/// </summary>
public sealed partial class SalesService : ISaleFinalizer
{
    private sealed partial record OpenFiscalDocumentRow;

    // v1.4.2: İptal hesabı için KasaHareket + CariHareket satırları.
    private sealed record KasaHareketForCancelRow(
        string id,
        string kasa_hesap_id,
        string yon,
        long tutar_kurus,
        string hareket_rolu,
        string reference_type);

    /// <summary>
    /// Parameter names mirror the selected column names because Dapper fills these records through
    /// the constructor by name. Renaming one without changing the query breaks the read. Amounts
    /// stay whole kuruş in long.
    /// </summary>
    private sealed record CariHareketForCancelRow(
        string id,
        string cari_id,
        string yon,
        long tutar_kurus);

    // v1.4.2: İptalin "Geri al" operasyonu için - bir sale'in kalem + ödeme projection'ı
    private sealed record UncancelLineRow(
        string product_id, long quantity, long unit_price, long line_total);
    /// <summary>
    /// Same by-name mapping applies. amount and change_given are separate columns.
    /// </summary>
    private sealed record UncancelPaymentRow(
        string method, long amount, long change_given);

    /// <summary>
    /// Unlike customer_id in the payment row, every field here is non-nullable.
    /// </summary>
    private sealed record SaleForFinalizeRow(
        string id,
        string tenant_id,
        string branch_id,
        string terminal_id,
        string shift_id,
        string user_id,
        string document_no,
        string status,
        long grand_total,
        string fiscal_status);

    private sealed partial record PaymentForFinalizeRow(
        string method,
        long amount,
        long change_given,
        string? customer_id);
}
