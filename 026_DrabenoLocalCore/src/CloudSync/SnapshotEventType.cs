/*
 * Maps snapshot history events to the outbox event type strings they are written with. The three
 * cari members share CariHareketCreated, and the three cash register members share
 * KasaHareketCreated, so the event type alone does not separate them. Some values differ from
 * their member names, such as SaleVoided mapping to SaleCancelled.
 */
namespace Drabeno.LocalCore.CloudSync;

/// <summary>Snapshot geçmişindeki olayların outbox'a yazıldığı olay türleri (BootstrapEnqueuer.SnapshotEventTypes).</summary>
public static class SnapshotEventType
{
    public const string SaleCompleted = "SaleCompleted";
    public const string SaleVoided = "SaleCancelled";
    public const string SaleReturned = "SaleRefundCompleted";
    public const string ShiftClosed = "ShiftUpserted";
    public const string CariAccountCreditRecorded = "CariHareketCreated";
    public const string CariAccountDebitRecorded = "CariHareketCreated";
    public const string CariAccountPaymentRecorded = "CariHareketCreated";
    public const string CashRegisterCashInRecorded = "KasaHareketCreated";
    public const string CashRegisterCashOutRecorded = "KasaHareketCreated";
    public const string CashRegisterBorrowRecorded = "KasaHareketCreated";
    public const string ProductStockMovementRecorded = "StockMovementCreated";
}
