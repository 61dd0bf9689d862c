using System.Globalization;
using System.Security.Claims;
using Drabeno.LocalCore.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Training;

/// <summary>
/// Staff training progress.
///
/// Three calls, in one group under <c>/training/me</c>: read, merge a checkpoint, and the
/// onboarding offer. A signed-in staff member reads or writes their own progress, scoped
/// from the token.
///
/// Service identities (kiosk, menu screen) are refused. An engineer's daily-admin session carries
/// no staff user id, so for it the training group is inert: GET says "not eligible", the writes
/// succeed and record nothing.
/// </summary>
public static class TrainingEndpoints
{
    public static IEndpointRouteBuilder MapTrainingEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/training/me").RequireAuthorization();

        group.MapGet("", GetAsync);
        group.MapPut("/onboarding", SetOnboardingAsync);
        group.MapPut("/progress/{scenarioId}", SaveProgressAsync);

        return app;
    }

    /// <summary>
    /// Only the "amr" claim decides. A missing or unknown value falls to Staff, so a new service
    /// identity must be listed here or it will be treated as staff.
    /// </summary>
    private static Caller Classify(System.Security.Claims.ClaimsPrincipal user) =>
        user.FindFirstValue("amr") switch
        {
            "daily_admin" => Caller.Engineer,
            "kiosk" or "menu_screen" => Caller.Service,
            _ => Caller.Staff,
        };

    /// <summary>
    /// 403 rather than 401: the token is valid, but this kind of identity has no training.
    /// </summary>
    private static IResult ServiceForbidden() => Results.Json(
        new { message = "Bu kimlik eğitim almaz.", code = "TRAINING_NOT_FOR_SERVICE_IDENTITY" },
        statusCode: StatusCodes.Status403Forbidden);

    /// <summary>Server-stamped UTC, second precision.</summary>
    private static string NowUtc(TimeProvider clock) =>
        clock.GetUtcNow().UtcDateTime.ToString(
            "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static async Task<IResult> GetAsync(
        System.Security.Claims.ClaimsPrincipal user,
        ITrainingRepository repo,
        CancellationToken ct)
    {
        // Only Service and Engineer return early. Staff falls through to the per-user reads below.
        switch (Classify(user))
        {
            case Caller.Service:
                return ServiceForbidden();

            case Caller.Engineer:
                // Not a 401: the session is valid, it just has no staff progress to be offered.
                return Results.Ok(new TrainingMeResponse(
                    new TrainingOnboardingDto("NOT_OFFERED", false, 0),
                    System.Array.Empty<TrainingProgressDto>(),
                    Persisted: false));
        }

        var scope = AuthenticatedScope.From(user);   // Staff only, by construction

        // No stored row means the user was never offered. That is reported as eligible with zero
        // offers, the same default the repository returns on a refused transition.
        var me =
            await repo.GetOnboardingAsync(scope.TenantId, scope.UserId, ct) ??
            new TrainingOnboardingDto("NOT_OFFERED", Eligible: true, OfferCount: 0);

        var progress = await repo.ListProgressAsync(scope.TenantId, scope.UserId, ct);

        return Results.Ok(new TrainingMeResponse(
            me,
            progress.Select(ToDto).ToList(),
            Persisted: true));
    }

    private static async Task<IResult> SetOnboardingAsync(
        TrainingOnboardingRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        ITrainingRepository repo,
        TimeProvider clock,
        CancellationToken ct)
    {
        var caller = Classify(user);
        if (caller == Caller.Service)
            return ServiceForbidden();

        // NOT_OFFERED is a stored state, not one a client may request. A null body or null status
        // is also a 400.
        if (request?.Status is not { } incoming || !TrainingOnboardingStatus.All.Contains(incoming) ||
            incoming == "NOT_OFFERED")
        {
            return Results.BadRequest(new { message = "Geçersiz eğitim teklifi durumu.", code = "TRAINING_ONBOARDING_INVALID" });
        }

        // Validation runs before this check, so an engineer sending a bad status still gets 400,
        // not 204.
        if (caller == Caller.Engineer)
        {
            // Swallowed: an administrator's session is not a staff member's entry or dismissal.
            return Results.NoContent();
        }

        var scope = AuthenticatedScope.From(user);
        // Both outcomes carry the stored state. On refusal nothing was written, and the 409 body
        // lets the device resync.
        var (applied, current) = await repo.SetOnboardingAsync(
            scope.TenantId, scope.UserId, scope.TerminalId, incoming, NowUtc(clock), ct);

        // 409 like a stale progress save, with the current state.
        return applied
            ? Results.Ok(current)
            : Results.Json(
                new { message = "Bu durum geçişine izin verilmiyor.", code = "TRAINING_ONBOARDING_TRANSITION", current },
                statusCode: StatusCodes.Status409Conflict);
    }

    private static async Task<IResult> SaveProgressAsync(
        string scenarioId,
        TrainingProgressRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        ITrainingRepository repo,
        TimeProvider clock,
        CancellationToken ct)
    {
        var caller = Classify(user);
        if (caller == Caller.Service)
            return ServiceForbidden();

        // Checked before the engineer branch, so an empty body is a 400 for engineers too.
        if (request is null)
            return Results.BadRequest(new { message = "Gövde boş.", code = "TRAINING_PROGRESS_INVALID" });

        if (caller == Caller.Engineer)
        {
            // As above: nothing recorded.
            return Results.NoContent();
        }

        var scope = AuthenticatedScope.From(user);
        var merge = await repo.SaveProgressAsync(
            scope.TenantId, scope.UserId, scope.TerminalId, scenarioId, request, NowUtc(clock), ct);

        // Stale and Invalid leave the stored row untouched. The default branch is reached only if
        // a new merge outcome is added without being handled here.
        switch (merge)
        {
            case TrainingProgressMerge.Write write:
                // The row that is now stored; the device reconciles to this.
                return Results.Ok(ToDto(write.Row));

            case TrainingProgressMerge.Stale stale:
                return Results.Json(
                    new
                    {
                        message = "Daha yeni bir ilerleme kayıtlı.",
                        code = "TRAINING_PROGRESS_STALE",
                        current = ToDto(stale.Current),
                    },
                    statusCode: StatusCodes.Status409Conflict);

            case TrainingProgressMerge.Invalid invalid:
                return Results.BadRequest(new { message = invalid.Message, code = invalid.Code });

            default:
                throw new InvalidOperationException("Bilinmeyen birleştirme sonucu.");
        }
    }

    private static TrainingProgressDto ToDto(TrainingProgressRow r) => new(
        r.ScenarioId, r.Track, r.ScenarioVersion, r.Status, r.CurrentStepId, r.CompletedStepIds,
        r.TotalSteps, r.Attempt, r.EverCompleted, r.StartedAtUtc, r.CompletedAtUtc, r.UpdatedAtUtc);

    private enum Caller { Staff, Engineer, Service }
}
