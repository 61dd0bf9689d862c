using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Fiscal;

/// <summary>
/// A fiscal device (ÖKC / yazarkasa) driver. Every call returns a FiscalResult instead of throwing
/// for device errors. The members with a body are optional: a driver that does not override them
/// reports the operation as unsupported.
/// </summary>
public interface IFiscalDevice
{
    string DriverKey { get; }
    FiscalDeviceCapabilities Capabilities { get; }

    /// <summary>
    /// Maps a device code stored with a failed attempt back to a condition.
    /// </summary>
    FiscalCondition ClassifyStoredCode(string code);

    Task<FiscalResult<DeviceInfo>> InitializeAsync(FiscalDeviceConfig config, CancellationToken ct);
    Task<FiscalResult<PairingInfo>> PairAsync(PairingRequest request, CancellationToken ct);
    Task<FiscalResult<Unit>> UnpairAsync(CancellationToken ct);
    Task<FiscalResult<HealthStatus>> HealthCheckAsync(CancellationToken ct);
    Task<FiscalResult<DeviceInfo>> GetDeviceInfoAsync(CancellationToken ct);

    Task<FiscalResult<FiscalSaleHandle>> BeginFiscalSaleAsync(BeginFiscalSaleRequest request, CancellationToken ct);
    Task<FiscalResult<Unit>> AddItemAsync(FiscalSaleHandle handle, FiscalItem item, CancellationToken ct);
    Task<FiscalResult<Unit>> AddDepartmentItemAsync(FiscalSaleHandle handle, FiscalDepartmentItem item, CancellationToken ct);
    Task<FiscalResult<Unit>> ApplyLineDiscountAsync(FiscalSaleHandle handle, int lineNo, MoneyMinor amount, CancellationToken ct);
    Task<FiscalResult<Unit>> ApplyTotalDiscountAsync(FiscalSaleHandle handle, MoneyMinor amount, CancellationToken ct);
    Task<FiscalResult<Unit>> AddPaymentAsync(FiscalSaleHandle handle, FiscalPayment payment, CancellationToken ct);
    Task<FiscalResult<FiscalReceipt>> CompleteSaleAsync(FiscalSaleHandle handle, CancellationToken ct);
    Task<FiscalResult<Unit>> CancelSaleAsync(FiscalSaleHandle handle, CancellationToken ct);

    /// <summary>
    /// Cancels whatever document is open on the device, whoever opened it.
    /// </summary>
    Task<FiscalResult<FiscalCancelInfo?>> CancelActiveDocumentAsync(CancellationToken ct);

    Task<FiscalResult<FiscalReceipt>> RefundSaleAsync(RefundRequest request, CancellationToken ct);
    Task<FiscalResult<FiscalReceipt>> GetLastReceiptAsync(CancellationToken ct);
    Task<FiscalResult<FiscalTransactionSnapshot>> GetLastTransactionAsync(CancellationToken ct);
    Task<FiscalResult<ReportResult>> PrintXReportAsync(CancellationToken ct);
    Task<FiscalResult<ReportResult>> PrintZReportAsync(CancellationToken ct);

    Task<FiscalResult<RecoveryOutcome>> RecoverInterruptedTransactionAsync(
        string deviceTransactionId,
        string? deviceDocumentId,
        CancellationToken ct);

    /// <summary>
    /// The document open on the device, or null when none is open.
    /// </summary>
    Task<FiscalResult<ActiveFiscalDocument?>> GetActiveDocumentAsync(CancellationToken ct) =>
        Unsupported<ActiveFiscalDocument?>(nameof(GetActiveDocumentAsync));

    /// <summary>
    /// The open document of the given transaction, or null when the device holds none for it.
    /// </summary>
    Task<FiscalResult<ActiveFiscalDocument?>> FindOpenDocumentAsync(string deviceTransactionId, CancellationToken ct) =>
        Unsupported<ActiveFiscalDocument?>(nameof(FindOpenDocumentAsync));

    /// <summary>
    /// Cancels a sale whose fiscal receipt was already issued.
    /// </summary>
    Task<FiscalResult<FiscalCancelInfo>> CancelCompletedSaleAsync(
        string deviceTransactionId,
        string? deviceDocumentId,
        CancellationToken ct) =>
        Unsupported<FiscalCancelInfo>(nameof(CancelCompletedSaleAsync));

    /// <summary>
    /// VAT rates (basis points) defined on the device; null when the device does not report them.
    /// </summary>
    Task<FiscalResult<IReadOnlyList<int>?>> GetSupportedVatRatesAsync(CancellationToken ct) =>
        Task.FromResult(FiscalResult<IReadOnlyList<int>?>.Ok(null));

    /// <summary>
    /// Reloads the terminal data on the device and returns its serial number.
    /// </summary>
    Task<FiscalResult<string>> RefreshTerminalDataAsync(CancellationToken ct) =>
        Unsupported<string>(nameof(RefreshTerminalDataAsync));

    Task<FiscalResult<UnattendedModeState>> GetUnattendedModeAsync(CancellationToken ct) =>
        Unsupported<UnattendedModeState>(nameof(GetUnattendedModeAsync));

    Task<FiscalResult<UnattendedModeState>> EnterUnattendedModeAsync(CancellationToken ct) =>
        Unsupported<UnattendedModeState>(nameof(EnterUnattendedModeAsync));

    Task<FiscalResult<UnattendedModeState>> ExitUnattendedModeAsync(CancellationToken ct) =>
        Unsupported<UnattendedModeState>(nameof(ExitUnattendedModeAsync));

    private Task<FiscalResult<T>> Unsupported<T>(string operation) =>
        Task.FromResult(FiscalResult<T>.Fail(new FiscalError(
            FiscalErrorKind.UnsupportedOperation,
            "UNSUPPORTED_OPERATION",
            "Bu mali cihaz bu işlemi desteklemiyor.",
            $"{DriverKey}: {operation} uygulanmamış",
            Condition: FiscalCondition.UnsupportedOperation)));
}
