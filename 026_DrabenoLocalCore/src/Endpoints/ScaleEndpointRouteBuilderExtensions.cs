/*
 * Exposes HTTP endpoints that read a serial-port scale, stream its live state, edit and validate
 * its settings, and run connection and raw-data tests. Every endpoint that would open a serial
 * port first checks two port owners: the customer display's reserved port and the continuous
 * reader held by ContinuousScaleCache. Reads are looked up by a settings fingerprint, so a reading
 * produced under old settings is never reported for new ones. When no reader holds the port, a
 * device is created through the factory for a one-off read or test. Settings arrive as a DTO, are
 * checked and sanitized by TryMap, and are sent back through ToDto with the options the settings
 * screen offers.
 */
using System.Text.Json;
using System.Threading.Channels;
using Drabeno.DeviceSdk.PoleDisplay;
using Drabeno.DeviceSdk.Scale;
using Drabeno.Drivers.Scale.SelesWtp;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Scale;

namespace Drabeno.LocalCore.Endpoints;

public static class ScaleEndpointRouteBuilderExtensions
{
    /// <summary>Port baska bir cihaz ya da okuyucu tarafindan kullaniliyor.</summary>
    private const string PortInUseCode = "E_PORT_IN_USE";

    /// <summary>
    /// Status and stream need the "sale.create" policy because the sales screen uses them. The
    /// settings, port list and test endpoints need "product.manage". The builder is returned so
    /// further mappings can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapScaleEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/scale/status", GetStatusAsync).RequireAuthorization("sale.create");
        app.MapGet("/scale/stream", StreamAsync).RequireAuthorization("sale.create");
        app.MapGet("/scale/settings", GetSettingsAsync).RequireAuthorization("product.manage");
        app.MapPut("/scale/settings", SaveSettingsAsync).RequireAuthorization("product.manage");
        app.MapGet("/scale/ports", GetPorts).RequireAuthorization("product.manage");
        app.MapPost("/scale/test-connection", TestConnectionAsync).RequireAuthorization("product.manage");
        app.MapPost("/scale/seles/raw-capture", RawCaptureAsync).RequireAuthorization("product.manage");
        app.MapPost("/scale/seles/test-regex", TestRegexAsync).RequireAuthorization("product.manage");

