using System.Globalization;

namespace Drabeno.Drivers.Fiscal.PlusPay;

/// <summary>One PlusPay HTTP interaction with a CLASSIFIED outcome (<see cref="PlusPayCallOutcome"/>),
/// plus the parsed value when known. <c>Ok</c> carries the parsed response; every other outcome
/// carries the classification + an operator-facing description.</summary>
public sealed record PlusPayCall<T>(
    PlusPayCallOutcome Outcome, T? Value, int? HttpStatus, string? ErrorCode, string? Message,
    string? Detail)
{
    /// <summary>
    /// Only the Ok outcome counts as success; Value is set only by Success, so any other outcome
    /// leaves it at default.
    /// </summary>
    public bool Ok => Outcome == PlusPayCallOutcome.Ok;

    /// <summary>True when this outcome represents an interaction that definitively did NOT carry
    /// the operation out.</summary>
    public bool DefinitelyNotProcessed =>
        (int)Outcome is >= 1 and <= 6;

    /// <summary>
    /// Success always carries no error code, message or detail, so Describe prints "-" for the
    /// missing code.
    /// </summary>
    public static PlusPayCall<T> Success(T value, int status)
        => new(PlusPayCallOutcome.Ok, value, status, null, null, null);

    /// <summary>Casts a non-success failure outcome across a type boundary (carries CLASSIFICATION).</summary>
    public PlusPayCall<TOther> As<TOther>() => new(Outcome, default, HttpStatus, ErrorCode, Message, Detail);

    /// <summary>Operator-facing description: what class of failure, with status, code and text.
    /// Invariant-formatted.</summary>
    public string Describe() =>
        $"{Outcome} http={HttpStatus?.ToString(CultureInfo.InvariantCulture) ?? "-"} code={ErrorCode ?? "-"} {Message} {Detail}".Trim();
}
