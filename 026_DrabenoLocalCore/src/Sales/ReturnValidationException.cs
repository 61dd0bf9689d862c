namespace Drabeno.LocalCore.Sales;

/// <summary>A return request that failed validation; <see cref="Code"/> names the failure.</summary>
public sealed class ReturnValidationException(string message, string code) : Exception(message)
{
    /// <summary>
    /// Carried separately from the message, so callers can branch on the failure without parsing
    /// the message text.
    /// </summary>
    public string Code { get; } = code;

    /// <summary>The receipts that matched an ambiguous lookup, if any.</summary>
    public IReadOnlyList<ReturnLookupCandidate>? Candidates { get; init; }

    /// <summary>True when more receipts matched than <see cref="Candidates"/> holds.</summary>
    public bool CandidatesTruncated { get; init; }
}
