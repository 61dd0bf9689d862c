/*
 * Sends one JSON POST to the device over HTTPS and turns every outcome into a FiscalResult. The
 * certificate pin travels on the request options to the validator, which records the observed
 * fingerprint on the same options. That fingerprint is read both to report a pin mismatch and to
 * return it with a successful call. A failure is classed as NotSent when
 * RequestCertainlyNotDelivered holds, as OutcomeUncertain for timeouts and other lost connections
 * (with recovery set by the caller's flag), and as a protocol or mapped error when the device
 * answers badly. Fail attaches a condition from PavoCodeMap to each code.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Drabeno.DeviceSdk.Fiscal;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

public sealed partial class PavoN86RestFiscalDevice
{
    /// <summary>
    /// One POST of <paramref name="method"/> to https://host:port/{method}. The named client must use
    /// <see cref="PavoCertificateValidator.Validate"/> as its certificate callback; the pin (or, with
    /// no pin configured, the unpinned allowance) travels on the request options.
    /// </summary>
    private async Task<FiscalResult<PavoCall<T>>> SendOnceAsync<T>(
        string method,
        Dictionary<string, object> body,
        CancellationToken ct,
        int? timeoutSecondsOverride,
        bool timeoutMeansPairing,
        bool unknownOutcomeRequiresRecovery)
    {
        // The serialized request is kept so that CaptureReject can log it alongside a rejected
        // response.
        var requestJson = JsonSerializer.Serialize(body, PavoJson.Write);
        using var request = new HttpRequestMessage(HttpMethod.Post, new UriBuilder("https", _options.Host, _options.Port, method).Uri)
        {
            Content = new StringContent(requestJson, Encoding.UTF8, "application/json")
        };
        // A blank or whitespace fingerprint becomes null, which turns on the unpinned allowance;
        // otherwise the trimmed pin is enforced.
        var pin = string.IsNullOrWhiteSpace(_options.CertificateFingerprint) ? null : _options.CertificateFingerprint.Trim();
        request.Options.Set(PavoCertificateValidator.PinnedFingerprintKey, pin);
        request.Options.Set(PavoCertificateValidator.AllowUnpinnedKey, pin is null);

        // The override wins, and a non-positive value falls back to 30 s; for example, no override
        // with TimeoutSeconds 0 gives 30 s.
        var timeoutSeconds = timeoutSecondsOverride ?? _options.TimeoutSeconds;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : 30));

        var client = _httpClientFactory.CreateClient(HttpClientName);
        // The call's own timeout above governs; the client's default 100 s would cut sales short.
        client.Timeout = Timeout.InfiniteTimeSpan;

        string responseBody;
        int status;
        try
        {
            // The timeout handler below runs only when the caller's own token is not cancelled, so
            // caller cancellation propagates as an exception.
            using var response = await client.SendAsync(request, timeout.Token);
            status = (int)response.StatusCode;
            responseBody = await response.Content.ReadAsStringAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Ping/GetDeviceInfo wait on the device while it shows its pairing prompt, so a timeout
            // there means pairing is pending; elsewhere the outcome is unknown.
            return timeoutMeansPairing
                ? Fail<T>(FiscalErrorKind.PairingRequired, "PAVO_PAIRING_PENDING",
                    "Mali cihaz yanıt vermedi; cihaz ekranında eşleştirme onayı bekliyor olabilir. Cihazdan onaylayıp tekrar deneyin.",
                    $"{method} {timeoutSeconds} sn içinde yanıtlanmadı", recoverable: true, requiresRecovery: false)
                : Fail<T>(FiscalErrorKind.OutcomeUncertain, "PAVO_TIMEOUT",
                    "Mali cihaz zamanında yanıt vermedi; işlemin sonucu kontrol edilmeli.",
                    $"{method} {timeoutSeconds} sn içinde yanıtlanmadı", recoverable: true, requiresRecovery: unknownOutcomeRequiresRecovery);
        }
        catch (HttpRequestException ex)
        {
            // The pin mismatch is checked first, and case-insensitively, so a wrong certificate is
            // reported as a non-retryable configuration error rather than a lost connection.
            request.Options.TryGetValue(PavoCertificateValidator.ObservedFingerprintKey, out var observed);
            if (pin is not null && observed is not null && !string.Equals(observed, pin, StringComparison.OrdinalIgnoreCase))
            {
                return Fail<T>(FiscalErrorKind.ConfigurationError, "PAVO_CERT_MISMATCH",
                    "Mali cihazın sertifikası kayıtlı parmak iziyle uyuşmuyor; bağlantı reddedildi. Cihaz değiştiyse yeniden eşleştirin.",
                    $"{method} beklenen={Mask(pin)} görülen={Mask(observed)}", recoverable: false, requiresRecovery: false);
            }

            // When RequestCertainlyNotDelivered holds, the result is NotSent and never requires
            // recovery; any other transport failure is treated as lost mid-call.
            if (RequestCertainlyNotDelivered(ex))
            {
                return Fail<T>(FiscalErrorKind.NotSent, "PAVO_CONN",
                    "Mali cihaza ulaşılamıyor. Cihazın açık ve aynı ağda olduğunu kontrol edin.",
                    $"{method} {ex.HttpRequestError}: {Truncate(ex.Message)}", recoverable: true, requiresRecovery: false);
            }

            return Fail<T>(FiscalErrorKind.OutcomeUncertain, "PAVO_CONN_LOST",
                "Mali cihazla bağlantı işlem sırasında koptu; işlemin sonucu kontrol edilmeli.",
                $"{method} {ex.HttpRequestError}: {Truncate(ex.Message)}", recoverable: true, requiresRecovery: unknownOutcomeRequiresRecovery);
        }

        // Read again on the success path so that the fingerprint seen during the handshake is
        // returned with the call.
        request.Options.TryGetValue(PavoCertificateValidator.ObservedFingerprintKey, out var observedFingerprint);

        // Any status outside 2xx becomes a code such as "PAVO_HTTP_500" and is captured with both
        // bodies.
        if (status is < 200 or > 299)
        {
            var code = "PAVO_HTTP_" + status;
            CaptureReject(method, code, responseBody, requestJson);
            return Fail<T>(FiscalErrorKind.ProtocolError, code,
                "Mali cihaz isteği beklenmedik bir durum koduyla yanıtladı.",
                $"{method} http={status} body={Truncate(responseBody)}", recoverable: true, requiresRecovery: unknownOutcomeRequiresRecovery);
        }

        // Even on a 2xx status, an empty body leaves the outcome unknown, so it carries the
        // caller's recovery flag.
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return Fail<T>(FiscalErrorKind.ProtocolError, "PAVO_EMPTY_RESPONSE",
                "Mali cihaz boş yanıt döndürdü; işlemin sonucu kontrol edilmeli.",
                $"{method} http={status} gövde boş", recoverable: true, requiresRecovery: unknownOutcomeRequiresRecovery);
        }

        PavoEnvelope<T>? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<PavoEnvelope<T>>(responseBody, PavoJson.Read);
        }
        catch (JsonException ex)
        {
            CaptureReject(method, "PAVO_BAD_JSON", responseBody, requestJson);
            return Fail<T>(FiscalErrorKind.ProtocolError, "PAVO_BAD_JSON",
                "Mali cihazın yanıtı okunamadı; işlemin sonucu kontrol edilmeli.",
                $"{method} {ex.Message} body={Truncate(responseBody)}", recoverable: true, requiresRecovery: unknownOutcomeRequiresRecovery);
        }

        // A body of the JSON literal null deserializes to null and is treated as empty.
        if (envelope is null)
        {
            return Fail<T>(FiscalErrorKind.ProtocolError, "PAVO_EMPTY_RESPONSE",
                "Mali cihaz boş yanıt döndürdü; işlemin sonucu kontrol edilmeli.",
                $"{method} gövde null", recoverable: true, requiresRecovery: unknownOutcomeRequiresRecovery);
        }

        // Errors reported inside the envelope are mapped by PavoErrorMap, captured, and returned
        // exactly as mapped.
        if (envelope.HasError)
        {
            var error = PavoErrorMap.Map(envelope.ErrorCode, envelope.Message, method, responseBody);
            CaptureReject(method, error.Code, responseBody, requestJson);
            return FiscalResult<PavoCall<T>>.Fail(error);
        }

        return FiscalResult<PavoCall<T>>.Ok(new PavoCall<T>(envelope, observedFingerprint));
    }

    /// <summary>
    /// The recoverable argument becomes IsRetryable on the error.
    /// </summary>
    private static FiscalResult<PavoCall<T>> Fail<T>(
        FiscalErrorKind kind,
        string code,
        string userMessage,
        string detail,
        bool recoverable,
        bool requiresRecovery)
        => FiscalResult<PavoCall<T>>.Fail(new FiscalError(
            kind,
            code,
            userMessage,
            detail,
            IsRetryable: recoverable,
            RequiresRecovery: requiresRecovery,
            Condition: PavoCodeMap.Classify(code)));
}
