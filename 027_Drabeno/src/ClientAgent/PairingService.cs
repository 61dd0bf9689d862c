/*
 * Pairs the agent with a server by posting the one-time code over HTTPS to /client/pair. A
 * certificate callback records the fingerprint it is handed and checks it against an optional pin.
 * On success, the returned device credentials are saved through AgentConfigStore together with the
 * fingerprint that was seen. Expected failures come back as a PairOutcome carrying a code and a
 * message rather than an exception. Cancellation requested by the caller still propagates.
 */
using Drabeno.LocalCore.ClientMode;

namespace Drabeno.ClientAgent;

/// <summary>Inbound pair command.</summary>
public sealed record PairCommand(string ServerHost, int? ServerPort, string Code, string? CertSha256);

/// <summary>The outcome of a pair attempt.</summary>
public sealed record PairOutcome(bool Ok, string? Code, string? Message, AgentPairing? Pairing)
{
    public static PairOutcome Fail(string code, string message) =>
        new(Ok: false, Code: code, Message: message, Pairing: null);
}

/// <summary>
/// Pairs this agent with a LocalCore server's client listener using the one-time code shown there,
/// and keeps the device credentials it returns. The server certificate must match the given pin;
/// without one, the certificate seen is pinned.
/// </summary>
public sealed class PairingService(AgentConfigStore store, ILogger<PairingService> logger)
{
    public async Task<PairOutcome> PairAsync(PairCommand command, CancellationToken ct)
    {
        // Blank or whitespace-only host or code is rejected before any network call.
        if (string.IsNullOrWhiteSpace(command.ServerHost) || string.IsNullOrWhiteSpace(command.Code))
        {
            return PairOutcome.Fail("PAIR_INVALID_INPUT", "Sunucu adresi ve eşleme kodu gerekli.");
        }

        var host = command.ServerHost.Trim();
        var port = command.ServerPort ?? ClientListenerInfo.DefaultPort;
        string? seen = null;
        // The callback stores each fingerprint it receives in seen. It returns true when no pin
        // was given, or when the fingerprint equals the pin.
        using var http = new HttpClient(UpstreamConnection.CreateHandler(fingerprint =>
        {
            seen = fingerprint;
            return command.CertSha256 is null || UpstreamConnection.FingerprintEquals(command.CertSha256, fingerprint);
        }))
        {
            Timeout = TimeSpan.FromSeconds(15),
        };

        HttpResponseMessage response;
        // The filter lets cancellation requested by the caller escape. A TaskCanceledException
        // without that request is treated like a connection failure, such as the 15-second
        // timeout.
        try
        {
            response = await http.PostAsJsonAsync(
                new UriBuilder(Uri.UriSchemeHttps, host, port, "/client/pair").Uri,
                new { code = command.Code.Trim(), machineName = Environment.MachineName, agentVersion = UpstreamForwarder.AgentVersion },
                ct);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            logger.LogWarning(ex, "Pairing with {Host}:{Port} failed", host, port);
            // When a fingerprint was seen and it differs from the given pin, the failure is
            // reported as a certificate mismatch. Otherwise it is reported as unreachable.
            return seen is not null && command.CertSha256 is not null && !UpstreamConnection.FingerprintEquals(command.CertSha256, seen)
                ? PairOutcome.Fail("PAIR_CERT_MISMATCH", "Sunucu sertifikası beklenen parmak iziyle eşleşmiyor.")
                : PairOutcome.Fail("PAIR_SERVER_UNREACHABLE", "Ana kasaya ulaşılamadı.");
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var error = await ReadErrorAsync(response, ct);
                // If the error body is unreadable or lacks fields, PAIR_REJECTED and a generic
                // message are used.
                return PairOutcome.Fail(error?.Code ?? "PAIR_REJECTED", error?.Message ?? "Eşleme reddedildi.");
            }

            var body = await response.Content.ReadFromJsonAsync<ClientPairResponse>(ct);
            // seen becomes the stored pin, so a response without any recorded fingerprint is
            // refused.
            if (body is null || seen is null)
            {
                return PairOutcome.Fail("PAIR_BAD_RESPONSE", "Ana kasanın yanıtı okunamadı.");
            }

            // The stored pin is the fingerprint actually observed, so pairing without a pin pins
            // whatever certificate the server presented. The host is stored trimmed.
            var pairing = new AgentPairing(host, port, seen, body.DeviceId, body.DeviceSecret, body.TerminalId, body.TerminalName);
            store.Save(pairing);
            return new PairOutcome(true, null, null, pairing);
        }
    }

    private static async Task<ServerError?> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<ServerError>(ct);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            // Malformed JSON or an unsupported content type gives null, which falls back to the
            // caller's defaults.
            return null;
        }
    }

    private sealed record ServerError(string? Code, string? Message);
}
