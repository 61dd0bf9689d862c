/*
 * Maps probe routes outside the /api/patron group, so none of that group's filters apply, the
 * version route included. Liveness always answers ok, readiness reports whether the service secret
 * can be read and whether the local core answers its own liveness route, and a third route reports
 * the assembly version.
 */
using System.Net.Http;
using Drabeno.Patron.Shared;

namespace Drabeno.PatronGateway.Endpoints;

public static class PatronHealthEndpoints
{
    public static IEndpointRouteBuilder MapPatronHealthEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/health/live", () => Results.Ok(new { status = "ok" }));

        app.MapGet("/health/ready", async (IHttpClientFactory httpFactory, IPatronSharedSecretStore secretStore, CancellationToken ct) =>
        {
            var hasSecret = await secretStore.TryReadServiceSecretAsync(ct) != null;
            var localCoreReachable = false;
            // Readiness still answers 200 when checks fail; failures show only as false flags in
            // the body.
            try
            {
                var client = httpFactory.CreateClient("LocalCore");
                using var resp = await client.GetAsync("/health/live", ct);
                localCoreReachable = resp.IsSuccessStatusCode;
            }
            catch (HttpRequestException)
            {
                // Ağ hatası; ready false olarak döndürülür.
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // Zaman aşımı; ready false olarak döndürülür.
            }
            return Results.Ok(new
            {
                status = "ok",
                serviceSecretPresent = hasSecret,
                localCoreReachable
            });
        });

        // Falls back to 0.1.0 when the assembly carries no version.
        app.MapGet("/api/patron/system/version", () => Results.Ok(new { version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.1.0" }));

        return app;
    }
}
