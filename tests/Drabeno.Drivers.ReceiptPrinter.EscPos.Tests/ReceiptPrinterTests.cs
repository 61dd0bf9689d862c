/*
 * Tests the receipt printer adapters end to end. A sale receipt rendered by ReceiptRenderer and
 * written by EscPosReceiptWriter goes through NetworkPrinterAdapter to a loopback stub printer,
 * whose received bytes and status flags are then checked. The other tests cover how failures come
 * back: refused connections, invalid settings, connect timeouts, silent status replies, and the
 * USB and Windows spooler adapters. Errors arrive inside result objects, while cancellation is
 * thrown.
 */
using System.Net;
using System.Net.Sockets;
using Drabeno.DeviceSdk.Printing;
using Drabeno.Primitives;
using Drabeno.Stubs.NetworkReceiptPrinter;

namespace Drabeno.Drivers.ReceiptPrinter.EscPos.Tests;

public class ReceiptPrinterTests
{
    private static readonly ReceiptPrinterProfile Profile80 = new(PaperWidth.Mm80, 48, CutType.Partial, 3, 1, null, 0);

    /// <summary>
    /// The third argument is the connect timeout in milliseconds, as the hanging-connect test shows
    /// by passing 100 and getting E_CONNECT_TIMEOUT.
    /// </summary>
    private static NetworkPrinterAdapter Adapter(int port) => new("127.0.0.1", port, 2000, 5000);

    [Fact]
    public async Task Receipt_rendered_by_the_sdk_reaches_the_network_printer_with_cut_and_drawer_pulse()
    {
        // Amounts are minor units and VAT is included at 1000 basis points (10%). 30000 / 1.10 =
        // 27272.7, which rounds to a net of 27273 and VAT of 2727, and these add back to the grand
        // total of 30000.
        var data = new ReceiptData(
            ReceiptKind.Sale,
            new ReceiptCompanyInfo("Çiçek Şarküteri", "Çiçek Gıda Ltd.", "Atatürk Cad. 1 İzmir", "0232 000 00 00", "Konak", "1234567890", "", ""),
            "Merkez", "Kasa 1", "Ayşe", "S-0001", "sale-1", new DateTimeOffset(2026, 3, 5, 14, 30, 0, TimeSpan.FromHours(3)),
            null, null, null,
            [new ReceiptLine("Kaşar Peyniri", null, new QuantityScaled(1000), "KG", new MoneyMinor(30000), MoneyMinor.Zero, new VatRateBp(1000), new MoneyMinor(30000))],
            SubtotalNet: new MoneyMinor(27273), TotalDiscount: MoneyMinor.Zero,
            VatBreakdown: [new ReceiptVatBucket(new VatRateBp(1000), new MoneyMinor(27273), new MoneyMinor(2727))],
            TotalVat: new MoneyMinor(2727), GrandTotal: new MoneyMinor(30000),
            Payments: [new ReceiptPayment("CASH", new MoneyMinor(30000), MoneyMinor.Zero)],
            FiscalReceiptNo: null, HeaderText: null, FooterText: null, QrContent: null,
            IsReprint: false, ReprintedAtLocal: null);
        // The drawer pulse on Pin2 with 100, 100 later shows up as ESC p 0 50 50, because the
        // standard counts pulse time in 2 ms steps and so halves both values.
        var document = ReceiptRenderer.Render(data, Profile80, true, DrawerPin.Pin2, 100, 100);
        // The code page number comes from TurkishEncoding for the same Cp857 choice, so the table
        // selected on the printer matches the encoded text.
        var payload = EscPosReceiptWriter.Write(document, Profile80, ReceiptEncoding.Cp857,
            TurkishEncoding.DefaultCodePageNumber(ReceiptEncoding.Cp857));
        await using var printer = NetworkReceiptPrinter.Start();
        using var adapter = Adapter(printer.Port);

        Assert.True((await adapter.ConnectAsync(default)).IsSuccess);
        // SendAsync reports Sent and BytesSent. The stub is then asked for exactly payload.Length
        // bytes, waiting up to five seconds, and the whole payload must arrive unchanged.
        var result = await adapter.SendAsync(payload, default);
        await adapter.DisconnectAsync(default);

        Assert.True(result.Sent);
        Assert.Equal(payload.Length, result.BytesSent);
        var received = await printer.WaitForBytesAsync(payload.Length, TimeSpan.FromSeconds(5));
        Assert.Equal(payload, received);
        Assert.True(Contains(received, [0x1B, 0x70, 0x00, 50, 50]));   // ESC p: drawer pulse on pin 2
        Assert.True(Contains(received, [0x1D, 0x56]));                 // GS V: cut
    }

    [Fact]
    public async Task Status_is_read_back_from_the_printer()
    {
        await using var printer = NetworkReceiptPrinter.Start();
        using var adapter = Adapter(printer.Port);
        await adapter.ConnectAsync(default);

        var ready = await adapter.GetStatusAsync(default);
        // The stub's flags change between the two queries, so the second status shows that
        // GetStatusAsync asks the printer again instead of reusing the first answer.
        printer.PaperOut = true;
        printer.CoverOpen = true;
        var stopped = await adapter.GetStatusAsync(default);

        Assert.Equal((PrinterOnlineState.Online, PaperState.Ok, CoverState.Closed, false), (ready.Online, ready.Paper, ready.Cover, ready.StatusUnsupported));
        Assert.Equal((PrinterOnlineState.Online, PaperState.Out, CoverState.Open, false), (stopped.Online, stopped.Paper, stopped.Cover, stopped.StatusUnsupported));
    }