        return app;
    }

    /// <summary>
    /// Canli terazi agirligi. Surekli cikti tipinde okuyucu portu acik tutar (<see cref="ContinuousScaleCache"/>);
    /// burasi onun fingerprint'i eslesen son okumasini doner. Diger durumlarda tek okuma yapilir.
    /// </summary>
    internal static async Task<IResult> GetStatusAsync(
        IScaleDeviceFactory factory,
        IScaleSettingsStore settingsStore,
        ContinuousScaleCache continuousCache,
        Microsoft.Extensions.Logging.ILogger<Program> log,
        CancellationToken ct)
    {
        // The saved settings decide everything below. A port-requiring driver with no port stops
        // here with E_NOT_CONFIGURED before any cache lookup or port access.
        var settings = await settingsStore.GetAsync(ct).ConfigureAwait(false);
        if (NotConfiguredResult(settings) is { } notConfigured)
        {
            return notConfigured;
        }

        // The fingerprint is both the cache key and the source of IsContinuous and DriverLabel.
        // Reads made under different settings therefore have a different fingerprint and are not
        // returned.
        var fingerprint = ScaleSettingsFingerprint.From(settings);

        // Ana yol: surekli cikti okuyucusunun fingerprint'i eslesen son okumasi. Okuma yalnizca
        // kayitli ayarla eslesirse donulur; eski ayara ait okuma donmez.
        if (fingerprint.IsContinuous && continuousCache.TryGet(fingerprint, out var last))
        {
            // Maps a cached read to three shapes. Success gives 200 with stable, weight and
            // timestamp. NoData gives 200 with available=true and stable=false but no weight,
            // which the client shows as waiting. Any other error gives 409 with the error's code,
            // user message and retryable flag.
            return last.IsSuccess
                ? Results.Ok(new
                {
                    available = true,
                    stable = last.Value.Stable,
                    weightKg = last.Value.WeightKg,
                    readAtUtc = last.Value.ReadAtUtc,
                    driver = fingerprint.DriverLabel
                })
                : last.Error.Kind == ScaleErrorKind.NoData
                    ? Results.Ok(new
                    {
                        available = true,
                        stable = false,
                        driver = fingerprint.DriverLabel
                    })
                    : Results.Json(new
                    {
                        available = false,
                        driver = fingerprint.DriverLabel,
                        code = last.Error.Code,
                        message = last.Error.UserMessage,
                        retryable = last.Error.IsRetryable
                    },
                        statusCode: StatusCodes.Status409Conflict);
        }

        // Okuyucu bu portu tutuyor, fakat kayitli ayarla uretilmis bir okuma yok: serial'i yeniden
        // acmak yerine "Bekleyiniz" don.
        if (continuousCache.IsPortHeldByReader(settings.PortName))
        {
            // Reaching here means the reader owns the port but has no read for the current
            // fingerprint, for example because settings were just saved. Opening the port again
            // would conflict with the reader, so E_WAITING (retryable) is returned. The label is
            // DriverLabel for continuous settings, otherwise the raw DriverKey.
            return Results.Json(
                WaitingBody(fingerprint.IsContinuous ? fingerprint.DriverLabel : settings.DriverKey),
                statusCode: StatusCodes.Status409Conflict);
        }

        // Surekli cikti degil (ornegin Seles ENQ/ACK/DC1) ya da okuyucu hic baslamamis:
        // portu ac/sorgula, tek okuma.
        IScaleDevice scale;
        try
        {
            // Only InvalidOperationException from the factory becomes a 409 E_DRIVER body with the
            // exception message. Any other exception type leaves this method.
            scale = await factory.CreateAsync(settings, ct);
        }
        catch (InvalidOperationException ex)
        {
            return Results.Json(new { available = false, code = "E_DRIVER", message = ex.Message },
                statusCode: StatusCodes.Status409Conflict);
        }

        // One synchronous round of the driver's read for polled or handshake protocols, or when no
        // continuous reader is running. The same NoData and error mapping as the cached path is
        // applied, but the label is the device's DriverKey.
        var weight = await scale.ReadWeightAsync(ct);
        if (!weight.IsSuccess)
        {
            // Veri gelmiyor: bekleyiniz.
            if (weight.Error.Kind == ScaleErrorKind.NoData)
            {
                return Results.Ok(new
                {
                    available = true,
                    stable = false,
                    driver = scale.DriverKey
                });
            }

            // ManagedPortInUse goes back to the client without the diagnostic log entry. The other
            // failures below are logged with TechnicalDetail, while the response carries only
            // UserMessage.
            if (weight.Error.Kind == ScaleErrorKind.ManagedPortInUse)
            {
                return Results.Json(ToErrorBody(scale, weight.Error), statusCode: StatusCodes.Status409Conflict);
            }

            log.LogWarning(
                "[TANI] scale/status hata: code={Code} detay={Detail}",
                weight.Error.Code,
                weight.Error.TechnicalDetail);

            return Results.Json(
                ToErrorBody(scale, weight.Error),
                statusCode: StatusCodes.Status409Conflict);
        }

        var value = weight.Value;
        return Results.Ok(new
        {
            available = true,
            stable = value.Stable,
            weightKg = value.WeightKg,
            readAtUtc = value.ReadAtUtc,
            driver = scale.DriverKey
        });
    }

    /// <summary>
    /// Port gerektiren surucude port secilmemisse (PortName null/bos) acik bir mesajla 409 doner;
    /// aksi halde null. Portu olmayan suruculer etkilenmez.
    /// </summary>
    private static IResult? NotConfiguredResult(ScaleSettings settings)
    {
        // A driver key that is not in AvailableDrivers gives null from FirstOrDefault, and null ==
        // true is false. Unknown drivers are therefore treated as not needing a port, and this
        // check returns null for them.
        var driverRequiresPort = ScaleDeviceFactory.AvailableDrivers
            .FirstOrDefault(d => d.Key == settings.DriverKey)?.RequiresPort == true;

        // A port name that is only whitespace counts as missing, the same as null or empty.
        return driverRequiresPort && string.IsNullOrWhiteSpace(settings.PortName)
            ? Results.Json(
                new
                {
                    available = false,
                    driver = settings.DriverKey,
                    code = "E_NOT_CONFIGURED",
                    message = "Terazi portu yapılandırılmamış. Ayarlar ▸ Terazi Ayarları bölümünden port seçin.",
                    retryable = false
                },
                statusCode: StatusCodes.Status409Conflict)
            : null;
    }

    /// <summary>
    /// Surekli cikti terazilerinde canli durumu Server-Sent Events (<c>text/event-stream</c>) olarak yayinlar.
    /// <see cref="ContinuousScaleCache"/> degisimleri olay kanali uzerinden gelir; port yeniden acilmaz.
    /// <paramref name="ct"/> istek kopunca ya da uygulama kapanirken akis sonlanir.
    /// </summary>
    internal static async Task<IResult> StreamAsync(
        HttpContext http,
        IScaleSettingsStore settingsStore,
        ContinuousScaleCache continuousCache,
        ScaleStatusEventBus events,
        IHostApplicationLifetime lifetime,
        CancellationToken ct)
    {
        // The linked token ends the stream when either the request is aborted or the host starts
        // stopping. Otherwise an open SSE connection could hold the shutdown until the client
        // left. The using disposes the linked source once the stream returns.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.ApplicationStopping);
        return await StreamCoreAsync(
            http,
            settingsStore,
            continuousCache,
            events,
            StreamKeepAliveInterval,
            StreamSettingsCheckInterval,
            linked.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Does the streaming work, taking the keep-alive and settings-check intervals as arguments
    /// instead of reading the static fields. The method returns only after the loop exits, so the
    /// response body is written here and Results.Empty adds nothing further.
    /// </summary>
    internal static async Task<IResult> StreamCoreAsync(
        HttpContext http,
        IScaleSettingsStore settingsStore,
        ContinuousScaleCache continuousCache,
        ScaleStatusEventBus events,
        TimeSpan keepAliveInterval,
        TimeSpan settingsCheckInterval,
        CancellationToken ct)
    {
        var settings = await settingsStore.GetAsync(ct).ConfigureAwait(false);
        if (NotConfiguredResult(settings) is { } notConfigured)
        {
            return notConfigured;
        }

        var fingerprint = ScaleSettingsFingerprint.From(settings);
        // Polled and handshake protocols have no continuous reader that produces change events, so
        // they get a 409 E_NOT_STREAMABLE JSON reply instead of an event stream. Headers are not
        // yet switched to SSE at this point.
        if (!fingerprint.IsContinuous)
        {
            return Results.Json(
                new
                {
                    available = false,
                    driver = settings.DriverKey,
                    code = "E_NOT_STREAMABLE",
                    message = "Bu terazi surekli cikti vermiyor; durum /scale/status ile yoklanir.",
                    retryable = false
                },
                statusCode: StatusCodes.Status409Conflict);
        }

        var response = http.Response;
        response.Headers.ContentType = "text/event-stream";
        response.Headers.CacheControl = "no-cache";
        response.Headers["X-Accel-Buffering"] = "no"; // Proxy (nginx) buffering'i kapat; yerel proxy yok ama guvenli.

        // The subscription is taken before the initial state is computed. Any change published
        // after this point is queued in the channel, so a change that lands between choosing the
        // initial state and entering the loop is not lost. The finally block releases it by Id.
        var sub = events.Subscribe();
        try
        {
            // SSE comment: hemen bir baslangic yorumu gonder.
            await response.WriteAsync(": scale stream açık\n\n", ct).ConfigureAwait(false);

            // Ilk durum: son yayinlanan durum, yoksa son okuma, o da yoksa "Bekleyiniz".
            var current = continuousCache.TryGetLastEmitted(fingerprint, out var lastEmitted)
                ? lastEmitted
                : continuousCache.TryGet(fingerprint, out var last)
                    ? ScaleStatusPayload.FromResult(fingerprint, last)
                    : ScaleStatusPayload.Waiting(fingerprint.DriverLabel);
            // The initial state falls back in three steps. First the last payload the cache
            // emitted for this fingerprint, then a payload built from the last raw read, and
            // finally a Waiting payload. `current` then tracks what the client last received, so
            // the loop can skip duplicates.
            await WriteStatusEventAsync(response, current, ct).ConfigureAwait(false);
            var lastWrite = DateTimeOffset.UtcNow;
            var lastSettingsCheck = lastWrite;

            var reader = sub.Channel.Reader;
            while (!ct.IsCancellationRequested)
            {
                var timedOut = false;
                var more = true;
                // Each wait is capped at settingsCheckInterval by a child token. An idle channel
                // therefore still wakes the loop about once per interval to check settings and
                // send keep-alives. With the default 1 s interval and no scale events, the loop
                // runs roughly once a second.
                using (var tick = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    tick.CancelAfter(settingsCheckInterval);
                    try
                    {
                        // WaitToReadAsync returns false only when the channel has been completed
                        // and drained. The filter treats cancellation as a timeout only while the
                        // outer token is alive. A real disconnect or shutdown propagates to the
                        // outer catch instead.
                        more = await reader.WaitToReadAsync(tick.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        timedOut = true;
                    }
                }

                // A timeout still runs the checks below. Only a completed channel (no timeout and
                // more == false) ends the stream.
                if (!timedOut && !more)
                {
                    break;
                }

                // Drains every queued change without waiting. Changes for other fingerprints are
                // skipped, because the bus is shared and may carry events from a reader opened
                // with different settings.
                while (reader.TryRead(out var change))
                {
                    var changedFingerprint = change.Fingerprint;
                    if (!changedFingerprint.Equals(fingerprint))
                    {
                        continue;
                    }

                    // SameStateAs suppresses events that would not change what the client shows.
                    // Only real state transitions are written, and each one resets the keep-alive
                    // timer.
                    if (!change.Status.SameStateAs(current))
                    {
                        current = change.Status;
                        await WriteStatusEventAsync(response, current, ct).ConfigureAwait(false);
                        lastWrite = DateTimeOffset.UtcNow;
                    }
                }

                var settingsNow = DateTimeOffset.UtcNow;
                // With the 1 s default, the settings store is read at most about once per second
                // rather than on every wake-up. Changed settings or an emptied port end the
                // stream, so the client can fall back to /scale/status and reconnect under the new
                // fingerprint.
                if (settingsNow - lastSettingsCheck >= settingsCheckInterval)
                {
                    lastSettingsCheck = settingsNow;
                    var currentSettings = await settingsStore.GetAsync(ct).ConfigureAwait(false);
                    var changedFingerprint = ScaleSettingsFingerprint.From(currentSettings);
                    if (!changedFingerprint.Equals(fingerprint) || string.IsNullOrWhiteSpace(currentSettings.PortName))
                    {
                        break; // Ayar degisti/port bosaldi: istemci /scale/status'tan yeniden yoklayacak
                    }
                }

                // Keep-alives are sent only after keepAliveInterval without any write, so a scale
                // that keeps changing never triggers one. With the 10 s default, an idle stream
                // gets a comment line about every 10 to 11 s, because the check runs only when the
                // 1 s wait wakes.
                if (settingsNow - lastWrite >= keepAliveInterval)
                {
                    // Idle soket kontrolu: keepalive yazimi kopuk soketi yakalar ve finally'deki
                    // temizlige gider. SSE comment'i: EventSource bunu event olarak gormez;
                    // proxy/tarayici idle kapatamaz.
                    await response.WriteAsync(": keepalive\n\n", ct).ConfigureAwait(false);
                    await response.Body.FlushAsync(ct).ConfigureAwait(false);
                    lastWrite = settingsNow;
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException || ct.IsCancellationRequested)
        {
            // Istemci koptu / uygulama kapaniyor: normal yasam dongusu.
        }
        finally
        {
            events.Unsubscribe(sub.Id);
        }

        return Results.Empty;
    }

    /// <summary>
    /// Writes one named SSE event: an "event: scale.status" line, a single "data:" line holding the
    /// JSON, and a blank line that ends the event. The payload is serialized without indentation,
    /// so it stays on the single data line SSE needs. The flush pushes each event out immediately
    /// instead of leaving it in the response buffer.
    /// </summary>
    private static async Task WriteStatusEventAsync(
        HttpResponse response,
        ScaleStatusPayload status,
        CancellationToken ct)
    {
        var payload = JsonSerializer.Serialize(status, StreamJson);
        await response.WriteAsync($"event: scale.status\ndata: {payload}\n\n", ct).ConfigureAwait(false);
        await response.Body.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Web defaults give camelCase property names. Null properties are left out, so a waiting or
    /// error payload carries no weightKg field rather than an explicit null.
    /// </summary>
    private static readonly JsonSerializerOptions StreamJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// SSE yorum satiri (<c>: keepalive</c>) cadence'i. 10 sn: Kestrel/proxy idle kapatmasina karsi;
    /// yazilamazsa catch ile temizleniyor.
    /// </summary>
    internal static readonly TimeSpan StreamKeepAliveInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Stream icinden ayar degisimi ve port bosalma kontrolu cadence'i.
    /// </summary>
    internal static readonly TimeSpan StreamSettingsCheckInterval = TimeSpan.FromSeconds(1);

    private static async Task<IResult> GetSettingsAsync(
        IScaleSettingsStore store,
        IPoleDisplaySettingsStore poleDisplayStore,
        ISerialPortLister lister,
        CancellationToken ct)
    {
        // The pole display's port is read on every request, so the reserved-port list reflects the
        // current display settings.
        var settings = await store.GetAsync(ct);
        // Musteri gostergesinin kullandigi port seceneklerde rezerve olarak isaretlenir.
        var polePort = await SerialPortReservations.PoleDisplayPortAsync(poleDisplayStore, ct);
        return Results.Ok(new
        {
            settings = ToDto(settings),
            options = BuildOptions(lister, polePort)
        });
    }

    internal static async Task<IResult> SaveSettingsAsync(
        ScaleSettingsDto dto,
        IScaleSettingsStore store,
        IPoleDisplaySettingsStore poleDisplayStore,
        ISerialPortLister lister,
        CancellationToken ct)
    {
        // Validation runs in order: DTO parsing, a known driver, a port when the driver needs one,
        // then no clash with the display port. The first failure returns 400 and nothing is saved.
        if (!TryMap(dto, out var settings, out var error))
        {
            return Results.BadRequest(new { message = error });
        }

        var driver = ScaleDeviceFactory.AvailableDrivers.FirstOrDefault(d => d.Key == settings.DriverKey);
        if (driver is null)
        {
            return Results.BadRequest(new { message = $"'{settings.DriverKey}' terazi surucusu taninmiyor." });
        }

        if (driver.RequiresPort && string.IsNullOrWhiteSpace(settings.PortName))
        {
            return Results.BadRequest(new { message = "Bu surucu icin port secimi zorunludur." });
        }

        // Ekran ile terazi ayni portu paylasamaz.
        var polePort = await SerialPortReservations.PoleDisplayPortAsync(poleDisplayStore, ct);
        // The display clash is checked only for drivers that need a port, so a portless driver is
        // never blocked by a leftover port name.
        if (driver.RequiresPort && SerialPortReservations.SamePort(settings.PortName, polePort))
        {
            return Results.BadRequest(new
            {
                message = SerialPortReservations.ConflictMessage(settings.PortName, "Musteri gostergesi"),
                code = PortInUseCode
            });
        }

        // The reply is built from what the store returned rather than from the request. Any
        // normalization the store applies is therefore visible to the caller, together with
        // freshly built options.
        var saved = await store.SaveAsync(settings, ct);
        return Results.Ok(new { settings = ToDto(saved), options = BuildOptions(lister, polePort) });
    }

    private static IResult GetPorts(ISerialPortLister lister)
    {
        return Results.Ok(new { ports = lister.ListPorts() });
    }

    /// <summary>Port baska bir kullanimdayken terazi testlerinin verdigi 409 yaniti.</summary>
    private static IResult PortInUse(ScaleSettings settings, string message) =>
        Results.Json(
            new
            {
                available = false,
                driver = settings.DriverKey,
                code = PortInUseCode,
                message,
                retryable = false
            },
            statusCode: StatusCodes.Status409Conflict);

    internal static async Task<IResult> TestConnectionAsync(
        ScaleSettingsDto? dto,
        IScaleSettingsStore store,
        IScaleDeviceFactory factory,
        ContinuousScaleCache continuousCache,
        IPoleDisplaySettingsStore poleDisplayStore,
        CancellationToken ct)
    {
        ScaleSettings settings;
        if (dto is not null)
        {
            // An empty body tests the saved settings; a body tests unsaved settings as given,
            // after the same mapping as save. Unlike SaveSettingsAsync, this method performs no
            // known-driver or required-port check.
            if (!TryMap(dto, out settings, out var error))
            {
                return Results.BadRequest(new { message = error });
            }
        }
        else
        {
            settings = await store.GetAsync(ct);
        }

        // Musteri gostergesinin kullandigi portta terazi test edilmez; acik bir cakisma mesaji doner.
        var polePort = await SerialPortReservations.PoleDisplayPortAsync(poleDisplayStore, ct);
        // This display clash check applies to every driver, regardless of whether it needs a port.
        if (SerialPortReservations.SamePort(settings.PortName, polePort))
        {
            return PortInUse(settings, SerialPortReservations.ConflictMessage(settings.PortName, "Musteri gostergesi"));
        }

        if (continuousCache.IsPortHeldByReader(settings.PortName))
        {
            var fingerprint = ScaleSettingsFingerprint.From(settings);
            var openFingerprint = continuousCache.OpenFingerprint;
            // If the reader holding the port runs exactly these settings, its reads already prove
            // the link, and the test is answered from the cache. If the settings differ, the port
            // cannot be reopened to try them. The caller gets 409 E_PORT_IN_USE, which asks them
            // to save first so the reader reconnects with the new settings.
            if (openFingerprint is { } open && open.Equals(fingerprint))
            {
                return await TestFromReaderAsync(settings, fingerprint, continuousCache, ct);
            }

            return PortInUse(settings, $"{settings.PortName} portu su an kayitli terazi ayariyla okunuyor. Yeni ayari denemek icin once Kaydet'e basin; okuyucu yeni ayarla yeniden baglanir.");
        }

        IScaleDevice scale;
        try
        {
            scale = await factory.CreateAsync(settings, ct);
        }
        catch (InvalidOperationException ex)
        {
            // Factory rejection is a 400 here, whereas /scale/status reports the same exception as
            // a 409 E_DRIVER.
            return Results.BadRequest(new { message = ex.Message });
        }

        var result = await scale.TestConnectionAsync(ct);
        if (!result.IsSuccess)
        {
            return Results.Json(
                ToErrorBody(scale, result.Error),
                statusCode: StatusCodes.Status409Conflict);
        }

        var info = result.Value;
        return Results.Ok(new
        {
            available = true,
            driver = info.Driver,
            portName = info.PortName,
            baudRate = info.BaudRate,
            model = info.Model,
            checkedAtUtc = info.CheckedAtUtc
        });
    }

    /// <summary>
    /// Shared E_WAITING body, used when a reader holds the port but no matching read exists yet. It
    /// is marked retryable so the client keeps polling.
    /// </summary>
    private static object WaitingBody(string driver) =>
        new
        {
            available = false,
            driver,
            code = "E_WAITING",
            message = "Terazi baglandi, veri bekleniyor. Terazinin acik oldugunu kontrol edin.",
            retryable = true
        };

    /// <summary>
    /// Okuyucu portu tutuyor; port yeniden acilmaz, sonuc okuyucunun son okumasindan uretilir.
    /// </summary>
    private static async Task<IResult> TestFromReaderAsync(
        ScaleSettings settings,
        ScaleSettingsFingerprint fingerprint,
        ContinuousScaleCache cache,
        CancellationToken ct)
    {
        // The wait budget is the read timeout, raised to at least 2000 ms, plus 1000 ms. With
        // ReadTimeoutMs 500 this gives 2000+1000 = 3000 ms, about 30 polls at 100 ms. With 4000 it
        // gives 5000 ms.
        var deadline = DateTimeOffset.UtcNow.AddMilliseconds(Math.Max(settings.ReadTimeoutMs, 2000) + 1000);
        while (true)
        {
            // The first matching read ends the wait. Success and NoData both count as a working
            // connection. Since no device reported a model, model is null and port and baud come
            // from the settings.
            if (cache.TryGet(fingerprint, out var last))
            {
                // NoData: port acik ama terazi henuz veri gondermedi; baglanti basarili sayilir.
                if (last.IsSuccess || last.Error.Kind == ScaleErrorKind.NoData)
                {
                    return Results.Ok(new
                    {
                        available = true,
                        driver = fingerprint.DriverLabel,
                        portName = settings.PortName,
                        baudRate = settings.BaudRate,
                        model = (string?)null,
                        checkedAtUtc = DateTimeOffset.UtcNow
                    });
                }

                return Results.Json(
                    new
                    {
                        available = false,
                        driver = fingerprint.DriverLabel,
                        code = last.Error.Code,
                        message = last.Error.UserMessage,
                        retryable = last.Error.IsRetryable
                    },
                    statusCode: StatusCodes.Status409Conflict);
            }

            if (DateTimeOffset.UtcNow >= deadline)
            {
                return Results.Json(WaitingBody(fingerprint.DriverLabel), statusCode: StatusCodes.Status409Conflict);
            }

            // The 100 ms delay honours the request token, so an aborted request ends the polling
            // with a cancellation exception.
            await Task.Delay(100, ct);
        }
    }

    /// <summary>
    /// Seles WTP "surekli cikti (regex)" ham satirlarini en fazla 100 satir / 5 sn sinirli toplar
    /// (Ham Veri Testi). Yalnizca <see cref="ScaleProtocol.SelesRegexContinuous"/> icin; cihaz
    /// <see cref="SelesWtpScaleDevice"/> degilse 400 doner.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Body bossa <see cref="IScaleSettingsStore.GetAsync"/> kaydedilmis ayarlari okur;
    /// body doluysa DTO normalize edilip kullanilir.
    /// </para>
    /// </remarks>
    private static async Task<IResult> RawCaptureAsync(
        ScaleSettingsDto? dto,
        IScaleSettingsStore store,
        IScaleDeviceFactory factory,
        ContinuousScaleCache continuousCache,
        IPoleDisplaySettingsStore poleDisplayStore,
        CancellationToken ct)
    {
        ScaleSettings settings;
        if (dto is not null)
        {
            if (!TryMap(dto, out settings, out var mapError))
            {
                return Results.BadRequest(new { message = mapError });
            }
        }
        else
        {
            settings = await store.GetAsync(ct);
        }

        // Musteri gostergesinin ya da surekli okuyucunun tuttugu port yeniden acilmaz.
        var polePort = await SerialPortReservations.PoleDisplayPortAsync(poleDisplayStore, ct);
        // Port checks come before the driver and protocol check. A request on a busy port gets 409
        // E_PORT_IN_USE even when its settings would also be rejected with 400.
        if (SerialPortReservations.SamePort(settings.PortName, polePort))
        {
            return PortInUse(settings, SerialPortReservations.ConflictMessage(settings.PortName, "Musteri gostergesi"));
        }

        if (continuousCache.IsPortHeldByReader(settings.PortName))
        {
            return PortInUse(settings, $"{settings.PortName} portu su an surekli okuyucu tarafindan kullaniliyor; Ham Veri Testi bu sirada yapilamaz.");
        }

        // Both the driver key and the protocol must match. The type check after device creation
        // then makes sure the factory actually produced the Seles device that offers
        // CaptureRawAsync.
        if (settings.DriverKey != "seles-wtp" ||
            settings.Protocol != ScaleProtocol.SelesRegexContinuous)
        {
            return Results.BadRequest(new
            {
                message = "Ham Veri Testi yalnizca Seles WTP - surekli cikti (regex) protokolunde kullanilabilir."
            });
        }

        IScaleDevice scale;
        try
        {
            scale = await factory.CreateAsync(settings, ct);
        }
        catch (InvalidOperationException ex)
        {
            return Results.BadRequest(new { message = ex.Message });
        }

        if (scale is not SelesWtpScaleDevice seles)
        {
            return Results.BadRequest(new { message = "Secili surucu Ham Veri Testi'ni desteklemiyor." });
        }

        // Up to 100 lines or 5000 ms, per the arguments passed. A failed capture is turned into
        // the common 409 error body.
        var capture = await seles.CaptureRawAsync(100, 5000, ct);
        if (!capture.IsSuccess)
        {
            return Results.Json(
                ToErrorBody(scale, capture.Error),
                statusCode: StatusCodes.Status409Conflict);
        }

        // When no pattern is saved, the built-in default pattern is echoed, so the UI shows the
        // regex that was actually applied. Each line is sent both as received and in the escaped
        // visible form.
        return Results.Ok(new
        {
            driver = scale.DriverKey,
            regex = settings.SelesRegexPattern
                ?? "^(ST|US),GS:\\s*([-+]?\\s*\\d+\\.\\d+)kg",
            entries = capture.Value.Select(r => new SelesRawCaptureEntry(
                    RawText: r.RawText,
                    RawVisible: VisibleWhitespace(r.RawText),
                    Matched: r.Matched,
                    Capture: r.Capture,
                    WeightKg: r.WeightKg,
                    Status: r.Status,
                    Reason: r.Reason,
                    CapturedAtUtc: r.CapturedAtUtc))
                .ToArray()
        });
    }

    /// <summary>
    /// Verilen regex'i tek bir ham satirda dener ve sonucu <see cref="SelesRawCaptureEntry"/> olarak
    /// doner; ayar kaydedilmez, terazi portu acilmaz. Regex bossa varsayilan desen kullanilir.
    /// Gecersiz regex 400.
    /// </summary>
    private static IResult TestRegexAsync(SelesTestRegexRequest request)
    {
        const string fallback = "^(ST|US),GS:\\s*([-+]?\\s*\\d+\\.\\d+)kg";
        // A missing or whitespace-only regex falls back to the default pattern. Compile errors
        // come back as 400 with the parser's message, and nothing is saved or opened.
        var pattern = string.IsNullOrWhiteSpace(request.Regex) ? fallback : request.Regex;
        if (!Drabeno.Drivers.Scale.SelesWtp.SelesRegexFrameParser.TryCompile(pattern, out var regex, out var error))
        {
            return Results.BadRequest(new { message = error });
        }

        const int captureGroup = 2; // Varsayilan desende 1. grup ST/US, 2. grup agirliktir
        // Group 2 is fixed here regardless of any saved SelesCaptureGroup setting.
        var result = Drabeno.Drivers.Scale.SelesWtp.SelesRegexFrameParser.Parse(request.RawLine, regex, captureGroup);

        // Capture holds the parsed weight formatted to at most three decimals (1.25 gives "1.25"),
        // but only when the parse both succeeded and found a raw value. Status is the string
        // "Accepted" or "Rejected" from Success, and Reason carries the parser's error message.
        return Results.Ok(new SelesRawCaptureEntry(
            RawText: request.RawLine,
            RawVisible: VisibleWhitespace(request.RawLine),
            Matched: result.Success,
            Capture: result.RawValue == null
                ? null
                : result.Success ? result.Weight!.Value.ToString("0.###") : null,
            WeightKg: result.Weight,
            Status: result.Success ? "Accepted" : "Rejected",
            Reason: result.ErrorMessage,
            CapturedAtUtc: DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Makes control characters and spaces visible for display. For example, "ST,GS: 1.25kg\r\n"
    /// becomes "ST,GS:·1.25kg\r\n" with literal backslash sequences. Null becomes an empty string.
    /// </summary>
    private static string VisibleWhitespace(string? raw)
    {
        if (raw is null) return string.Empty;
        return raw
            .Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal)
            .Replace("\t", "\\t", StringComparison.Ordinal)
            .Replace(" ", "·", StringComparison.Ordinal);
    }

    /// <summary>
    /// DTO'yu dogrular ve temizlenmis terazi ayarlarina cevirir; gecersizse hata mesajiyla false doner.
    /// </summary>
    private static bool TryMap(ScaleSettingsDto dto, out ScaleSettings settings, out string? error)
    {
        // The out parameters are assigned up front because every early return must leave them set.
        // On failure the caller gets an empty ScaleSettings and the message.
        settings = new ScaleSettings();
        error = null;

        // Protocol has no default and must parse, case-insensitively. Parity, line ending and
        // stabilization mode default to None, CrLf and DeviceReported when omitted, but an
        // unrecognized value is rejected.
        if (!Enum.TryParse<ScaleProtocol>(dto.Protocol, ignoreCase: true, out var protocol))
        {
            error = $"'{dto.Protocol}' gecerli bir terazi protokolu degil.";
            return false;
        }

        if (!Enum.TryParse<ScaleParity>(dto.Parity ?? "None", ignoreCase: true, out var parity))
        {
            error = $"'{dto.Parity}' gecerli bir parity degeri degil.";
            return false;
        }

        if (!Enum.TryParse<ScaleLineEnding>(dto.LineEnding ?? "CrLf", ignoreCase: true, out var lineEnding))
        {
            error = $"'{dto.LineEnding}' gecerli bir satir sonu degeri degil.";
            return false;
        }

        if (!Enum.TryParse<ScaleStabilizationMode>(dto.StabilizationMode ?? "DeviceReported", ignoreCase: true, out var stabMode))
        {
            error = $"'{dto.StabilizationMode}' gecerli bir stabilizasyon modu degil.";
            return false;
        }

        // Bos regex null birakilir (varsayilan desen); girilen regex derlenemiyorsa reddedilir.
        var selesRegex = string.IsNullOrWhiteSpace(dto.SelesRegexPattern) ? null : dto.SelesRegexPattern.Trim();
        if (selesRegex is not null
            && !SelesRegexFrameParser.TryCompile(selesRegex, out _, out var regexError))
        {
            error = regexError;
            return false;
        }

        // Aclas OS2X surucusu her zaman kendi surekli cikti protokoluyle calisir.
        if (string.Equals(dto.DriverKey, "aclas-os2x", StringComparison.Ordinal))
        {
            protocol = ScaleProtocol.AclasContinuous;
        }

        // Optional DTO fields get fixed defaults here, such as 3 stable samples, a 0.005 kg
        // tolerance, 300 ms minimum stable time and a 4096-byte line buffer. Sanitize then runs
        // over the whole object before it is returned.
        settings = ScaleSettingsMapper.Sanitize(new ScaleSettings
        {
            DriverKey = dto.DriverKey,
            Protocol = protocol,
            PortName = dto.PortName,
            BaudRate = dto.BaudRate,
            Parity = parity,
            DataBits = dto.DataBits,
            StopBits = dto.StopBits,
            ReadTimeoutMs = dto.ReadTimeoutMs,
            PollIntervalMs = dto.PollIntervalMs,
            PollRequest = dto.PollRequest ?? "\\x05",
            AckByte = dto.AckByte ?? 0x06,
            Dc1Request = dto.Dc1Request ?? "\\x11",
            HandshakeTimeoutMs = dto.HandshakeTimeoutMs ?? 800,
            AllowManualWeighEntry = dto.AllowManualWeighEntry,
            AllowManualWeighOnScaleFault = dto.AllowManualWeighOnScaleFault ?? true,
            LineEnding = lineEnding,
            SelesRegexPattern = selesRegex,
            SelesCaptureGroup = dto.SelesCaptureGroup ?? 2,
            SelesStableCaptureGroup = dto.SelesStableCaptureGroup ?? 1,
            SelesStableToken = dto.SelesStableToken ?? "ST",
            CapacityKg = dto.CapacityKg,
            StabilizationMode = stabMode,
            StableSampleCount = dto.StableSampleCount ?? 3,
            StableToleranceKg = dto.StableToleranceKg ?? 0.005m,
            MinimumStableDurationMs = dto.MinimumStableDurationMs ?? 300,
            DuplicateSuppressMs = dto.DuplicateSuppressMs ?? 500,
            MaxLineBufferBytes = dto.MaxLineBufferBytes ?? 4096
        });

        return true;
    }

    /// <summary>
    /// Enums are sent as their names, so the same strings parse back in TryMap. `polled` is derived
    /// from the protocol rather than stored. A null regex is shown as the built-in default pattern,
    /// so the form never shows an empty pattern field.
    /// </summary>
    private static object ToDto(ScaleSettings s) => new
    {
        driverKey = s.DriverKey,
        protocol = s.Protocol.ToString(),
        portName = s.PortName,
        baudRate = s.BaudRate,
        parity = s.Parity.ToString(),
        dataBits = s.DataBits,
        stopBits = s.StopBits,
        readTimeoutMs = s.ReadTimeoutMs,
        pollIntervalMs = s.PollIntervalMs,
        pollRequest = s.PollRequest,
        ackByte = s.AckByte,
        dc1Request = s.Dc1Request,
        handshakeTimeoutMs = s.HandshakeTimeoutMs,
        polled = s.Protocol.IsPolled(),
        allowManualWeighEntry = s.AllowManualWeighEntry,
        allowManualWeighOnScaleFault = s.AllowManualWeighOnScaleFault,
        lineEnding = s.LineEnding.ToString(),
        selesRegexPattern = s.SelesRegexPattern ?? "^(ST|US),GS:\\s*([-+]?\\s*\\d+\\.\\d+)kg",
        selesCaptureGroup = s.SelesCaptureGroup,
        selesStableCaptureGroup = s.SelesStableCaptureGroup,
        selesStableToken = s.SelesStableToken,
        capacityKg = s.CapacityKg,
        stabilizationMode = s.StabilizationMode.ToString(),
        stableSampleCount = s.StableSampleCount,
        stableToleranceKg = s.StableToleranceKg,
        minimumStableDurationMs = s.MinimumStableDurationMs,
        duplicateSuppressMs = s.DuplicateSuppressMs,
        maxLineBufferBytes = s.MaxLineBufferBytes
    };

    /// <summary>
    /// Ports are listed on every call. The display port, when set, is listed as reserved with
    /// reason "pole-display" so the UI can mark it. Protocol options carry their own polled flag
    /// for the form.
    /// </summary>
    private static object BuildOptions(ISerialPortLister lister, string? poleDisplayPort) =>
    new
    {
        ports = lister.ListPorts(),
        reservedPorts = poleDisplayPort is null
            ? Array.Empty<object>()
            : new object[] { new { portName = poleDisplayPort, reason = "pole-display" } },
        baudRates = ScaleSettings.SupportedBaudRates,
        drivers = ScaleDeviceFactory.AvailableDrivers
            .Select(d => new { key = d.Key, label = d.Label, requiresPort = d.RequiresPort })
            .ToArray(),
        protocols = new[]
        {
            new {
                value = nameof(ScaleProtocol.CasContinuous),
                label = "CAS ER/JR - RS232 surekli cikti",
                polled = false
            },
            new {
                value = nameof(ScaleProtocol.CasPolled),
                label = "CAS ER/JR - RS232 aralikli cikti (sorgulamali)",
                polled = true
            },
            new {
                value = nameof(ScaleProtocol.GenericContinuous),
                label = "Jenerik - surekli cikti (ST/US)",
                polled = false
            },
            new {
                value = nameof(ScaleProtocol.GenericPolled),
                label = "Jenerik - aralikli cikti (sorgulamali)",
                polled = true
            },
            new {
                value = nameof(ScaleProtocol.SelesEnqAckDc1),
                label = "Seles WTP - ENQ/ACK/DC1 el sikismasi (deneysel, sahada dogrulanmamis)",
                polled = true
            },
            new {
                value = nameof(ScaleProtocol.SelesRegexContinuous),
                label = "Seles WTP - surekli cikti (regex, onerilen)",
                polled = false
            },
            new {
                value = nameof(ScaleProtocol.AclasContinuous),
                label = "Aclas OS2X - surekli cikti",
                polled = false
            }
        },
        parities = new[] { "None", "Odd", "Even" }
    };
    /// <summary>
    /// Gives driver-level failures the same JSON shape as the other 409 bodies in this class
    /// (available, driver, code, message, retryable), labelled with the device's DriverKey.
    /// </summary>
    private static object ToErrorBody(IScaleDevice scale, ScaleError error) => new
    {
        available = false,
        driver = scale.DriverKey,
        code = error.Code,
        message = error.UserMessage,
        retryable = error.IsRetryable
    };
}
