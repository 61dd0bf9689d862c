namespace Drabeno.LocalCore.Patron.StockAi;

using System.Collections.Generic;

/// <summary>The user's reply for one turn. <paramref name="ConversationId"/> ties
/// consecutive turns together.</summary>
public sealed record StockAiMessageRequest(string ConversationId, string Text);

/// <summary>One reply to the user in a stock-in conversation.</summary>
/// <param name="State">The conversation state this turn is in.</param>
/// <param name="OptionKind">What <paramref name="Options"/> is a list of.</param>
/// <param name="AiAvailable">Whether the assistant model was available for this turn.</param>
public sealed record StockAiTurn(
    string ConversationId,
    string State,
    string AssistantText,
    IReadOnlyList<StockAiOption>? Options = null,
    string? OptionKind = null,
    StockAiPreviewCard? Preview = null,
    StockAiCommitted? Committed = null,
    StockAiError? Error = null,
    bool AiAvailable = true);

/// <summary>Picks a product from the pick-list by its id.</summary>
public sealed record StockAiSelectProductRequest(string ConversationId, string ProductId);

/// <summary>Sets the quantity unit by its code.</summary>
public sealed record StockAiSetUnitRequest(string ConversationId, string UnitCode);

/// <summary>Sets the quantity for the stock-in.</summary>
public sealed record StockAiSetQuantityRequest(string ConversationId, decimal Quantity);

/// <summary>
/// An error carried inside an ordinary <see cref="StockAiTurn"/>.
/// </summary>
/// <param name="Code">Machine-readable error code.</param>
/// <param name="Message">Message ready to show to the user.</param>
public sealed record StockAiError(string Code, string Message);

/// <summary>
/// A stock-in the user confirmed, with its quantity in the base unit.
/// </summary>
public sealed record StockAiCommitted(string DocumentId, string ProductName, decimal BaseQuantity, string BaseUnit);
