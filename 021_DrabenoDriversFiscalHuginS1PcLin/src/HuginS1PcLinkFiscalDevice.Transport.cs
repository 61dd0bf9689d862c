/*
 * Sends every device request as one HTTPS POST and turns the reply into a FiscalResult. On success
 * that result holds the typed payload and the certificate fingerprint seen on the connection;
 * otherwise it holds a FiscalError. The pin settings reach HuginCertificateValidator through the
 * request options, and the observed fingerprint is read back from those same options after the
 * send. Transport failures are split into not delivered, timed out and connection lost. HTTP and
 * envelope failures also go to the reject sink, device codes are mapped by DeviceError, and every
 * condition comes from ClassifyCode in the other part of the class.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Drabeno.DeviceSdk.Fiscal;
using Microsoft.Extensions.Logging;

namespace Drabeno.Drivers.Fiscal.HuginS1PcLink;

public sealed partial class HuginS1PcLinkFiscalDevice
{
    /// <summary>
    /// Web defaults bind the envelope's camelCase JSON fields to the record properties without
    /// regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One POST to https://host:port/{path}. The POS identifies itself with its software and hardware
    /// ids; the device answers with an envelope whose ERROR carries the device's own code.
    /// </summary>
    private async Task<FiscalResult<HuginCall<T>>> PostAsync<T>(
        string path,
        object? body,
        CancellationToken ct,
        bool outcomeUnknownRequiresRecovery = false)
    {
        // A call without a body still sends an empty JSON object, so every endpoint gets valid
        // JSON content.
        var requestJson = body is null ? "{}" : JsonSerializer.Serialize(body);
        using var request = new HttpRequestMessage(HttpMethod.Post, new UriBuilder("https", _options.Host, _options.Port, path).Uri)
        {
            Content = new StringContent(requestJson, Encoding.UTF8, "application/json")
        };
        // Both id headers go on every call, including pair, which is how the device recognises
        // this till.
        request.Headers.Add("X-Software-Id", _options.SoftwareId);
        request.Headers.Add("X-Hardware-Id", _options.HardwareId);
        // A blank fingerprint means no pin: the expected value is null and an unpinned certificate
        // is allowed. A set fingerprint is trimmed and turns AllowUnpinned off.
        var pin = string.IsNullOrWhiteSpace(_options.CertificateFingerprint) ? null : _options.CertificateFingerprint.Trim();
        request.Options.Set(HuginCertificateValidator.PinnedFingerprintKey, pin);
        request.Options.Set(HuginCertificateValidator.AllowUnpinnedKey, pin is null);

        // Linked to the caller's token, so either the caller or the per-call limit can end the
        // call.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A TimeoutSeconds of zero or less falls back to 15 seconds.
        timeout.CancelAfter(TimeSpan.FromSeconds(_options.TimeoutSeconds > 0 ? _options.TimeoutSeconds : 15));
        var client = _httpClientFactory.CreateClient(HttpClientName);
        // Switching the client's own timeout off leaves the linked token as the only limit on how
        // long a call may take.
        client.Timeout = Timeout.InfiniteTimeSpan;

        string responseBody;
        int status;
        try
        {
            using var response = await client.SendAsync(request, timeout.Token);
            status = (int)response.StatusCode;
            // The body is read under the same token, so a body that arrives too slowly also counts
            // as a timeout.
            responseBody = await response.Content.ReadAsStringAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only cancellations the caller did not ask for become timeouts, and a caller
            // cancellation propagates. A timeout is retryable, and the caller's flag decides
            // whether it also requires recovery, because the device may already have acted.
            return Fail<T>(FiscalErrorKind.Timeout, "HUGIN_TIMEOUT",
                "Yazarkasa zamanında yanıt vermedi; işlemin sonucu kontrol edilmeli.",
                $"{path} {_options.TimeoutSeconds} sn içinde yanıtlanmadı", true, outcomeUnknownRequiresRecovery);
        }
        catch (HttpRequestException ex)
        {
            // With a pin set, a failed request is checked against the fingerprint actually
            // observed. A different one, compared without case, becomes a configuration error that
            // is neither retryable nor in need of recovery. The detail shows only the last eight
            // characters of each fingerprint.
            request.Options.TryGetValue(HuginCertificateValidator.ObservedFingerprintKey, out var observed);
            if (pin is not null && observed is not null && !string.Equals(observed, pin, StringComparison.OrdinalIgnoreCase))
            {
                return Fail<T>(FiscalErrorKind.ConfigurationError, "HUGIN_CERT_MISMATCH",
                    "Yazarkasanın sertifikası kayıtlı parmak iziyle uyuşmuyor; bağlantı reddedildi. Cihaz değiştiyse yeniden eşleştirin.",
                    $"{path} beklenen={Tail(pin)} görülen={Tail(observed)}", false, false);
            }

            // DNS, connect, TLS handshake and proxy tunnel errors happen before the device can
            // receive anything, so they are NotSent and need no recovery. Any other HTTP failure
            // may come after delivery, so it is OutcomeUncertain and follows the caller's recovery
            // flag.
            var notDelivered = ex.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError
                or HttpRequestError.SecureConnectionError or HttpRequestError.ProxyTunnelError;
            return notDelivered
                ? Fail<T>(FiscalErrorKind.NotSent, "HUGIN_CONN",
                    "Yazarkasaya ulaşılamıyor. Cihazın açık ve aynı kablolu ağda olduğunu kontrol edin.",
                    $"{path} {ex.HttpRequestError}: {ex.Message}", true, false)
                : Fail<T>(FiscalErrorKind.OutcomeUncertain, "HUGIN_CONN_LOST",
                    "Yazarkasayla bağlantı işlem sırasında koptu; işlemin sonucu kontrol edilmeli.",
                    $"{path} {ex.HttpRequestError}: {ex.Message}", true, outcomeUnknownRequiresRecovery);
        }

        // A successful call returns the fingerprint seen on this connection, and PairAsync passes
        // it on.
        request.Options.TryGetValue(HuginCertificateValidator.ObservedFingerprintKey, out var observedFingerprint);
        HuginEnvelope<T>? envelope = null;
        try
        {
            // An empty or unparseable body leaves the envelope null, and the bad-response branch
            // below handles it instead of an exception.
            envelope = string.IsNullOrWhiteSpace(responseBody) ? null : JsonSerializer.Deserialize<HuginEnvelope<T>>(responseBody, ReadOptions);
        }
        catch (JsonException)
        {
        }

        if (status is < 200 or > 299 || envelope?.Result is null)
        {
            // A non-2xx status takes precedence over a bad body. A 500 becomes HUGIN_HTTP_500,
            // which ClassifyCode reads as result uncertain, while a 2xx reply without a Result
            // becomes HUGIN_BAD_RESPONSE.
            var code = status is < 200 or > 299 ? "HUGIN_HTTP_" + status : "HUGIN_BAD_RESPONSE";
            CaptureReject(path, code, null, null, responseBody, requestJson);
            return Fail<T>(FiscalErrorKind.ProtocolError, code,
                "Yazarkasanın yanıtı okunamadı; işlemin sonucu kontrol edilmeli.",
                $"{path} http={status} body={Truncate(responseBody)}", true, outcomeUnknownRequiresRecovery);
        }

        if (envelope.Result != "SUCCESS")
        {
            // The device's own error code is used when it sends one. Otherwise the Result is
            // prefixed, so a Result R with no code gives HUGIN_R.
            var code = string.IsNullOrWhiteSpace(envelope.Error?.Code) ? "HUGIN_" + envelope.Result : envelope.Error!.Code!;
            CaptureReject(path, code, envelope.Error?.Title, envelope.Error?.Description, responseBody, requestJson);
            // Invalid-state answers carry the whole device state and are large; one per interval
            // per endpoint is logged.
            if (code == "ERR_INVALID_STATE" && _log is not null
                && _invalidStateCadence.ShouldLog(path, TimeSpan.FromMilliseconds(Environment.TickCount64)))
            {
                // TickCount64 is milliseconds since system start and serves as the clock the
                // cadence compares for each path.
                _log.LogWarning("Hugin {Path} ERR_INVALID_STATE: {Body}", path, responseBody);
            }

            // A device rejection carries no recovery flag, because the device answered and so the
            // outcome is known.
            return FiscalResult<HuginCall<T>>.Fail(DeviceError(code, envelope.Error?.Description, path));
        }

        // Data may still be null here. Callers that need it dereference it themselves.
        return FiscalResult<HuginCall<T>>.Ok(new HuginCall<T>(envelope.Data, observedFingerprint));
    }

    private FiscalError DeviceError(string code, string? description, string path)
    {
        // Only ERR_NO_PAPER is retryable. Refund errors map to DeviceError, and every code not
        // listed becomes DeviceRejected.
        var (kind, retryable) = code switch
        {
            "ERR_NOT_PAIRED" => (FiscalErrorKind.PairingRequired, false),
            "ERR_INVALID_STATE" => (FiscalErrorKind.InvalidState, false),
            "ERR_NO_PAPER" => (FiscalErrorKind.PaperOrConsumablesExhausted, true),
            "ERR_DOCUMENT_NOT_CANCELLABLE_AFTER_PRINT_STARTED" => (FiscalErrorKind.DeviceStateConflict, false),
            "ERR_EFT_DECLINED" => (FiscalErrorKind.Declined, false),
            "ERR_TOTAL_MISMATCH" or "ERR_ITEM_AMOUNT" or "ERR_EFT_MISMATCH" => (FiscalErrorKind.Validation, false),
            "ERR_REFUND_NOT_ALLOWED" or "ERR_REFUND_AMOUNT_EXCEEDED" => (FiscalErrorKind.DeviceError, false),
            _ => (FiscalErrorKind.DeviceRejected, false),
        };
        // The Unmapped flag follows the condition table, not the kind above.
        // ERR_REFUND_NOT_ALLOWED has a kind but no condition, so it is still flagged Unmapped.
        var condition = ClassifyStoredCode(code);
        return new FiscalError(
            kind,
            code,
            string.IsNullOrWhiteSpace(description) ? "Yazarkasa isteği reddetti." : description,
            $"{path} code={code}",
            IsRetryable: retryable,
            Unmapped: condition == FiscalCondition.Unmapped,
            Condition: condition);
    }

    /// <summary>
    /// Transport-side failures get their condition from the same code table used for stored codes.
    /// </summary>
    private static FiscalResult<HuginCall<T>> Fail<T>(
        FiscalErrorKind kind, string code, string userMessage, string detail, bool retryable, bool requiresRecovery)
        => FiscalResult<HuginCall<T>>.Fail(new FiscalError(kind, code, userMessage, detail,
            IsRetryable: retryable, RequiresRecovery: requiresRecovery, Condition: ClassifyCode(code)));

    /// <summary>
    /// Capturing a reject is best effort. Any exception from the sink is swallowed, so the sink
    /// never changes the result returned for the call.
    /// </summary>
    private void CaptureReject(string path, string code, string? title, string? description, string? responseBody, string? requestBody)
    {
        try
        {
            _rejectSink.CaptureReject(new FiscalRejectSample(ProviderCode, path, code, title, description,
                responseBody, requestBody, _serialNumber));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Caps the logged body at 400 characters and marks the cut with an ellipsis. Null gives an
    /// empty string.
    /// </summary>
    private static string Truncate(string? value)
        => value is null ? "" : value.Length > 400 ? value[..400] + "…" : value;

    /// <summary>
    /// A 64-character fingerprint shows as an ellipsis followed by its last eight characters, and
    /// values of eight characters or fewer show whole.
    /// </summary>
    private static string Tail(string value)
        => value.Length > 8 ? "…" + value[^8..] : value;

    /// <summary>
    /// Pairs the envelope's data, which may be null, with the certificate fingerprint observed on
    /// the connection.
    /// </summary>
    private sealed record HuginCall<T>(T? Data, string? ObservedCertificateFingerprint);
}
