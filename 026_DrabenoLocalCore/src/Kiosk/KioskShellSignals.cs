/*
 * Holds at most one pending shell action per terminal: Request overwrites it, Peek reads it
 * without removing, and Consume removes and returns it, giving null when nothing is pending.
 */
using System.Collections.Concurrent;

namespace Drabeno.LocalCore.Kiosk;

public sealed class KioskShellSignals
{
    public const string Restart = "restart";
    public const string Exit = "exit";

    private readonly ConcurrentDictionary<string, string> _pending = new();

    public void Request(string terminalId, string action) => _pending[terminalId] = action;

    public string? Peek(string terminalId) =>
        _pending.TryGetValue(terminalId, out var v) ? v : null;

    public string? Consume(string terminalId) =>
        _pending.TryRemove(terminalId, out var v) ? v : null;
}
