namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Thrown when a sale cannot be committed.
/// </summary>
public sealed class SaleValidationException : Exception
{
    /// <summary>
    /// Creates the exception with a user-facing message and a stable error code.
    /// </summary>
    public SaleValidationException(string userMessage, string code)
        : base(userMessage)
    {
        Code = code;
    }

    /// <summary>
    /// Stable error code, kept apart from Message, which holds the user-facing text.
    /// </summary>
    public string Code { get; }
}
