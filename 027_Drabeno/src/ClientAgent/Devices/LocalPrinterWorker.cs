using System.Net;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.ClientMode;

namespace Drabeno.ClientAgent.Devices;

/// <summary>
/// Takes the print jobs the server relays to this terminal (long poll on /client/print-jobs/next),
/// prints each on the local printer it names and reports the outcome.
/// </summary>
public sealed class LocalPrinterWorker(
    AgentConfigStore store,
    UpstreamConnection upstream,
    ILocalPrinterFactory printers,
    ILogger<LocalPrinterWorker> logger) : BackgroundService
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var pairing = store.Current;
            try
            {
                if (pairing is null || !await TakeOneAsync(pairing, stoppingToken))
                {
                    await Task.Delay(RetryDelay, stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
            {
                logger.LogWarning(ex, "Print relay poll failed");
                await Task.Delay(RetryDelay, stoppingToken);
            }
        }
    }

    /// <summary>False when the server answered with an error, so the caller waits before asking again.</summary>
    private async Task<bool> TakeOneAsync(AgentPairing pairing, CancellationToken ct)
    {
        AgentPrintJob? job;
        using (var poll = UpstreamForwarder.CreateRequest(pairing, HttpMethod.Get, "/client/print-jobs/next?waitSeconds=25"))
        using (var response = await upstream.Client.SendAsync(poll, ct))
        {
            if (response.StatusCode == HttpStatusCode.NoContent) return true;
            if (!response.IsSuccessStatusCode) return false;
            job = await response.Content.ReadFromJsonAsync<AgentPrintJob>(ct);
        }

        if (job is null) return false;
        var result = await PrintAsync(job, ct);
        using var report = UpstreamForwarder.CreateRequest(pairing, HttpMethod.Post,
            $"/client/print-jobs/{Uri.EscapeDataString(job.JobId)}/result");
        report.Content = JsonContent.Create(result);
        using var reported = await upstream.Client.SendAsync(report, ct);
        return true;
    }

    private async Task<ClientPrintResultRequest> PrintAsync(AgentPrintJob job, CancellationToken ct)
    {
        var printer = printers.Create(job);
        if (printer is null)
        {
            return Failed(new PrinterError(PrinterErrorKind.Configuration, "CLIENT_PRINTER_UNSUPPORTED",
                "Bu yazıcı bağlantı türü bu kasada desteklenmiyor.", job.ConnectionType, false));
        }

        using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        connectTimeout.CancelAfter(job.ConnectTimeoutMs);
        var connected = await printer.ConnectAsync(connectTimeout.Token);
        if (!connected.IsSuccess)
        {
            return Failed(connected.Error!);
        }

        try
        {
            using var printTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            printTimeout.CancelAfter(job.PrintTimeoutMs);
            var sent = await printer.SendAsync(Convert.FromBase64String(job.DataBase64), printTimeout.Token);
            return sent.Sent
                ? new ClientPrintResultRequest(true, sent.PhysicallyConfirmed, null, null, null, null, false)
                : Failed(sent.Error ?? new PrinterError(PrinterErrorKind.Unknown, "CLIENT_PRINT_FAILED",
                    "Yazıcıya gönderilemedi.", string.Empty, true));
        }
        finally
        {
            await printer.DisconnectAsync(CancellationToken.None);
        }
    }

    private static ClientPrintResultRequest Failed(PrinterError error) =>
        new(false, false, error.Kind.ToString(), error.Code, error.UserMessage, error.TechnicalDetail, error.IsRetryable);
}
