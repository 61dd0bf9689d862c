using System.Globalization;

namespace Drabeno.Drivers.Fiscal.OdealD2D;

/// <summary>
/// One call to the Ödeal host's D2D REST endpoint, in driver terms.
///
/// <para>
/// An instance is either a success (`<see cref="Outcome"/>` = Ok, `<see cref="Value"/>` holds the payload)
/// or a failure outcome, with the HTTP status, error code, message and detail that describe it.
/// </para>
/// </summary>
public sealed record OdealCall<T>(
    OdealCallOutcome Outcome,
    T? Value,
    int? HttpStatus,
    int? ErrorCode,
    string? Message,
    string? Detail)
{
    /// <summary>True when the outcome is Ok.</summary>
    public bool Ok => Outcome == OdealCallOutcome.Ok;

    /// <summary>Build the successful outcome.</summary>
    public static OdealCall<T> Success(T value, int status) =>
        new(OdealCallOutcome.Ok, value, status, null, null, null);

    /// <summary>
    /// Project this wrapper into a call of a different value type; the value itself is not carried over.
    /// </summary>
    public OdealCall<TOther> As<TOther>() => new(Outcome, default, HttpStatus, ErrorCode, Message, Detail);

    /// <summary>Describe the wrapper as a single line — handy for log statements.</summary>
    public string Describe() =>
        $"{Outcome} http={HttpStatus?.ToString(CultureInfo.InvariantCulture) ?? "-"} code={ErrorCode?.ToString(CultureInfo.InvariantCulture) ?? "-"} {Message} {Detail}".Trim();
}
