/*
 * Turns a list of thermal report lines into ESC/POS output and sends it to a printer chosen for
 * the current tenant, branch and terminal. ResolveAsync runs first and yields the target: the
 * printer, its receipt profile and the wrap width. PrintAsync then splits the lines into
 * documents, renders each one to a byte payload and sends the payloads through a device adapter.
 * Every outcome, success or failure, comes back as a UnifiedPrintOutcome instead of an exception.
 */
using System.Data;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Printing;

namespace Drabeno.LocalCore.Features.Reports.Unified;

/// <summary>Birleşik satır dizisini ESC/POS termal yazıcıya basar.</summary>
public static class UnifiedReportPrinter
{
    public static async Task<UnifiedPrintTarget?> ResolveAsync(
        IDbConnectionFactory factory,
        IPrinterResolver resolver,
        AuthenticatedScope scope,
        string? requestedPrinterId,
        CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        // The printer is looked up under the "SALE" role, with the caller's requested id passed
        // through, so a report prints on the same printer a sale receipt would use.
        var resolution = await resolver.ResolveAsync(conn, scope.TenantId, scope.BranchId, scope.TerminalId, "SALE", requestedPrinterId, null, ct);
        // A null return means no printer matched, and the caller has nothing to print to.
        if (!resolution.Found)
            return null;
        var profile = PrinterProfileMapper.ToReceiptProfile(resolution.Printer!);
        // The wrap width comes from the same profile, so callers can lay out lines at the width
        // the printer will actually use.
        return new UnifiedPrintTarget(resolution.Printer!, profile, ReceiptLayoutMetrics.WrapWidth(profile));
    }

    public static async Task<UnifiedPrintOutcome> PrintAsync(
        IPrinterAdapterFactory adapters,
        UnifiedPrintTarget target,
        IReadOnlyList<ThermalLine> lines,
        Microsoft.Extensions.Logging.ILogger logger,
        CancellationToken ct)
    {
        var printer = target.Printer;
        var encoding = PrinterProfileMapper.ParseEncoding(printer.Encoding);
        var documents = UnifiedThermalLayout.ToDocuments(lines, target.Profile, 120);
        List<byte[]> payloads;
        try
        {
            // Rendering runs on the thread pool and makes one payload per document, so payload
            // count equals document count.
            payloads = await Task.Run(() => documents.Select(d =>
                EscPosReceiptWriter.Write(d, target.Profile, encoding, (int)printer.CodePageNumber, logger)).ToList(), ct);
        }
        catch (ReceiptTooLargeException ex)
        {
            // Rendering failed before any connection was opened, so nothing was sent and
            // ChunkCount reports the planned document count.
            return new UnifiedPrintOutcome(
                Sent: false, ChunksSent: 0, ChunkCount: documents.Count, BytesSent: 0, LineCount: lines.Count,
                PrinterId: printer.Id, PrinterName: printer.Name,
                ErrorCode: "RECEIPT_TOO_LARGE", ErrorMessage: ex.Message);
        }

        // The adapter is created only after rendering succeeds, so an oversized report never opens
        // a printer connection.
        var adapter = adapters.Create(PrinterProfileMapper.ToDeviceConfig(printer));
        var sentChunks = 0;
        long bytes = 0;
        try
        {
            var connect = await adapter.ConnectAsync(ct);
            if (!connect.IsSuccess)
            {
                return new UnifiedPrintOutcome(
                    Sent: false, ChunksSent: 0, ChunkCount: payloads.Count, BytesSent: 0, LineCount: lines.Count,
                    PrinterId: printer.Id, PrinterName: printer.Name,
                    ErrorCode: connect.Error?.Code ?? "E_CONNECT", ErrorMessage: connect.Error?.UserMessage ?? "Yazıcıya bağlanılamadı.");
            }

            if (adapter.ConnectionType == PrinterConnectionType.DirectUsb)
            {
                // Over direct USB, all payloads are joined and sent in one write, so success
                // reports every chunk as sent and failure reports none.
                var combined = payloads.SelectMany(p => p).ToArray();
                var send = await adapter.SendAsync(combined, ct);
                if (!send.Sent)
                {
                    return new UnifiedPrintOutcome(
                        Sent: false, ChunksSent: 0, ChunkCount: payloads.Count, BytesSent: send.BytesSent,
                        LineCount: lines.Count, PrinterId: printer.Id, PrinterName: printer.Name,
                        ErrorCode: send.Error?.Code ?? "E_SEND", ErrorMessage: send.Error?.UserMessage ?? "Rapor yazıcıya gönderilemedi.");
                }
                return new UnifiedPrintOutcome(true, payloads.Count, payloads.Count, send.BytesSent, lines.Count, printer.Id, printer.Name, null, null);
            }

            foreach (var chunk in payloads)
            {
                var send = await adapter.SendAsync(chunk, ct);
                // Bytes are added before the Sent check, so a partial failure still reports what
                // went out; if the second of three chunks fails, ChunksSent is 1.
                bytes += send.BytesSent;
                if (!send.Sent)
                {
                    logger.LogWarning(
                        "Birleşik rapor baskısı yarıda kaldı. Printer={PrinterId} ChunksSent={Sent}/{Total} Code={Code}",
                        printer.Id, sentChunks, payloads.Count, send.Error?.Code);
                    return new UnifiedPrintOutcome(
                        Sent: false, ChunksSent: sentChunks, ChunkCount: payloads.Count, BytesSent: bytes,
                        LineCount: lines.Count, PrinterId: printer.Id, PrinterName: printer.Name,
                        ErrorCode: send.Error?.Code ?? "E_SEND", ErrorMessage: send.Error?.UserMessage ?? "Rapor yazıcıya gönderilemedi.");
                }
                sentChunks++;
            }

            return new UnifiedPrintOutcome(true, sentChunks, payloads.Count, bytes, lines.Count, printer.Id, printer.Name, null, null);
        }
        finally
        {
            // Disconnect ignores the caller's token so cleanup still runs after cancellation; this
            // covers every path past adapter creation, including a failed connect.
            await adapter.DisconnectAsync(CancellationToken.None);
            if (adapter is IDisposable d)
                d.Dispose();
        }
    }
}
