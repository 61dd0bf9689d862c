namespace Drabeno.LocalCore.Contracts;

/// <summary>Content for a 2‑line pole display.</summary>
public sealed record PoleDisplayContentDto(
    string Kind,
    string? LastItemName = null,
    long? LastItemTotalMinor = null,
    long? GrandTotalMinor = null,
    string? ProductName = null,
    decimal? NetKg = null,
    long? PaidMinor = null,
    long? ChangeMinor = null,
    string? Line1 = null,
    string? Line2 = null);
