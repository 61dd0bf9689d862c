namespace Drabeno.LocalCore.Security;

/// <summary>Device credential lease deposu.</summary>
public interface ILeaseStore
{
    Task<StoredLease?> LoadAsync(CancellationToken ct);

    Task SaveAsync(StoredLease lease, CancellationToken ct);

    Task ClearAsync(CancellationToken ct);
}
