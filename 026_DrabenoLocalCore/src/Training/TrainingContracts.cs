/*
 * Defines the fixed string values for a user's console onboarding status, each scenario's progress
 * status and the training audience. Each group has a read-only set of its values. Records carry
 * the onboarding state, progress rows and the onboarding change request, whose Status should be
 * one of the onboarding values.
 */
using System;
using System.Collections.Generic;

namespace Drabeno.LocalCore.Training;

/// <summary>Authoritative console onboarding/guide status (one per user).</summary>
public static class TrainingOnboardingStatus
{
    public const string NotOffered = "NOT_OFFERED";
    public const string Offered    = "OFFERED";
    public const string Dismissed  = "DISMISSED";
    public const string Started    = "STARTED";
    public const string Completed  = "COMPLETED";

    /// <summary>
    /// Membership uses ordinal comparison, so it is exact and case-sensitive: "OFFERED" is a
    /// member, but "offered" is not.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        new[] { NotOffered, Offered, Dismissed, Started, Completed }, StringComparer.Ordinal);
}

/// <summary>Per-scenario progress status.</summary>
public static class TrainingProgressStatus
{
    public const string NotStarted = "NOT_STARTED";
    public const string InProgress = "IN_PROGRESS";
    public const string Completed  = "COMPLETED";

    /// <summary>
    /// Completed has the same text as the onboarding Completed, but the sets are separate, so
    /// "STARTED" is not a member here.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        new[] { NotStarted, InProgress, Completed }, StringComparer.Ordinal);
}

/// <summary>Training audiences.</summary>
public static class TrainingTrack
{
    public const string Employee = "EMPLOYEE";
    public const string Manager  = "MANAGER";

    /// <summary>
    /// The progress record's Track is nullable, and null is never a member of this two-value set.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        new[] { Employee, Manager }, StringComparer.Ordinal);
}

/// <summary>Onboarding state shown by the console.</summary>
public sealed record TrainingOnboardingDto(string Status, bool Eligible, long OfferCount);

/// <summary>One progress row. <c>UpdatedAt</c> is the row's last-write time.</summary>
public sealed record TrainingProgressDto(
    string ScenarioId,
    string? Track,
    long ScenarioVersion,
    string Status,
    string? CurrentStepId,
    IReadOnlyList<string> CompletedStepIds,
    long TotalSteps,
    long Attempt,
    bool EverCompleted,
    string? StartedAt,
    string? CompletedAt,
    string UpdatedAt);

/// <summary>Console /me response.</summary>
public sealed record TrainingMeResponse(
    TrainingOnboardingDto Onboarding,
    IReadOnlyList<TrainingProgressDto> Progress,
    bool Persisted);

/// <summary>Console SET /onboarding body. Status ∈ <see cref="TrainingOnboardingStatus.All"/>.</summary>
public sealed record TrainingOnboardingRequest(string Status);
