/*
 * Holds pole display configuration in one immutable record, covering serial link parameters,
 * screen size, character set, label texts, formatting and timing options, and custom command
 * strings.
 */
namespace Drabeno.LocalCore.Devices.PoleDisplay;

/// <summary>
/// Only Enabled, BaudRate, Columns and Rows are non-nullable; every other member may be left null.
/// </summary>
public sealed record PoleDisplaySettingsDto(
    bool Enabled,
    string? DriverKey,
    string? Protocol,
    string? PortName,
    int BaudRate,
    string? Parity,
    int? DataBits,
    int? StopBits,
    int Columns,
    int Rows,
    string? Charset,
    string? CodePageCommand,
    string? WelcomeLine1,
    string? WelcomeLine2,
    string? TotalLabel,
    string? PaidLabel,
    string? ChangeLabel,
    bool? ShowLastItem,
    int? PaidHoldSeconds,
    string? DecimalSeparator,
    bool? ThousandsSeparator,
    bool? ClearBeforeWrite,
    int? WriteTimeoutMs,
    int? ReconnectDelayMs,
    string? CustomInit,
    string? CustomClear,
    string? CustomRow1Prefix,
    string? CustomRow1Suffix,
    string? CustomRow2Prefix,
    string? CustomRow2Suffix,
    string? CustomIndicator);
