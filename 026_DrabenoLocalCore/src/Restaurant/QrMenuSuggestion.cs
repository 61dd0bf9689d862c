namespace Drabeno.LocalCore.Restaurant;

/// <summary>One ranked up-sell rule as shown on the QR menu.</summary>
public sealed record QrMenuSuggestion(string Id, string? Title, string Trigger, string? Ref, IReadOnlyList<string> ProductIds);
