/*
 * Wraps a driver so that it is initialised with the profile's host, port and timeout and paired
 * with the profile's terminal and tenant before any device operation runs. Each gated method goes
 * through Run, which calls ReadyAsync first and returns its error as a failed result without
 * touching the device. A failed setup is not remembered, so the next call tries to initialise and
 * pair again. Descriptive members, InitializeAsync and UnpairAsync pass straight through without
 * the gate.
 */
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// A profile's driver. Before its first operation it is initialised and paired as
/// FiscalDeviceInitializer does for the start-up device; while that fails, every operation answers
/// the driver's error (e.g. a serial mismatch) instead of reaching the device.
/// </summary>
internal sealed class ProfileFiscalDevice(IFiscalDevice inner, FiscalDeviceProfileRow profile) : IFiscalDevice
{
    /// <summary>
    /// This single-slot semaphore lets only one caller run initialise and pair at a time; the
    /// others wait and then see _ready.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Volatile so that the unlocked read in ReadyAsync sees a true written by another thread under
    /// the semaphore.
    /// </summary>
    private volatile bool _ready;

    private async Task<FiscalError?> ReadyAsync(CancellationToken ct)
    {
        // Returns at once when ready. The repeated check after the wait covers a caller that
        // waited while another caller finished setup.
        if (_ready) return null;
        // Taken before the try block, so a cancelled wait never releases a slot it did not hold.
        await _gate.WaitAsync(ct);
        try
        {
            if (_ready) return null;
            var init = await inner.InitializeAsync(Config, ct);
            if (!init.IsSuccess) return init.Error;
            // Pairing sends no extra fields; a missing terminal id is sent as the literal UNKNOWN.
            var pair = await inner.PairAsync(new PairingRequest(profile.TerminalId ?? "UNKNOWN", profile.TenantId,
                new Dictionary<string, string>()), ct);
            if (!pair.IsSuccess) return pair.Error;
            // Set only after both steps succeed; any earlier return leaves it false, so setup runs
            // again on the next call.
            _ready = true;
            return null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Built fresh on each use from the profile. TimeoutSeconds becomes milliseconds, so 15 becomes
    /// 15000, and the connection kind is always EthernetTcp.
    /// </summary>
    private FiscalDeviceConfig Config => new(inner.DriverKey, ConnectionKind.EthernetTcp, null!, null,
        profile.Host, profile.Port, profile.TimeoutSeconds * 1000, 2, new Dictionary<string, string>());

    /// <summary>
    /// ReadyAsync returns null when the device is ready. A non-null error short-circuits to Fail,
    /// and the operation delegate is never invoked.
    /// </summary>
    private async Task<FiscalResult<T>> Run<T>(Func<Task<FiscalResult<T>>> operation, CancellationToken ct) =>
        await ReadyAsync(ct) is { } error ? FiscalResult<T>.Fail(error) : await operation();

    public string DriverKey => inner.DriverKey;
    public FiscalDeviceCapabilities Capabilities => inner.Capabilities;
    public FiscalCondition ClassifyStoredCode(string code) => inner.ClassifyStoredCode(code);
    public Task<FiscalResult<DeviceInfo>> InitializeAsync(FiscalDeviceConfig config, CancellationToken ct) => inner.InitializeAsync(config, ct);
    // Pairing is initialised first (the driver compares serials there) and then pairs once, with the caller's request.
    public async Task<FiscalResult<PairingInfo>> PairAsync(PairingRequest request, CancellationToken ct) =>
        await inner.InitializeAsync(Config, ct) is { IsSuccess: false } init ? FiscalResult<PairingInfo>.Fail(init.Error!) : await inner.PairAsync(request, ct);
    /// <summary>
    /// Passes through ungated and leaves _ready unchanged.
    /// </summary>
    public Task<FiscalResult<Unit>> UnpairAsync(CancellationToken ct) => inner.UnpairAsync(ct);
    public Task<FiscalResult<HealthStatus>> HealthCheckAsync(CancellationToken ct) => Run(() => inner.HealthCheckAsync(ct), ct);
    public Task<FiscalResult<DeviceInfo>> GetDeviceInfoAsync(CancellationToken ct) => Run(() => inner.GetDeviceInfoAsync(ct), ct);
    public Task<FiscalResult<FiscalSaleHandle>> BeginFiscalSaleAsync(BeginFiscalSaleRequest request, CancellationToken ct) => Run(() => inner.BeginFiscalSaleAsync(request, ct), ct);
    public Task<FiscalResult<Unit>> AddItemAsync(FiscalSaleHandle handle, FiscalItem item, CancellationToken ct) => Run(() => inner.AddItemAsync(handle, item, ct), ct);
    public Task<FiscalResult<Unit>> AddDepartmentItemAsync(FiscalSaleHandle handle, FiscalDepartmentItem item, CancellationToken ct) => Run(() => inner.AddDepartmentItemAsync(handle, item, ct), ct);
    public Task<FiscalResult<Unit>> ApplyLineDiscountAsync(FiscalSaleHandle handle, int lineNo, MoneyMinor amount, CancellationToken ct) => Run(() => inner.ApplyLineDiscountAsync(handle, lineNo, amount, ct), ct);
    public Task<FiscalResult<Unit>> ApplyTotalDiscountAsync(FiscalSaleHandle handle, MoneyMinor amount, CancellationToken ct) => Run(() => inner.ApplyTotalDiscountAsync(handle, amount, ct), ct);
    public Task<FiscalResult<Unit>> AddPaymentAsync(FiscalSaleHandle handle, FiscalPayment payment, CancellationToken ct) => Run(() => inner.AddPaymentAsync(handle, payment, ct), ct);
    public Task<FiscalResult<FiscalReceipt>> CompleteSaleAsync(FiscalSaleHandle handle, CancellationToken ct) => Run(() => inner.CompleteSaleAsync(handle, ct), ct);
    public Task<FiscalResult<Unit>> CancelSaleAsync(FiscalSaleHandle handle, CancellationToken ct) => Run(() => inner.CancelSaleAsync(handle, ct), ct);
    public Task<FiscalResult<FiscalCancelInfo?>> CancelActiveDocumentAsync(CancellationToken ct) => Run(() => inner.CancelActiveDocumentAsync(ct), ct);
    public Task<FiscalResult<FiscalReceipt>> RefundSaleAsync(RefundRequest request, CancellationToken ct) => Run(() => inner.RefundSaleAsync(request, ct), ct);
    public Task<FiscalResult<FiscalReceipt>> GetLastReceiptAsync(CancellationToken ct) => Run(() => inner.GetLastReceiptAsync(ct), ct);
    public Task<FiscalResult<FiscalTransactionSnapshot>> GetLastTransactionAsync(CancellationToken ct) => Run(() => inner.GetLastTransactionAsync(ct), ct);
    public Task<FiscalResult<ReportResult>> PrintXReportAsync(CancellationToken ct) => Run(() => inner.PrintXReportAsync(ct), ct);
    public Task<FiscalResult<ReportResult>> PrintZReportAsync(CancellationToken ct) => Run(() => inner.PrintZReportAsync(ct), ct);
    public Task<FiscalResult<RecoveryOutcome>> RecoverInterruptedTransactionAsync(string deviceTransactionId, string? deviceDocumentId, CancellationToken ct) => Run(() => inner.RecoverInterruptedTransactionAsync(deviceTransactionId, deviceDocumentId, ct), ct);
    public Task<FiscalResult<ActiveFiscalDocument?>> GetActiveDocumentAsync(CancellationToken ct) => Run(() => inner.GetActiveDocumentAsync(ct), ct);
    public Task<FiscalResult<ActiveFiscalDocument?>> FindOpenDocumentAsync(string deviceTransactionId, CancellationToken ct) => Run(() => inner.FindOpenDocumentAsync(deviceTransactionId, ct), ct);
    public Task<FiscalResult<FiscalCancelInfo>> CancelCompletedSaleAsync(string deviceTransactionId, string? deviceDocumentId, CancellationToken ct) => Run(() => inner.CancelCompletedSaleAsync(deviceTransactionId, deviceDocumentId, ct), ct);
    public Task<FiscalResult<IReadOnlyList<int>?>> GetSupportedVatRatesAsync(CancellationToken ct) => Run(() => inner.GetSupportedVatRatesAsync(ct), ct);
    public Task<FiscalResult<string>> RefreshTerminalDataAsync(CancellationToken ct) => Run(() => inner.RefreshTerminalDataAsync(ct), ct);
    public Task<FiscalResult<UnattendedModeState>> GetUnattendedModeAsync(CancellationToken ct) => Run(() => inner.GetUnattendedModeAsync(ct), ct);
    public Task<FiscalResult<UnattendedModeState>> EnterUnattendedModeAsync(CancellationToken ct) => Run(() => inner.EnterUnattendedModeAsync(ct), ct);
    public Task<FiscalResult<UnattendedModeState>> ExitUnattendedModeAsync(CancellationToken ct) => Run(() => inner.ExitUnattendedModeAsync(ct), ct);
}
