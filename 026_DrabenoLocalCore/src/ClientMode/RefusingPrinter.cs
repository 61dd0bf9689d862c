using Drabeno.DeviceSdk.Printing;

namespace Drabeno.LocalCore.ClientMode;

public sealed class RefusingPrinter : IPosPrinter
{
    private static readonly PrinterError OtherKasa = ClientPrintRelay.Error(PrinterErrorKind.Configuration,
        "CLIENT_PRINTER_OTHER_KASA",
        "Bu yazıcı başka bir kasanın bilgisayarına bağlı; bu kasadan kullanılamaz.",
        "Client bağlamalı istek, başka kasaya ait yerel (Windows/USB) yazıcıyı hedefledi",
        retryable: false);

    internal static readonly PrinterError InternalAddress = ClientPrintRelay.Error(PrinterErrorKind.Configuration,
        "CLIENT_PRINTER_INTERNAL_ADDRESS",
        "Bu yazıcı adresi kullanılamaz. Ağ yazıcısının kendi IP adresini girin.",
        "Client bağlamalı istek, ana makinenin iç adresini (loopback/link-local) hedefleyen ağ yazıcısını sürmek istedi",
        retryable: false);

    private readonly PrinterConnectionType _connectionType;
    private readonly PrinterError? _reason;

    public RefusingPrinter(PrinterConnectionType connectionType, PrinterError? reason = null)
    {
        _connectionType = connectionType;
        _reason = reason;
    }

    private PrinterError Refusal => _reason ?? OtherKasa;

    public PrinterConnectionType ConnectionType => _connectionType;

    public Task<PrinterResult<PrinterUnit>> ConnectAsync(CancellationToken ct)
        => Task.FromResult(PrinterResult<PrinterUnit>.Fail(Refusal));

    public Task DisconnectAsync(CancellationToken ct) => Task.CompletedTask;

    public Task<bool> IsConnectedAsync(CancellationToken ct) => Task.FromResult(false);

    public Task<PrintResult> SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
        => Task.FromResult(new PrintResult(false, false, 0, TimeSpan.Zero, Refusal));

    public Task<PrinterStatus> GetStatusAsync(CancellationToken ct)
        => Task.FromResult(new PrinterStatus(PrinterOnlineState.Online, PaperState.Ok, CoverState.Closed,
            false, false, DateTimeOffset.UtcNow, StatusUnsupported: false));
}
