namespace Drabeno.LocalCore.Components;

/// Bileşenin yerel durumu.
public sealed record ComponentHeartbeat(
    string Name,
    string? Version,
    string State);
