namespace Drabeno.LocalCore.Training;

/// <summary>
/// Persistence abstraction for the cloud training profile — the SQLite local cache.
/// KEPT SEPARATE from BusinessRoleRepository: training is additive and may
/// not inflate the business-role contract. Implement idempotently (UPSERT on id / user+scenario +
/// updatedAt-wins). Repositories never authorize; are append/update-only, never
/// destructive; and timestamps are server-issued (nowUtc supplied by the route).
/// </summary>
public interface ITrainingRepository
{
    /// <summary>Onboarding state for a user, or null if never opted in/out.</summary>
    Task<TrainingOnboardingDto?> GetOnboardingAsync(string tenantId, string userId, CancellationToken ct);

    /// <summary>All cached per-scenario progress rows for a user.</summary>
    Task<IReadOnlyList<TrainingProgressRow>> ListProgressAsync(string tenantId, string userId, CancellationToken ct);

    /// <summary>
    /// Applies an onboarding decision: inserts if logically newer (client.UpdatedAt > existing),
    /// else returns the existing cached row with applied=false (no-op duplicate/stale guard).
    /// </summary>
    Task<(bool applied, TrainingOnboardingDto row)> SetOnboardingAsync(
        string tenantId, string userId, string? terminalId, string status, string nowUtc, CancellationToken ct);

    /// <summary>
    /// Applies a batch of progress rows under updatedAt-wins: keep the incoming unchanged
    /// rows/fields, clamp overflow/negatives, and return the merged cached view (coin balance
    /// included per scenario) with applied/skip counters for the sync summary.
    /// </summary>
    Task<TrainingProgressMerge> SaveProgressAsync(
        string tenantId, string userId, string? terminalId, string scenarioId,
        TrainingProgressRequest request, string nowUtc, CancellationToken ct);
}
