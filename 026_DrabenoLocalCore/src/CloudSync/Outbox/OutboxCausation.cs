using System;
using System.Threading;

namespace Drabeno.LocalCore.CloudSync.Outbox;

/// <summary>
/// Causation context'i: bir write handler'ı, o anki causation/correlation id'sini async akış boyunca
/// burada tutar; <see cref="Outbox.OutboxWriter"/> her event yazarken zarfta değer yoksa bunu okuyup
/// <c>causation_id</c>/<c>correlation_id</c>'ye gömer.
/// </summary>
public static class OutboxCausation
{
    private static readonly AsyncLocal<string?> CausationSlot = new();
    private static readonly AsyncLocal<string?> CorrelationSlot = new();

    public static string? CurrentCausationId => CausationSlot.Value;

    public static string? CurrentCorrelationId => CorrelationSlot.Value;

    /// <summary>
    /// Scope-bound set — using dışına çıkınca önceki değere döner.
    /// </summary>
    public static IDisposable Begin(string? causationId, string? correlationId = null)
    {
        // Captured for restore. Dispose nested scopes innermost first, otherwise a later restore
        // brings back a value that should be gone.
        var prevCause = CausationSlot.Value;
        var prevCorr = CorrelationSlot.Value;
        CausationSlot.Value = causationId;
        // A null correlation keeps the outer one, while a null causation clears it for this scope.
        CorrelationSlot.Value = correlationId ?? prevCorr;

        return new Scope(() =>
        {
            CausationSlot.Value = prevCause;
            CorrelationSlot.Value = prevCorr;
        });
    }

    private sealed class Scope : IDisposable
    {
        private Action? _restore;

        public Scope(Action restore) => _restore = restore;

        public void Dispose()
        {
            // Clearing the action makes a second Dispose a no-op.
            _restore?.Invoke();
            _restore = null;
        }
    }
}
