/*
 * Decides whether the licensed application may run now, using the stored license state, an
 * evaluation result, the wall clock and a monotonic time floor. Evaluate runs ordered checks and
 * returns the first block it reaches. The first two checks apply even when Enforce is off; the
 * rest (status, clock rollback, trial expiry, first validation, hard offline deadline) apply only
 * when it is on. A state that passes is operational, and for non-trial licenses it carries offline
 * deadlines, days offline, and either a restricted flag or a warning day count. NextHighWatermark
 * returns the effective time that Evaluate measures deadlines against.
 */
using Drabeno.LocalCore.Data.Licensing;

namespace Drabeno.LocalCore.Licensing;

public sealed record LicenseOperationalState(
    bool IsOperational,
    LicenseBlockReason BlockReason,
    string ReasonCode,
    string UserMessage,
    bool RequiresOnlineValidation,
    DateTimeOffset EvaluatedAtUtc)
{
    public const string ConnectMessage = "Sürüm ve güncelleme kontrolü için cihazınızı internete bağlayın.";

    public const string TrialExpiredMessage =
        "Deneme süreniz doldu. Kullanıma devam etmek için lisansınızı aktive edin veya süre uzatımı için satış temsilcinizle iletişime geçin.";

    public DateTimeOffset? FiscalLockAtUtc { get; init; }
    public bool OfflineRestricted { get; init; }
    public int? OfflineWarningDaysLeft { get; init; }
    public DateTimeOffset? OfflineRestrictedAfterUtc { get; init; }
    public DateTimeOffset? OfflineHardLockAtUtc { get; init; }
    public int? OfflineDays { get; init; }

    public static LicenseOperationalState Operational(DateTimeOffset now) =>
        new(true, LicenseBlockReason.None, "LICENSE_ACTIVE", string.Empty, false, now);
}

/// <summary>
/// Enforce defaults to false. In that case Evaluate applies only its first two checks and otherwise
/// reports operational.
/// </summary>
public sealed class LicenseOperationalOptions
{
    public bool Enforce { get; init; }
    public int ClockRollbackToleranceMinutes { get; init; } = 10;
    public int TrialOfflineFallbackHours { get; init; } = 48;
    public int PaidOfflineFallbackHours { get; init; } = 360;
    public int OfflineWarningDays { get; init; } = 5;
}

