/*
 * Defines the records for completing a sale by cash or external card instead: an eligibility
 * decision with the allowed methods and amount, and the outcome of an attempt, with a factory for
 * rejections.
 */
namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Bir satışın nakit ya da harici kartla alternatif tamamlanmasına uygunluk kararı.
/// </summary>
public sealed record AlternativeCompletionEligibility(
    bool Eligible,
    string? Reason,
    string Message,
    bool CashAllowed,
    bool ExternalCardAllowed,
    long AmountMinor,
    string? DeviceDocumentId);

/// <summary>Alternatif tamamlama denemesinin sonucu.</summary>
public sealed record AlternativeCompletionOutcome(
    bool Accepted,
    string? RejectCode,
    string? RejectMessage,
    FiscalOutcome? Fiscal,
    bool Reverted,
    bool KeptUncertain,
    string? Method,
    long AmountMinor,
    string Message,
    bool AlreadyCompleted = false,
    string? ResultCode = null)
{
    /// <summary>
    /// True whenever ResultCode is set; nothing else feeds this value.
    /// </summary>
    public bool RevertNotWritten
    {
        get { return ResultCode is not null; }
    }

    /// <summary>
    /// Builds a rejected outcome with zero amount, no fiscal result or method, and the same text in
    /// both RejectMessage and Message.
    /// </summary>
    public static AlternativeCompletionOutcome Reject(string code, string message)
    {
        return new AlternativeCompletionOutcome(false, code, message, null, false, false, null, 0, message, false, null);
    }
}
