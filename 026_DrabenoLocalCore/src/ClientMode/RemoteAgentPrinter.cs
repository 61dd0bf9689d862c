using Drabeno.DeviceSdk.Printing;

namespace Drabeno.LocalCore.ClientMode;

public sealed class RemoteAgentPrinter : IPosPrinter
{
    private readonly ClientPrintRelay _relay;
    private readonly string _deviceId;
    private readonly PrinterDeviceConfig _config;

    public RemoteAgentPrinter(ClientPrintRelay relay, string deviceId, PrinterDeviceConfig config)
    {
        _relay = relay;
        _deviceId = deviceId;
        _config = config;
    }

    public PrinterConnectionType ConnectionType => _config.ConnectionType;

    public Task<PrinterResult<PrinterUnit>> ConnectAsync(CancellationToken ct)
        => Task.FromResult(_relay.IsAgentConnected(_deviceId)
            ? PrinterResult<PrinterUnit>.Ok(PrinterUnit.Value)
            : PrinterResult<PrinterUnit>.Fail(ClientPrintRelay.AgentOffline(_deviceId,
                "ajan yakın zamanda iş yoklamadı")));

    public Task DisconnectAsync(CancellationToken ct) => Task.CompletedTask;

    public Task<bool> IsConnectedAsync(CancellationToken ct) => Task.FromResult(_relay.IsAgentConnected(_deviceId));

    public Task<PrintResult> SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
        => _relay.SendAsync(_deviceId, _config, data, ct);

    public Task<PrinterStatus> GetStatusAsync(CancellationToken ct)
        => Task.FromResult(new PrinterStatus(PrinterOnlineState.Online, PaperState.Ok, CoverState.Closed,
            false, false, DateTimeOffset.UtcNow, StatusUnsupported: false));
}
