namespace Drabeno.LocalCore.CloudSync;

/// <summary>Bulutun snapshot geçmişinde beklediği olay türü adları (BootstrapEnqueuer.SnapshotEventTypes).</summary>
public static class SnapshotEventType
{
    public const string SaleCompleted = "SaleCompleted";
    public const string SaleVoided = "SaleVoided";
    public const string SaleReturned = "SaleReturned";
    public const string ShiftClosed = "ShiftClosed";
    public const string CariAccountCreditRecorded = "CariAccountCreditRecorded";
    public const string CariAccountDebitRecorded = "CariAccountDebitRecorded";
    public const string CariAccountPaymentRecorded = "CariAccountPaymentRecorded";
    public const string CashRegisterCashInRecorded = "CashRegisterCashInRecorded";
    public const string CashRegisterCashOutRecorded = "CashRegisterCashOutRecorded";
    public const string CashRegisterBorrowRecorded = "CashRegisterBorrowRecorded";
    public const string ProductStockMovementRecorded = "ProductStockMovementRecorded";
}
