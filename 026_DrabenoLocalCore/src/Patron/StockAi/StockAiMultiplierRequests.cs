namespace Drabeno.LocalCore.Patron.StockAi;

/// <summary>
/// WP 8.4 — request body for pack-multiplier refinement.
/// </summary>
public sealed record StockAiSetPackMultiplierRequest(
    string ConversationId,
    decimal Multiplier,
    bool   PersistToProduct);

/// <summary>WP 8.4 — request body for the cart-safe accept.</summary>
public sealed record StockAiConfirmRequest(string ConversationId);

/// <summary>WP 8.4 — request body for cancelling a draft.</summary>
public sealed record StockAiCancelRequest(string ConversationId);
