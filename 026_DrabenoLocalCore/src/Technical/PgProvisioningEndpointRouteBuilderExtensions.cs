/*
 * Reports the state of the PostgreSQL server provisioning and lets it be run again, both through
 * PgProvisioningServerProvisioningService. The GET endpoint returns the service's current status,
 * but it runs provisioning first whenever that status's role is not "server". The POST endpoint
 * always runs provisioning. Both endpoints turn the resulting status into the response records
 * below.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Technical;

/// <summary>
/// Sunucu veritabanı (PostgreSQL) kurulum durumu ve kurulumun yeniden çalıştırılması.
/// </summary>
public static class PgProvisioningEndpointRouteBuilderExtensions
{
    public static IEndpointRouteBuilder MapPgProvisioningEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/technical/pg-provisioning", GetAsync)
            .RequireAuthorization("system.diagnostics.view");
        app.MapPost("/technical/pg-provisioning/run", RunAsync)
            .RequireAuthorization("system.diagnostics.view");
        return app;
    }

    private static async Task<IResult> GetAsync(PgServerProvisioningService service, CancellationToken ct)
    {
        var status = service.Current;
        // A GET can therefore do real work and take as long as a full run whenever the cached role
        // is anything other than "server".
        if (status.Role != "server")
        {
            status = await service.RunAsync(ct);
        }
        return Results.Ok(ToResponse(status));
    }

    private static async Task<IResult> RunAsync(PgServerProvisioningService service, CancellationToken ct)
    {
        var status = await service.RunAsync(ct);
        return Results.Ok(ToResponse(status));
    }

    /// <summary>
    /// Copies the status field by field. Scripts is built into a list so the response holds its own
    /// entries.
    /// </summary>
    private static PgProvisioningResponse ToResponse(PgProvisioningStatus s) =>
        new(
            Role: s.Role,
            State: s.State,
            PendingCount: s.PendingCount,
            Error: s.Error,
            Detail: s.Detail,
            CheckedAtUtc: s.CheckedAtUtc,
            Scripts: s.Scripts.Select(x => new PgProvisioningScriptResponse(
                x.Script, x.Status, x.AppliedAppVersion, x.AppliedAt)).ToList());
}

/// <summary>
/// Shape of the status JSON returned by both endpoints. PendingCount and Scripts are passed through
/// exactly as the service reports them.
/// </summary>
public sealed record PgProvisioningResponse(
    string Role,
    string State,
    int PendingCount,
    string? Error,
    string? Detail,
    DateTimeOffset CheckedAtUtc,
    IReadOnlyList<PgProvisioningScriptResponse> Scripts);

/// <summary>
/// AppliedAt is a string here and is passed through unchanged, unlike CheckedAtUtc, which is a
/// DateTimeOffset.
/// </summary>
public sealed record PgProvisioningScriptResponse(
    string Script,
    string Status,
    string? AppliedAppVersion,
    string? AppliedAt);
