/*
 * Exercises receipt and label printing against a stub network printer that listens on a local port
 * and records the bytes it receives. Receipt tests save a NETWORK_TCP printer profile through
 * SaveReceiptPrinterAsync and call its test-print route; label tests go through
 * PrintOneLabelAsync, which creates a TSPL printer profile, a template and a job, then polls the
 * job until it leaves PENDING and PROCESSING. The unreachable case points both paths at a port
 * nothing listens on, and the last test checks that a label template keeps the branch it was
 * created for.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Tests.Start;
using Drabeno.Stubs.NetworkReceiptPrinter;

namespace Drabeno.LocalCore.Tests.Printing;

public sealed class PrintingTests
{
    [Fact]
    public async Task A_saved_network_printer_profile_prints_the_test_receipt_on_the_printer()
    {
        // The stub is declared before the host, so `await using` disposes it after the host.
        await using var printer = NetworkReceiptPrinter.Start();
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var printerId = await SaveReceiptPrinterAsync(client, printer.Port);

        var printed = await client.PostAsync($"/printers/{printerId}/test-print", null);
        printed.EnsureSuccessStatusCode();
        // bytesSent from the response is the count the stub must receive, so the wait below is
        // sized by what the server says it wrote.
        var bytesSent = (await printed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("bytesSent").GetInt32();

        // Waits up to five seconds for that many bytes to arrive.
        var received = await printer.WaitForBytesAsync(bytesSent, TimeSpan.FromSeconds(5));
        Assert.Equal(bytesSent, received.Length);
        Assert.Equal(new byte[] { 0x1B, 0x40 }, received[..2]);                    // ESC @
        Assert.Contains("TEST-00000001", Encoding.Latin1.GetString(received));
        Assert.Contains(": 80 mm", Encoding.Latin1.GetString(received));                // paper width in mm, not the enum's number
        // The range ^3..^1 leaves out the very last byte, so only the two command bytes before it
        // are compared.
        Assert.Equal(new byte[] { 0x1D, 0x56 }, received[^3..^1]);                  // GS V: partial cut
    }

    [Fact]
    public async Task A_label_job_reaches_the_label_printer_as_tspl_with_text_barcode_and_qr()
    {
        await using var labelPrinter = NetworkReceiptPrinter.Start();
        // RunContinuationsAsynchronously keeps the awaiting test from resuming on the stub's own
        // thread when the callback completes the source.
        var delivered = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The stub reports when the printer connection closes; only then is Received complete, so
        // the TSPL is read after this signal and not right after the job status.
        labelPrinter.ConnectionClosed = count => delivered.TrySetResult(count);
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);

        // copies 2 must come out as the quantity in the final PRINT 1,2 command.
        var status = await PrintOneLabelAsync(client, labelPrinter.Port, copies: 2);

        Assert.Equal("COMPLETED", status);
        await delivered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var tspl = Encoding.Latin1.GetString(labelPrinter.Received);
        Assert.Contains("SIZE 50 mm,30 mm", tspl);
        Assert.Contains("TEXT ", tspl);
        Assert.Contains("BARCODE", tspl);
        Assert.Contains("8690000000005", tspl);
        Assert.Contains("QRCODE", tspl);
        Assert.Contains("PRINT 1,2", tspl);
    }

    [Fact]
    public async Task Unreachable_printers_are_reported_test_print_as_409_with_the_adapter_code_and_label_job_as_failed()
    {
        // Binding to port 0 lets the system pick a free port, and stopping the listener right away
        // leaves that port with nothing listening, so connects to it are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var printerId = await SaveReceiptPrinterAsync(client, closedPort);

        var printed = await client.PostAsync($"/printers/{printerId}/test-print", null);
        // The label job tries the same closed port; unlike test-print, its failure shows only in
        // the job's final status.
        var labelStatus = await PrintOneLabelAsync(client, closedPort, copies: 1);

        // The refusal comes back as a 409 carrying the adapter's error code and a retryable flag.
        Assert.Equal(HttpStatusCode.Conflict, printed.StatusCode);
        var error = await printed.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("E_CONNECTION_REFUSED", error.GetProperty("code").GetString());
        Assert.True(error.GetProperty("isRetryable").GetBoolean());
        Assert.Equal("FAILED", labelStatus);
    }

    [Fact]
    public async Task A_label_template_made_for_another_branch_is_answered_as_created_for_that_branch()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var branch = Ulid.NewUlid();
        // A second branch row is inserted straight into the database for the tenant first setup
        // made, giving the template a branch id to name.
        using (var conn = host.OpenDb())
            await conn.ExecuteAsync("INSERT INTO branches (id, tenant_id, code, name, created_at, updated_at) SELECT @branch, id, 'S2', 'İkinci şube', @now, @now FROM tenants", new { branch, now = DateTimeOffset.UtcNow });

        var created = await client.PostAsJsonAsync("/backoffice/label-templates", new
        {
            name = "Şube etiketi", templateType = "PRODUCT_LABEL", widthMm = 50, heightMm = 30, orientation = "LANDSCAPE", dpi = 203, branchId = branch,
            config = new { schemaVersion = 1, elements = Array.Empty<object>() },
        });

        // The template is accepted with 201, and the answer must carry the requested branchId.
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.Equal(branch, (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("branchId").GetString());
    }

    /// <summary>
    /// Returns the saved profile's id; only the port and autoPrint vary between callers, and being
    /// internal lets the rest of the test assembly reuse it.
    /// </summary>
    internal static async Task<string?> SaveReceiptPrinterAsync(HttpClient client, int port, bool autoPrint = false)
    {
        var saved = await client.PostAsJsonAsync("/printers", new
        {
            name = "Kasa fiş yazıcısı", role = "SALE", connectionType = "NETWORK_TCP", isDefault = true, isActive = true,
            usbInterface = 0, host = "127.0.0.1", port, connectTimeoutMs = 2000, printTimeoutMs = 5000,
            paperWidthMm = 80, charactersPerLine = 48, encoding = "CP857", codePageNumber = 13,
            cutEnabled = true, cutType = "PARTIAL", feedLinesBeforeCut = 3,
            drawerEnabled = false, drawerOpenOn = "MANUAL_ONLY", drawerPin = 0, drawerPulseOnMs = 100, drawerPulseOffMs = 100,
            autoPrint, copies = 1, logoWidthPx = 0, isGlobalDefault = false, additionalRoles = Array.Empty<string>(),
        });
        saved.EnsureSuccessStatusCode();
        return (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
    }

    /// <summary>A TSPL label printer profile, a template with text, barcode and QR, and a job for the sample product; returns the job's final status.</summary>
    private static async Task<string?> PrintOneLabelAsync(HttpClient client, int port, int copies)
    {
        // Profile and template both use 50 × 30 mm at 203 dpi, so the SIZE line the label test
        // checks does not depend on which of the two the server uses.
        var profile = await client.PostAsJsonAsync("/backoffice/label-printers", new
        {
            name = "Raf etiketi", connectionType = "NETWORK_TCP", networkHost = "127.0.0.1", networkPort = port,
            commandLanguage = "TSPL", dpi = 203, defaultWidthMm = 50, defaultHeightMm = 30, sensorType = "GAP", gapMm = 2,
        });
        profile.EnsureSuccessStatusCode();
        // One element of each kind the label test looks for: text bound to product.name, an EAN13
        // barcode bound to product.primaryBarcode and a QR with fixed content.
        var template = await client.PostAsJsonAsync("/backoffice/label-templates", new
        {
            name = "Ürün etiketi", templateType = "PRODUCT_LABEL", widthMm = 50, heightMm = 30, orientation = "LANDSCAPE", dpi = 203,
            config = new
            {
                schemaVersion = 1,
                elements = new object[]
                {
                    new { id = "name", type = "text", x = 2, y = 2, width = 46, height = 6, bindingKey = "product.name", fontSizePt = 10 },
                    new { id = "barcode", type = "barcode", x = 2, y = 9, width = 30, height = 12, bindingKey = "product.primaryBarcode", symbology = "EAN13" },
                    new { id = "qr", type = "qr", x = 34, y = 9, width = 14, height = 14, staticContent = "https://drabeno.example/p", errorCorrection = "M" },
                },
            },
        });
        template.EnsureSuccessStatusCode();

        // The job id is made here and sent as the Idempotency-Key, and the same value then
        // addresses the job in the status route below.
        var jobId = Ulid.NewUlid();
        using var request = new HttpRequestMessage(HttpMethod.Post, "/backoffice/label-print-jobs")
        {
            Content = JsonContent.Create(new
            {
                templateId = (await template.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString(),
                printerProfileId = (await profile.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString(),
                jobType = "MANUAL",
                items = new[] { new { productId = (string?)null, requestedCopies = copies } },
            }),
        };
        request.Headers.Add("Idempotency-Key", jobId);
        (await client.SendAsync(request)).EnsureSuccessStatusCode();

        // Polls at most 100 times, 100 ms apart, so about ten seconds; a job still PENDING or
        // PROCESSING after that is returned as it stands.
        var status = "PENDING";
        for (var i = 0; i < 100 && status is "PENDING" or "PROCESSING"; i++)
        {
            await Task.Delay(100);
            var job = await client.GetFromJsonAsync<JsonElement>($"/backoffice/label-print-jobs/{jobId}");
            status = job.GetProperty("job").GetProperty("status").GetString();
        }
        return status;
    }

    /// <summary>The shop's first setup and sign-in as its administrator, through the program's own routes.</summary>
}