public static class LicenseOperationalGate
{
    public static LicenseOperationalState Evaluate(
        LocalLicenseStateRecord state,
        LicenseEvaluation evaluation,
        DateTimeOffset wallNowUtc,
        DateTimeOffset monotonicFloorUtc,
        LicenseOperationalOptions options)
    {
        // This check sits before the Enforce check, so a suspension or revocation whose Source is
        // "Http" (any casing) blocks even with enforcement off. The same statuses from other
        // sources block only later, when enforcing.
        if ((state.Status is LicenseStatus.Suspended or LicenseStatus.Revoked)
            && string.Equals(state.Source, "Http", StringComparison.OrdinalIgnoreCase))
        {
            return Blocked(LicenseBlockReason.NonOperationalStatus, evaluation.ReasonCode, evaluation.UserMessage,
                true, wallNowUtc);
        }

        // Also runs ahead of the Enforce check, and is an exact, case-sensitive match on the
        // evaluation's reason code.
        if (evaluation.ReasonCode == "LICENSE_FISCAL_DEVICE_REQUIRED")
        {
            return Blocked(LicenseBlockReason.NonOperationalStatus, evaluation.ReasonCode, evaluation.UserMessage,
                true, wallNowUtc);
        }

        if (!options.Enforce)
        {
            return LicenseOperationalState.Operational(wallNowUtc);
        }

        // Deadlines are measured against the latest of the wall clock, the stored high-water mark
        // and the monotonic floor, so moving the clock back cannot extend a trial or offline
        // window. Example: wall 10:00, stored 12:00 and floor 11:00 give 12:00.
        var effectiveNow = Max(Max(wallNowUtc, state.HighestObservedUtc ?? wallNowUtc), monotonicFloorUtc);
        var rollbackTolerance = TimeSpan.FromMinutes(options.ClockRollbackToleranceMinutes);

        if (state.Status is LicenseStatus.Suspended or LicenseStatus.Revoked)
        {
            return Blocked(LicenseBlockReason.NonOperationalStatus, evaluation.ReasonCode, evaluation.UserMessage, true,
                wallNowUtc);
        }

        // The rollback check uses the raw wall clock, not effectiveNow. With prior 12:00 and a
        // 10-minute tolerance, a wall time of 11:49 blocks while 11:50 passes, because the
        // comparison is strict.
        if (state.HighestObservedUtc is { } prior)
        {
            var wallBehind = wallNowUtc < prior - rollbackTolerance;
            if (wallBehind)
            {
                return Blocked(
                    LicenseBlockReason.ClockRollbackRevalidationRequired,
                    "LICENSE_CLOCK_ROLLBACK_REVALIDATION_REQUIRED",
                    LicenseOperationalState.ConnectMessage,
                    true,
                    wallNowUtc);
            }
        }

        // Grace end takes precedence over trial end; with neither set, the trial never expires
        // here. Trials skip the first-validation and offline checks and return without offline
        // details.
        if (state.Status == LicenseStatus.Trial)
        {
            var trialEnd = state.GraceEndsAtUtc ?? state.TrialEndsAtUtc;
            if (trialEnd is { } end && effectiveNow > end)
            {
                return Blocked(
                    LicenseBlockReason.TrialExpiredActivationRequired,
                    "LICENSE_TRIAL_EXPIRED_ACTIVATION_REQUIRED",
                    LicenseOperationalState.TrialExpiredMessage,
                    true,
                    wallNowUtc);
            }

            return LicenseOperationalState.Operational(wallNowUtc);
        }

        if (!state.FirstValidationCompleted)
        {
            return Blocked(
                LicenseBlockReason.FirstActivationRequired,
                "LICENSE_FIRST_ACTIVATION_REQUIRED",
                LicenseOperationalState.ConnectMessage,
                true,
                wallNowUtc);
        }

        // Passing OfflineAllowedUntilUtc blocks, yet the blocked state still carries the offline
        // deadlines and day count via WithOfflineInfo.
        if (state.OfflineAllowedUntilUtc is { } hardOfflineDeadline
            && effectiveNow > hardOfflineDeadline)
        {
            return WithOfflineInfo(
                Blocked(
                    LicenseBlockReason.NormalOnlineDeadlineExceeded,
                    "LICENSE_NORMAL_ONLINE_DEADLINE_EXCEEDED",
                    LicenseOperationalState.ConnectMessage,
                    true,
                    wallNowUtc),
                state,
                effectiveNow);
        }

        var operational = WithOfflineInfo(
            LicenseOperationalState.Operational(wallNowUtc),
            state,
            effectiveNow);

        // Past the soft deadline the license stays operational but is flagged restricted, and the
        // warning branch is not reached.
        if (state.OfflineRestrictedAfterUtc is { } softAfter)
        {
            if (effectiveNow > softAfter)
            {
                return operational with { OfflineRestricted = true };
            }

            // Warning window example: with 5 warning days and effectiveNow 2.5 days before
            // softAfter, daysLeft is ceil(2.5) = 3. At exactly softAfter the difference is 0 and
            // Max raises it to 1. A zero or negative OfflineWarningDays turns warnings off.
            if (options.OfflineWarningDays > 0
                && effectiveNow > softAfter - TimeSpan.FromDays(options.OfflineWarningDays))
            {
                var daysLeft = Math.Max(1, (int)Math.Ceiling((softAfter - effectiveNow).TotalDays));
                return operational with { OfflineWarningDaysLeft = daysLeft };
            }
        }

        return operational;
    }

    /// <summary>
    /// Copies both deadlines. When a last successful validation exists, it also sets the whole days
    /// since then, floored and clamped at 0, so 3.9 days gives 3 and a future baseline gives 0.
    /// </summary>
    private static LicenseOperationalState WithOfflineInfo(
        LicenseOperationalState op,
        LocalLicenseStateRecord state,
        DateTimeOffset effectiveNow)
    {
        var result = op with
        {
            OfflineRestrictedAfterUtc = state.OfflineRestrictedAfterUtc,
            OfflineHardLockAtUtc = state.OfflineAllowedUntilUtc,
        };

        if (state.LastSuccessfulValidationAtUtc is { } baseline)
        {
            result = result with
            {
                OfflineDays = Math.Max(0, (int)Math.Floor((effectiveNow - baseline).TotalDays))
            };
        }

        return result;
    }

    /// <summary>
    /// Uses the same expression as effectiveNow in Evaluate, so the result is never earlier than
    /// the stored HighestObservedUtc or the floor.
    /// </summary>
    public static DateTimeOffset NextHighWatermark(
        LocalLicenseStateRecord state,
        DateTimeOffset wallNowUtc,
        DateTimeOffset monotonicFloorUtc) =>
        Max(Max(wallNowUtc, state.HighestObservedUtc ?? wallNowUtc), monotonicFloorUtc);

    private static LicenseOperationalState Blocked(
        LicenseBlockReason reason,
        string code,
        string message,
        bool requiresOnline,
        DateTimeOffset now) =>
        new(false, reason, code, message, requiresOnline, now);

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
}
