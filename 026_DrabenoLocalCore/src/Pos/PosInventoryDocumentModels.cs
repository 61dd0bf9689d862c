/*
 * Defines the request, failure and mutable tally types used for POS inventory documents.
 */
namespace Drabeno.LocalCore.Pos;

public sealed record CreatePosInventoryDocumentRequest(
    string DocumentType,
    string Note,
    List<CreatePosInventoryDocumentLineRequest> Lines,
    string? PaymentMethod = null,
    string? SupplierId = null,
    string? RefundMethod = null,
    string? CustomerId = null,
    long? RefundAmountMinor = null);

internal sealed record PosInventoryDocumentFailure(string Code, string Message, bool NotFound = false)
{
    /// <summary>
    /// Returns 404 when NotFound is set and 400 otherwise, both with a body of message and code.
    /// </summary>
    public IResult ToHttpResult()
    {
        return NotFound
            ? Results.NotFound(new { message = Message, code = Code })
            : Results.BadRequest(new { message = Message, code = Code });
    }
}

/// <summary>
/// All four properties have public setters and start at false or zero.
/// </summary>
internal sealed class PosInventoryDocumentState
{
    public bool Duplicate { get; set; }
    public int LineCount { get; set; }
    public long TotalQuantity { get; set; }
    public long TotalCost { get; set; }
}
