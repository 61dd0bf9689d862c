namespace Drabeno.LocalCore.Security;

/// <summary>Güvenilir zaman tabanının kalıcı deposu (restart sonrası en iyi tahmin).</summary>
public interface ITrustedTimeStore
{
    Task<PersistedTimeFloor?> LoadAsync(CancellationToken ct);

    Task SaveAsync(PersistedTimeFloor floor, CancellationToken ct);
}
