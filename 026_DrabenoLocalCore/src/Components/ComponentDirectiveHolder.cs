/*
 * Holds the latest directive list and the time it arrived behind one lock. Set replaces both
 * together and raises Changed, outside the lock, only when the new list differs from the old one
 * in order or in value.
 */
namespace Drabeno.LocalCore.Components;

/// Panelden son heartbeat'te gelen direktif listesi ve teslim zamanı.
public sealed class ComponentDirectiveHolder
{
    private readonly object _gate = new();
    private IReadOnlyList<ComponentDirective> _items = [];
    private DateTimeOffset? _receivedAt;

    public event Action? Changed;

    public void Set(IReadOnlyList<ComponentDirective> items, DateTimeOffset at)
    {
        bool changed;
        lock (_gate)
        {
            changed = !_items.SequenceEqual(items);   // record: sıralı, değer eşitliği
            _items = items;
            _receivedAt = at;
        }
        if (changed) Changed?.Invoke();   // kilit dışında
    }

    public ComponentDirective? Get(string name)
    {
        // Matches on the name by ordinal string equality and returns the first hit, or null when
        // no directive has that name.
        lock (_gate) return _items.FirstOrDefault(i => i.Name == name);
    }

    public DateTimeOffset? ReceivedAt { get { lock (_gate) return _receivedAt; } }
}
