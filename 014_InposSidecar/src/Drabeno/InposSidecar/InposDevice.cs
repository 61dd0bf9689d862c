/*
 * Wraps connect, version, state, device-info and disconnect as jobs for EcrWorker, so every
 * InposNative call runs on its one thread in queue order. Each method returns a task that finishes
 * once its job has run. The only shared state is the serial number from the last successful
 * initialize: ConnectAsync reads it to skip reinitializing, and DisconnectAsync clears it.
 */
using System.Text;
using Microsoft.Extensions.Logging;

namespace Drabeno.InposSidecar;

/// <summary>
/// Sihirbaz bağlantı/durum/cihaz çağrıları. EcrWorker üzerinden serileştirilir; aynı SerialNo
/// zaten bağlıyken ve cihaz yanıt veriyorken tekrar başlatılmaz.
/// </summary>
public sealed class InposDevice
{
    /// <summary>
    /// Because _connectedSerial is read and written only inside worker jobs, all access happens on
    /// that single thread and needs no lock.
    /// </summary>
    private readonly EcrWorker _worker;
    private readonly ILogger<InposDevice> _logger;

    // Initialize başarılı olan SerialNo; null = bağlı değiliz.
    private string? _connectedSerial;

    public InposDevice(EcrWorker worker, ILogger<InposDevice> logger) {
        _worker = worker;
        _logger = logger;
    }

    /// <summary>
    /// inposext_initialize. Zaten aynı SerialNo'ya bağlıyken durum sorgusu yapar;
    /// cihaz yanıt veriyorsa yeniden bağlanılmaz.
    /// </summary>
    public Task<ConnectResult> ConnectAsync(ConnectRequest req) {
        return _worker.RunAsync(() => {
            // A matching serial triggers a state probe with a 1500 ms timeout. A NoError reply
            // returns at once with detail 0 and AlreadyConnected set, while any other code clears
            // the serial and falls through to a fresh initialize.
            if (_connectedSerial == req.EcrSerialNo) {
                var stateRet = InposNative.EcrSaleState(1500, out int ecr, out int sale);
                if (stateRet == (int)InposNative.Error.NoError) {
                    return new ConnectResult((int)InposNative.Error.NoError, "NoError", 0, AlreadyConnected: true);
                }
                // State yanıt vermiyor → muhtemelen düştü; aşağıda yeniden bağlanılır.
                _connectedSerial = null;
            }

            var ret = InposNative.Initialize(req.ApplicationNo, req.EcrSerialNo, req.ListenIp,
                (ushort)req.Port, req.TimeoutMs);
            // The error detail is queried only after a failed initialize; success reports 0.
            var detail = ret == (int)InposNative.Error.NoError ? 0 : InposNative.ErrorDetail();
            if (ret == (int)InposNative.Error.NoError) {
                _connectedSerial = req.EcrSerialNo;
            }

            _logger.LogInformation("inposext_initialize serial={Serial} sonuç={Error} detay={Detail}",
                Mask(req.EcrSerialNo), (InposNative.Error)ret, detail);
            return new ConnectResult(ret, ((InposNative.Error)ret).ToString(), detail, AlreadyConnected: false);
        });
    }

    public Task<string> VersionAsync() => _worker.RunAsync(InposNative.Version);

    public Task<StateResult> StateAsync(uint timeoutMs) {
        return _worker.RunAsync(() => {
            var ret = InposNative.EcrSaleState(timeoutMs, out int ecr, out int sale);
            return new StateResult(ret, ((InposNative.Error)ret).ToString(),
                ecr, ((InposNative.EcrState)ecr).ToString(),
                sale, ((InposNative.SaleState)sale).ToString());
        });
    }

    public Task<DeviceInfoResult> DeviceInfoAsync(uint timeoutMs) {
        return _worker.RunAsync(() => {
            // The serial is read into a 13-byte buffer, decoded as ASCII, cut at the first NUL and
            // trimmed, so a reply of "AB12" followed by zeros yields "AB12".
            byte[] serialBuffer = new byte[13];
            var ret = InposNative.EcrSerialNo(serialBuffer);
            var sizeRet = InposNative.EcrDateTime(timeoutMs, out int remainingSize);
            var zRet = InposNative.CurrentZ(timeoutMs, out uint zNo);
            // The overall code is the first non-zero one in call order, so serial 0, date-time 5
            // and Z 3 give 5; all three calls run even if an earlier one fails.
            int overall = ret != 0 ? ret : sizeRet != 0 ? sizeRet : zRet;
            string serial = Encoding.ASCII.GetString(serialBuffer);
            int nul = serial.IndexOf('\0');
            if (nul >= 0) {
                serial = serial[..nul];
            }
            serial = serial.Trim();

            return new DeviceInfoResult(overall, ((InposNative.Error)overall).ToString(),
                SerialNo: serial, EcrDateTimeUnix: remainingSize, CurrentZ: zNo,
                InposextVersion: InposNative.Version());
        });
    }

    public Task DisconnectAsync() {
        return _worker.RunAsync(() => {
            InposNative.Close();
            _connectedSerial = null;
            // RunAsync needs a value-returning job, so the job returns null and the resulting
            // Task<object?> is handed back as a plain Task.
            return (object?)null;
        });
    }

    private static string Mask(string serial) {
        // Log'da seri numarasının yalnızca baş ve son iki karakteri görünür.
        if (string.IsNullOrEmpty(serial)) {
            return "••••";
        }
        // Serials of four characters or fewer are fully hidden; "ABC12345" logs as "AB••••45".
        return serial.Length <= 4 ? "••••" : serial[..2] + "••••" + serial[^2..];
    }
}
