namespace Drabeno.ClientAgent;

/// <summary>
/// Wires the ClientAgent's endpoints: its own <c>status</c> and <c>pair</c>, then a
/// fallback that forwards everything else to the Hub.
/// </summary>
public static class AgentEndpoints
{
    public static WebApplication MapClientAgent(this WebApplication app)
    {
        app.MapGet("/client-agent/status", (AgentConfigStore store) => Status(store)).AllowAnonymous();

        app.MapPost("/client-agent/pair", async (PairCommand command, PairingService pairing, CancellationToken ct) =>
        {
            var outcome = await pairing.PairAsync(command, ct);
            // A failed pairing returns 400 with the outcome's code and message; success exposes
            // the terminal identity and certificate hash but never the device secret.
            return outcome.Ok
                ? Results.Ok(new { terminalId = outcome.Pairing!.TerminalId, terminalName = outcome.Pairing.TerminalName,
                    certSha256 = outcome.Pairing.CertSha256 })
                : Results.Json(new { code = outcome.Code, message = outcome.Message }, statusCode: 400);
        }).AllowAnonymous();

        // Unmatched /client-agent/* paths stay local instead of being forwarded to the Hub.
        app.Map("/client-agent/{**rest}", () => Results.NotFound()).AllowAnonymous();

        // Registered last as the catch-all: anything not matched by the routes above, including
        // every non-client-agent path, is forwarded upstream.
        app.MapFallback(async (HttpContext context, UpstreamForwarder forwarder) =>
        {
            await forwarder.ForwardAsync(context);
        }).AllowAnonymous();

        return app;
    }

    private static AgentStatusResponse Status(AgentConfigStore store)
    {
        var pairing = store.Current;
        // Server fields are null when unpaired, so callers should branch on Paired rather than on
        // those values.
        return new AgentStatusResponse(
            Product: "drabeno-client-agent", AgentVersion: UpstreamForwarder.AgentVersion,
            Paired: pairing is not null, ServerHost: pairing?.ServerHost, ServerPort: pairing?.ServerPort,
            TerminalId: pairing?.TerminalId, TerminalName: pairing?.TerminalName, CertSha256: pairing?.CertSha256);
    }
}