    [Fact]
    public async Task Unreachable_printer_is_reported_as_the_adapters_error()
    {
        // Binding port 0 lets the OS choose a free port. Stopping the listener at once leaves
        // nothing listening there, so the connect is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var adapter = Adapter(closedPort);

        var connect = await adapter.ConnectAsync(default);
        // Send and status are still called after the failed connect: send reports NotConnected
        // instead of connecting, and status returns Offline rather than failing.
        var send = await adapter.SendAsync(new byte[] { 0x1B, 0x40 }, default);
        var status = await adapter.GetStatusAsync(default);

        Assert.False(connect.IsSuccess);
        Assert.Equal((PrinterErrorKind.ConnectionRefused, "E_CONNECTION_REFUSED", true), (connect.Error!.Kind, connect.Error.Code, connect.Error.IsRetryable));
        Assert.False(send.Sent);
        Assert.Equal(PrinterErrorKind.NotConnected, send.Error!.Kind);
        Assert.Equal(PrinterOnlineState.Offline, status.Online);
    }

    [Fact]
    public async Task Bad_settings_are_refused_and_a_connect_that_hangs_times_out()
    {
        // A whitespace-only host and a port above 65535 are both refused as validation errors. The
        // empty host is marked not retryable, unlike the refused connection above.
        var noHost = await new NetworkPrinterAdapter(" ", 9100, 2000, 5000).ConnectAsync(default);
        var badPort = await new NetworkPrinterAdapter("127.0.0.1", 70000, 2000, 5000).ConnectAsync(default);
        var hanging = await new NetworkPrinterAdapter("127.0.0.1", 9100, 100, 5000, null, new HangingFactory()).ConnectAsync(default);

        Assert.Equal((PrinterErrorKind.ValidationFailed, "E_NO_HOST", false), (noHost.Error!.Kind, noHost.Error.Code, noHost.Error.IsRetryable));
        Assert.Equal((PrinterErrorKind.ValidationFailed, "E_INVALID_PORT"), (badPort.Error!.Kind, badPort.Error.Code));
        Assert.Equal((PrinterErrorKind.Timeout, "E_CONNECT_TIMEOUT"), (hanging.Error!.Kind, hanging.Error.Code));
        // A token cancelled before the call comes out as OperationCanceledException, not as a
        // result with an error, even though the 5000 ms connect timeout is far off.
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new NetworkPrinterAdapter("127.0.0.1", 9100, 5000, 5000, null, new HangingFactory()).ConnectAsync(cancelled.Token));
    }

    [Fact]
    public async Task A_printer_that_does_not_answer_the_status_request_is_reported_unsupported()
    {
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            using var adapter = Adapter(((IPEndPoint)silent.LocalEndpoint).Port);
            await adapter.ConnectAsync(default);
            // The connection is accepted but nothing is ever written back, so the status request
            // goes unanswered and is reported as Unsupported. The finally block stops the listener
            // even if an assertion fails.
            using var peer = await silent.AcceptTcpClientAsync();

            var status = await adapter.GetStatusAsync(default);

            Assert.Equal(PrinterOnlineState.Unsupported, status.Online);
            Assert.True(status.StatusUnsupported);
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public async Task Usb_and_spooler_paths_report_their_errors_here()
    {
        // 0xFFFF/0xFFFF is no vendor's device, so libusb lists the bus and finds nothing.
        using var usb = new UsbDirectPrinterAdapter(0xFFFF, 0xFFFF, 0, null, 1000);
        var usbConnect = await usb.ConnectAsync(default);
        // Disconnecting after the failed connect and then sending shows the adapter stays not
        // connected.
        await usb.DisconnectAsync(default);
        var usbSend = await usb.SendAsync(new byte[] { 0x1B, 0x40 }, default);
        // Zero vendor and product ids fail validation instead of reaching device lookup.
        var noIds = await new UsbDirectPrinterAdapter(0, 0, 0, null, 1000).ConnectAsync(default);
        // The expected spooler error depends on the OS: NotReachable on Windows,
        // PlatformUnsupported elsewhere.
        var spooler = await new WindowsSpoolerPrinterAdapter("POS-80").ConnectAsync(default);

        Assert.Equal((PrinterErrorKind.DeviceNotFound, "E_USB_NOT_FOUND"), (usbConnect.Error!.Kind, usbConnect.Error.Code));
        Assert.Equal(PrinterErrorKind.NotConnected, usbSend.Error!.Kind);
        Assert.Equal(PrinterErrorKind.ValidationFailed, noIds.Error!.Kind);
        Assert.Equal(OperatingSystem.IsWindows() ? PrinterErrorKind.NotReachable : PrinterErrorKind.PlatformUnsupported, spooler.Error!.Kind);
    }

    /// <summary>
    /// A connection factory whose ConnectAsync only ends through cancellation. It lets tests reach
    /// the adapter's own timeout and cancellation paths without a network.
    /// </summary>
    private sealed class HangingFactory : ITcpConnectionFactory
    {
        public async Task<ITcpConnection> ConnectAsync(string host, int port, CancellationToken ct)
        {
            await Task.Delay(Timeout.Infinite, ct);
            // Not reached while the delay is infinite; it gives the async method an ending without
            // returning a connection.
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// A linear scan for needle as a contiguous run inside haystack. The loop bound stops before a
    /// window would run past the end.
    /// </summary>
    private static bool Contains(byte[] haystack, byte[] needle)
    {
        for (var i = 0; i + needle.Length <= haystack.Length; i++)
            if (haystack.AsSpan(i, needle.Length).SequenceEqual(needle)) return true;
        return false;
    }
}
