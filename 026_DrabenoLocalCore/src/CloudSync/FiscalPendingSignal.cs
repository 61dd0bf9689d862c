/*
 * Holds invalidation counters for the pending-count cache: a tenant's generation is its own
 * counter plus the global one, so any increment to either changes the value that stored entries
 * are compared against.
 */
using System.Collections.Concurrent;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Tek-süreç tenant üretim sayacı (<see cref="FiscalPendingCountCache"/> geçersizlemesi için):
/// tenant sayacı ile genel sayacın toplamı.
/// </summary>
public sealed class FiscalPendingSignal
{
    public static FiscalPendingSignal Shared { get; } = new();

    private readonly ConcurrentDictionary<string, long> _tenantGenerations =
        new(StringComparer.Ordinal);
    private long _globalGeneration;

    public void Invalidate(string tenantId)
    {
        // Null or empty tenant ids are ignored.
        if (string.IsNullOrEmpty(tenantId)) return;
        // The first call sets the tenant counter to 1; later calls add 1. With a global counter of
        // 2, that tenant's generation becomes 3.
        _ = _tenantGenerations.AddOrUpdate(tenantId, 1L, (_, g) => g + 1);
    }

    public void InvalidateAll() => Interlocked.Increment(ref _globalGeneration);

    internal long GenerationOf(string tenantId) =>
        (_tenantGenerations.TryGetValue(tenantId, out var g) ? g : 0L)
        + Interlocked.Read(ref _globalGeneration);
}
