/*
 * Exposes the customer pole display over HTTP: reading status and pushing live content need the
 * 'sale.create' policy, while settings, port listing, test, raw send and preview need
 * 'product.manage'. Live content is handed to the shared PoleDisplayWriter through Post. The test
 * and raw-send routes instead open their own device inside writer.RunExclusiveAsync. Incoming
 * settings arrive as strings, and TryMap parses the enum names, fills defaults and passes the
 * result through PoleDisplaySettingsMapper.Sanitize. ToDto and BuildOptions shape the responses,
 * so the client gets back the same enum names that TryMap accepts. Saving settings calls
 * writer.NotifySettingsChanged so the running writer picks up the new configuration.
 */
using Drabeno.DeviceSdk.PoleDisplay;
using Drabeno.DeviceSdk.Scale;
using Drabeno.LocalCore.Contracts;
using Drabeno.LocalCore.Devices.PoleDisplay;
using Drabeno.LocalCore.PoleDisplay;

namespace Drabeno.LocalCore.PoleDisplay;

/// <summary>
/// Musteri gostergesi yonetim endpoint'leri. Durum ve ekrana yazma
/// 'sale.create', ayarlar ve test islemleri 'product.manage' yetkisi ile korunur.
/// </summary>
public static class PoleDisplayEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Registers eight routes on the given builder and returns that same builder so the call can be
    /// chained in startup code.
    /// </summary>
    public static IEndpointRouteBuilder MapPoleDisplayEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/pole-display/status", GetStatusAsync)
            .RequireAuthorization("sale.create");

        app.MapPost("/pole-display/show", ShowAsync)
            .RequireAuthorization("sale.create");

        app.MapGet("/pole-display/settings", GetSettingsAsync)
            .RequireAuthorization("product.manage");
        app.MapPut("/pole-display/settings", SaveSettingsAsync)
            .RequireAuthorization("product.manage");
        app.MapGet("/pole-display/ports", GetPorts)
            .RequireAuthorization("product.manage");
        app.MapPost("/pole-display/test-connection", TestConnectionAsync)
            .RequireAuthorization("product.manage");
        app.MapPost("/pole-display/send-raw", SendRawAsync)
            .RequireAuthorization("product.manage");
        app.MapPost("/pole-display/preview", Preview)
            .RequireAuthorization("product.manage");

        return app;
    }

    private static async Task<IResult> GetStatusAsync(
        IPoleDisplaySettingsStore store,
        PoleDisplayWriter writer,
        CancellationToken ct)
    {
        // The Enabled flag comes from the persisted settings, while everything else comes from the
        // writer's live Status. A response can therefore show enabled true with connected false,
        // for example while the port is not open yet.
        var settings = await store.GetAsync(ct).ConfigureAwait(false);
        var status = writer.Status;
        return Results.Ok(new
        {
            enabled = settings.Enabled,
            connected = status.Connected,
            driver = status.Driver,
            portName = status.PortName,
            protocol = status.Protocol,
            errorCode = status.ErrorCode,
            errorMessage = status.ErrorMessage,
            connectedAtUtc = status.ConnectedAtUtc,
            lastRows = status.LastRows
        });
    }

    private static async Task<IResult> ShowAsync(
        PoleDisplayContentDto dto,
        IPoleDisplaySettingsStore store,
        PoleDisplayWriter writer,
        CancellationToken ct)
    {
        var settings = await store.GetAsync(ct).ConfigureAwait(false);
        // A disabled display short-circuits with 204 before the content is validated. A request
        // with an unknown Kind therefore gets 204 rather than 400 while the display is off.
        if (!settings.Enabled)
            return Results.NoContent();

        if (!TryMapContent(dto, out var content, out var error))
            return Results.BadRequest(new { message = error });

        // Post only hands the content to the writer. The 202 means the content was accepted, not
        // that the display was written, so failures are visible only through the status route.
        writer.Post(content);
        return Results.Accepted();
    }

    private static async Task<IResult> GetSettingsAsync(
        IPoleDisplaySettingsStore store,
        ISerialPortLister lister,
        CancellationToken ct)
    {
        var settings = await store.GetAsync(ct).ConfigureAwait(false);
        // Each settings read also returns a fresh options block, so the settings form gets the
        // current port list on every load.
        return Results.Ok(new { settings = ToDto(settings), options = BuildOptions(lister) });
    }

    private static async Task<IResult> SaveSettingsAsync(
        PoleDisplaySettingsDto dto,
        IPoleDisplaySettingsStore store,
        IScaleSettingsStore scaleStore,
        ISerialPortLister lister,
        PoleDisplayWriter writer,
        CancellationToken ct)
    {
        // The checks run in this order: parse the DTO, look up the driver, require a port, check
        // the port against the scale, save, then notify the writer. The first failing check
        // decides the 400 message.
        if (!TryMap(dto, out var settings, out var error))
            return Results.BadRequest(new { message = error });

        // The driver key is compared with ordinary string equality, so it must match the key
        // published by BuildOptions exactly, including case.
        var driver = PoleDisplayDeviceFactory.AvailableDrivers.FirstOrDefault(d => d.Key == settings.DriverKey);
        if (driver is null)
        {
            return Results.BadRequest(new { message = $"'{settings.DriverKey}' musteri gostergesi surucusu taninmiyor." });
        }

        // Both the port requirement and the scale conflict check apply only when the display is
        // enabled and the driver needs a port. Disabled settings can therefore be stored with an
        // empty port, or with the same port as the scale.
        if (settings.Enabled && driver.RequiresPort && string.IsNullOrWhiteSpace(settings.PortName))
        {
            return Results.BadRequest(new { message = "Gosterge acikken port secimi zorunludur." });
        }

        // Ayni COM portu hem terazide hem gostergede kullanilamaz.
        var scalePort = await Drabeno.LocalCore.Infrastructure.SerialPortReservations.ScalePortAsync(scaleStore, ct).ConfigureAwait(false);
        // The scale's port is read from its own settings store on every save. A conflict returns
        // the extra errorCode E_PORT_IN_USE so the client can tell it apart from other 400s.
        if (settings.Enabled && driver.RequiresPort
            && Drabeno.LocalCore.Infrastructure.SerialPortReservations.SamePort(settings.PortName, scalePort))
        {
            return Results.BadRequest(new
            {
                message = Drabeno.LocalCore.Infrastructure.SerialPortReservations.ConflictMessage(settings.PortName, "Terazi"),
                errorCode = "E_PORT_IN_USE"
            });
        }

        // The response is built from the value returned by SaveAsync rather than from the parsed
        // input, so it shows what the store actually kept.
        var saved = await store.SaveAsync(settings, ct).ConfigureAwait(false);

        // Calisan dongu yeni ayarla yeniden acilsin.
        writer.NotifySettingsChanged();

        return Results.Ok(new { settings = ToDto(saved), options = BuildOptions(lister) });
    }

    /// <summary>
    /// Lists serial ports on demand, without touching the stored settings.
    /// </summary>
    private static IResult GetPorts(ISerialPortLister lister)
        => Results.Ok(new { ports = lister.ListPorts() });

    /// <summary>
    /// When no body is sent, the stored settings are tested. A body is tested as given and never
    /// saved, which lets settings be tried before saving. Unlike saving, this path checks neither
    /// Enabled, a known driver key, nor a clash with the scale port.
    /// </summary>
    private static async Task<IResult> TestConnectionAsync(
        PoleDisplaySettingsDto? dto,
        IPoleDisplaySettingsStore store,
        IPoleDisplayDeviceFactory factory,
        PoleDisplayWriter writer,
        CancellationToken ct)
    {
        PoleDisplaySettings settings;
        if (dto is null)
        {
            settings = await store.GetAsync(ct).ConfigureAwait(false);
        }
        else if (!TryMap(dto, out settings!, out var error))
        {
            return Results.BadRequest(new { message = error });
        }

        // The port requirement is checked through the factory's static RequiresPort using only the
        // driver key.
        if (PoleDisplayDeviceFactory.RequiresPort(settings.DriverKey) && string.IsNullOrWhiteSpace(settings.PortName))
        {
            return Results.BadRequest(new { message = "Test icin port secimi zorunludur." });
        }

        // The sample uses Kind Paying. Its first line is digits only ("123.45") when the protocol
        // is VfdClear, and a text banner otherwise; the second line is fixed.
        var sample = new PoleDisplayContent
        {
            Kind = PoleDisplayContentKind.Paying,
            Line1 = settings.Protocol == PoleDisplayProtocol.VfdClear ? "123.45" : "DRABENO POS",
            Line2 = "TEST 123,45"
        };
        // The frame is formatted once and reused both for the device write and for the returned
        // rows and hex.
        var frame = PoleDisplayFormatter.Format(sample, settings);

        try
        {
            // The device is created, opened, written to, kept open for 150 ms and closed inside
            // the delegate. The using disposes it even when a step throws, while Close runs only
            // on success. The returned hex is encoded again from the same settings and frame
            // rather than read back from the device.
            var hexForDisplay = await writer.RunExclusiveAsync(async token =>
            {
                using var device = factory.Create(settings);
                await device.OpenAsync(token).ConfigureAwait(false);
                await device.ShowAsync(frame, token).ConfigureAwait(false);
                await Task.Delay(150, token).ConfigureAwait(false);
                device.Close();
                return Drabeno.DeviceSdk.PoleDisplay.PoleDisplayEscapes.ToHex(
                    Drabeno.Drivers.PoleDisplay.GenericSerial.PoleDisplayProtocolEncoder.EncodeFrame(settings, frame));
            }, ct).ConfigureAwait(false);

            return Results.Ok(new
            {
                success = true,
                driver = settings.DriverKey,
                portName = settings.PortName,
                baudRate = settings.BaudRate,
                protocol = settings.Protocol.ToString(),
                rows = frame.Rows,
                hex = hexForDisplay,
                timestampUtc = DateTimeOffset.UtcNow
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException or InvalidOperationException or ArgumentException)
        {
            // UnauthorizedAccessException maps to E_PORT_BUSY with a message naming the port, and
            // every other listed exception maps to E_NOT_CONNECTED with its own message; both
            // return 409. Exceptions outside the filter, such as cancellation through ct, are not
            // caught here.
            return Results.Json(new
            {
                success = false,
                driver = settings.DriverKey,
                errorCode = ex is UnauthorizedAccessException ? "E_PORT_BUSY" : "E_NOT_CONNECTED",
                message = ex is UnauthorizedAccessException
                    ? $"{settings.PortName} portu baska bir program tarafindan kullaniliyor."
                    : $"Gostergeye yazilamadi: {ex.Message}",
                detail = true
            }, statusCode: StatusCodes.Status409Conflict);
        }
    }

    /// <summary>
    /// Sends caller-supplied bytes using either the stored settings or the settings in the request.
    /// Settings are resolved before the payload is decoded, so invalid settings are reported first.
    /// </summary>
    private static async Task<IResult> SendRawAsync(
        PoleDisplayRawRequest request,
        IPoleDisplaySettingsStore store,
        IPoleDisplayDeviceFactory factory,
        PoleDisplayWriter writer,
        CancellationToken ct)
    {
        PoleDisplaySettings settings;
        if (request.Settings is null)
        {
            settings = await store.GetAsync(ct).ConfigureAwait(false);
        }
        else if (!TryMap(request.Settings, out settings!, out var mapError))
        {
            return Results.BadRequest(new { message = mapError });
        }

        // Data is decoded through PoleDisplayEscapes.Decode. A payload that decodes to zero bytes
        // is refused before any device is opened.
        var data = Drabeno.DeviceSdk.PoleDisplay.PoleDisplayEscapes.Decode(request.Data);
        if (data.Length == 0)
        {
            return Results.BadRequest(new { message = "Gonderilecek veri bos." });
        }

        if (PoleDisplayDeviceFactory.RequiresPort(settings.DriverKey) && string.IsNullOrWhiteSpace(settings.PortName))
        {
            return Results.BadRequest(new { message = "Port secimi zorunludur." });
        }

        try
        {
            // The device steps are the same as in the connection test, but SendRawAsync writes the
            // bytes unchanged, without formatting; the boolean result is discarded.
            _ = await writer.RunExclusiveAsync(async token =>
            {
                using var device = factory.Create(settings);
                await device.OpenAsync(token).ConfigureAwait(false);
                await device.SendRawAsync(data, token).ConfigureAwait(false);
                await Task.Delay(150, token).ConfigureAwait(false);
                device.Close();
                return true;
            }, ct).ConfigureAwait(false);

            // The byte count and hex are taken from the decoded payload, so the caller can check
            // what the escapes turned into.
            return Results.Ok(new
            {
                success = true,
                bytes = data.Length,
                hex = Drabeno.DeviceSdk.PoleDisplay.PoleDisplayEscapes.ToHex(data)
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException or InvalidOperationException or ArgumentException)
        {
            // Unlike the connection test, this failure response carries no errorCode and no
            // port-busy message.
            return Results.Json(new
            {
                success = false,
                message = $"Gostergeye yazilamadi: {ex.Message}"
            }, statusCode: StatusCodes.Status409Conflict);
        }
    }

    /// <summary>
    /// Performs no device I/O: it runs the formatter and encoder on the given settings and content
    /// and returns the results. The init sequence and the frame bytes are returned as separate hex
    /// strings, together with the formatted rows and the indicator name.
    /// </summary>
    private static IResult Preview(PoleDisplayPreviewRequest request)
    {
        if (!TryMap(request.Settings, out var settings, out var error))
            return Results.BadRequest(new { message = error });
        if (!TryMapContent(request.Content, out var content, out error))
            return Results.BadRequest(new { message = error });

        var frame = PoleDisplayFormatter.Format(content, settings);
        var init = Drabeno.Drivers.PoleDisplay.GenericSerial.PoleDisplayProtocolEncoder.EncodeInit(settings);
        var bytes = Drabeno.Drivers.PoleDisplay.GenericSerial.PoleDisplayProtocolEncoder.EncodeFrame(settings, frame);

        return Results.Ok(new
        {
            rows = frame.Rows,
            indicator = frame.Indicator.ToString(),
            initHex = Drabeno.DeviceSdk.PoleDisplay.PoleDisplayEscapes.ToHex(init),
            rowsHex = Drabeno.DeviceSdk.PoleDisplay.PoleDisplayEscapes.ToHex(bytes)
        });
    }

    /// <summary>
    /// Kind is parsed case-insensitively, so "paying" maps to Paying. Enum.TryParse also accepts
    /// numeric strings, so "1" parses as well. On failure, content stays PoleDisplayContent.Idle.
    /// Every other field is copied as-is, without validation.
    /// </summary>
    private static bool TryMapContent(PoleDisplayContentDto dto, out PoleDisplayContent content, out string? error)
    {
        content = PoleDisplayContent.Idle;
        error = null;

        if (!Enum.TryParse<PoleDisplayContentKind>(dto.Kind, ignoreCase: true, out var kind))
        {
            error = $"'{dto.Kind}' gecerli bir gosterge icerik turu degil.";
            return false;
        }

        content = new PoleDisplayContent
        {
            Kind = kind,
            LastItemName = dto.LastItemName,
            LastItemTotalMinor = dto.LastItemTotalMinor,
            GrandTotalMinor = dto.GrandTotalMinor,
            ProductName = dto.ProductName,
            NetKg = dto.NetKg,
            PaidMinor = dto.PaidMinor,
            ChangeMinor = dto.ChangeMinor,
            Line1 = dto.Line1,
            Line2 = dto.Line2
        };
        return true;
    }

    /// <summary>
    /// Protocol must parse, so a null or unknown name fails with a message quoting it. Parity and
    /// Charset fall back to None and Ascii only when null; a value that is present but invalid
    /// still fails.
    /// </summary>
    private static bool TryMap(PoleDisplaySettingsDto dto, out PoleDisplaySettings settings, out string? error)
    {
        // The out value is set to a default instance first, so it has a value on every failure
        // return.
        settings = new PoleDisplaySettings();
        error = null;

        if (!Enum.TryParse<PoleDisplayProtocol>(dto.Protocol, ignoreCase: true, out var protocol))
        {
            error = $"'{dto.Protocol}' gecerli bir gosterge protokolu degil.";
            return false;
        }

        if (!Enum.TryParse<PoleDisplayParity>(dto.Parity ?? nameof(PoleDisplayParity.None), ignoreCase: true, out var parity))
        {
            error = $"'{dto.Parity}' gecerli bir parity degeri degil.";
            return false;
        }

        if (!Enum.TryParse<PoleDisplayCharset>(dto.Charset ?? nameof(PoleDisplayCharset.Ascii), ignoreCase: true, out var charset))
        {
            error = $"'{dto.Charset}' gecerli bir karakter seti degil.";
            return false;
        }

        // Omitted optional fields take the defaults shown, for example 8 data bits, 1 stop bit, an
        // 8-second paid hold, a 1000 ms write timeout and a 3000 ms reconnect delay. BaudRate,
        // Columns, Rows and DriverKey are passed on unchanged. Once the enums parse, mapping
        // always succeeds, and whatever Sanitize returns becomes the result.
        settings = PoleDisplaySettingsMapper.Sanitize(new PoleDisplaySettings
        {
            Enabled = dto.Enabled,
            DriverKey = dto.DriverKey,
            Protocol = protocol,
            PortName = dto.PortName,
            BaudRate = dto.BaudRate,
            Parity = parity,
            DataBits = dto.DataBits ?? 8,
            StopBits = dto.StopBits ?? 1,
            Columns = dto.Columns,
            Rows = dto.Rows,
            Charset = charset,
            CodePageCommand = dto.CodePageCommand,
            WelcomeLine1 = dto.WelcomeLine1 ?? string.Empty,
            WelcomeLine2 = dto.WelcomeLine2 ?? string.Empty,
            TotalLabel = dto.TotalLabel ?? "TOPLAM",
            PaidLabel = dto.PaidLabel ?? "ODENEN",
            ChangeLabel = dto.ChangeLabel ?? "PARA USTU",
            ShowLastItem = dto.ShowLastItem ?? true,
            PaidHoldSeconds = dto.PaidHoldSeconds ?? 8,
            DecimalSeparator = dto.DecimalSeparator ?? ",",
            ThousandsSeparator = dto.ThousandsSeparator ?? true,
            ClearBeforeWrite = dto.ClearBeforeWrite ?? false,
            WriteTimeoutMs = dto.WriteTimeoutMs ?? 1000,
            ReconnectDelayMs = dto.ReconnectDelayMs ?? 3000,
            CustomInit = dto.CustomInit ?? string.Empty,
            CustomClear = dto.CustomClear ?? string.Empty,
            CustomRow1Prefix = dto.CustomRow1Prefix ?? string.Empty,
            CustomRow1Suffix = dto.CustomRow1Suffix ?? string.Empty,
            CustomRow2Prefix = dto.CustomRow2Prefix ?? string.Empty,
            CustomRow2Suffix = dto.CustomRow2Suffix ?? string.Empty,
            CustomIndicator = dto.CustomIndicator ?? string.Empty
        });

        return true;
    }

    /// <summary>
    /// Enums are written as their names, which TryMap parses back case-insensitively, so a client
    /// can echo a read response straight into a save.
    /// </summary>
    private static object ToDto(PoleDisplaySettings s) => new
    {
        enabled = s.Enabled,
        driverKey = s.DriverKey,
        protocol = s.Protocol.ToString(),
        portName = s.PortName,
        baudRate = s.BaudRate,
        parity = s.Parity.ToString(),
        dataBits = s.DataBits,
        stopBits = s.StopBits,
        columns = s.Columns,
        rows = s.Rows,
        charset = s.Charset.ToString(),
        codePageCommand = s.CodePageCommand,
        welcomeLine1 = s.WelcomeLine1,
        welcomeLine2 = s.WelcomeLine2,
        totalLabel = s.TotalLabel,
        paidLabel = s.PaidLabel,
        changeLabel = s.ChangeLabel,
        showLastItem = s.ShowLastItem,
        paidHoldSeconds = s.PaidHoldSeconds,
        decimalSeparator = s.DecimalSeparator,
        thousandsSeparator = s.ThousandsSeparator,
        clearBeforeWrite = s.ClearBeforeWrite,
        writeTimeoutMs = s.WriteTimeoutMs,
        reconnectDelayMs = s.ReconnectDelayMs,
        customInit = s.CustomInit,
        customClear = s.CustomClear,
        customRow1Prefix = s.CustomRow1Prefix,
        customRow1Suffix = s.CustomRow1Suffix,
        customRow2Prefix = s.CustomRow2Prefix,
        customRow2Suffix = s.CustomRow2Suffix,
        customIndicator = s.CustomIndicator
    };

    /// <summary>
    /// Ports are listed again on every call. Each driver's requiresPort flag is the same one the
    /// save check uses. Charset and parity keys come from nameof, so they always match the enum
    /// names TryMap accepts.
    /// </summary>
    private static object BuildOptions(ISerialPortLister lister) => new
    {
        ports = lister.ListPorts(),
        baudRates = PoleDisplaySettings.SupportedBaudRates,
        drivers = PoleDisplayDeviceFactory.AvailableDrivers
            .Select(d => new { key = d.Key, label = d.Label, requiresPort = d.RequiresPort })
            .ToArray(),
        protocols = PoleDisplaySettingsMapper.Presets.Select(p => new
        {
            protocol = p.Protocol.ToString(),
            label = p.Label,
            description = p.Description,
            columns = p.Columns,
            rows = p.Rows,
            decimalSeparator = p.DecimalSeparator,
            thousandsSeparator = p.ThousandsSeparator,
            numeric = p.Numeric
        }).ToArray(),
        charsets = new[]
        {
            new { key = nameof(PoleDisplayCharset.Ascii), label = "ASCII (Turkce harfler cevrilir: ş→s, ğ→g) — onerilen" },
            new { key = nameof(PoleDisplayCharset.Cp857), label = "CP857 (Turkce code page; cihaz destekliyorsa)" },
            new { key = nameof(PoleDisplayCharset.Cp437), label = "CP437 (IBM PC)" },
            new { key = nameof(PoleDisplayCharset.Cp1254), label = "Windows-1254 (Turkce)" }
        },
        parities = new[] { nameof(PoleDisplayParity.None), nameof(PoleDisplayParity.Odd), nameof(PoleDisplayParity.Even) }
    };
}
