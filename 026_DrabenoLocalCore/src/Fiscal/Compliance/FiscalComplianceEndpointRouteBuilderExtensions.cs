/*
 * Exposes the fiscal compliance HTTP API under /fiscal-compliance as minimal-API handlers that do
 * no business logic of their own and pass each call to FiscalComplianceService. Each handler hands
 * over the caller's ClaimsPrincipal, a cancellation token and, where it is read, the X-App-Run-Id
 * header, which is kept only if it parses as a ULID. Service calls that return a ComplianceResult
 * are turned into HTTP responses by From. Mutating routes are rate limited, and the audit and
 * history routes require the audit.view policy.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Fiscal.Compliance;

public static class FiscalComplianceEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Read by AppRunId; a missing, blank or non-ULID value reaches the service as null rather than
    /// failing the request.
    /// </summary>
    public const string AppRunHeader = "X-App-Run-Id";
    /// <summary>
    /// RequireRateLimiting looks policies up by name, so the rate limiter must register policies
    /// under exactly these two strings.
    /// </summary>
    public const string ReauthRateLimitPolicy = "fiscal-compliance-reauth";
    public const string EventsRateLimitPolicy = "fiscal-compliance-events";

    /// <summary>
    /// Returns the original builder, not the group, so callers can keep chaining on the
    /// application's route builder.
    /// </summary>
    public static IEndpointRouteBuilder MapFiscalComplianceEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/fiscal-compliance");
        group.MapGet("/status", StatusAsync);
        group.MapGet("/policy", Policy);
        // Challenge, declare, revoke and exemption share the reauth limiter; the events and
        // integration-request posts share the events limiter.
        group.MapPost("/events", EventAsync).RequireRateLimiting(EventsRateLimitPolicy);
        group.MapPost("/declarations/challenge", ChallengeAsync).RequireRateLimiting(ReauthRateLimitPolicy);
        group.MapPost("/declarations", DeclareAsync).RequireRateLimiting(ReauthRateLimitPolicy);
        group.MapPost("/declarations/{id}/revoke", RevokeAsync).RequireRateLimiting(ReauthRateLimitPolicy);
        group.MapGet("/declarations/latest", LatestAsync);
        // History and audit need the audit.view policy; the export route has no policy here and is
        // gated inside ExportAsync instead.
        group.MapGet("/declarations/history", HistoryAsync).RequireAuthorization("audit.view");
        group.MapPost("/exemptions/request", ExemptionAsync).RequireRateLimiting(ReauthRateLimitPolicy);
        group.MapPost("/integration-request", IntegrationRequestAsync).RequireRateLimiting(EventsRateLimitPolicy);
        group.MapGet("/audit", AuditAsync).RequireAuthorization("audit.view");
        group.MapGet("/audit/export", ExportAsync);
        return app;
    }

    private static string? AppRunId(HttpContext http)
    {
        // A missing header yields an empty string after ToString, which fails Ulid.IsValid and so
        // maps to null; surrounding spaces are trimmed first.
        var value = http.Request.Headers[AppRunHeader].ToString().Trim();
        return Ulid.IsValid(value) ? value : null;
    }

    /// <summary>
    /// Failure body is always a two-field JSON object, for example { code, message } with status
    /// 403.
    /// </summary>
    private static IResult Error(int status, string code, string message)
        => Results.Json(new { code, message }, statusCode: status);

    /// <summary>
    /// Success returns 200 with the result's Value; failure copies the result's StatusCode, Code
    /// and Message into Error.
    /// </summary>
    private static IResult From<T>(ComplianceResult<T> result)
        => result.IsSuccess ? Results.Ok(result.Value) : Error(result.StatusCode, result.Code, result.Message);

    /// <summary>
    /// Always answers 200 with whatever EvaluateAsync returns; there is no failure mapping through
    /// From.
    /// </summary>
    private static async Task<IResult> StatusAsync(HttpContext http, ClaimsPrincipal user, FiscalComplianceService service, CancellationToken ct)
        => TypedResults.Ok(await service.EvaluateAsync(user, AppRunId(http), true, ct));

    /// <summary>
    /// Synchronous; combines the policy fields with the active-policy metadata (Source and the
    /// three hashes) into one flat PolicyResponse.
    /// </summary>
    private static IResult Policy(FiscalComplianceService service)
    {
        var active = service.GetPolicy();
        var policy = active.Policy;
        return TypedResults.Ok(new PolicyResponse(
            policy.Id,
            policy.CountryCode,
            policy.PolicyVersion,
            policy.NoticeVersion,
            policy.EffectiveFromUtc,
            policy.ApprovalStatus,
            active.Source,
            active.ContentHash,
            active.NoticeHash,
            active.DeclarationHash,
            policy.SectorScope,
            policy.UnknownSectorInScope,
            policy.SupportedProviders,
            policy.IntegrationOffered,
            policy.Severity,
            policy.Notice,
            policy.Declaration,
            policy.RegulationLinks));
    }

    private static async Task<IResult> EventAsync(
        ClientEventRequest request,
        HttpContext http,
        ClaimsPrincipal user,
        FiscalComplianceService service,
        CancellationToken ct)
        => From(await service.RecordClientEventAsync(
            user,
            request.EventId,
            request.EventType,
            request.Variant,
            request.Action,
            AppRunId(http),
            ct));

    /// <summary>
    /// A null Purpose is sent as "declare", so a body without purpose requests a declaration
    /// challenge.
    /// </summary>
    private static async Task<IResult> ChallengeAsync(
        ChallengeRequest request,
        HttpContext http,
        ClaimsPrincipal user,
        FiscalComplianceService service,
        CancellationToken ct)
        => From(await service.CreateChallengeAsync(
            user,
            request.Purpose ?? "declare",
            request.TargetDeclarationId,
            AppRunId(http),
            ct));

    /// <summary>
    /// The Idempotency-Key header is optional and passed through as null when absent; the challenge
    /// id and password from the body go to the service unchanged.
    /// </summary>
    private static async Task<IResult> DeclareAsync(
        DeclarationRequest request,
        HttpContext http,
        ClaimsPrincipal user,
        FiscalComplianceService service,
        [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey,
        CancellationToken ct)
        => From(await service.AcceptDeclarationAsync(
            user,
            idempotencyKey,
            request.ChallengeId,
            request.Password,
            request.Accepted,
            request.NoticeHash,
            request.DeclarationHash,
            AppRunId(http),
            ct));

    /// <summary>
    /// The route's {id} is the declaration to revoke; the body carries the challenge, password and
    /// acceptance flag.
    /// </summary>
    private static async Task<IResult> RevokeAsync(
        string id,
        RevokeRequest request,
        HttpContext http,
        ClaimsPrincipal user,
        FiscalComplianceService service,
        [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey,
        CancellationToken ct)
        => From(await service.RevokeDeclarationAsync(
            user,
            id,
            idempotencyKey,
            request.ChallengeId,
            request.Password,
            request.Accepted,
            AppRunId(http),
            ct));

    /// <summary>
    /// Wraps the result as { declaration }, so the response is 200 even when the service returns
    /// null.
    /// </summary>
    private static async Task<IResult> LatestAsync(
        ClaimsPrincipal user,
        FiscalComplianceService service,
        CancellationToken ct)
        => TypedResults.Ok(new { declaration = await service.GetLatestAsync(user, ct) });

    /// <summary>
    /// Missing query values default to limit 50 and offset 0; no range check is done here.
    /// </summary>
    private static async Task<IResult> HistoryAsync(
        ClaimsPrincipal user,
        FiscalComplianceService service,
        int? limit,
        int? offset,
        CancellationToken ct)
        => TypedResults.Ok(new { items = await service.GetHistoryAsync(user, limit ?? 50, offset ?? 0, ct) });

    private static async Task<IResult> ExemptionAsync(
        ExemptionRequest request,
        HttpContext http,
        ClaimsPrincipal user,
        FiscalComplianceService service,
        [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey,
        CancellationToken ct)
        => From(await service.RequestExemptionAsync(
            user,
            idempotencyKey,
            request.ExemptionType,
            request.LegalBasis,
            request.DocumentReference,
            request.Note,
            AppRunId(http),
            ct));

    private static async Task<IResult> IntegrationRequestAsync(
        IntegrationRequest request,
        HttpContext http,
        ClaimsPrincipal user,
        FiscalComplianceService service,
        [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey,
        CancellationToken ct)
        => From(await service.RequestIntegrationAsync(user, idempotencyKey, request.Note, AppRunId(http), ct));

    /// <summary>
    /// Missing afterSeq becomes 0 and missing limit becomes 200; terminalId stays null when not
    /// given.
    /// </summary>
    private static async Task<IResult> AuditAsync(
        ClaimsPrincipal user,
        FiscalComplianceService service,
        string? terminalId,
        long? afterSeq,
        int? limit,
        CancellationToken ct)
        => TypedResults.Ok(await service.GetAuditAsync(user, terminalId, afterSeq ?? 0, limit ?? 200, ct));

    private static async Task<IResult> ExportAsync(ClaimsPrincipal user, FiscalComplianceService service, CancellationToken ct)
    {
        // Only an owner password session may export; any other caller gets 403 with code
        // FISCAL_COMPLIANCE_AUDIT_FORBIDDEN before the service is called.
        if (!FiscalComplianceService.IsOwnerPasswordSession(user))
            return Error(StatusCodes.Status403Forbidden, "FISCAL_COMPLIANCE_AUDIT_FORBIDDEN", "Mali uyumluluk kayıtlarını yalnız işletme sahibi dışa aktarabilir.");
        return TypedResults.Ok(await service.ExportAsync(user, ct));
    }

    /// <summary>
    /// EventId and EventType are non-nullable, so the client is expected to send them; the other
    /// request records allow every field to be null.
    /// </summary>
    public sealed record ClientEventRequest(string EventId, string EventType, string? Variant, string? Action);
    public sealed record ChallengeRequest(string? Purpose, string? TargetDeclarationId);
    public sealed record DeclarationRequest(string? ChallengeId, string? Password, bool Accepted, string? NoticeHash, string? DeclarationHash);
    public sealed record RevokeRequest(string? ChallengeId, string? Password, bool Accepted);
    public sealed record ExemptionRequest(string? ExemptionType, string? LegalBasis, string? DocumentReference, string? Note);
    public sealed record IntegrationRequest(string? Note);

    /// <summary>
    /// Field order matches the positional construction in Policy, so adding or moving a parameter
    /// requires the same change there.
    /// </summary>
    public sealed record PolicyResponse(
        string Id,
        string CountryCode,
        int PolicyVersion,
        int NoticeVersion,
        string EffectiveFromUtc,
        string ApprovalStatus,
        string Source,
        string ContentHash,
        string NoticeHash,
        string DeclarationHash,
        IReadOnlyList<string> SectorScope,
        bool UnknownSectorInScope,
        IReadOnlyList<string> SupportedProviders,
        bool IntegrationOffered,
        string Severity,
        PolicyNotice Notice,
        PolicyDeclaration Declaration,
        IReadOnlyList<PolicyBlock> RegulationLinks);
}
