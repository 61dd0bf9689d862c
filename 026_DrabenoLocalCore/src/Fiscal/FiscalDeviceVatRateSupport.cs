/*
 * Holds the result of checking one fiscal device's VAT rates. Status takes one of three status
 * constants, and Reason takes one of the reason constants or stays null.
 */
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>Bir cihazın desteklediği vergi-oranı denetimi.</summary>
public sealed record FiscalDeviceVatRateSupport(
    string ProfileId,
    string DeviceName,
    string Provider,
    string Status,
    IReadOnlyList<int> DefinedRatesBp,
    string Detail,
    string? Reason = null)
{
    /// <summary>
    /// The three allowed values of Status.
    /// </summary>
    public const string Supported = "supported";
    public const string Unsupported = "unsupported";
    public const string Unverified = "unverified";
    /// <summary>
    /// The values Reason may take; it defaults to null when no reason is given.
    /// </summary>
    public const string ReasonCloud = "cloud";
    public const string ReasonBusy = "busy";
    public const string ReasonOtherTerminal = "other_terminal";
    public const string ReasonNotReported = "not_reported";
    public const string ReasonUnreachable = "unreachable";
    public const string ReasonDriverError = "driver_error";
}
