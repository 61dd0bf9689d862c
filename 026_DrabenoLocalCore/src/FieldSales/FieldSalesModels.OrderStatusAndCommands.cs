using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.FieldSales;

/// <summary>
/// Bir saha siparişinin yaşam döngüsü statüleri.
/// </summary>
public static class FieldSalesOrderStatus
{
    public const string Draft = "DRAFT";
    public const string Submitted = "SUBMITTED";
    public const string Accepted = "ACCEPTED";
    public const string Preparing = "PREPARING";
    public const string Ready = "READY";
    public const string FiscalPending = "FISCAL_PENDING";
    public const string Completed = "COMPLETED";
    public const string OnHold = "ON_HOLD";
    public const string Rejected = "REJECTED";
    public const string Cancelled = "CANCELLED";

    /// <summary>
    /// Holds each of the ten statuses once. A new status constant must be added here too, or
    /// anything enumerating All will miss it.
    /// </summary>
    public static readonly string[] All =
    {
        Draft, Submitted, Accepted, Preparing, Ready,
        FiscalPending, Completed, OnHold, Rejected, Cancelled,
    };

    /// <summary>
    /// Only Completed, Rejected and Cancelled are terminal, so an OnHold order still counts as
    /// open. The comparison is case-sensitive and ordinal: "completed" or null returns false.
    /// </summary>
    public static bool IsTerminal(string status) =>
        status == Completed || status == Rejected || status == Cancelled;
}

/// <summary>
/// Saha satış doğrulama hatası; kullanıcı mesajı, hata kodu ve HTTP durum
/// kodunu taşır.
/// </summary>
public sealed class FieldSalesValidationException(
    string userMessage,
    string code,
    int httpStatus = StatusCodes.Status400BadRequest) : Exception(userMessage)
{
    /// <summary>
    /// The base Message carries the user-facing text. HttpStatus is 400 unless the thrower passes
    /// another status.
    /// </summary>
    public string Code { get; } = code;
    public int HttpStatus { get; } = httpStatus;
}

/// <summary>
/// Sipariş giriş satırı: ürün, varyant veya barkod ile miktar, fiyat ve
/// indirim bilgileri.
/// </summary>
public sealed record FieldSalesOrderLineInput(
    string ProductId,
    string VariantId,
    string Barcode,
    long Quantity,
    long? UnitPriceOverride,
    long ManualDiscount,
    long? StockSnapshot,
    string StockSnapshotAt,
    string Note);

/// <summary>
/// Yeni bir saha siparişi oluşturma komutu; sipariş id'si istemciden gelir.
/// </summary>
public sealed record CreateFieldSalesOrderCommand(
    string OrderId,
    string CustomerId,
    string RequestedDeliveryDate,
    long OrderDiscount,
    string CustomerNote,
    string InternalNote,
    string FieldDeviceId,
    string Source,
    bool SubmitImmediately,
    IReadOnlyList<FieldSalesOrderLineInput> Lines);

/// <summary>İstemci beklenen revizyon numarasıyla siparişi ve satır setini değiştirir.</summary>
public sealed record UpdateFieldSalesOrderCommand(
    long ExpectedRevision,
    string CustomerId,
    string RequestedDeliveryDate,
    long OrderDiscount,
    string CustomerNote,
    string InternalNote,
    IReadOnlyList<FieldSalesOrderLineInput> Lines);
